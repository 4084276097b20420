using BrasaNo.Core.Models;

namespace BrasaNo.Core.Services;

/// <summary>
/// Substitui variáveis disponíveis no texto da conteúdo antes de publicar no grupo.
/// Variáveis sem valor viram string vazia; espaços duplicados são colapsados.
/// </summary>
public static class VariableResolver
{
    /// <summary>
    /// Null or empty text is returned as is. Replacement is literal and case-sensitive, and unknown
    /// placeholders remain in the text.
    /// </summary>
    public static string Resolve(string? text, VariableContext ctx)
    {
        if (string.IsNullOrEmpty(text)) return text!;

        var result = text;
        result = result.Replace("{nome_grupo}", ctx.NomeGrupo ?? "");
        result = result.Replace("{cidade}", ctx.Cidade ?? "");
        // {data} and {hora} both read ctx.Data, so date and time always agree.
        result = result.Replace("{data}", ctx.Data.ToString("dd/MM/yyyy"));
        result = result.Replace("{hora}", ctx.Data.ToString("HH:mm"));

        // Colapsa espaços duplicados e trata " - " entre variáveis que ficaram vazias
        while (result.Contains("  ")) result = result.Replace("  ", " ");
        // Removes a " - " stranded before a line break by an empty variable: "Promo - \n" becomes
        // "Promo\n".
        result = result.Replace(" - \n", "\n").Replace(" - \r", "\r");
        if (result.EndsWith(" -")) result = result[..^2];
        if (result.EndsWith(" - ")) result = result[..^3];

        return result.Trim();
    }

    /// <summary>
    /// A new array is built on every access.
    /// </summary>
    public static IReadOnlyList<(string Variavel, string Descricao)> Available => new[]
    {
        ("{nome_grupo}", "Nome do grupo onde a postagem será publicada"),
        ("{cidade}", "Cidade cadastrada para o grupo"),
        ("{data}", "Data atual (dd/MM/yyyy)"),
        ("{hora}", "Hora atual (HH:mm)")
    };
}

public sealed class VariableContext
{
    public string? NomeGrupo { get; set; }
    public string? Cidade { get; set; }
    /// <summary>
    /// This defaults to the time the context is constructed, not the time Resolve runs.
    /// </summary>
    public DateTime Data { get; set; } = BrazilTime.Now;
}
