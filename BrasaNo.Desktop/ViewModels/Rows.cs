/*
 * Row models for two grids, saved groups and search results. Only the selection flags and the
 * already-saved flag raise change notifications. Changes to the other properties after a row is
 * bound will not refresh the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrasaNo.Desktop.ViewModels;

/// <summary>Linha da tabela de grupos cadastrados.</summary>
public sealed partial class GroupRow : ObservableObject
{
    public long Id { get; set; }
    [ObservableProperty] private bool _isSelected;
    public string Nome { get; set; } = "";
    public string Url { get; set; } = "";
    public string Cidade { get; set; } = "";
    public string Status { get; set; } = "";
    public string UltimaPostagem { get; set; } = "";
}

/// <summary>Linha da tabela de resultados da busca (com flag de já cadastrado).</summary>
public sealed partial class SearchResultRow : ObservableObject
{
    [ObservableProperty] private bool _isSelected;
    public string Nome { get; set; } = "";
    public string Url { get; set; } = "";
    public long MembrosNum { get; set; }
    public string Membros { get; set; } = "";
    /// <summary>
    /// Notifying, so a result can be marked as already saved while it is on screen.
    /// </summary>
    [ObservableProperty] private bool _jaCadastrado;
}
