/*
 * Holds the schedule settings for the campaign in AppState.ActiveCampaign as bindable properties
 * that the screen edits. The constructor starts LoadAsync, which copies a stored Schedule into the
 * properties. SaveAsync reverses the conversions and hands a new Schedule to the repository. Both
 * directions must use the same units (hours ↔ minutes, minutes ↔ seconds) and the same weekday bit
 * values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.ViewModels;

public sealed partial class SchedulesViewModel : ViewModelBase
{
    private readonly IScheduleRepository _scheduleRepo;
    private readonly ICampaignRepository _campaignRepo;
    private readonly AppState _appState;

    public override string Title => "Agendamentos";

    /// <summary>
    /// These defaults stay in place when there is no active campaign or no stored schedule, because
    /// LoadAsync returns without touching them.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = DateTime.Now.Date;
    [ObservableProperty] private string _startTime = "11:00";
    [ObservableProperty] private bool _monday = true;
    [ObservableProperty] private bool _tuesday = true;
    [ObservableProperty] private bool _wednesday = true;
    [ObservableProperty] private bool _thursday = true;
    [ObservableProperty] private bool _friday = true;
    [ObservableProperty] private bool _saturday;
    [ObservableProperty] private bool _sunday;
    [ObservableProperty] private int _windowStartHour = 8;
    [ObservableProperty] private int _windowEndHour = 18;
    [ObservableProperty] private int _intervalMin = 20;
    [ObservableProperty] private int _intervalMax = 35;
    [ObservableProperty] private int _dailyLimit = 50;
    [ObservableProperty] private int _limitPerGroup = 15;
    [ObservableProperty] private bool _autoStop = true;
    [ObservableProperty] private bool _pauseOutsideWindow = true;
    [ObservableProperty] private string _repeat = "CampanhaUnica";
    [ObservableProperty] private string _statusMessage = "";

    public SchedulesViewModel(
        IScheduleRepository scheduleRepo,
        ICampaignRepository campaignRepo,
        AppState appState)
    {
        _scheduleRepo = scheduleRepo;
        _campaignRepo = campaignRepo;
        _appState = appState;

        // Not awaited, so the constructor returns before loading finishes and the defaults show
        // until the stored values arrive.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var campaign = _appState.ActiveCampaign;
        if (campaign is null) return;

        var schedule = await _scheduleRepo.GetByCampaignAsync(campaign.Id);
        if (schedule is null) return;

        StartDate = schedule.Inicio?.Date ?? DateTime.Now.Date;
        StartTime = schedule.Inicio?.ToString("HH:mm") ?? "11:00";
        // Integer division truncates: a window start of 510 minutes loads as hour 8 and is saved
        // back as 480.
        WindowStartHour = schedule.JanelaInicioMinutos / 60;
        WindowEndHour = schedule.JanelaFimMinutos / 60;
        // Stored intervals are in seconds and shown in minutes, so 90 seconds loads as 1 and saves
        // as 60.
        IntervalMin = schedule.IntervaloMinSegundos / 60;
        IntervalMax = schedule.IntervaloMaxSegundos / 60;
        DailyLimit = schedule.LimiteDiarioTotal;
        LimitPerGroup = schedule.LimitePorGrupo;
        AutoStop = schedule.ParadaAutomatica;
        PauseOutsideWindow = schedule.PausarForaHorario;
        Repeat = schedule.Repeticao.ToString();

        // Each weekday is one bit, Sunday = 1 up to Saturday = 64. SaveAsync must build the mask
        // with the same values.
        Sunday = (schedule.DiasSemana & 1) != 0;
        Monday = (schedule.DiasSemana & 2) != 0;
        Tuesday = (schedule.DiasSemana & 4) != 0;
        Wednesday = (schedule.DiasSemana & 8) != 0;
        Thursday = (schedule.DiasSemana & 16) != 0;
        Friday = (schedule.DiasSemana & 32) != 0;
        Saturday = (schedule.DiasSemana & 64) != 0;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var campaign = _appState.ActiveCampaign;
        if (campaign is null)
        {
            StatusMessage = "Nenhuma campanha ativa. Crie ou selecione uma campanha.";
            return;
        }

        // For example, Monday through Friday alone gives 2+4+8+16+32 = 62.
        var days = 0;
        if (Sunday) days |= 1;
        if (Monday) days |= 2;
        if (Tuesday) days |= 4;
        if (Wednesday) days |= 8;
        if (Thursday) days |= 16;
        if (Friday) days |= 32;
        if (Saturday) days |= 64;

        // If StartTime does not parse as a TimeSpan, Inicio is saved as null. "11:00" parses to 11
        // hours and is added to the chosen date.
        DateTime? inicio = null;
        if (TimeSpan.TryParse(StartTime, out var ts))
            inicio = StartDate.Date + ts;

        // An unrecognised Repeat string is saved as CampanhaUnica. The whole schedule is rebuilt
        // from the current properties on every save.
        var schedule = new Schedule
        {
            CampaignId = campaign.Id,
            Inicio = inicio,
            DiasSemana = days,
            JanelaInicioMinutos = WindowStartHour * 60,
            JanelaFimMinutos = WindowEndHour * 60,
            IntervaloMinSegundos = IntervalMin * 60,
            IntervaloMaxSegundos = IntervalMax * 60,
            LimiteDiarioTotal = DailyLimit,
            LimitePorGrupo = LimitPerGroup,
            ParadaAutomatica = AutoStop,
            PausarForaHorario = PauseOutsideWindow,
            Repeticao = Enum.TryParse<ScheduleRepeat>(Repeat, out var r) ? r : ScheduleRepeat.CampanhaUnica,
        };

        // The success message is set only after UpsertAsync completes without throwing.
        await _scheduleRepo.UpsertAsync(schedule);
        StatusMessage = "Agendamento salvo com sucesso.";
    }
}
