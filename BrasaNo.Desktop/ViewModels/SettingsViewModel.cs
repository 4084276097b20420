/*
 * Backs a settings screen: it holds the options, shows messages through StatusMessage, and runs
 * commands for backup, restore and updates. LoadAsync starts in the constructor and reads each
 * option from ISettingsRepository under a string key. SaveAsync writes them back in the same
 * string form and then sets the per-user Windows Run registry entry. Backup, restore, clearing the
 * WebView2 profile and opening the data folder all work on paths derived from
 * DatabaseContext.DatabasePath. The update command calls UpdateService in order: check, ask,
 * download with progress, ask again, then launch the installer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core;
using BrasaNo.Core.Abstractions;
using BrasaNo.Data;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsRepository _settings;
    private readonly DatabaseContext _db;
    private readonly ILicenseService _license;
    private readonly Services.UpdateService _updateService;

    /// <summary>
    /// These initial values show until LoadAsync replaces them with the stored ones.
    /// </summary>
    [ObservableProperty] private bool _darkTheme = true;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _notificationsEnabled = true;
    [ObservableProperty] private string _whatsappNumber = "";
    [ObservableProperty] private string _dataFolder = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private string _appVersion = AppInfo.Version;
    [ObservableProperty] private int _minDaysBetweenPosts;

    public override string Title => "Configurações";

    public SettingsViewModel(ISettingsRepository settings, DatabaseContext db, ILicenseService license, Services.UpdateService updateService)
    {
        _settings = settings;
        _db = db;
        _license = license;
        _updateService = updateService;
        // The folder that holds the database file is also the root for the WebView2 profile; a
        // null directory becomes "".
        DataFolder = Path.GetDirectoryName(db.DatabasePath) ?? "";
        // The load is not awaited, so the constructor returns first and the bound properties
        // change once each stored value arrives.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var theme = await _settings.GetAsync("tema");
        // A missing "tema" counts as "escuro", so a new install gets DarkTheme true; any other
        // stored value, such as "claro", gives false.
        DarkTheme = (theme ?? "escuro") == "escuro";
        var startup = await _settings.GetAsync("iniciar_com_windows");
        // Only the exact string "true" turns this on, so a missing value gives false, while a
        // missing "notificacoes" gives true.
        StartWithWindows = startup == "true";
        var notif = await _settings.GetAsync("notificacoes");
        NotificationsEnabled = (notif ?? "true") == "true";
        var wa = await _settings.GetAsync("whatsapp");
        WhatsappNumber = wa ?? "";
        var minDs = await _settings.GetAsync("intervalo_minimo_grupo_dias");
        // A missing or non-numeric value such as "abc" fails TryParse and gives 0.
        MinDaysBetweenPosts = int.TryParse(minDs, out var v) ? v : 0;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Each value is stored in the exact form LoadAsync compares against, so a save followed by
        // a load returns the same state.
        await _settings.SetAsync("tema", DarkTheme ? "escuro" : "claro");
        await _settings.SetAsync("iniciar_com_windows", StartWithWindows ? "true" : "false");
        await _settings.SetAsync("notificacoes", NotificationsEnabled ? "true" : "false");
        await _settings.SetAsync("whatsapp", WhatsappNumber.Trim());
        await _settings.SetAsync("intervalo_minimo_grupo_dias", MinDaysBetweenPosts.ToString());
        // The registry is changed only after all five settings are stored; its error text, if
        // any, replaces the success text.
        StatusMessage = "Configurações salvas.";
        ApplyStartupSetting(StartWithWindows);
    }

    private void ApplyStartupSetting(bool enable)
    {
        try
        {
            // Opening with write access is needed for SetValue and DeleteValue; a missing key
            // returns null and the method does nothing.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;

            if (enable)
            {
                var path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                // The quotes keep a path that contains spaces as one command when Windows runs the
                // entry at sign-in.
                if (path != null) key.SetValue("BrasaNoDesktopPRO", $"\"{path}\"");
            }
            else
            {
                // Passing false means no exception is thrown when the value does not exist.
                key.DeleteValue("BrasaNoDesktopPRO", false);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Não foi possível alterar inicialização automática: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task BackupAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Backup do banco de dados",
            Filter = "Banco SQLite|*.db",
            FileName = $"brasano_backup_{DateTime.Now:yyyyMMdd_HHmm}.db"
        };
        // Cancelling the dialog ends the command with no status change.
        if (dialog.ShowDialog() != true) return;

        try
        {
            // Closing the pooled connections folds the WAL into the database file, which is then
            // copied, overwriting any file already at the chosen name.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Copy(_db.DatabasePath, dialog.FileName, true);
            StatusMessage = $"Backup salvo: {Path.GetFileName(dialog.FileName)}";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro no backup: {ex.Message}";
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task RestoreAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            "Restaurar um backup substituirá TODOS os dados atuais. Continuar?",
            "Confirmar restauração", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecionar backup para restaurar",
            Filter = "Banco SQLite|*.db"
        };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The chosen file replaces the live database file directly, and the status message
            // asks for a restart to use the restored data. Pooled connections are closed first, so
            // none holds the file and no WAL is replayed over it.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Copy(dialog.FileName, _db.DatabasePath, true);
            StatusMessage = "Backup restaurado. Reinicie o aplicativo para aplicar.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro na restauração: {ex.Message}";
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void OpenDataFolder()
    {
        try
        {
            // UseShellExecute lets the shell open the folder path in the file browser rather than
            // run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DataFolder) { UseShellExecute = true });
        }
        catch
        {
            StatusMessage = "Não foi possível abrir a pasta.";
        }
    }

    [RelayCommand]
    private void OpenWhatsapp()
    {
        // Keeps only the digits, so "+12 (34) 5678" becomes "12345678" for the wa.me link.
        var number = new string(WhatsappNumber.Where(char.IsDigit).ToArray());
        if (string.IsNullOrEmpty(number))
        {
            StatusMessage = "Configure o número do WhatsApp primeiro.";
            return;
        }
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo($"https://wa.me/{number}") { UseShellExecute = true });
        }
        catch
        {
            StatusMessage = "Não foi possível abrir o WhatsApp.";
        }
    }

    [RelayCommand]
    private async Task DeleteFacebookSessionAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            "Apagar a sessão do Facebook deste computador?",
            "Confirmar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // The WebView2 profile sits beside the database; deleting it removes the stored browser
        // login, and a missing folder is not an error.
        var profileDir = Path.Combine(Path.GetDirectoryName(_db.DatabasePath) ?? "", "WebView2Profile");
        try
        {
            if (Directory.Exists(profileDir))
                Directory.Delete(profileDir, true);
            StatusMessage = "Sessão do Facebook apagada. Reinicie o aplicativo.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro: {ex.Message}";
        }
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task ResetSettingsAsync()
    {
        var confirm = System.Windows.MessageBox.Show(
            "Redefinir todas as configurações para o padrão?",
            "Confirmar", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // Only these four options are reset here; SaveAsync then stores them and updates the Run
        // registry entry.
        DarkTheme = true;
        StartWithWindows = false;
        NotificationsEnabled = true;
        WhatsappNumber = "";
        // SaveAsync sets its own message, which the next line replaces.
        await SaveAsync();
        StatusMessage = "Configurações redefinidas.";
    }

    [RelayCommand]
    private async Task CheckUpdatesAsync()
    {
        StatusMessage = "Verificando atualizações...";

        var result = await _updateService.CheckForUpdateAsync();
        // An error is shown only when no update is reported; if both an error and an update are
        // present, the flow goes on and offers the update.
        if (!string.IsNullOrEmpty(result.Error) && !result.HasUpdate)
        {
            StatusMessage = result.Error;
            return;
        }

        if (!result.HasUpdate)
        {
            StatusMessage = $"Você está na versão mais recente ({AppVersion}).";
            return;
        }

        var msg = $"Nova versão disponível: {result.AvailableVersion}\n" +
                  $"Versão atual: {result.CurrentVersion}\n\n";
        if (!string.IsNullOrEmpty(result.Changelog))
            msg += $"Novidades:\n{result.Changelog}\n\n";
        if (result.IsRequired)
            msg += "⚠\uFE0F Esta atualização é OBRIGATÓRIA.\n\n";
        msg += "Deseja baixar e instalar agora?";

        var confirm = System.Windows.MessageBox.Show(msg, "Atualização disponível",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information);

        // Declining leaves the update unapplied; only the message differs between required and
        // optional updates.
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = result.IsRequired
                ? "Atualização obrigatória pendente. O app poderá ser bloqueado na próxima abertura."
                : "Atualização disponível (pode instalar depois).";
            return;
        }

        StatusMessage = "Baixando atualização...";
        // Progress<int> is created on the UI thread, so each report runs there and can set
        // StatusMessage; a report of 42 shows "Baixando... 42%".
        var progress = new Progress<int>(p =>
        {
            StatusMessage = $"Baixando... {p}%";
        });

        var dl = await _updateService.DownloadUpdateAsync(result, progress);
        // A result that reports success but has no file path is treated as a failure, and its
        // Error text is used when present.
        if (!dl.Success || dl.FilePath == null)
        {
            StatusMessage = dl.Error ?? "Falha no download.";
            return;
        }

        StatusMessage = "Download concluído. Iniciando instalação...";

        var installConfirm = System.Windows.MessageBox.Show(
            "O download foi concluído e verificado.\n\nO app será fechado para instalar a atualização.\nConfirma?",
            "Instalar atualização", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

        if (installConfirm == System.Windows.MessageBoxResult.Yes)
        {
            // LaunchInstaller receives the downloaded file path; if the user declines, the file
            // stays where it is and its path is shown for a manual run.
            _updateService.LaunchInstaller(dl.FilePath);
        }
        else
        {
            StatusMessage = $"Instalador salvo em: {dl.FilePath}. Execute-o manualmente quando quiser.";
        }
    }
}
