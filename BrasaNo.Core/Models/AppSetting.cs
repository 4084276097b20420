namespace BrasaNo.Core.Models;

/// <summary>
/// Configuração global do sistema (chave/valor).
/// Usado para persistir o último token validado, timestamps e preferências.
/// </summary>
public class AppSetting
{
    /// <summary>
    /// Both values default to empty rather than null.
    /// </summary>
    public string Chave { get; set; } = string.Empty;
    public string Valor { get; set; } = string.Empty;
}
