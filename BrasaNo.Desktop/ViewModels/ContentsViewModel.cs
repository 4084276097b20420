/*
 * Backs the content editing screen by keeping a list of the active campaign's posts and a set of
 * edit fields that the view binds to. Every load, save, duplicate and delete first resolves the
 * campaign through EnsureActiveCampaignAsync, which stores it in the shared AppState, so content
 * always belongs to a campaign, even on first run. New, Edit and selecting an item copy a Content
 * into the edit fields. SaveAsync copies them back, inserting when Selected is null and updating
 * otherwise, then reloads the list. Any change to the text recomputes the character count and a
 * preview rendered with sample variable values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using BrasaNo.Desktop.Services;
using BrasaNo.Data;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class ContentsViewModel : ViewModelBase
{
    private readonly IContentRepository _contentRepo;
    private readonly ICampaignRepository _campaignRepo;
    private readonly AppState _appState;
    /// <summary>
    /// Used here to open a connection for the direct child-row deletes in DeleteAsync.
    /// </summary>
    private readonly DatabaseContext _dbContext;

    public override string Title => "Conteúdos";

    /// <summary>
    /// Holds the active campaign's contents; LoadAsync clears and refills it, and DeleteAsync
    /// removes items from it directly.
    /// </summary>
    public ObservableCollection<Content> Contents { get; } = new();
    /// <summary>
    /// Filled once in the constructor with the placeholder strings the InsertVariable command
    /// appends.
    /// </summary>
    public ObservableCollection<string> AvailableVariables { get; } = new();

    // Edit fields
    [ObservableProperty] private Content? _selected;
    [ObservableProperty] private string _editTitulo = "";
    [ObservableProperty] private string _editTexto = "";
    [ObservableProperty] private string _editLink = "";
    [ObservableProperty] private string _editTituloAnuncio = "";
    [ObservableProperty] private string _editPreco = "";
    [ObservableProperty] private int _characterCount;
    [ObservableProperty] private string _previewText = "";
    [ObservableProperty] private bool _isEditing;

    /// <summary>
    /// Working list of media for the item being edited; SaveAsync stores a snapshot of it via
    /// ToList, not the collection itself.
    /// </summary>
    public ObservableCollection<ContentMedia> EditMedia { get; } = new();

    [ObservableProperty] private string _statusMessage = "";

    public ContentsViewModel(IContentRepository contentRepo, ICampaignRepository campaignRepo, AppState appState, DatabaseContext dbContext)
    {
        _contentRepo = contentRepo;
        _campaignRepo = campaignRepo;
        _appState = appState;
        _dbContext = dbContext;

        foreach (var v in VariableResolver.Available)
            AvailableVariables.Add(v.Variavel);

        // Auto-start in edit mode with empty fields
        IsEditing = true;
        // The load is started without awaiting, so the constructor returns before Contents is
        // filled.
        _ = LoadAsync();
    }

    /// <summary>
    /// Resolves the campaign in three steps: the one cached in AppState, else the first one the
    /// repository returns, else a newly inserted draft campaign. The result is cached in AppState,
    /// so later calls return at the first check.
    /// </summary>
    private async Task<Campaign> EnsureActiveCampaignAsync()
    {
        if (_appState.ActiveCampaign != null)
            return _appState.ActiveCampaign;

        // Auto-create a default campaign if none exists
        var campaigns = await _campaignRepo.GetAllAsync();
        var campaign = campaigns.FirstOrDefault();
        if (campaign == null)
        {
            campaign = new Campaign { Nome = "Campanha padrão", Estado = CampaignState.Rascunho };
            await _campaignRepo.InsertAsync(campaign);
        }
        _appState.ActiveCampaign = campaign;
        return campaign;
    }

    /// <summary>
    /// Clears before fetching, so the list is empty while the query runs and ends up holding
    /// exactly the repository's contents for the campaign.
    /// </summary>
    private async Task LoadAsync()
    {
        var campaign = await EnsureActiveCampaignAsync();

        Contents.Clear();
        var items = await _contentRepo.GetByCampaignAsync(campaign.Id);
        foreach (var c in items)
            Contents.Add(c);
    }

    [RelayCommand]
    private void New()
    {
        // Selected is cleared first; OnSelectedChanged ignores null, so the edit fields must be
        // reset explicitly below.
        Selected = null;
        EditTitulo = "";
        EditTexto = "";
        EditLink = "";
        EditTituloAnuncio = "";
        EditPreco = "";
        EditMedia.Clear();
        IsEditing = true;
        StatusMessage = "";
    }

    [RelayCommand]
    private void Edit(Content? content)
    {
        // A null argument does nothing, leaving the current edit state untouched.
        if (content == null) return;

        Selected = content;
        EditTitulo = content.TituloInterno;
        EditTexto = content.Texto;
        EditLink = content.Link ?? "";
        EditTituloAnuncio = content.TituloAnuncio ?? "";
        EditPreco = content.Preco ?? "";

        EditMedia.Clear();
        foreach (var m in content.Midias)
            EditMedia.Add(m);

        IsEditing = true;
        StatusMessage = "";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The internal title is the only required field; the rest may be blank.
        if (string.IsNullOrWhiteSpace(EditTitulo))
        {
            StatusMessage = "Informe um título interno.";
            return;
        }

        var campaign = await EnsureActiveCampaignAsync();

        // A null Selected marks a new item; otherwise the selected Content object itself is
        // modified and updated.
        if (Selected == null)
        {
            // New content
            var newContent = new Content
            {
                CampaignId = campaign.Id,
                TituloInterno = EditTitulo.Trim(),
                Texto = EditTexto,
                Link = string.IsNullOrWhiteSpace(EditLink) ? null : EditLink.Trim(),
                TituloAnuncio = string.IsNullOrWhiteSpace(EditTituloAnuncio) ? null : EditTituloAnuncio.Trim(),
                Preco = string.IsNullOrWhiteSpace(EditPreco) ? null : EditPreco.Trim(),
                Ordem = Contents.Count,
                Midias = EditMedia.ToList()
            };
            // Ordem is set to the current count, so with 3 loaded items the new one gets Ordem 3
            // and sorts after them. Blank optional fields are stored as null; Texto is kept
            // untrimmed.
            await _contentRepo.InsertAsync(newContent);
        }
        else
        {
            Selected.TituloInterno = EditTitulo.Trim();
            Selected.Texto = EditTexto;
            Selected.Link = string.IsNullOrWhiteSpace(EditLink) ? null : EditLink.Trim();
            Selected.TituloAnuncio = string.IsNullOrWhiteSpace(EditTituloAnuncio) ? null : EditTituloAnuncio.Trim();
            Selected.Preco = string.IsNullOrWhiteSpace(EditPreco) ? null : EditPreco.Trim();
            Selected.Midias = EditMedia.ToList();
            await _contentRepo.UpdateAsync(Selected);
        }

        IsEditing = false;
        StatusMessage = "Conteúdo salvo.";
        // Reloading refreshes Contents from the repository so the list shows the saved values.
        await LoadAsync();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only leaves edit mode; the edit fields keep their values until New, Edit or a selection
        // replaces them.
        IsEditing = false;
        StatusMessage = "";
    }

    [RelayCommand]
    private async Task DuplicateAsync(Content? content)
    {
        if (content == null) return;

        var campaign = await EnsureActiveCampaignAsync();

        // The copy gets new ContentMedia objects holding the same file paths, kinds and orders,
        // and goes to the end of the list via Ordem.
        var duplicate = new Content
        {
            CampaignId = campaign.Id,
            TituloInterno = content.TituloInterno + " (cópia)",
            Texto = content.Texto,
            Link = content.Link,
            TituloAnuncio = content.TituloAnuncio,
            Preco = content.Preco,
            Ordem = Contents.Count,
            Midias = content.Midias.Select(m => new ContentMedia
            {
                CaminhoLocal = m.CaminhoLocal,
                Tipo = m.Tipo,
                Ordem = m.Ordem
            }).ToList()
        };

        await _contentRepo.InsertAsync(duplicate);
        await LoadAsync();
        StatusMessage = "Conteúdo duplicado.";
    }

    [RelayCommand]
    private async Task DeleteAsync(Content? content)
    {
        if (content == null) return;

        var result = MessageBox.Show(
            $"Excluir o conteúdo \"{content.TituloInterno}\"?\n\nItens da fila associados também serão removidos.",
            "Confirmar exclusão",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Any answer other than Yes, including closing the dialog, cancels the delete.
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // Capture ID before clearing selection
            var contentId = content.Id;

            // Clear selection first to avoid binding issues
            Selected = null;
            EditTitulo = "";
            EditTexto = "";
            EditLink = "";
            EditTituloAnuncio = "";
            EditPreco = "";
            EditMedia.Clear();

            // Remove from the collection directly (no reload needed — avoids collection replacement)
            Contents.Remove(content);

            // Delete children via raw SQL to avoid FK constraint issues
            using var conn = _dbContext.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Both statements run in one command with the same @id, removing queue and report rows
            // before the content itself is deleted below.
            cmd.CommandText = "DELETE FROM queue_items WHERE content_id = @id; DELETE FROM publish_reports WHERE content_id = @id;";
            cmd.Parameters.AddWithValue("@id", contentId);
            cmd.ExecuteNonQuery();

            await _contentRepo.DeleteAsync(contentId);
            StatusMessage = "Conteúdo excluído.";
        }
        catch (Exception ex)
        {
            // A failure leaves the item already removed from Contents; only the status message
            // reports the error.
            StatusMessage = $"Erro ao excluir: {ex.Message}";
        }
    }

    [RelayCommand]
    private void AddImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar imagem(ns)",
            Filter = "Imagens|*.jpg;*.jpeg;*.png;*.gif;*.bmp|Todos os arquivos|*.*",
            Multiselect = true
        };

        // ShowDialog returns a nullable bool, so only an explicit OK adds files.
        if (dialog.ShowDialog() == true)
        {
            foreach (var file in dialog.FileNames)
            {
                // Ordem is the count before adding, so items are numbered in sequence. Picking
                // three files into an empty list gives Imagem 0, Album 1, Album 2.
                EditMedia.Add(new ContentMedia
                {
                    CaminhoLocal = file,
                    Tipo = EditMedia.Count > 0 ? MediaKind.Album : MediaKind.Imagem,
                    Ordem = EditMedia.Count
                });
            }

            // Update kind if there are now 2+ images
            if (EditMedia.Count > 1)
            {
                // With two or more items every kind becomes Album, which also turns the first
                // Imagem in the example into an Album.
                foreach (var m in EditMedia)
                    m.Tipo = MediaKind.Album;
            }
        }
    }

    [RelayCommand]
    private void RemoveMedia(ContentMedia? media)
    {
        if (media != null)
            EditMedia.Remove(media);
    }

    [RelayCommand]
    private void InsertVariable(string? variable)
    {
        // The placeholder is appended to the end of the text rather than at a cursor position, and
        // this triggers OnEditTextoChanged.
        if (!string.IsNullOrEmpty(variable))
            EditTexto += variable;
    }

    /// <summary>
    /// Runs when the list selection changes. It loads the same fields Edit does but leaves
    /// IsEditing as it is.
    /// </summary>
    partial void OnSelectedChanged(Content? value)
    {
        if (value == null) return;

        // When an item is clicked, load it for editing
        EditTitulo = value.TituloInterno;
        EditTexto = value.Texto;
        EditLink = value.Link ?? "";
        EditTituloAnuncio = value.TituloAnuncio ?? "";
        EditPreco = value.Preco ?? "";

        EditMedia.Clear();
        foreach (var m in value.Midias)
            EditMedia.Add(m);
    }

    partial void OnEditTextoChanged(string value)
    {
        // Counts the raw text, placeholders included, not the resolved preview.
        CharacterCount = value.Length;
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The preview uses fixed sample values for group and city, and the current time for the
        // date at each edit.
        var ctx = new VariableContext
        {
            NomeGrupo = "Exemplo de Grupo",
            Cidade = "Uberlândia",
            Data = DateTime.Now
        };
        PreviewText = VariableResolver.Resolve(EditTexto, ctx);
    }
}
