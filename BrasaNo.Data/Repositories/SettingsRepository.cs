/*
 * Stores string values under string keys in the settings table. Each call opens its own connection
 * from DatabaseContext and disposes it when the call ends. A read returns null when the key is
 * absent, a write inserts or overwrites in a single statement, and the full list comes back sorted
 * by key.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class SettingsRepository : ISettingsRepository
{
    private readonly DatabaseContext _db;
    public SettingsRepository(DatabaseContext db) => _db = db;

    public async Task<string?> GetAsync(string chave)
    {
        using var conn = _db.OpenConnection();
        return await conn.ExecuteScalarAsync<string?>(
            "SELECT valor FROM settings WHERE chave = @chave", new { chave });
    }

    public async Task SetAsync(string chave, string valor)
    {
        using var conn = _db.OpenConnection();
        // The ON CONFLICT clause needs chave to be unique in the schema, so a second call with the
        // same key replaces the stored value instead of adding a row.
        await conn.ExecuteAsync(
            @"INSERT INTO settings (chave, valor) VALUES (@chave, @valor)
ON CONFLICT(chave) DO UPDATE SET valor = excluded.valor",
            new { chave, valor });
    }

    public async Task DeleteAsync(string chave)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM settings WHERE chave = @chave", new { chave });
    }

    public async Task<IReadOnlyList<AppSetting>> GetAllAsync()
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync<AppSetting>(
            "SELECT chave as Chave, valor as Valor FROM settings ORDER BY chave");
        return rows.ToList();
    }
}
