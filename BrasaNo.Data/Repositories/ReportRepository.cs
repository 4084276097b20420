/*
 * Writes publish attempt outcomes to the publish_reports table and reads them back with Dapper.
 * Each public method opens its own connection from the DatabaseContext and disposes it before
 * returning. SearchAsync and CountAsync both build their WHERE clause and parameters with
 * BuildFilter, so they apply the same filter rules. Dates are stored as round-trip ("o") text and
 * results as enum names, and Map parses both back from those same formats.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class ReportRepository : IReportRepository
{
    private readonly DatabaseContext _db;
    public ReportRepository(DatabaseContext db) => _db = db;

    public async Task InsertAsync(PublishReport report)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync(
            @"INSERT INTO publish_reports
    (timestamp, campaign_id, group_id, content_id, resultado,
     motivo_erro, numero_tentativa, duracao_ms, url_confirmacao)
VALUES (@Timestamp, @CampaignId, @GroupId, @ContentId, @Resultado,
     @MotivoErro, @NumeroTentativa, @DuracaoMs, @UrlConfirmacao)",
            new
            {
                Timestamp       = report.Timestamp.ToString("o"),
                report.CampaignId,
                report.GroupId,
                report.ContentId,
                Resultado       = report.Resultado.ToString(),
                report.MotivoErro,
                report.NumeroTentativa,
                report.DuracaoMs,
                report.UrlConfirmacao
            });
    }

    public async Task<IReadOnlyList<PublishReport>> SearchAsync(
        DateTime? desde, DateTime? ate,
        long? campaignId, long? groupId,
        PublishResult? resultado,
        int offset = 0, int limit = 100)
    {
        using var conn = _db.OpenConnection();
        var (where, p) = BuildFilter(desde, ate, campaignId, groupId, resultado);
        // LEFT JOIN keeps a report even when its campaign, group or content row is gone, and the
        // joined name comes back null. Rows are newest first, so offset 100 with limit 100 returns
        // the second hundred most recent.
        var sql =
            $@"SELECT r.*, c.nome as campaign_nome, g.nome as group_nome, ct.titulo_interno as content_titulo
FROM publish_reports r
LEFT JOIN campaigns c ON c.id = r.campaign_id
LEFT JOIN groups_info g ON g.id = r.group_id
LEFT JOIN contents ct ON ct.id = r.content_id
{where}
ORDER BY r.timestamp DESC
LIMIT @limit OFFSET @offset";
        p.Add("limit", limit);
        p.Add("offset", offset);
        var rows = await conn.QueryAsync(sql, p);
        return rows.Select(Map).ToList();
    }

    public async Task<int> CountAsync(
        DateTime? desde, DateTime? ate,
        long? campaignId, PublishResult? resultado)
    {
        using var conn = _db.OpenConnection();
        // A null groupId means counts are never narrowed by group.
        var (where, p) = BuildFilter(desde, ate, campaignId, null, resultado);
        return await conn.ExecuteScalarAsync<int>(
            $"SELECT COUNT(*) FROM publish_reports r {where}", p);
    }

    public async Task ClearAsync(DateTime? antes)
    {
        using var conn = _db.OpenConnection();
        // When no cutoff is given, every report is deleted.
        if (antes.HasValue)
            await conn.ExecuteAsync("DELETE FROM publish_reports WHERE timestamp < @antes",
                new { antes = antes.Value.ToString("o") });
        else
            await conn.ExecuteAsync("DELETE FROM publish_reports");
    }

    private static (string where, DynamicParameters p) BuildFilter(
        DateTime? desde, DateTime? ate, long? campaignId, long? groupId,
        PublishResult? resultado)
    {
        // "WHERE 1=1" lets every optional condition begin with AND. For example, desde plus
        // campaignId gives "WHERE 1=1 AND r.timestamp >= @desde AND r.campaign_id = @campaignId",
        // and with no filters the clause matches all rows.
        var w = new List<string> { "WHERE 1=1" };
        var p = new DynamicParameters();
        if (desde.HasValue)
        {
            w.Add("AND r.timestamp >= @desde");
            p.Add("desde", desde.Value.ToString("o"));
        }
        if (ate.HasValue)
        {
            w.Add("AND r.timestamp <= @ate");
            p.Add("ate", ate.Value.ToString("o"));
        }
        if (campaignId.HasValue)
        {
            w.Add("AND r.campaign_id = @campaignId");
            p.Add("campaignId", campaignId.Value);
        }
        if (groupId.HasValue)
        {
            w.Add("AND r.group_id = @groupId");
            p.Add("groupId", groupId.Value);
        }
        if (resultado.HasValue)
        {
            w.Add("AND r.resultado = @resultado");
            p.Add("resultado", resultado.Value.ToString());
        }
        return (string.Join(" ", w), p);
    }

    private static PublishReport Map(dynamic r) => new()
    {
        Id               = (long)r.id,
        Timestamp        = DateTime.Parse((string)r.timestamp, null,
                           System.Globalization.DateTimeStyles.RoundtripKind),
        CampaignId       = (long)r.campaign_id,
        GroupId          = (long)r.group_id,
        ContentId        = (long)r.content_id,
        Resultado        = Enum.Parse<PublishResult>((string)r.resultado),
        MotivoErro       = r.motivo_erro as string,
        NumeroTentativa  = (int)(long)r.numero_tentativa,
        DuracaoMs        = (long)r.duracao_ms,
        UrlConfirmacao   = r.url_confirmacao as string,
        CampaignNome     = r.campaign_nome as string,
        GroupNome        = r.group_nome as string,
        ContentTitulo    = r.content_titulo as string
    };
}
