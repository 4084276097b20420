/*
 * One publish attempt with its result, duration and the ids it targeted. Timestamp defaults to UTC
 * creation time and NumeroTentativa starts at 1.
 */
namespace BrasaNo.Core.Models;

/// <summary>
/// Registro local de cada tentativa de publicação — imutável após criado.
/// </summary>
public class PublishReport
{
    public long Id { get; set; }
    public long CampaignId { get; set; }
    public long GroupId { get; set; }
    public long ContentId { get; set; }
    public PublishResult Resultado { get; set; }
    public string? MotivoErro { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public int NumeroTentativa { get; set; } = 1;
    public long DuracaoMs { get; set; }
    public string? UrlConfirmacao { get; set; }
    /// <summary>
    /// Display names may be null; ReportExporter writes an empty cell in that case.
    /// </summary>
    public string? CampaignNome { get; set; }
    public string? GroupNome { get; set; }
    public string? ContentTitulo { get; set; }
}
