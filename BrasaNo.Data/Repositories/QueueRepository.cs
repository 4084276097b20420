/*
 * Reads and writes a campaign's queue rows in a SQLite table through Dapper, opening a new
 * connection from the shared DatabaseContext on every call. Items are inserted in one transaction
 * and handed out one at a time in id order while their state is Pendente. Each handed-out item is
 * then marked with an outcome, which also increments the attempt counter and stamps the time. The
 * state is stored as the enum's name text and read back the same way. Map turns every fetched row
 * back into a QueueItem that carries the joined group name and content title.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class QueueRepository : IQueueRepository
{
    private readonly DatabaseContext _db;

    public QueueRepository(DatabaseContext db) => _db = db;

    /// <summary>
    /// The left joins keep items whose group or content row no longer exists, and those names then
    /// map to null.
    /// </summary>
    public async Task<IReadOnlyList<QueueItem>> GetByCampaignAsync(long campaignId)
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync("""
            SELECT q.*, g.nome as group_nome, c.titulo_interno as content_titulo
            FROM queue_items q
            LEFT JOIN groups_info g ON g.id = q.group_id
            LEFT JOIN contents c ON c.id = q.content_id
            WHERE q.campaign_id = @campaignId
            ORDER BY q.id
            """, new { campaignId });
        return rows.Select(Map).ToList();
    }

    public async Task InsertBulkAsync(IEnumerable<QueueItem> items)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // OR IGNORE drops any row that would break a table constraint, such as a repeated key,
        // instead of failing the whole batch.
        const string sql = """
            INSERT OR IGNORE INTO queue_items
                (campaign_id, group_id, content_id, dedup_key, estado, tentativas)
            VALUES (@CampaignId, @GroupId, @ContentId, @DedupKey, @Estado, @Tentativas)
            """;
        foreach (var item in items)
            await conn.ExecuteAsync(sql, new
            {
                item.CampaignId,
                item.GroupId,
                item.ContentId,
                item.DedupKey,
                Estado     = item.Estado.ToString(),
                item.Tentativas,
            }, transaction: tx);
        // Nothing is saved until this commit, so an exception in the loop leaves the transaction
        // uncommitted when it is disposed.
        tx.Commit();
    }

    /// <summary>
    /// Returns the lowest-id pending item without changing it, so the same item keeps coming back
    /// until UpdateStateAsync moves it out of Pendente.
    /// </summary>
    public async Task<QueueItem?> GetNextPendingAsync(long campaignId)
    {
        using var conn = _db.OpenConnection();
        var row = await conn.QueryFirstOrDefaultAsync(
            """
            SELECT q.*, g.nome as group_nome, c.titulo_interno as content_titulo
            FROM queue_items q
            LEFT JOIN groups_info g ON g.id = q.group_id
            LEFT JOIN contents c ON c.id = q.content_id
            WHERE q.campaign_id = @campaignId AND q.estado = 'Pendente'
            ORDER BY q.id
            LIMIT 1
            """, new { campaignId });
        return row is null ? null : Map(row);
    }

    /// <summary>
    /// Every call adds one to tentativas and overwrites erro, so calling with no error clears an
    /// earlier message. The round-trip ("o") timestamp is the text that Map parses back with
    /// RoundtripKind.
    /// </summary>
    public async Task UpdateStateAsync(long id, QueueItemState state, string? erro = null)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("""
            UPDATE queue_items
            SET estado = @state, erro = @erro, processado_em = @now,
                tentativas = tentativas + 1
            WHERE id = @id
            """, new { id, state = state.ToString(), erro, now = DateTime.UtcNow.ToString("o") });
    }

    public async Task ClearByCampaignAsync(long campaignId)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync(
            "DELETE FROM queue_items WHERE campaign_id = @campaignId",
            new { campaignId });
    }

    public async Task<int> CountByStateAsync(long campaignId, QueueItemState state)
    {
        using var conn = _db.OpenConnection();
        return await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM queue_items WHERE campaign_id = @campaignId AND estado = @state",
            new { campaignId, state = state.ToString() });
    }

    public async Task<bool> ExistsDedupKeyAsync(string dedupKey)
    {
        using var conn = _db.OpenConnection();
        var count = await conn.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM queue_items WHERE dedup_key = @dedupKey",
            new { dedupKey });
        return count > 0;
    }

    /// <summary>
    /// SQLite returns integers as long, which is why tentativas needs the double cast. Enum.Parse
    /// throws if the estado text names no QueueItemState member.
    /// </summary>
    private static QueueItem Map(dynamic r) => new()
    {
        Id              = (long)r.id,
        CampaignId      = (long)r.campaign_id,
        GroupId         = (long)r.group_id,
        ContentId       = (long)r.content_id,
        DedupKey        = (string)r.dedup_key,
        Estado          = Enum.Parse<QueueItemState>((string)r.estado),
        Tentativas      = (int)(long)r.tentativas,
        ProcessadoEm    = r.processado_em != null ? DateTime.Parse((string)r.processado_em, null, System.Globalization.DateTimeStyles.RoundtripKind) : null,
        Erro            = r.erro as string,
        GroupNome       = r.group_nome as string,
        ContentTitulo   = r.content_titulo as string,
    };
}
