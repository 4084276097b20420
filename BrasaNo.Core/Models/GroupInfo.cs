/*
 * Describes one target group of a campaign. Autorizado and Ativo both default to true, so a new
 * record counts as usable until one of them is cleared.
 */
namespace BrasaNo.Core.Models;

/// <summary>
/// Grupo de destino das publicações.
/// </summary>
public class GroupInfo
{
    public long Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string? Categoria { get; set; }
    public string? Cidade { get; set; }
    public string? Observacoes { get; set; }
    public GroupStatus Status { get; set; }
    public bool Autorizado { get; set; } = true;
    public bool Ativo { get; set; } = true;
    /// <summary>
    /// Null means no per-group limit has been set.
    /// </summary>
    public int? LimiteIndividual { get; set; }
    public DateTime? UltimaPublicacao { get; set; }
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
}
