/*
 * Names media kinds Imagem, Album and Video; Imagem is the zero default.
 */
namespace BrasaNo.Core.Models;

public enum MediaKind
{
    Imagem,
    Album,
    Video,
}
