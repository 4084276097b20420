/*
 * Stores and reads group records in the SQLite table groups_info through Dapper, opening a new
 * connection from DatabaseContext in every method and disposing it before returning. Every write
 * passes a GroupInfo through ToParams, which turns flags into 1/0, the status enum into its name
 * and dates into round-trip "o" text, and every read passes rows through Map, which reverses those
 * conversions. Inserts write the generated row id back into the given object, so callers can keep
 * using it without reloading.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class GroupRepository : IGroupRepository
{
    private readonly DatabaseContext _db;

    public GroupRepository(DatabaseContext db) => _db = db;

    public async Task<IReadOnlyList<GroupInfo>> GetAllAsync()
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync("SELECT * FROM groups_info ORDER BY nome");
        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<GroupInfo>> SearchAsync(string? termo, GroupStatus? status)
    {
        using var conn = _db.OpenConnection();
        // The always-true 1=1 lets each optional filter be appended with AND without tracking
        // whether it comes first; with no term and no status every group is returned, as in
        // GetAllAsync.
        var sql  = "SELECT * FROM groups_info WHERE 1=1";
        var args = new DynamicParameters();

        if (!string.IsNullOrWhiteSpace(termo))
        {
            sql += " AND (nome LIKE @termo OR cidade LIKE @termo OR categoria LIKE @termo)";
            // The term is bound as a parameter and wrapped in %, so it matches anywhere in name,
            // city or category: "rio" becomes "%rio%".
            args.Add("termo", $"%{termo}%");
        }
        if (status.HasValue)
        {
            sql += " AND status = @status";
            // Status is compared by enum name, the same text ToParams and UpdateStatusAsync store.
            args.Add("status", status.Value.ToString());
        }
        sql += " ORDER BY nome";
        var rows = await conn.QueryAsync(sql, args);
        return rows.Select(Map).ToList();
    }

    public async Task<GroupInfo?> GetByIdAsync(long id)
    {
        using var conn = _db.OpenConnection();
        var row = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM groups_info WHERE id = @id", new { id });
        // Returns null when no row has this id.
        return row is null ? null : Map(row);
    }

    public async Task<long> InsertAsync(GroupInfo group)
    {
        using var conn = _db.OpenConnection();
        // The INSERT and SELECT last_insert_rowid() run as one command on the same connection, so
        // the scalar is the id of the row just inserted.
        var id = await conn.ExecuteScalarAsync<long>(
            """
            INSERT INTO groups_info (nome, url, categoria, cidade, observacoes,
                autorizado, status, limite_individual, ativo, ultima_publicacao, criado_em)
            VALUES (@Nome, @Url, @Categoria, @Cidade, @Observacoes,
                @Autorizado, @Status, @LimiteIndividual, @Ativo, @UltimaPublicacao, @CriadoEm);
            SELECT last_insert_rowid();
            """, ToParams(group));
        group.Id = id;
        return id;
    }

    public async Task InsertBulkAsync(IEnumerable<GroupInfo> groups)
    {
        using var conn = _db.OpenConnection();
        // All inserts share this transaction and are committed together only after the loop; if
        // one insert throws, the transaction is disposed without Commit and none of the rows are
        // kept.
        using var tx   = conn.BeginTransaction();
        foreach (var g in groups)
        {
            // The command must be given tx, because Microsoft.Data.Sqlite refuses commands on a
            // connection with an open transaction unless they are enlisted in it.
            var id = await conn.ExecuteScalarAsync<long>(
                """
                INSERT INTO groups_info (nome, url, categoria, cidade, observacoes,
                    autorizado, status, limite_individual, ativo, ultima_publicacao, criado_em)
                VALUES (@Nome, @Url, @Categoria, @Cidade, @Observacoes,
                    @Autorizado, @Status, @LimiteIndividual, @Ativo, @UltimaPublicacao, @CriadoEm);
                SELECT last_insert_rowid();
                """, ToParams(g), tx);
            g.Id = id;
        }
        tx.Commit();
    }

    public async Task UpdateAsync(GroupInfo group)
    {
        using var conn = _db.OpenConnection();
        // Rewrites every editable column from the object, matched by Id, leaving criado_em
        // unchanged; an Id with no row changes nothing and raises no error.
        await conn.ExecuteAsync(
            """
            UPDATE groups_info SET
                nome=@Nome, url=@Url, categoria=@Categoria, cidade=@Cidade,
                observacoes=@Observacoes, autorizado=@Autorizado, status=@Status,
                limite_individual=@LimiteIndividual, ativo=@Ativo,
                ultima_publicacao=@UltimaPublicacao
            WHERE id=@Id
            """, ToParams(group));
    }

    public async Task DeleteAsync(long id)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM groups_info WHERE id = @id", new { id });
    }

    public async Task UpdateStatusAsync(long id, GroupStatus status)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync(
            "UPDATE groups_info SET status = @status WHERE id = @id",
            new { id, status = status.ToString() });
    }

    public async Task UpdateLastPublishAsync(long id, DateTime timestamp)
    {
        using var conn = _db.OpenConnection();
        // The "o" format keeps the DateTime Kind, so a UTC time ends in Z and Map restores it as
        // UTC through RoundtripKind.
        await conn.ExecuteAsync(
            "UPDATE groups_info SET ultima_publicacao = @ts WHERE id = @id",
            new { id, ts = timestamp.ToString("o") });
    }

    // ── Mapping ───────────────────────────────────────────────────────────

    private static object ToParams(GroupInfo g) => new
    {
        g.Id,
        g.Nome,
        g.Url,
        g.Categoria,
        g.Cidade,
        g.Observacoes,
        Autorizado        = g.Autorizado ? 1 : 0,
        Status            = g.Status.ToString(),
        g.LimiteIndividual,
        Ativo             = g.Ativo ? 1 : 0,
        UltimaPublicacao  = g.UltimaPublicacao?.ToString("o"),
        CriadoEm          = g.CriadoEm.ToString("o"),
    };

    /// <summary>
    /// In autorizado and ativo, 1 becomes true and any other value false; a null limite_individual
    /// stays null, otherwise SQLite's 64-bit integer is narrowed to int; nullable text columns use
    /// as string so NULL maps to null. status and criado_em must hold parsable text, otherwise
    /// Enum.Parse or DateTime.Parse throws.
    /// </summary>
    private static GroupInfo Map(dynamic r) => new()
    {
        Id              = (long)  r.id,
        Nome            = (string) r.nome,
        Url             = (string) r.url,
        Categoria       = r.categoria      as string,
        Cidade          = r.cidade         as string,
        Observacoes     = r.observacoes    as string,
        Autorizado      = (long)  r.autorizado == 1,
        Status          = Enum.Parse<GroupStatus>((string) r.status),
        LimiteIndividual= r.limite_individual is null ? null : (int)(long)r.limite_individual,
        Ativo           = (long)  r.ativo == 1,
        UltimaPublicacao= r.ultima_publicacao is null ? null : DateTime.Parse((string)r.ultima_publicacao, null, System.Globalization.DateTimeStyles.RoundtripKind),
        CriadoEm        = DateTime.Parse((string) r.criado_em, null, System.Globalization.DateTimeStyles.RoundtripKind),
    };
}
