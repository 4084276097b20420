/*
 * Groups read from the social network's pages: the page script's JSON items (nome, url, membros)
 * and the result of an import or a search.
 */
namespace BrasaNo.Desktop.Services;

public sealed record GroupImportResult(bool Success, List<ImportedGroup> Groups, string Message);

public sealed class ImportedGroup
{
    public string nome { get; set; } = "";
    public string url { get; set; } = "";
    public string membros { get; set; } = "";
}
