namespace BrasaNo.Core.Models;

/// <summary>
/// Item da fila persistente — dedup_key impede publicação dupla entre crash/reinicio.
/// </summary>
public class QueueItem
{
    public long Id { get; set; }
    public long CampaignId { get; set; }
    public long GroupId { get; set; }
    public long ContentId { get; set; }
    /// <summary>
    /// QueueBuilder derives this from the campaign, group and content ids.
    /// </summary>
    public string DedupKey { get; set; } = string.Empty;
    public QueueItemState Estado { get; set; } = QueueItemState.Pendente;
    public int Tentativas { get; set; }
    public DateTime? ProcessadoEm { get; set; }
    public string? Erro { get; set; }

    // Dados resolvidos em JOIN para uso em relatórios e tela de fila
    public string? GroupNome { get; set; }
    public string? ContentTitulo { get; set; }
}
