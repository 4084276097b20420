/*
 * Builds a dashboard snapshot from several repositories and the shared app state. One load method
 * does all the work. The refresh command runs it, first from the constructor. It reads
 * the active campaign from AppState, then groups, report counts, stories, the schedule and queue
 * counts, and finally the latest report entries. Each result goes into a bindable property, and
 * the two collections are cleared and refilled. The row classes hold text that is already
 * formatted for display.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class DashboardViewModel : ViewModelBase
{
    private readonly IContentRepository _contentRepo;
    private readonly IGroupRepository _groupRepo;
    private readonly IScheduleRepository _scheduleRepo;
    private readonly IReportRepository _reportRepo;
    private readonly IQueueRepository _queueRepo;
    private readonly IStoryRepository _storyRepo;
    private readonly AppState _appState;

    [ObservableProperty] private int _totalGroups;
    [ObservableProperty] private int _availableGroups;
    [ObservableProperty] private int _pendingGroups;
    [ObservableProperty] private int _postsToday;
    [ObservableProperty] private int _postsTotal;
    [ObservableProperty] private int _postsErrors;
    [ObservableProperty] private int _storiesScheduled;
    [ObservableProperty] private int _storiesPosted;
    [ObservableProperty] private int _completedCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private double _progressPercent;

    public override string Title => "Painel de automação";
    /// <summary>
    /// Recomputed from Groups on every read. Each row's IsSelected change raises it, and the load
    /// and SelectAll raise it by hand after changing selection.
    /// </summary>
    public int SelectedGroupsCount => Groups.Count(g => g.IsSelected);
    public int AvailableGroupsCount => Groups.Count;

    [ObservableProperty] private string _activeCampaignName = "Nenhuma campanha ativa";
    [ObservableProperty] private string _contentsSummary = "—";
    [ObservableProperty] private string _startDateTime = "—";
    [ObservableProperty] private string _intervalRange = "—";
    [ObservableProperty] private string _dailyLimitPerGroup = "—";
    [ObservableProperty] private string _groupSearch = "";

    public ObservableCollection<DashboardGroupRow> Groups { get; } = new();
    public ObservableCollection<ActivityRow> RecentActivities { get; } = new();

    public DashboardViewModel(
        IContentRepository contentRepo,
        IGroupRepository groupRepo,
        IScheduleRepository scheduleRepo,
        IReportRepository reportRepo,
        IQueueRepository queueRepo,
        IStoryRepository storyRepo,
        AppState appState)
    {
        _contentRepo = contentRepo;
        _groupRepo = groupRepo;
        _scheduleRepo = scheduleRepo;
        _reportRepo = reportRepo;
        _queueRepo = queueRepo;
        _storyRepo = storyRepo;
        _appState = appState;
        // Runs through the refresh command, so the constructor returns before any data arrives,
        // Atualizar stays disabled until this load ends, and a failure is reported.
        RefreshCommand.Execute(null);
    }

    private async Task LoadRealDataAsync()
    {
        var campaign = _appState.ActiveCampaign;

        ActiveCampaignName = campaign?.Nome ?? "Nenhuma campanha ativa";

        if (campaign is not null)
        {
            var contents = await _contentRepo.GetByCampaignAsync(campaign.Id);
            ContentsSummary = contents.Count switch
            {
                0 => "Nenhum conteúdo cadastrado",
                1 => "1 mensagem cadastrada",
                _ => $"{contents.Count} mensagens cadastradas"
            };
        }
        else
        {
            ContentsSummary = "Selecione uma campanha em Campanhas";
        }

        // Cleared before the fetch, so the list is empty while groups load. A refresh also
        // discards any manual selection, because IsSelected is rebuilt below.
        Groups.Clear();
        var allGroups = await _groupRepo.GetAllAsync();
        foreach (var g in allGroups)
        {
            // A row starts selected only when its group is both Ativo and Autorizado. The last
            // post is shown in local time, or "—" when there is none.
            var row = new DashboardGroupRow
            {
                Nome = g.Nome,
                Status = g.Status.ToString(),
                UltimaPostagem = g.UltimaPublicacao?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "—",
                IsSelected = g.Ativo && g.Autorizado
            };
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(DashboardGroupRow.IsSelected)) OnPropertyChanged(nameof(SelectedGroupsCount));
            };
            Groups.Add(row);
        }
        TotalGroups = allGroups.Count;
        AvailableGroups = allGroups.Count(g => g.Status == GroupStatus.Disponivel);
        PendingGroups = allGroups.Count(g => g.Status == GroupStatus.Pendente);
        OnPropertyChanged(nameof(SelectedGroupsCount));
        OnPropertyChanged(nameof(AvailableGroupsCount));

        PostsTotal = await _reportRepo.CountAsync(null, null, null, PublishResult.Sucesso);
        PostsErrors = await _reportRepo.CountAsync(null, null, null, PublishResult.Erro);
        // Midnight of the current BrazilTime date, converted from Brasília time to UTC. Only
        // successes from that point on count as today's posts.
        var todayStart = BrazilTime.ToUtc(BrazilTime.Today);
        PostsToday = await _reportRepo.CountAsync(todayStart, null, null, PublishResult.Sucesso);

        var allStories = await _storyRepo.GetAllAsync();
        StoriesScheduled = allStories.Count(s => s.Status == StoryStatus.Agendado);
        StoriesPosted = allStories.Count(s => s.Status == StoryStatus.Postado);

        // Progress from queue items
        if (campaign is not null)
        {
            // This block runs only with an active campaign. With none, the else below resets the
            // schedule text and progress values.
            var schedule = await _scheduleRepo.GetByCampaignAsync(campaign.Id);
            if (schedule is not null)
            {
                StartDateTime = schedule.Inicio?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Imediato";
                // Integer division drops leftover seconds. For example, 90 and 150 seconds show as
                // "1–2 min".
                IntervalRange = $"{schedule.IntervaloMinSegundos / 60}–{schedule.IntervaloMaxSegundos / 60} min";
                DailyLimitPerGroup = schedule.LimitePorGrupo.ToString();
            }
            else
            {
                StartDateTime = "(Não configurado)";
                IntervalRange = "(Não configurado)";
                DailyLimitPerGroup = "(Não configurado)";
            }

            // Only these four states make up the total. The Concluido count is queried again below
            // for the numerator.
            var totalItems = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Pendente)
                + await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Concluido)
                + await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Erro)
                + await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Pulado);
            var completed = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Concluido);
            TotalCount = totalItems;
            CompletedCount = completed;
            // Math.Round defaults to rounding halves to even. For example, 3 of 8 gives 37.5,
            // which becomes 38. An empty queue shows 0 instead of dividing by zero.
            ProgressPercent = totalItems > 0 ? Math.Round((double)completed / totalItems * 100, 0) : 0;
        }
        else
        {
            StartDateTime = IntervalRange = DailyLimitPerGroup = "—";
            TotalCount = CompletedCount = 0;
            ProgressPercent = 0;
        }

        RecentActivities.Clear();
        // Takes the first ten report entries for the active campaign's id, or for a null id when
        // no campaign is active.
        var recent = await _reportRepo.SearchAsync(null, null, campaign?.Id, null, null, 0, 10);
        foreach (var r in recent)
        {
            // A result outside these cases shows "—". An error with no MotivoErro shows
            // "desconhecido".
            var resultado = r.Resultado switch
            {
                PublishResult.Sucesso => "Publicado com sucesso",
                PublishResult.Erro => "Erro: " + (r.MotivoErro ?? "desconhecido"),
                PublishResult.Pulado => "Pulado",
                PublishResult.AguardandoUsuario => "Aguardando usuário",
                _ => "—"
            };
            RecentActivities.Add(new ActivityRow
            {
                Hora = r.Timestamp.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),
                Grupo = r.GroupNome ?? "—",
                Resultado = resultado
            });
        }
    }

    /// <summary>
    /// Generates SelectAllCommand. It marks every loaded row, then raises SelectedGroupsCount once
    /// more.
    /// </summary>
    [RelayCommand]
    private void SelectAll()
    {
        foreach (var g in Groups)
            g.IsSelected = true;
        OnPropertyChanged(nameof(SelectedGroupsCount));
    }

    /// <summary>
    /// Generates RefreshCommand, since the toolkit drops the Async suffix. It reruns the full load,
    /// which rebuilds both collections and resets selection.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            await LoadRealDataAsync();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"Erro ao carregar o painel: {ex.Message}", "Painel",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}

public sealed partial class DashboardGroupRow : ObservableObject
{
    /// <summary>
    /// The only observable member, so checkbox bindings and SelectAll updates reach the view. The
    /// other fields are set once when the row is built.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public string Nome { get; set; } = "";
    public string Status { get; set; } = "";
    public string UltimaPostagem { get; set; } = "";
}

/// <summary>
/// A plain display record. Its text is fixed when the load builds it and is replaced on the next
/// refresh.
/// </summary>
public sealed class ActivityRow
{
    public string Hora { get; set; } = "";
    public string Grupo { get; set; } = "";
    public string Resultado { get; set; } = "";
}
