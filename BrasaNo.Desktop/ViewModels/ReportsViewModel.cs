/*
 * Loads publication reports from the repository into an observable list, filtered by optional date
 * bounds and an outcome from ResultOptions, and keeps TotalCount equal to the rows loaded. The
 * filter, clear-filter and clear-history commands all end by calling LoadAsync, so the list is
 * rebuilt rather than patched. Exports write the rows currently loaded, so they follow the active
 * filter.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class ReportsViewModel : ViewModelBase
{
    private readonly IReportRepository _reportRepo;

    public override string Title => "Relatórios";

    public ObservableCollection<PublishReport> Reports { get; } = new();
    [ObservableProperty] private DateTime? _filterFrom;
    [ObservableProperty] private DateTime? _filterTo;
    [ObservableProperty] private string _filterResult = "Todos";
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private string _statusMessage = "";

    public ObservableCollection<string> ResultOptions { get; } = new()
    {
        "Todos", "Sucesso", "Erro", "Pulado", "AguardandoUsuario"
    };

    public ReportsViewModel(IReportRepository reportRepo)
    {
        _reportRepo = reportRepo;
        // Starts the first unfiltered load; the constructor does not wait for it to finish.
        LoadAsync();
    }

    private PublishResult? ParseResultFilter()
    {
        if (FilterResult == "Todos") return null;
        // For example "Pulado" parses to the PublishResult member of that name.
        return Enum.Parse<PublishResult>(FilterResult);
    }

    /// <summary>
    /// Raised by each LoadAsync; a load that finds it changed after its search leaves the list to
    /// the newer one, so overlapping loads do not both append rows.
    /// </summary>
    private int _loadVersion;

    private async Task LoadAsync()
    {
        var version = ++_loadVersion;
        // Clearing first keeps rows from the previous search out of the new result.
        Reports.Clear();
        // Picker dates are local times and are converted to UTC before the search. "Até" is the
        // last day included, so its bound is the start of the next day.
        var rows = await _reportRepo.SearchAsync(
            FilterFrom?.ToUniversalTime(),
            FilterTo?.Date.AddDays(1).ToUniversalTime(),
            null, null, ParseResultFilter());
        if (version != _loadVersion) return;
        // Stored in UTC, shown in local time like the Painel; the exports keep it, as ToLocalTime
        // leaves a local time as it is.
        foreach (var r in rows) { r.Timestamp = r.Timestamp.ToLocalTime(); Reports.Add(r); }
        // Counts only the rows just loaded, so it reflects the filtered result.
        TotalCount = Reports.Count;
    }

    [RelayCommand] private async Task ApplyFilterAsync() => await LoadAsync();

    [RelayCommand]
    private async Task ClearFilterAsync()
    {
        FilterFrom = null;
        FilterTo = null;
        FilterResult = "Todos";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar relatório em CSV",
            Filter = "Arquivo CSV|*.csv",
            FileName = $"relatorio_brasano_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        var csv = ReportExporter.ToCsv(Reports.ToList());
        await File.WriteAllTextAsync(dialog.FileName, csv, Encoding.UTF8);
        StatusMessage = $"Exportado: {Path.GetFileName(dialog.FileName)}";
    }

    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar relatório (HTML/PDF)",
            Filter = "Documento HTML|*.html",
            FileName = $"relatorio_brasano_{DateTime.Now:yyyyMMdd_HHmm}.html"
        };
        if (dialog.ShowDialog() != true) return;
        var html = ReportExporter.ToHtml(Reports.ToList(), "Relatório de Publicações — BrasaNo Desktop PRO");
        await File.WriteAllTextAsync(dialog.FileName, html, Encoding.UTF8);
        StatusMessage = $"Exportado: {Path.GetFileName(dialog.FileName)}. Abra no navegador e use 'Imprimir > Salvar como PDF'.";
        // Opens the saved page with the default handler for .html files; if that launch throws,
        // the error is ignored and the saved file stays.
        try { Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true }); } catch { }
    }

    [RelayCommand]
    private async Task OpenConfirmationAsync(PublishReport? report)
    {
        // Does nothing for a report without a confirmation link.
        if (report?.UrlConfirmacao is null) return;
        try { Process.Start(new ProcessStartInfo(report.UrlConfirmacao) { UseShellExecute = true }); } catch { StatusMessage = "Não foi possível abrir o link."; }
    }

    [RelayCommand]
    private async Task ClearReportsAsync()
    {
        // Only an explicit Yes deletes anything; any other answer leaves the history as it is.
        if (System.Windows.MessageBox.Show(
            "Tem certeza que deseja apagar TODOS os relatórios? Esta ação não pode ser desfeita.",
            "Confirmar limpeza",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
        {
            await _reportRepo.ClearAsync(null);
            // Reloading brings the list and TotalCount in line with what the repository now holds.
            await LoadAsync();
            StatusMessage = "Relatórios limpos.";
        }
    }
}
