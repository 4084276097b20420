/*
 * Defines campaign states and the content rotation modes Fixa and Alternada.
 */
namespace BrasaNo.Core.Models;

public enum CampaignState
{
    Rascunho,
    Pronta,
    Executando,
    Pausada,
    Concluida,
    Interrompida,
}

public enum ContentRotation
{
    Fixa,
    Alternada,
}
