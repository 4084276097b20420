namespace BrasaNo.Core.Models;

/// <summary>
/// Campanha de publicação — reúne conteúdos, grupos de destino e agendamento.
/// </summary>
public class Campaign
{
    public long Id { get; set; }
    public string Nome { get; set; } = string.Empty;
    public CampaignState Estado { get; set; }
    public ContentRotation Rotacao { get; set; }
    /// <summary>
    /// Set in UTC at construction. AtualizadaEm stays null unless assigned.
    /// </summary>
    public DateTime CriadaEm { get; set; } = DateTime.UtcNow;
    public DateTime? AtualizadaEm { get; set; }
    public Schedule? Agendamento { get; set; }
    /// <summary>
    /// New instances start with empty lists, not null.
    /// </summary>
    public List<Content> Conteudos { get; set; } = new();
    public List<GroupInfo> Grupos { get; set; } = new();
}
