/*
 * Lists group statuses; Disponivel is zero, so it is the default value.
 */
namespace BrasaNo.Core.Models;

public enum GroupStatus
{
    Disponivel,
    Indisponivel,
    Pendente,
    ExigeRevisao,
}
