namespace BrasaNo.Core.Models;

/// <summary>
/// Uma mídia (imagem ou vídeo) que faz parte do ÁLBUM de uma conteúdo.
/// O Facebook permite publicar várias fotos/vídeos no mesmo post — é o "álbum".
/// </summary>
public class ContentMedia
{
    public long Id { get; set; }
    public long ContentId { get; set; }
    public MediaKind Tipo { get; set; }
    /// <summary>
    /// This is a path on the local disk, not a URL.
    /// </summary>
    public string CaminhoLocal { get; set; } = string.Empty;
    /// <summary>
    /// The media's position within the album.
    /// </summary>
    public int Ordem { get; set; }
}
