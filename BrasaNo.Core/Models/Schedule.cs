/*
 * Campaign schedule settings with working defaults. The window is in minutes, and the interval
 * range is in seconds: 1200 to 2100, that is 20 to 35 minutes.
 */
namespace BrasaNo.Core.Models;

/// <summary>
/// Agendamento de uma campanha — janela de horário, intervalos e limites de publicação.
/// </summary>
public class Schedule
{
    public long Id { get; set; }
    public long CampaignId { get; set; }
    public DateTime? Inicio { get; set; }
    public int DiasSemana { get; set; }
    public int JanelaInicioMinutos { get; set; }
    public int JanelaFimMinutos { get; set; } = 1440;
    public int IntervaloMinSegundos { get; set; } = 1200;
    public int IntervaloMaxSegundos { get; set; } = 2100;
    /// <summary>
    /// Defaults are a total daily cap of 50 and a per-group cap of 15.
    /// </summary>
    public int LimiteDiarioTotal { get; set; } = 50;
    public int LimitePorGrupo { get; set; } = 15;
    public bool ParadaAutomatica { get; set; } = true;
    public bool PausarForaHorario { get; set; } = true;
    public ScheduleRepeat Repeticao { get; set; }
}
