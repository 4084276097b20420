/*
 * Drives the main window. It holds the current page and the licence, session and runner status
 * shown in the shell, and it starts, pauses and stops a posting run. On construction it subscribes
 * to navigation and to AppState changes, makes sure a campaign exists and is active, opens the
 * dashboard and validates the licence. Starting a run checks, in turn, the licence, the active
 * campaign, the browser session, the contents, the groups and the schedule, then asks for
 * confirmation, rebuilds the campaign's queue and hands it to CampaignRunner. The cancellation
 * source created for each run is shared with the pause and stop commands. When the runner returns,
 * the status is reset and a summary of queue counts is shown, unless the run was paused.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using BrasaNo.Data.Sqlite;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly INavigationService _nav;
    private readonly AppState _appState;
    private readonly ILicenseService _licenseService;
    private readonly ICampaignRepository _campaignRepo;
    private readonly IContentRepository _contentRepo;
    private readonly IGroupRepository _groupRepo;
    private readonly IScheduleRepository _scheduleRepo;
    private readonly ISettingsRepository _settingsRepo;
    private readonly IQueueRepository _queueRepo;
    private readonly QueueBuilder _queueBuilder;
    private readonly CampaignRunner _runner;
    private readonly WebViewPublisher _publisher;
    private readonly GroupsViewModel _groupsVm;
    /// <summary>
    /// Created anew by each start and null until the first run. Cancelling it from PauseCampaign or
    /// StopCampaign is the only way shown here to end RunAsync early.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ShellViewModel(
        INavigationService nav,
        AppState appState,
        ILicenseService licenseService,
        ICampaignRepository campaignRepo,
        IContentRepository contentRepo,
        IGroupRepository groupRepo,
        IScheduleRepository scheduleRepo,
        ISettingsRepository settingsRepo,
        IQueueRepository queueRepo,
        QueueBuilder queueBuilder,
        CampaignRunner runner,
        WebViewPublisher publisher,
        GroupsViewModel groupsVm)
    {
        _nav = nav;
        _appState = appState;
        _licenseService = licenseService;
        _campaignRepo = campaignRepo;
        _contentRepo = contentRepo;
        _groupRepo = groupRepo;
        _scheduleRepo = scheduleRepo;
        _settingsRepo = settingsRepo;
        _queueRepo = queueRepo;
        _queueBuilder = queueBuilder;
        _runner = runner;
        _publisher = publisher;
        _groupsVm = groupsVm;

        // CurrentPage follows the navigation service, so this subscription is made before the
        // first NavigateTo below.
        _nav.Navigated += OnNavigated;
        // Any AppState property change copies the licence state, session state and plan into this
        // view model, whichever property actually changed.
        _appState.PropertyChanged += (_, e) => SyncFromAppState();

        // Inicializar na página Painel
        EnsureDefaultCampaignAsync();
        // EnsureDefaultCampaignAsync and InitialValidationAsync are started without being awaited,
        // so navigation happens while they run and their results arrive later through AppState and
        // the observable properties.
        _nav.NavigateTo(NavPage.Painel);
        InitialValidationAsync();
    }

    [ObservableProperty]
    private ViewModelBase? _currentPage;

    [ObservableProperty]
    private LicenseState _licenseState = LicenseState.NaoAtivada;

    [ObservableProperty]
    private FacebookSessionState _sessionState;

    [ObservableProperty]
    private RunnerStatus _runnerStatus = RunnerStatus.Pronto;

    [ObservableProperty]
    private string _licensePlan = "";

    /// <summary>
    /// Guarantees an active campaign. With no stored campaigns it inserts a draft named
    /// "Publicações" with Fixa rotation; otherwise it takes the first campaign returned by
    /// GetAllAsync.
    /// </summary>
    private async Task EnsureDefaultCampaignAsync()
    {
        var all = await _campaignRepo.GetAllAsync();
        Campaign campaign;
        if (all.Count == 0)
        {
            campaign = new Campaign
            {
                Nome = "Publicações",
                Estado = CampaignState.Rascunho,
                Rotacao = ContentRotation.Fixa,
                CriadaEm = DateTime.UtcNow
            };
            await _campaignRepo.InsertAsync(campaign);
        }
        else
            campaign = all[0];
        _appState.ActiveCampaign = campaign;
    }

    private async Task InitialValidationAsync()
    {
        var result = await _licenseService.ValidateAsync();
        // Only a valid result that carries Info updates the state. An invalid result leaves the
        // defaults in place: NaoAtivada and an empty plan.
        if (result is { Valid: true, Info: not null })
        {
            _appState.LicenseState = result.Info.Estado;
            _appState.LicensePlan = $"Plano {result.Info.Plano}";
        }
    }

    private void SyncFromAppState()
    {
        LicenseState = _appState.LicenseState;
        SessionState = _appState.SessionState;
        LicensePlan = _appState.LicensePlan;
    }

    private void OnNavigated() => CurrentPage = _nav.CurrentViewModel;

    [RelayCommand]
    private void Navigate(NavPage page) => _nav.NavigateTo(page);

    [RelayCommand]
    private async Task StartCampaignAsync()
    {
        // Licença válida?
        var license = await _licenseService.ValidateAsync();
        if (!license.Valid)
        {
            var info = license.Info;
            var mensagem = license.ErrorMessage ?? "Licença inválida. Verifique na aba Licença.";
            // For an expired trial or an expired licence, this fixed text replaces any
            // ErrorMessage returned by the service.
            if (info is not null && (info.Estado == LicenseState.TrialExpirado || info.Estado == LicenseState.Vencida))
                mensagem = "Seu período gratuito de 7 dias terminou. Suas campanhas e configurações continuam salvas. Ative uma licença mensal ou vitalícia para continuar publicando.";
            System.Windows.MessageBox.Show(mensagem, "Licença", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            _nav.NavigateTo(NavPage.Licenca);
            return;
        }

        // Garante campanha ativa
        var campaign = _appState.ActiveCampaign;
        // With no active campaign, a single stored campaign is taken and made active. With
        // several, the user must pick one; with none, one must be created first.
        if (campaign is null)
        {
            // auto-seleciona se só existe uma campanha
            var all = await _campaignRepo.GetAllAsync();
            if (all.Count == 1)
            {
                campaign = all[0];
                _appState.ActiveCampaign = campaign;
            }
            else if (all.Count > 1)
            {
                System.Windows.MessageBox.Show("Selecione uma campanha na aba Campanhas (clique em '✓ Ativar').", "Campanha", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            else
            {
                System.Windows.MessageBox.Show("Crie uma campanha primeiro (aba Campanhas).", "Campanha", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
        }

        // Sessão ativa?
        if (!await _publisher.IsSessionActiveAsync())
        {
            System.Windows.MessageBox.Show("A sessão do Facebook não está ativa. Conecte-se primeiro.", "Sessão", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var contents = await _contentRepo.GetByCampaignAsync(campaign.Id);

        // Prioriza seleção da aba Grupos
        _groupsVm.SyncSelectedToAppState();
        // The Groups tab selection is pushed into AppState just before this, so SelectedGroupIds
        // reflects what is checked there.
        var allGroups = await _groupRepo.GetAllAsync();
        var selectedIds = _appState.SelectedGroupIds;

        List<GroupInfo> groups;
        // An explicit selection is used as it is, including groups that are not active or
        // authorized. The active-and-authorized filter applies only when nothing is selected.
        if (selectedIds.Count > 0)
        {
            groups = allGroups.Where(g => selectedIds.Contains(g.Id)).ToList();
        }
        else
        {
            // Fallback: grupos ativos e autorizados
            groups = allGroups.Where(g => g.Ativo && g.Autorizado).ToList();
        }

        var schedule = await _scheduleRepo.GetByCampaignAsync(campaign.Id);

        // Contents, groups and schedule are all loaded before any of them is checked, so the
        // messages appear in this order: contents, then groups, then schedule.
        if (contents.Count == 0)
        {
            System.Windows.MessageBox.Show("Adicione pelo menos um conteúdo à campanha (aba Conteúdos).", "Conteúdos", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (groups.Count == 0)
        {
            System.Windows.MessageBox.Show("Nenhum grupo disponível e autorizado. Verifique na aba Grupos.", "Grupos", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (schedule is null)
        {
            System.Windows.MessageBox.Show("Configure o agendamento primeiro (aba Agendamentos).", "Agendamento", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // Confirma
        var intervalo = $"{schedule.IntervaloMinSegundos / 60}–{schedule.IntervaloMaxSegundos / 60} min";
        // The minute bounds use integer division, so 90 and 300 seconds show as "1–5 min". The
        // message lists at most three group names, followed by "..." when there are more.
        var result = System.Windows.MessageBox.Show(
            $"Campanha: {campaign.Nome}\n" +
            $"Grupos: {groups.Count} (selecionados)\n" +
            $"Primeiros: {string.Join(", ", groups.Take(3).Select(g => g.Nome))}{(groups.Count > 3 ? "..." : "")}\n" +
            $"Conteúdos: {contents.Count}\n" +
            $"Rotação: {campaign.Rotacao}\n" +
            $"Intervalo: {intervalo}\n" +
            $"Limite diário: {schedule.LimiteDiarioTotal} (total), {schedule.LimitePorGrupo} (por grupo)\n\n" +
            $"Confirma o início da campanha?",
            "Confirmar início",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        // Any answer other than Yes, including closing the box, aborts before the queue is
        // touched.
        if (result != System.Windows.MessageBoxResult.Yes) return;

        // Limpa fila antiga da campanha (permite repetir uma campanha finalizada)
        // e monta fila nova.
        await _queueRepo.ClearByCampaignAsync(campaign.Id);
        // The clear runs first, so queue items left by an earlier run of this campaign do not stay
        // alongside the newly built ones.
        await _queueBuilder.BuildAsync(campaign, groups, contents, campaign.Rotacao);

        _cts = new CancellationTokenSource();
        RunnerStatus = RunnerStatus.Executando;
        _appState.RunnerStatus = RunnerStatus.Executando;

        // Lê intervalo mínimo entre reposts no mesmo grupo
        var intervaloStr = await _settingsRepo.GetAsync("intervalo_minimo_grupo_dias");
        // A missing or non-numeric setting yields 0, which is passed to the runner as the minimum
        // number of days between posts in the same group.
        int minDiasPorGrupo = int.TryParse(intervaloStr, out var parsed) ? parsed : 0;

        // The event handler and the licence callback are attached only for this run and detached
        // in the finally block, so a later start does not add a second subscription.
        _runner.OnEvent += OnRunnerEvent;
        // Callback para revalidar licença entre ciclos do runner
        _runner.RevalidateLicense = async () => (await _licenseService.ValidateAsync()).Valid;

        try
        {
            await _runner.RunAsync(campaign, schedule, _cts.Token, minDiasPorGrupo);
        }
        catch (OperationCanceledException)
        {
            // Pausar and Parar cancel the token; the finally block below then ends the run.
        }
        finally
        {
            // This block runs whether RunAsync completes, is cancelled or throws. A paused run
            // keeps Pausado and shows no summary; any other run ends with Pronto and the summary.
            var pausada = RunnerStatus == RunnerStatus.Pausado;
            if (!pausada)
            {
                RunnerStatus = RunnerStatus.Pronto;
                _appState.RunnerStatus = RunnerStatus.Pronto;
            }
            _runner.OnEvent -= OnRunnerEvent;
            _runner.RevalidateLicense = null;

            // Resumo final
            if (!pausada) await ShowCampaignSummaryAsync(campaign);
        }
    }

    /// <summary>
    /// Counts the campaign's queue items by state and shows them in one box. The rate uses integer
    /// math: 7 successes out of 9 items gives 700 / 9 = 77%, and an empty queue shows 0% instead of
    /// dividing by zero. Any exception is swallowed, so the finally block in StartCampaignAsync
    /// always completes.
    /// </summary>
    private async Task ShowCampaignSummaryAsync(Campaign campaign)
    {
        try
        {
            var sucesso = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Concluido);
            var erro = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Erro);
            var pulado = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Pulado);
            var pendente = await _queueRepo.CountByStateAsync(campaign.Id, QueueItemState.Pendente);
            var total = sucesso + erro + pulado + pendente;
            var agora = BrazilTime.Now;
            var stats = $"═══ CAMPANHA FINALIZADA ═══\n\n" +
                        $"⏱️ Encerrada às {agora:HH:mm} (horário de Brasília)\n\n" +
                        $"📊 Estatísticas:\n" +
                        $"   ✅ Publicados com sucesso: {sucesso}\n" +
                        $"   ⏭️ Pulados: {pulado}\n" +
                        $"   ❌ Erros: {erro}\n" +
                        $"   ⏸️ Pendentes (não processados): {pendente}\n" +
                        $"   ─────────────────\n" +
                        $"   📋 Total na fila: {total}\n\n" +
                        $"Taxa de sucesso: {(total > 0 ? sucesso * 100 / total : 0)}%\n\n" +
                        $"Consulte os detalhes em Relatórios.";

            // The box is shown through the application dispatcher, so it opens on the UI thread
            // whatever thread the awaits resumed on. If there is no current application, nothing
            // is shown.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                System.Windows.MessageBox.Show(stats, "Campanha concluída",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information));
        }
        catch { /* não falha a campanha por isso */ }
    }

    /// <summary>
    /// Runner events are marshalled through the dispatcher with Invoke, which blocks the caller
    /// until the user closes the box. Event types other than the two matched below are ignored.
    /// </summary>
    private void OnRunnerEvent(RunnerEvent evt)
    {
        // Eventos críticos disparam mensagem automática.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            switch (evt)
            {
                case RunnerEvent.RequiresInterventionEvent r:
                    RunnerStatus = RunnerStatus.AguardandoUsuario;
                    _appState.RunnerStatus = RunnerStatus.AguardandoUsuario;
                    System.Windows.MessageBox.Show(r.Reason + "\n\nResolva manualmente na janela do navegador e reinicie a campanha.",
                        "Intervenção necessária", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    break;
                case RunnerEvent.SessionLostEvent:
                    RunnerStatus = RunnerStatus.AguardandoUsuario;
                    _appState.RunnerStatus = RunnerStatus.AguardandoUsuario;
                    System.Windows.MessageBox.Show("Sessão do Facebook perdida. Reconecte-se e reinicie a campanha.",
                        "Sessão perdida", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    break;
            }
        });
    }

    [RelayCommand]
    private void ScheduleCampaign() => _nav.NavigateTo(NavPage.Agendamentos);

    /// <summary>
    /// Pause and Stop both cancel the same token; they differ in the status each sets here, which
    /// the run's finally block keeps for a pause.
    /// </summary>
    [RelayCommand]
    private void PauseCampaign()
    {
        _cts?.Cancel();
        RunnerStatus = RunnerStatus.Pausado;
        _appState.RunnerStatus = RunnerStatus.Pausado;
    }

    [RelayCommand]
    private void StopCampaign()
    {
        _cts?.Cancel();
        RunnerStatus = RunnerStatus.Pronto;
        _appState.RunnerStatus = RunnerStatus.Pronto;
    }

    /// <summary>
    /// Each call opens a new non-modal window that shares the publisher and AppState with this view
    /// model.
    /// </summary>
    [RelayCommand]
    private void OpenFacebookWindow()
    {
        var win = new Views.FacebookWindow(_publisher, _appState);
        win.Show();
    }
}
