/*
 * Stores Campaign objects in the campaigns table through Dapper, opening a new connection from
 * DatabaseContext for each call. Enums are written as their names and timestamps in round-trip "o"
 * text, and Map parses both back, so writer and reader must keep the same formats.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrasaNo.Data.Repositories;

public sealed class CampaignRepository : ICampaignRepository
{
    private readonly DatabaseContext _db;

    public CampaignRepository(DatabaseContext db) => _db = db;

    public async Task<Campaign?> GetByIdAsync(long id)
    {
        using var conn = _db.OpenConnection();
        var r = await conn.QueryFirstOrDefaultAsync(
            "SELECT * FROM campaigns WHERE id = @id", new { id });
        return r is null ? null : Map(r);
    }

    public async Task<IReadOnlyList<Campaign>> GetAllAsync()
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync(
            "SELECT * FROM campaigns ORDER BY criada_em DESC");
        return rows.Select(Map).ToList();
    }

    public async Task<long> InsertAsync(Campaign campaign)
    {
        using var conn = _db.OpenConnection();
        // The insert and last_insert_rowid() run on the same connection, so the id returned is the
        // new row's id, which is also written back into the object.
        var id = await conn.ExecuteScalarAsync<long>(@"
INSERT INTO campaigns (nome, estado, rotacao, criada_em, atualizada_em)
VALUES (@Nome, @Estado, @Rotacao, @CriadaEm, @AtualizadaEm);
SELECT last_insert_rowid();",
            new
            {
                campaign.Nome,
                Estado = campaign.Estado.ToString(),
                Rotacao = campaign.Rotacao.ToString(),
                CriadaEm = campaign.CriadaEm.ToString("o"),
                AtualizadaEm = campaign.AtualizadaEm?.ToString("o")
            });
        campaign.Id = id;
        return id;
    }

    public async Task UpdateAsync(Campaign campaign)
    {
        using var conn = _db.OpenConnection();
        // The object's AtualizadaEm is ignored and the current UTC time is stored instead, without
        // being copied back into the object. criada_em is never touched, and an unknown Id changes
        // no rows and raises no error.
        await conn.ExecuteAsync(@"
UPDATE campaigns
SET nome = @Nome, estado = @Estado, rotacao = @Rotacao, atualizada_em = @AtualizadaEm
WHERE id = @Id",
            new
            {
                campaign.Id,
                campaign.Nome,
                Estado = campaign.Estado.ToString(),
                Rotacao = campaign.Rotacao.ToString(),
                AtualizadaEm = DateTime.UtcNow.ToString("o")
            });
    }

    public async Task DeleteAsync(long id)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM campaigns WHERE id = @id", new { id });
    }

    /// <summary>
    /// Enum.Parse throws on a stored name the enum does not have, and RoundtripKind restores Kind
    /// from the text, so a value ending in Z comes back as Utc.
    /// </summary>
    private static Campaign Map(dynamic r) => new()
    {
        Id = (long)r.id,
        Nome = (string)r.nome,
        Estado = Enum.Parse<CampaignState>((string)r.estado),
        Rotacao = Enum.Parse<ContentRotation>((string)r.rotacao),
        CriadaEm = DateTime.Parse((string)r.criada_em, null, System.Globalization.DateTimeStyles.RoundtripKind),
        AtualizadaEm = r.atualizada_em is null
            ? null
            : DateTime.Parse((string)r.atualizada_em, null, System.Globalization.DateTimeStyles.RoundtripKind)
    };
}
