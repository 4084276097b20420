/*
 * Backs the licence page: it shows the cached licence, activates a key, starts or checks a trial
 * and deactivates this device through ILicenseService. Each answer goes to StatusMessage, and the
 * licence state and plan that the shell shows are written to AppState.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class LicenseViewModel : ViewModelBase
{
    private readonly ILicenseService _license;
    private readonly AppState _appState;

    public override string Title => "Licença";

    /// <summary>
    /// Starts from the cached licence, is replaced on a successful activation or trial start, and
    /// is set to null on deactivation.
    /// </summary>
    [ObservableProperty] private LicenseInfo? _info;
    [ObservableProperty] private string _key = "";
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _statusMessage = "";

    public LicenseViewModel(ILicenseService license, AppState appState)
    {
        _license = license;
        _appState = appState;
        // Navigation rebuilds this view model on every visit, so the cached info is read again
        // each time the page opens.
        Info = _license.GetCachedInfo();
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        // Whitespace-only input counts as missing, and each value is trimmed before it is sent.
        // The phone is not required.
        if (string.IsNullOrWhiteSpace(Key) || string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "Informe a chave, o nome e o e-mail.";
            return;
        }
        var result = await _license.ActivateAsync(Key.Trim(), Name.Trim(), Email.Trim());
        Apply(result, "Licença ativada.");
    }

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        if (string.IsNullOrWhiteSpace(Name) || string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "Informe o nome e o e-mail.";
            return;
        }
        // The phone is optional; an empty field goes out as an empty string.
        var result = await _license.StartTrialAsync(Name.Trim(), Email.Trim(), Phone.Trim());
        Apply(result, "Período de teste iniciado.");
    }

    [RelayCommand]
    private async Task CheckTrialAsync()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            StatusMessage = "Informe o e-mail.";
            return;
        }
        var result = await _license.CheckTrialAsync(Email.Trim());
        // Message is preferred. For example, a reply with an empty Message and the Status
        // "TRIAL_ALREADY_USED" shows that status. Checking a trial changes neither Info nor
        // AppState.
        StatusMessage = string.IsNullOrEmpty(result.Message) ? result.Status : result.Message;
    }

    [RelayCommand]
    private async Task DeactivateAsync()
    {
        // Any answer other than Yes, including closing the box, cancels.
        if (MessageBox.Show("Desativar a licença neste computador?", "Confirmar",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await _license.DeactivateAsync();
        // The local state is cleared only after DeactivateAsync returns. If it throws, the
        // exception propagates and nothing here changes.
        Info = null;
        _appState.LicenseState = LicenseState.NaoAtivada;
        _appState.LicensePlan = "";
        StatusMessage = "Licença desativada neste computador.";
    }

    /// <summary>
    /// A failed activation or trial start leaves the shown state as it was.
    /// </summary>
    private void Apply(LicenseActivationResult result, string success)
    {
        // Both Success and a non-null Info are required. A success without Info is handled as a
        // failure and shows the fallback message.
        if (!result.Success || result.Info is null)
        {
            StatusMessage = result.ErrorMessage ?? "Falha na ativação.";
            return;
        }
        Info = result.Info;
        _appState.LicenseState = result.Info.Estado;
        // The shell shows the plan as "Plano " followed by the plan value.
        _appState.LicensePlan = $"Plano {result.Info.Plano}";
        StatusMessage = success;
    }
}
