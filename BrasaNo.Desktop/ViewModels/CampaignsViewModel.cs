/*
 * Backs the campaigns screen: it lists campaigns from the repository and lets the user create,
 * edit, delete and activate them. Every command that writes to the repository then calls
 * LoadAsync, which rebuilds the list from storage. The active campaign lives in the shared
 * AppState, so LoadAsync can use it to restore the selection and DeleteAsync can clear it. Editing
 * is a two-step flow: Edit copies a campaign into EditName and EditRotation, and SaveEditAsync
 * writes them back.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class CampaignsViewModel : ViewModelBase
{
    private readonly ICampaignRepository _campaignRepo;
    private readonly AppState _appState;

    public override string Title => "Campanhas";

    public ObservableCollection<Campaign> Campaigns { get; } = new();

    [ObservableProperty]
    private Campaign? _selected;

    [ObservableProperty]
    private string _newName = "";

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editName = "";

    [ObservableProperty]
    private string _editRotation = "Fixa";

    [ObservableProperty]
    private string _statusMessage = "";

    public CampaignsViewModel(ICampaignRepository campaignRepo, AppState appState)
    {
        _campaignRepo = campaignRepo;
        _appState = appState;
        // The constructor does not wait for the load, so the list starts empty and fills in once
        // the repository returns.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The list is cleared before the fetch so it never holds duplicate entries.
        Campaigns.Clear();
        var all = await _campaignRepo.GetAllAsync();
        foreach (var c in all)
            Campaigns.Add(c);

        // The selection is matched by Id instead of by reference, so the active campaign is found
        // again after the list is rebuilt.
        if (_appState.ActiveCampaign is not null)
            Selected = Campaigns.FirstOrDefault(c => c.Id == _appState.ActiveCampaign.Id);
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        var name = NewName.Trim();
        // Trimming happens first, so input made only of spaces such as "   " is rejected here.
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusMessage = "Informe um nome para a campanha.";
            return;
        }

        // New campaigns always start in Rascunho state with Fixa rotation, whatever was chosen
        // before.
        var campaign = new Campaign
        {
            Nome = name,
            Estado = CampaignState.Rascunho,
            Rotacao = ContentRotation.Fixa,
            CriadaEm = DateTime.UtcNow,
        };

        await _campaignRepo.InsertAsync(campaign);
        NewName = "";
        await LoadAsync();
        StatusMessage = $"Campanha \"{name}\" criada.";
    }

    [RelayCommand]
    private void Edit(Campaign campaign)
    {
        if (campaign is null) return;
        Selected = campaign;
        EditName = campaign.Nome;
        // The enum name is stored as a string, and SaveEditAsync parses it back.
        EditRotation = campaign.Rotacao.ToString();
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveEditAsync()
    {
        if (Selected is null) return;

        if (string.IsNullOrWhiteSpace(EditName))
        {
            StatusMessage = "O nome não pode estar vazio.";
            return;
        }

        Selected.Nome = EditName.Trim();
        // Text that is not an enum name, for example "Xyz", falls back to Fixa.
        Selected.Rotacao = Enum.TryParse<ContentRotation>(EditRotation, out var rot)
            ? rot : ContentRotation.Fixa;

        await _campaignRepo.UpdateAsync(Selected);
        IsEditing = false;
        await LoadAsync();
        StatusMessage = "Campanha atualizada.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        StatusMessage = "";
    }

    [RelayCommand]
    private async Task DeleteAsync(Campaign campaign)
    {
        if (campaign is null) return;

        var confirm = MessageBox.Show(
            $"Excluir a campanha \"{campaign.Nome}\"?\nTodos os conteúdos e agendamentos vinculados serão removidos.",
            "Confirmar exclusão", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        // Clicking No or closing the dialog both cancel the delete.
        if (confirm != MessageBoxResult.Yes) return;

        await _campaignRepo.DeleteAsync(campaign.Id);

        // Clearing the active campaign stops AppState from pointing at a campaign that no longer
        // exists.
        if (_appState.ActiveCampaign?.Id == campaign.Id)
            _appState.ActiveCampaign = null;

        await LoadAsync();
        StatusMessage = "Campanha excluída.";
    }

    [RelayCommand]
    private void SetActive(Campaign campaign)
    {
        if (campaign is null) return;
        _appState.ActiveCampaign = campaign;
        Selected = campaign;
        StatusMessage = $"Campanha ativa: {campaign.Nome}";
    }
}
