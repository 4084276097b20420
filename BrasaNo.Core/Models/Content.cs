namespace BrasaNo.Core.Models;

/// <summary>
/// Conteúdo de uma campanha — texto, link e ALBUM de fotos/vídeos. Conteúdos são montadas conforme
/// o grupo (fixa/alternada) com variáveis substituídas antes de postar.
/// </summary>
public class Content
{
    public long Id { get; set; }
    public long CampaignId { get; set; }
    public string TituloInterno { get; set; } = string.Empty;
    public string Texto { get; set; } = string.Empty;
    public string? Link { get; set; }
    /// <summary>
    /// QueueBuilder takes contents in list order, so Ordem counts only if the list is sorted by it
    /// first.
    /// </summary>
    public int Ordem { get; set; }
    public DateTime CriadoEm { get; set; } = DateTime.UtcNow;

    // Campos extras que o Marketplace tem obrigatórios.
    public string? TituloAnuncio { get; set; }
    /// <summary>
    /// Stored as text, not as a number.
    /// </summary>
    public string? Preco { get; set; }

    // Mídias do álbum (imagem ou vídeo). Quando vazio, a postagem é apenas texto.
    public List<ContentMedia> Midias { get; set; } = new();
}
