/*
 * Help page model. Its command reads the support number from settings, keeps only the digits and
 * opens a wa.me chat link, or shows a prompt when no number is set.
 */
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core;
using BrasaNo.Core.Abstractions;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class HelpViewModel : ViewModelBase
{
    private readonly ISettingsRepository _settings;
    public override string Title => "Ajuda";

    [ObservableProperty] private string _appVersion = AppInfo.Version;

    public HelpViewModel(ISettingsRepository settings) => _settings = settings;

    [RelayCommand]
    private async Task OpenWhatsappAsync()
    {
        var raw = await _settings.GetAsync("whatsapp") ?? "";
        // Removes every non-digit, e.g. "+1 (555) 010" becomes "1555010", so the link holds only
        // digits.
        var number = new string(raw.Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(number))
        {
            MessageBox.Show("Configure o número do WhatsApp em Configurações primeiro.", "Suporte",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // UseShellExecute hands the URL to the shell's default handler. Any launch failure is
        // swallowed, so nothing is shown.
        try { Process.Start(new ProcessStartInfo($"https://wa.me/{number}") { UseShellExecute = true }); }
        catch { }
    }
}
