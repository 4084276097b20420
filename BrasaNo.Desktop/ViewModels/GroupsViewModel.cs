/*
 * Backs the groups screen: it lists stored groups, edits them in a form, imports them from a CSV
 * file or from the user's Facebook account, and searches Facebook for new groups. Every change
 * goes through the repository, and then LoadAsync rebuilds the Groups rows from a fresh query. Row
 * checkboxes are mirrored into the shared AppState.SelectedGroupIds, so a selection survives
 * reloads and is visible to other screens. Both Facebook features need an initialized
 * WebViewPublisher; until the user has logged in, they open the login window and return. Search
 * results are ranked by a member count that ParseMembros reads from text, and only the results the
 * user marks become stored groups.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Desktop.Services;
using BrasaNo.Desktop.Views;
using BrasaNo.Data;
using Microsoft.Win32;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class GroupsViewModel : ViewModelBase
{
    /// <summary>
    /// Injected dependencies: the repository is the only store, the publisher drives the Facebook
    /// WebView, and the app state holds the selection shared across screens.
    /// </summary>
    private readonly IGroupRepository _groupRepo;
    private readonly WebViewPublisher _publisher;
    private readonly AppState _appState;

    [ObservableProperty] private string _searchTerm = "";
    [ObservableProperty] private GroupStatus? _filterStatus;
    [ObservableProperty] private string _statusMessage = "";

    /// <summary>
    /// Form state; EditId 0 means the form creates a new group, and any other value is the id of
    /// the group being updated.
    /// </summary>
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private long _editId;
    [ObservableProperty] private string _editNome = "";
    [ObservableProperty] private string _editUrl = "";
    [ObservableProperty] private string _editCategoria = "";
    [ObservableProperty] private string _editCidade = "";
    [ObservableProperty] private string _editObservacoes = "";
    [ObservableProperty] private bool _editAutorizado = true;
    [ObservableProperty] private int? _editLimiteIndividual;

    // Search on Facebook
    [ObservableProperty] private string _fbSearchTerm = "";
    /// <summary>
    /// Must equal one of SearchTipoOptions, because both the search switch and the import compare
    /// against these exact labels.
    /// </summary>
    [ObservableProperty] private string _fbSearchTipo = "Qualquer";
    [ObservableProperty] private bool _isSearching;

    public GroupsViewModel(IGroupRepository groupRepo, WebViewPublisher publisher, AppState appState)
    {
        _groupRepo = groupRepo;
        _publisher = publisher;
        _appState = appState;
        Groups = new ObservableCollection<GroupRow>();
        // Fire-and-forget so the constructor stays synchronous; the list fills in when the query
        // finishes.
        _ = LoadAsync();
    }

    public override string Title => "Grupos";

    [RelayCommand]
    private async Task ImportFromFacebookAsync()
    {
        // Without a logged-in WebView, nothing can be read, so the login window is shown and the
        // user has to run the command again.
        if (!_publisher.IsInitialized)
        {
            // login needed: open the facebook window and ask the user to log in first
            var fbWindow = new FacebookWindow(_publisher, _appState);
            fbWindow.Show();
            StatusMessage = "Faça login na janela do Facebook. Depois clique aqui novamente para importar.";
            return;
        }

        StatusMessage = "Lendo seus grupos no Facebook... (pode levar alguns segundos)";

        var result = await _publisher.ImportUserGroupsAsync();
        if (!result.Success)
        {
            StatusMessage = result.Message;
            return;
        }

        // Deduplication is by exact URL string against every stored group, so the same group with
        // a differently written URL would still be inserted.
        var existingUrls = (await _groupRepo.GetAllAsync()).Select(g => g.Url).ToHashSet();
        var novos = new List<GroupInfo>();
        foreach (var g in result.Groups)
        {
            if (string.IsNullOrWhiteSpace(g.url)) continue;
            if (existingUrls.Contains(g.url)) continue;
            // Account groups are ones the user already belongs to, so they are stored as
            // authorized, unlike search imports.
            novos.Add(new GroupInfo { Nome = g.nome, Url = g.url, Autorizado = true, Status = GroupStatus.Pendente, Ativo = true });
        }

        if (novos.Count > 0)
            await _groupRepo.InsertBulkAsync(novos);

        await LoadAsync();
        StatusMessage = novos.Count > 0
            ? $"{novos.Count} grupo(s) importado(s) do Facebook. Revise antes de publicar."
            : "Nenhum grupo novo (todos já estavam cadastrados).";
    }

    public ObservableCollection<GroupRow> Groups { get; }

    /// <summary>
    /// Reads the shared set, so it also counts selections hidden by the current search or filter.
    /// </summary>
    public int SelectedCount => _appState.SelectedGroupIds.Count;
    public int TotalCount => Groups.Count;

    /// <summary>
    /// Every keystroke in the search box triggers a fresh reload.
    /// </summary>
    partial void OnSearchTermChanged(string value) => _ = LoadAsync();

    /// <summary>
    /// Raised by each LoadAsync; a load that finds it changed after its query leaves the list to
    /// the newer one, so overlapping reloads do not both append rows.
    /// </summary>
    private int _loadVersion;

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        Groups.Clear();
        IReadOnlyList<GroupInfo> groups;

        // With no term and no status filter, it skips the search query and loads everything.
        if (string.IsNullOrWhiteSpace(SearchTerm) && FilterStatus == null)
            groups = await _groupRepo.GetAllAsync();
        else
            groups = await _groupRepo.SearchAsync(SearchTerm, FilterStatus);
        if (version != _loadVersion) return;

        foreach (var g in groups)
        {
            var row = new GroupRow
            {
                Id = g.Id,
                Nome = g.Nome,
                Status = g.Status.ToString(),
                UltimaPostagem = g.UltimaPublicacao?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—",
                IsSelected = _appState.SelectedGroupIds.Contains(g.Id),
                Url = g.Url,
                Cidade = g.Cidade ?? ""
            };
            // Each row's handler writes its checkbox state into AppState as the user toggles it;
            // this is the only path from a checkbox to the shared selection.
            row.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(GroupRow.IsSelected))
                {
                    if (row.IsSelected) _appState.SelectedGroupIds.Add(row.Id);
                    else _appState.SelectedGroupIds.Remove(row.Id);
                    OnPropertyChanged(nameof(SelectedCount));
                }
            };
            Groups.Add(row);
        }
        // Both counters are computed properties, so the view is told to re-read them after the
        // rebuild.
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(TotalCount));
    }

    [RelayCommand]
    private void NewGroup()
    {
        EditId = 0;
        // Clears the text fields in one chained assignment; Status is not part of the form, and
        // new groups always start as Pendente.
        EditNome = EditUrl = EditCategoria = EditCidade = EditObservacoes = "";
        EditAutorizado = true;
        EditLimiteIndividual = null;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task EditGroupAsync(GroupRow row)
    {
        if (row == null) return;
        // The row only carries display fields, so the full record is fetched to fill Categoria,
        // Observacoes, Autorizado and the limit.
        var g = await _groupRepo.GetByIdAsync(row.Id);
        if (g == null) return;
        EditId = g.Id;
        EditNome = g.Nome;
        EditUrl = g.Url;
        EditCategoria = g.Categoria ?? "";
        EditCidade = g.Cidade ?? "";
        EditObservacoes = g.Observacoes ?? "";
        EditAutorizado = g.Autorizado;
        EditLimiteIndividual = g.LimiteIndividual;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveGroupAsync()
    {
        // Name and URL are the only required fields; the form stays open so the user can correct
        // them.
        if (string.IsNullOrWhiteSpace(EditNome) || string.IsNullOrWhiteSpace(EditUrl))
        {
            StatusMessage = "Nome e URL são obrigatórios.";
            return;
        }

        if (EditId == 0)
        {
            await _groupRepo.InsertAsync(new GroupInfo
            {
                Nome = EditNome.Trim(),
                Url = EditUrl.Trim(),
                Categoria = string.IsNullOrWhiteSpace(EditCategoria) ? null : EditCategoria.Trim(),
                Cidade = string.IsNullOrWhiteSpace(EditCidade) ? null : EditCidade.Trim(),
                Observacoes = string.IsNullOrWhiteSpace(EditObservacoes) ? null : EditObservacoes.Trim(),
                Autorizado = EditAutorizado,
                LimiteIndividual = EditLimiteIndividual,
                Status = GroupStatus.Pendente
            });
            StatusMessage = "Grupo adicionado.";
        }
        else
        {
            // Update path: only form-backed fields are overwritten, so Status, Ativo and the
            // publish date keep their stored values; if the group is gone, nothing is saved but
            // the form still closes.
            var g = await _groupRepo.GetByIdAsync(EditId);
            if (g != null)
            {
                g.Nome = EditNome.Trim();
                g.Url = EditUrl.Trim();
                g.Categoria = string.IsNullOrWhiteSpace(EditCategoria) ? null : EditCategoria.Trim();
                g.Cidade = string.IsNullOrWhiteSpace(EditCidade) ? null : EditCidade.Trim();
                g.Observacoes = string.IsNullOrWhiteSpace(EditObservacoes) ? null : EditObservacoes.Trim();
                g.Autorizado = EditAutorizado;
                g.LimiteIndividual = EditLimiteIndividual;
                await _groupRepo.UpdateAsync(g);
                StatusMessage = "Grupo atualizado.";
            }
        }

        IsEditing = false;
        await LoadAsync();
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        StatusMessage = "";
    }

    [RelayCommand]
    private async Task DeleteGroupAsync(GroupRow row)
    {
        if (row == null) return;
        await _groupRepo.DeleteAsync(row.Id);
        _appState.SelectedGroupIds.Remove(row.Id);
        await LoadAsync();
        StatusMessage = "Grupo removido.";
    }

    [RelayCommand]
    private async Task ImportCsvAsync()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Importar grupos de arquivo CSV",
            Filter = "Arquivos CSV|*.csv|Todos|*.*"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            var lines = await File.ReadAllLinesAsync(dialog.FileName);
            var groups = new List<GroupInfo>();
            // The first line is always treated as a header; expected columns are name, url, then
            // optional category and city.
            foreach (var line in lines.Skip(1)) // skip header
            {
                // Fields are split on every comma, and the surrounding spaces and quotes are then
                // trimmed off each one.
                var parts = line.Split(',');
                // Lines with fewer than two fields, blank lines included, are skipped without a
                // message.
                if (parts.Length >= 2)
                {
                    groups.Add(new GroupInfo
                    {
                        Nome = parts[0].Trim().Trim('"'),
                        Url = parts[1].Trim().Trim('"'),
                        Categoria = parts.Length > 2 ? parts[2].Trim().Trim('"') : null,
                        Cidade = parts.Length > 3 ? parts[3].Trim().Trim('"') : null,
                        Autorizado = true,
                        Status = GroupStatus.Pendente
                    });
                }
            }

            if (groups.Count > 0)
            {
                // CSV rows are not compared with stored URLs, so repeated imports can create
                // duplicates.
                await _groupRepo.InsertBulkAsync(groups);
                await LoadAsync();
                StatusMessage = $"{groups.Count} grupo(s) importado(s).";
            }
            else
            {
                StatusMessage = "Nenhum grupo válido encontrado no arquivo.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Erro ao importar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var g in Groups)
        {
            // Setting IsSelected already fires the row handler that adds the id; the count
            // notification below refreshes the footer once after the loop.
            g.IsSelected = true;
            _appState.SelectedGroupIds.Add(g.Id);
        }
        OnPropertyChanged(nameof(SelectedCount));
    }

    [RelayCommand]
    private void DeselectAll()
    {
        foreach (var g in Groups)
        {
            g.IsSelected = false;
            _appState.SelectedGroupIds.Remove(g.Id);
        }
        OnPropertyChanged(nameof(SelectedCount));
    }

    public void SyncSelectedToAppState()
    {
        foreach (var g in Groups)
        {
            if (g.IsSelected) _appState.SelectedGroupIds.Add(g.Id);
            else _appState.SelectedGroupIds.Remove(g.Id);
        }
    }

    [RelayCommand]
    private async Task SetStatusAsync(string statusStr)
    {
        // An unrecognized status name makes the command do nothing and leaves the status message
        // unchanged.
        if (!Enum.TryParse<GroupStatus>(statusStr, out var status)) return;
        // Only checked rows in the current list are updated, one repository call per row.
        foreach (var g in Groups.Where(g => g.IsSelected))
            await _groupRepo.UpdateStatusAsync(g.Id, status);
        await LoadAsync();
        StatusMessage = $"Status atualizado para {status}.";
    }

    [RelayCommand]
    private void FilterBy(string statusStr)
    {
        // An empty argument clears the filter; otherwise, the name must match a GroupStatus
        // member.
        FilterStatus = string.IsNullOrEmpty(statusStr) ? null : Enum.Parse<GroupStatus>(statusStr);
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task ClearAllGroupsAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            $"Excluir TODOS os {Groups.Count} grupos cadastrados?\nIsso permite reimportar do zero.",
            "Confirmar exclusão total",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Deletes only the rows currently listed, so an active search or filter limits what is
        // removed; the dialog count uses the same list.
        foreach (var g in Groups.ToList())
            await _groupRepo.DeleteAsync(g.Id);
        _appState.SelectedGroupIds.ExceptWith(Groups.Select(g => g.Id));

        await LoadAsync();
        StatusMessage = "Todos os grupos removidos. Reimporte quando quiser.";
    }

    // ----- Search on Facebook -----

    public ObservableCollection<SearchResultRow> SearchResults { get; } = new();
    public List<string> SearchTipoOptions { get; } = new() { "Qualquer", "Compra e venda", "Discussão" };
    public int SearchResultsCount => SearchResults.Count;

    // Debounce: dispara busca automática enquanto o usuário digita/consulta, sem travar a UI.
    private DispatcherTimer? _fbSearchDebounce;

    private void AgendarBuscaFacebook()
    {
        // The 1200 ms timer is created on first use; stopping it restarts the wait on each change.
        _fbSearchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        _fbSearchDebounce.Stop();
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // this runs.
        _fbSearchDebounce.Tick -= OnFbDebounceTick;
        _fbSearchDebounce.Tick += OnFbDebounceTick;
        // Terms shorter than three characters after trimming leave the timer stopped, which also
        // cancels any search that was pending.
        if (FbSearchTerm.Trim().Length < 3) return;
        _fbSearchDebounce.Start();
    }

    private void OnFbDebounceTick(object? sender, EventArgs e)
    {
        // Stopped first so each pause in typing fires at most one search; the search is also
        // skipped while a previous one is still running.
        _fbSearchDebounce?.Stop();
        if (!IsSearching && SearchOnFacebookCommand.CanExecute(null))
            SearchOnFacebookCommand.Execute(null);
    }

    partial void OnFbSearchTermChanged(string value) => AgendarBuscaFacebook();
    /// <summary>
    /// Changing the type only re-runs a search when there is already a term to search for.
    /// </summary>
    partial void OnFbSearchTipoChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(FbSearchTerm))
            AgendarBuscaFacebook();
    }

    [RelayCommand]
    private async Task SearchOnFacebookAsync()
    {
        if (string.IsNullOrWhiteSpace(FbSearchTerm))
        {
            StatusMessage = "Digite uma descrição para buscar (ex: vendas de carros em BH).";
            return;
        }

        if (!_publisher.IsInitialized)
        {
            var fbWindow = new FacebookWindow(_publisher, _appState);
            fbWindow.Show();
            StatusMessage = "Faça login na janela do Facebook. Depois clique em Buscar novamente.";
            return;
        }

        // Maps the displayed type to the category text passed to the publisher; Qualquer sends
        // null, meaning no category.
        var categoria = FbSearchTipo switch
        {
            "Compra e venda" => "compra e venda",
            "Discussão" => "discussão",
            _ => null
        };

        IsSearching = true;
        StatusMessage = "Buscando grupos no Facebook... (pode levar alguns segundos)";
        // Previous results are cleared before the request, so a failed search leaves the list
        // empty.
        SearchResults.Clear();
        OnPropertyChanged(nameof(SearchResultsCount));

        try
        {
            var result = await _publisher.SearchGroupsByTermAsync(FbSearchTerm, categoria);

            if (!result.Success)
            {
                StatusMessage = result.Message;
                return;
            }

            // Results are flagged, not removed, when their URL is already stored, so the user
            // still sees them but cannot import them.
            var existing = (await _groupRepo.GetAllAsync()).Select(g => g.Url).ToHashSet();

            // Results without a URL are dropped, and the rest are sorted by parsed member count,
            // largest first; results whose count cannot be read sort last with 0.
            foreach (var g in result.Groups
                .Where(g => !string.IsNullOrWhiteSpace(g.url))
                .Select(g => new SearchResultRow
                {
                    Nome = g.nome,
                    Url = g.url,
                    Membros = g.membros,
                    MembrosNum = ParseMembros(g.membros),
                    JaCadastrado = existing.Contains(g.url),
                    IsSelected = false
                })
                .OrderByDescending(r => r.MembrosNum)
                .ToList())
            {
                SearchResults.Add(g);
            }
            OnPropertyChanged(nameof(SearchResultsCount));
            StatusMessage = SearchResults.Count > 0
                ? $"{SearchResults.Count} grupo(s) encontrado(s). Marque os que quiser e clique em Importar. ⚠ Entre nos grupos manualmente no Facebook, aos poucos, antes de publicar."
                : "Nenhum grupo encontrado. Tente outra descrição.";
        }
        finally
        {
            // Runs on every exit, including the early return on failure, so automatic searches are
            // not blocked afterwards.
            IsSearching = false;
        }
    }

    [RelayCommand]
    private async Task ImportSelectedFromSearchAsync()
    {
        // Already registered results are excluded even if checked, so an import never re-inserts a
        // known URL.
        var marcados = SearchResults.Where(r => r.IsSelected && !r.JaCadastrado).ToList();
        if (marcados.Count == 0)
        {
            StatusMessage = "Marque ao menos um grupo (não cadastrado) para importar.";
            return;
        }

        // Search finds are stored unauthorized with Status Pendente; Categoria keeps the displayed
        // type label, or null for Qualquer.
        var novos = marcados.Select(r => new GroupInfo
        {
            Nome = r.Nome,
            Url = r.Url,
            Autorizado = false,
            Status = GroupStatus.Pendente,
            Ativo = true,
            Categoria = FbSearchTipo == "Qualquer" ? null : FbSearchTipo
        }).ToList();

        await _groupRepo.InsertBulkAsync(novos);

        // Mark them as already registered so re-running search doesn't offer them again.
        foreach (var r in marcados)
        {
            // The rows stay in the results list but can no longer be imported, and their
            // checkboxes are cleared.
            r.JaCadastrado = true;
            r.IsSelected = false;
        }

        await LoadAsync();
        StatusMessage = $"{novos.Count} grupo(s) importado(s) como Pendente. ⚠ Entre neles manualmente no Facebook e marque como autorizado antes de publicar.";
    }

    /// <summary>
    /// Turns Facebook's member text into a number for sorting, and returns 0 whenever no number can
    /// be read.
    /// </summary>
    private static long ParseMembros(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0;
        var t = texto.ToLowerInvariant();

        double multiplicador = 1;
        // Thousands are detected through "mil" (but not "milhão"/"milhões"), a digit followed by k,
        // or " k"; millions through "milh", a digit followed by m, or " m ". The thousands check
        // runs first.
        if ((t.Contains("mil") && !t.Contains("milh")) || System.Text.RegularExpressions.Regex.IsMatch(t, @"\dk\b") || t.Contains(" k"))
            multiplicador = 1_000;
        else if (t.Contains("milh") || System.Text.RegularExpressions.Regex.IsMatch(t, @"\dm\b") || t.Contains(" m "))
            multiplicador = 1_000_000;

        // Takes the first number with at most one separator group; for example, "178 mil membros"
        // gives "178" and multiplier 1000, so the result is 178000.
        var match = System.Text.RegularExpressions.Regex.Match(t, @"[\d]+([.,]\d+)?");
        if (!match.Success) return 0;

        var numero = match.Value;
        double valor;
        if (multiplicador > 1)
        {
            // "178 mil" -> 178 ; "1,678 mil" -> 1.678 (vírgula é casa decimal). Mantém como número real.
            numero = numero.Replace(',', '.');
            // With a suffix, the comma becomes a decimal point: "2,5m membros" gives 2.5 ×
            // 1,000,000 = 2500000.
            if (!double.TryParse(numero, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valor)) return 0;
        }
        else
        {
            // sem sufixo: remove separadores bem como inteiro (ex: "1.252" -> 1252, "1,252" -> 1252)
            numero = numero.Replace(".", "").Replace(",", "");
            // Only digits remain here, so the current culture does not affect the parse.
            if (!double.TryParse(numero, out valor)) return 0;
        }

        // The cast truncates fractional members, so "1,2345 mil" gives 1234.
        return (long)(valor * multiplicador);
    }
}
