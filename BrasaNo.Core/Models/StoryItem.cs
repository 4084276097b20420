namespace BrasaNo.Core.Models;

/// <summary>
/// Story agendado a partir de uma imagem local.
/// </summary>
public class StoryItem
{
    public long Id { get; set; }
    public string CaminhoImagem { get; set; } = string.Empty;
    /// <summary>
    /// This has no default. CriadoEm defaults to UTC construction time.
    /// </summary>
    public DateTime AgendadoPara { get; set; }
    public StoryStatus Status { get; set; }
    public DateTime? PostadoEm { get; set; }
    public string? Erro { get; set; }
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;
}
