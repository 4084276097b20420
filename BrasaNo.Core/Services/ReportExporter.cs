/*
 * Turns PublishReport lists into export text. ToCsv writes one header line and one
 * semicolon-separated row per report, passing each text cell through Escape. ToHtml builds a
 * standalone page with a styled table and HTML-encodes every value, the title included. Both
 * convert timestamps to local time; the CSV keeps seconds and the HTML drops them. Both only
 * return strings and write no files.
 */
using System.Net;
using System.Text;
using BrasaNo.Core.Models;

namespace BrasaNo.Core.Services;

/// <summary>
/// Exporta relatórios para CSV (separador ponto-e-vírgula, padrão Excel brasileiro) e HTML.
/// Não inclui dados sensíveis (cookies, tokens, password).
/// </summary>
public static class ReportExporter
{
    /// <summary>
    /// Formata um relatório em CSV com separador ponto-e-vírgula (padrão Excel BR).
    /// </summary>
    public static string ToCsv(IReadOnlyList<PublishReport> reports)
    {
        var sb = new StringBuilder();
        // The header's nine columns match, in order, the nine values appended for each row below.
        sb.AppendLine("Data;Campanha;Grupo;Conteudo;Resultado;Motivo;Tentativa;DuracaoMs;UrlConfirmacao");

        foreach (var r in reports)
        {
            // Text cells go through Escape. The attempt number and duration are appended raw,
            // because digits cannot contain a separator or a quote.
            sb.Append(Escape(r.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"))).Append(';');
            sb.Append(Escape(r.CampaignNome ?? "")).Append(';');
            sb.Append(Escape(r.GroupNome ?? "")).Append(';');
            sb.Append(Escape(r.ContentTitulo ?? "")).Append(';');
            sb.Append(Escape(r.Resultado.ToString())).Append(';');
            sb.Append(Escape(r.MotivoErro ?? "")).Append(';');
            sb.Append(r.NumeroTentativa).Append(';');
            sb.Append(r.DuracaoMs).Append(';');
            sb.Append(Escape(r.UrlConfirmacao ?? "")).AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Formata um ou mais relatórios em HTML básico com tabela.
    /// </summary>
    public static string ToHtml(IReadOnlyList<PublishReport> reports, string titulo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang='pt-BR'><head><meta charset='utf-8'>");
        sb.AppendLine("<title>").Append(HtmlEncode(titulo)).AppendLine("</title>");
        sb.AppendLine("<style>\n" +
            "    body { font-family: Segoe UI, Arial, sans-serif; margin: 24px; color: #1a1a1a; }\n" +
            "    h1 { color: #2f6fed; }\n" +
            "    table { width: 100%; border-collapse: collapse; margin-top: 16px; font-size: 12px; }\n" +
            "    th, td { border: 1px solid #ddd; padding: 6px 8px; text-align: left; }\n" +
            "    th { background: #16324f; color: #fff; }\n" +
            "    tr:nth-child(even) { background: #f5f7fa; }\n" +
            "    .sucesso { color: #16a34a; font-weight: bold; }\n" +
            "    .erro { color: #dc2626; font-weight: bold; }\n" +
            "    .rodape { margin-top: 16px; font-size: 11px; color: #888; }\n" +
            "</style></head><body>");
        sb.Append("<h1>").Append(HtmlEncode(titulo)).AppendLine("</h1>");
        // Generation time uses local DateTime.Now, matching the row timestamps converted with
        // ToLocalTime.
        sb.Append("<p>Gerado em: ").Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).AppendLine("</p>");
        sb.AppendLine("<table><thead><tr><th>Data</th><th>Campanha</th><th>Grupo</th><th>Conteúdo</th><th>Resultado</th><th>Motivo</th></tr></thead><tbody>");

        foreach (var r in reports)
        {
            // Only Sucesso and Erro are coloured. Pulado and AguardandoUsuario get an empty class.
            var cssClass = r.Resultado == PublishResult.Sucesso ? "sucesso" : r.Resultado == PublishResult.Erro ? "erro" : "";
            sb.Append("<tr>");
            sb.Append("<td>").Append(HtmlEncode(r.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm"))).Append("</td>");
            sb.Append("<td>").Append(HtmlEncode(r.CampaignNome ?? "")).Append("</td>");
            sb.Append("<td>").Append(HtmlEncode(r.GroupNome ?? "")).Append("</td>");
            sb.Append("<td>").Append(HtmlEncode(r.ContentTitulo ?? "")).Append("</td>");
            // cssClass is inserted without encoding; it is always one of three fixed literals. The
            // colour classes come from the inline style block above.
            sb.Append("<td class='").Append(cssClass).Append("'>").Append(HtmlEncode(r.Resultado.ToString())).Append("</td>");
            sb.Append("<td>").Append(HtmlEncode(r.MotivoErro ?? "")).Append("</td>");
            sb.Append("</tr>");
        }

        sb.AppendLine("</tbody></table>");
        sb.Append("<p class='rodape'>Total de registros: ").Append(reports.Count).AppendLine(". Documento sem dados sensíveis (sem cookies, tokens ou sessão).</p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Evita formula injection no Excel
        if (value.StartsWith('+') || value.StartsWith('-') || value.StartsWith('=') || value.StartsWith('@'))
            value = "'" + value;
        // Follows CSV quoting: a value containing a semicolon, quote or newline is wrapped in
        // double quotes, with inner quotes doubled. For example, Erro "x";y becomes "Erro
        // ""x"";y". A value that already got the apostrophe prefix is quoted the same way.
        if (value.Contains(';') || value.Contains('"') || value.Contains('\n'))
            value = "\"" + value.Replace("\"", "\"\"") + "\"";
        return value;
    }

    /// <summary>
    /// WebUtility.HtmlEncode turns angle brackets, ampersands and quotes in titles, names and
    /// messages into entities, so they show as text in the page.
    /// </summary>
    private static string HtmlEncode(string value) => WebUtility.HtmlEncode(value);
}
