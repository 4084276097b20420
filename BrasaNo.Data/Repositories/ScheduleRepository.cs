/*
 * Stores at most one posting schedule per campaign in the SQLite schedules table through Dapper,
 * keyed by campaign id. Each method opens its own connection from the shared DatabaseContext and
 * disposes it when done, so no state is kept between calls. UpsertAsync turns the schedule into
 * column values: ISO 8601 text for the start, 1 or 0 for the flags, and the enum name for
 * repetition. Map reverses exactly these encodings when GetByCampaignAsync reads a row back, so a
 * change on one side needs the same change on the other.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class ScheduleRepository : IScheduleRepository
{
    private readonly DatabaseContext _db;

    public ScheduleRepository(DatabaseContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns null when the campaign has no schedule row. Otherwise the whole row goes to Map,
    /// which reads its columns by name.
    /// </summary>
    public async Task<Schedule?> GetByCampaignAsync(long campaignId)
    {
        await using var conn = _db.OpenConnection();
        var r = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM schedules WHERE campaign_id = @campaignId", new { campaignId });
        return r is null ? null : Map(r);
    }

    /// <summary>
    /// Inserts the row, or overwrites every schedule column if a row for the campaign already
    /// exists. ON CONFLICT needs a unique constraint on campaign_id. The id column is never
    /// written, so an update keeps the existing id.
    /// </summary>
    public async Task UpsertAsync(Schedule schedule)
    {
        await using var conn = _db.OpenConnection();
        // Dapper matches each @Name to the anonymous object's property of the same name, so the
        // renamed members must keep those names. A null Inicio is bound as NULL.
        await conn.ExecuteAsync(
            """
            INSERT INTO schedules (campaign_id, inicio, dias_semana,
                janela_inicio_minutos, janela_fim_minutos,
                intervalo_min_segundos, intervalo_max_segundos,
                limite_diario_total, limite_por_grupo,
                parada_automatica, pausar_fora_horario, repeticao)
            VALUES (@CampaignId, @Inicio, @DiasSemana,
                @JanelaInicioMinutos, @JanelaFimMinutos,
                @IntervaloMinSegundos, @IntervaloMaxSegundos,
                @LimiteDiarioTotal, @LimitePorGrupo,
                @ParadaAutomatica, @PausarForaHorario, @Repeticao)
            ON CONFLICT(campaign_id) DO UPDATE SET
                inicio=excluded.inicio, dias_semana=excluded.dias_semana,
                janela_inicio_minutos=excluded.janela_inicio_minutos,
                janela_fim_minutos=excluded.janela_fim_minutos,
                intervalo_min_segundos=excluded.intervalo_min_segundos,
                intervalo_max_segundos=excluded.intervalo_max_segundos,
                limite_diario_total=excluded.limite_diario_total,
                limite_por_grupo=excluded.limite_por_grupo,
                parada_automatica=excluded.parada_automatica,
                pausar_fora_horario=excluded.pausar_fora_horario,
                repeticao=excluded.repeticao
            """,
            new
            {
                schedule.CampaignId,
                Inicio = schedule.Inicio?.ToString("o"),
                schedule.DiasSemana,
                schedule.JanelaInicioMinutos,
                schedule.JanelaFimMinutos,
                schedule.IntervaloMinSegundos,
                schedule.IntervaloMaxSegundos,
                schedule.LimiteDiarioTotal,
                schedule.LimitePorGrupo,
                ParadaAutomatica = schedule.ParadaAutomatica ? 1 : 0,
                PausarForaHorario = schedule.PausarForaHorario ? 1 : 0,
                Repeticao = schedule.Repeticao.ToString()
            });
    }

    /// <summary>
    /// With no matching row the statement affects nothing and raises no error.
    /// </summary>
    public async Task DeleteByCampaignAsync(long campaignId)
    {
        await using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM schedules WHERE campaign_id = @campaignId", new { campaignId });
    }

    /// <summary>
    /// Microsoft.Data.Sqlite returns integers as long, which is why the code casts them through
    /// long. A flag reads true only when its value is exactly 1. RoundtripKind restores the
    /// DateTimeKind that the "o" format wrote. Enum.Parse throws if repeticao holds a name that
    /// ScheduleRepeat does not define.
    /// </summary>
    private static Schedule Map(dynamic r) => new()
    {
        Id = (long)r.id,
        CampaignId = (long)r.campaign_id,
        Inicio = r.inicio is null ? null : DateTime.Parse((string)r.inicio, null, System.Globalization.DateTimeStyles.RoundtripKind),
        DiasSemana = (int)(long)r.dias_semana,
        JanelaInicioMinutos = (int)(long)r.janela_inicio_minutos,
        JanelaFimMinutos = (int)(long)r.janela_fim_minutos,
        IntervaloMinSegundos = (int)(long)r.intervalo_min_segundos,
        IntervaloMaxSegundos = (int)(long)r.intervalo_max_segundos,
        LimiteDiarioTotal = (int)(long)r.limite_diario_total,
        LimitePorGrupo = (int)(long)r.limite_por_grupo,
        ParadaAutomatica = (long)r.parada_automatica == 1,
        PausarForaHorario = (long)r.pausar_fora_horario == 1,
        Repeticao = Enum.Parse<ScheduleRepeat>((string)r.repeticao)
    };
}
