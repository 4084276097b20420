/*
 * Drives the stories screen: it loads stored stories into Items and wraps each one in a
 * StoryItemVm. Each item's selection changes feed a select-all flag and a count summary. Commands
 * pick images, schedule them in a batch, delete one or many stories, and post one at once. Every
 * command that changes storage ends by reloading the list, and the scheduler's StoriesChanged
 * event runs the same reload on the UI dispatcher. The _atualizandoSelecao flag keeps the
 * select-all handler and the per-item handler from setting each other off.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class StoriesViewModel : ViewModelBase
{
    private readonly IStoryRepository _storyRepo;
    private readonly StoryScheduler _scheduler;
    /// <summary>
    /// This is the "Stories" subfolder of the data folder, created in the constructor; scheduled
    /// copies of images are written here and deleted along with their story.
    /// </summary>
    private readonly string _storiesFolder;

    public override string Title => "Stories";

    public ObservableCollection<StoryItemVm> Items { get; } = new();

    /// <summary>
    /// Holds the source paths from the last file dialog; the list is replaced on each new choice
    /// and cleared after a batch is scheduled.
    /// </summary>
    private readonly List<string> _imagensSelecionadas = new();

    [ObservableProperty] private string _selecaoResumo = "Nenhuma imagem selecionada.";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private DateTime _dataInicio = BrazilTime.Now.Date;
    [ObservableProperty] private int _quantidadeDias = 1;
    [ObservableProperty] private string _horaInicioJanela = "09:00";
    [ObservableProperty] private string _horaFimJanela = "21:00";
    [ObservableProperty] private string _selecaoLoteResumo = "";

    [ObservableProperty] private bool _selecionarTodos;
    [ObservableProperty] private bool _temSelecionados;
    /// <summary>
    /// Set while one selection handler writes to the other side, so select-all and per-item changes
    /// do not trigger each other in a loop.
    /// </summary>
    private bool _atualizandoSelecao;

    public StoriesViewModel(IStoryRepository storyRepo, StoryScheduler scheduler, string dataFolder)
    {
        _storyRepo = storyRepo;
        _scheduler = scheduler;
        _storiesFolder = Path.Combine(dataFolder, "Stories");
        Directory.CreateDirectory(_storiesFolder);
        // The reload goes through the application dispatcher because Items is bound to the view;
        // when there is no current application, nothing runs.
        _scheduler.StoriesChanged += () => System.Windows.Application.Current?.Dispatcher.Invoke(async () => await LoadAsync());
        // The first load is started without awaiting, so the constructor returns before the list
        // is filled.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var all = await _storyRepo.GetAllAsync();
        // Items are rebuilt from scratch on every load, so all checkboxes start unchecked;
        // select-all is reset under the guard so that resetting it does not loop over the items.
        Items.Clear();
        foreach (var s in all)
        {
            var vm = new StoryItemVm(s);
            vm.SelectionChanged += OnItemSelectionChanged;
            Items.Add(vm);
        }
        _atualizandoSelecao = true;
        SelecionarTodos = false;
        _atualizandoSelecao = false;
        AtualizarResumoSelecao();
    }

    partial void OnSelecionarTodosChanged(bool value)
    {
        if (_atualizandoSelecao) return;
        _atualizandoSelecao = true;
        foreach (var item in Items)
            item.IsSelected = value;
        _atualizandoSelecao = false;
        AtualizarResumoSelecao();
    }

    private void OnItemSelectionChanged()
    {
        if (_atualizandoSelecao) return;
        _atualizandoSelecao = true;
        // Select-all turns on only when every item is checked; with an empty list it stays false.
        SelecionarTodos = Items.Count > 0 && Items.All(i => i.IsSelected);
        _atualizandoSelecao = false;
        AtualizarResumoSelecao();
    }

    private void AtualizarResumoSelecao()
    {
        // The count of checked items drives TemSelecionados and the summary text; for example, 3
        // checked items give "3 selecionados" and none gives an empty string.
        int n = Items.Count(i => i.IsSelected);
        TemSelecionados = n > 0;
        SelecaoLoteResumo = n switch
        {
            0 => "",
            1 => "1 selecionado",
            _ => $"{n} selecionados"
        };
    }

    [RelayCommand]
    private void EscolherImagens()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolha uma ou várias imagens (Ctrl/Shift para selecionar mais)",
            Filter = "Imagens|*.jpg;*.jpeg;*.png;*.webp",
            Multiselect = true
        };
        if (dlg.ShowDialog() == true)
        {
            _imagensSelecionadas.Clear();
            // Paths that no longer exist are dropped, so the stored count can be smaller than the
            // number of files picked.
            _imagensSelecionadas.AddRange(dlg.FileNames.Where(File.Exists));
            SelecaoResumo = _imagensSelecionadas.Count == 1
                ? "1 imagem selecionada."
                : $"{_imagensSelecionadas.Count} imagens selecionadas.";
        }
    }

    [RelayCommand]
    private async Task AgendarLoteAsync()
    {
        if (_imagensSelecionadas.Count == 0)
        {
            StatusMessage = "Escolha uma ou mais imagens primeiro.";
            return;
        }
        if (!TimeSpan.TryParse(HoraInicioJanela, out var janelaInicio) ||
            !TimeSpan.TryParse(HoraFimJanela, out var janelaFim))
        {
            StatusMessage = "Horário da janela inválido. Use HH:mm (ex: 09:00).";
            return;
        }
        // An equal window, or one that crosses midnight such as 22:00 to 02:00, is rejected.
        if (janelaFim <= janelaInicio)
        {
            StatusMessage = "A hora fim deve ser maior que a hora início.";
            return;
        }
        if (QuantidadeDias < 1) QuantidadeDias = 1;

        var agoraBr = BrazilTime.Now;
        var rnd = Random.Shared;

        // Candidates are every whole minute from window start to window end inclusive on each day,
        // keeping only minutes later than now; for example, 09:00–21:00 over 2 days gives 2 × 721
        // = 1442 minutes, fewer if today's window has already started.
        var candidatos = new List<DateTime>();
        for (int d = 0; d < QuantidadeDias; d++)
        {
            var dia = DataInicio.Date.AddDays(d);
            for (var t = dia + janelaInicio; t <= dia + janelaFim; t = t.AddMinutes(1))
                if (t > agoraBr) candidatos.Add(t);
        }
        // Each image needs its own minute, so there must be at least as many candidates as images.
        if (candidatos.Count < _imagensSelecionadas.Count)
        {
            StatusMessage = $"A janela é pequena para {_imagensSelecionadas.Count} imagens. Aumente os dias ou a faixa de horário.";
            return;
        }

        // Images are shuffled, then a random set of distinct minutes is taken and sorted, so each
        // image gets a random time and no two images share a minute.
        var imagens = _imagensSelecionadas.OrderBy(_ => rnd.Next()).ToList();
        var horariosEscolhidos = candidatos
            .OrderBy(_ => rnd.Next())
            .Take(imagens.Count)
            .OrderBy(t => t)
            .ToList();

        int ok = 0;
        for (int i = 0; i < imagens.Count; i++)
        {
            var original = imagens[i];
            var agenda = horariosEscolhidos[i];
            // The index suffix keeps names distinct when several files are named within the same
            // millisecond.
            var nomeDestino = $"story_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{i}.jpg";
            var destino = Path.Combine(_storiesFolder, nomeDestino);
            // Any exception while processing or copying skips that image without inserting a
            // record, so ok counts only the stories that were saved.
            try
            {
                var saida = StoryImageProcessor.ProcessTo9x16(original, destino);
                // When the processor returns a path other than the one requested, the original
                // file is copied as-is instead, keeping its own extension.
                if (saida != destino)
                {
                    var ext = Path.GetExtension(original);
                    nomeDestino = $"story_{DateTime.UtcNow:yyyyMMddHHmmssfff}_{i}{ext}";
                    destino = Path.Combine(_storiesFolder, nomeDestino);
                    File.Copy(original, destino, overwrite: true);
                }
            }
            catch { continue; }

            var story = new StoryItem
            {
                CaminhoImagem = destino,
                AgendadoPara = agenda,
                Status = StoryStatus.Agendado,
                CriadoEm = DateTime.UtcNow
            };
            await _storyRepo.InsertAsync(story);
            ok++;
        }

        _imagensSelecionadas.Clear();
        SelecaoResumo = "Nenhuma imagem selecionada.";
        // The last day shown is DataInicio plus QuantidadeDias minus one; for example, starting on
        // day 10 with 3 days reports up to day 12.
        StatusMessage = $"{ok} story(s) agendado(s) aleatoriamente entre {DataInicio:dd/MM} e {DataInicio.AddDays(QuantidadeDias-1):dd/MM}, das {HoraInicioJanela} às {HoraFimJanela}.";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RemoverAsync(StoryItemVm vm)
    {
        if (vm is null) return;
        // The record is deleted before the image file, and any error while deleting the file is
        // ignored, so the story disappears from the list either way.
        await _storyRepo.DeleteAsync(vm.Id);
        try { if (File.Exists(vm.CaminhoImagem)) File.Delete(vm.CaminhoImagem); } catch { }
        await LoadAsync();
    }

    [RelayCommand]
    private async Task RemoverSelecionadosAsync()
    {
        var selecionados = Items.Where(i => i.IsSelected).ToList();
        if (selecionados.Count == 0)
        {
            StatusMessage = "Nenhum story selecionado para excluir.";
            return;
        }

        // Nothing is deleted unless the user answers Yes.
        var r = System.Windows.MessageBox.Show(
            (selecionados.Count == 1
                ? "Excluir o story selecionado?"
                : $"Excluir os {selecionados.Count} stories selecionados?") +
            "\n\nEsta ação não pode ser desfeita.",
            "Excluir stories",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (r != System.Windows.MessageBoxResult.Yes) return;

        foreach (var vm in selecionados)
        {
            await _storyRepo.DeleteAsync(vm.Id);
            try { if (File.Exists(vm.CaminhoImagem)) File.Delete(vm.CaminhoImagem); } catch { }
        }
        StatusMessage = selecionados.Count == 1 ? "1 story excluído." : $"{selecionados.Count} stories excluídos.";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PostarAgoraAsync(StoryItemVm vm)
    {
        if (vm is null) return;
        if (System.Windows.MessageBox.Show(
            "Postar este story agora?\n\n" +
            "• Recurso experimental. Acompanhe a janela do Facebook.\n" +
            "• Confirme qualquer verificação de segurança manualmente.\n" +
            "• Não há garantia de publicação.",
            "Postar Story agora",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;

        StatusMessage = "Postando...";
        // The scheduler receives only the Id and image path taken from the row, not the full
        // stored record.
        var story = new StoryItem { Id = vm.Id, CaminhoImagem = vm.CaminhoImagem };
        var ok = await _scheduler.PostOneAsync(story);
        // After the attempt the list is reloaded so the item shows the status the scheduler
        // recorded.
        StatusMessage = ok ? "Story postado!" : "Não foi possível postar (veja o status na lista).";
        await LoadAsync();
    }
}

public sealed partial class StoryItemVm : ObservableObject
{
    public long Id { get; }
    public string CaminhoImagem { get; }
    public string NomeArquivo { get; }
    public string DataTexto { get; }
    public string HoraTexto { get; }
    public string HorarioTexto { get; }
    public string StatusTexto { get; }
    /// <summary>
    /// This is null when the path is empty, the file is missing, or decoding fails.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapImage? Miniatura { get; }

    [ObservableProperty] private bool _isSelected;

    public event Action? SelectionChanged;

    public StoryItemVm(StoryItem s)
    {
        Id = s.Id;
        CaminhoImagem = s.CaminhoImagem;
        NomeArquivo = Path.GetFileName(s.CaminhoImagem);
        DataTexto = s.AgendadoPara.ToString("dd/MM/yyyy");
        HoraTexto = s.AgendadoPara.ToString("HH:mm");
        HorarioTexto = s.AgendadoPara.ToString("dd/MM/yyyy HH:mm");
        Miniatura = LoadThumb(s.CaminhoImagem);
        // Postado appends the posting time when one is stored, and Falhou appends the stored error
        // text when it is not empty.
        StatusTexto = s.Status switch
        {
            StoryStatus.Agendado => "🕐 Agendado",
            StoryStatus.Postando => "⏳ Postando...",
            StoryStatus.Postado => "✅ Postado" + (s.PostadoEm.HasValue ? $" ({s.PostadoEm:HH:mm})" : ""),
            StoryStatus.Falhou => "❌ Falhou" + (string.IsNullOrEmpty(s.Erro) ? "" : ": " + s.Erro),
            StoryStatus.Cancelado => "Cancelado",
            _ => s.Status.ToString()
        };
    }

    /// <summary>
    /// Raising SelectionChanged lets the owning StoriesViewModel recompute select-all and the
    /// summary.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => SelectionChanged?.Invoke();

    public static System.Windows.Media.Imaging.BitmapImage? LoadThumbFor(string path) => LoadThumb(path);

    private static System.Windows.Media.Imaging.BitmapImage? LoadThumb(string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole file at EndInit so no stream stays open, and IgnoreImageCache
            // makes a file rewritten at the same path decode again instead of coming from the
            // cache.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
            // Decoding at 120 pixels high keeps thumbnails small in memory.
            bmp.DecodePixelHeight = 120;
            bmp.UriSource = new Uri(path);
            bmp.EndInit();
            // A frozen bitmap can be used from threads other than the one that created it.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
