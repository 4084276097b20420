/*
 * Keeps scheduled story images in story_items. Every date is written as an "o" round-trip string
 * and the status as its enum name, and rows are read back through Map. Each method opens and
 * disposes its own connection. Finding due items compares those date strings as text.
 */
using Dapper;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Data.Repositories;

public sealed class StoryRepository : IStoryRepository
{
    private readonly DatabaseContext _db;
    public StoryRepository(DatabaseContext db) => _db = db;

    public async Task<IReadOnlyList<StoryItem>> GetAllAsync()
    {
        using var conn = _db.OpenConnection();

        var rows = await conn.QueryAsync(
            "SELECT * FROM story_items ORDER BY agendado_para ASC");

        return rows.Select(Map).ToList();
    }

    public async Task<IReadOnlyList<StoryItem>> GetDueAsync(DateTime agora)
    {
        using var conn = _db.OpenConnection();

        // Dates are compared as text, which keeps time order only while agora is formatted with
        // the same DateTimeKind as the stored values, since the "o" suffix differs by kind.
        var rows = await conn.QueryAsync(
            @"SELECT * FROM story_items
              WHERE status = 'Agendado'
                AND agendado_para <= @Agora
              ORDER BY agendado_para ASC",
            new { Agora = agora.ToString("o") });

        return rows.Select(Map).ToList();
    }

    public async Task<long> InsertAsync(StoryItem item)
    {
        using var conn = _db.OpenConnection();

        // last_insert_rowid runs in the same command on the same connection, so it returns the id
        // of the row just inserted.
        return await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO story_items (caminho_imagem, agendado_para, status, postado_em, erro, criado_em)
VALUES (@CaminhoImagem, @AgendadoPara, @Status, @PostadoEm, @Erro, @CriadoEm);
SELECT last_insert_rowid();",
            new
            {
                item.CaminhoImagem,
                AgendadoPara = item.AgendadoPara.ToString("o"),
                Status = item.Status.ToString(),
                PostadoEm = item.PostadoEm?.ToString("o"),
                item.Erro,
                CriadoEm = item.CriadoEm.ToString("o")
            });
    }

    /// <summary>
    /// postado_em and erro are overwritten on every call, so leaving them null clears any earlier
    /// posting time or error.
    /// </summary>
    public async Task UpdateStatusAsync(long id, StoryStatus status, DateTime? postadoEm = null, string? erro = null)
    {
        using var conn = _db.OpenConnection();

        await conn.ExecuteAsync(
            @"UPDATE story_items
              SET status = @Status, postado_em = @PostadoEm, erro = @Erro
              WHERE id = @Id",
            new
            {
                Id = id,
                Status = status.ToString(),
                PostadoEm = postadoEm?.ToString("o"),
                Erro = erro
            });
    }

    public async Task DeleteAsync(long id)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM story_items WHERE id = @id", new { id });
    }

    /// <summary>
    /// RoundtripKind restores the Kind that "o" encoded. Status text that does not parse falls back
    /// to Agendado, which makes the row due again in GetDueAsync.
    /// </summary>
    private static StoryItem Map(dynamic r) => new()
    {
        Id = (long)r.id,
        CaminhoImagem = (string)r.caminho_imagem,
        AgendadoPara = DateTime.Parse((string)r.agendado_para, null, System.Globalization.DateTimeStyles.RoundtripKind),
        Status = Enum.TryParse<StoryStatus>((string)r.status, out var s) ? s : StoryStatus.Agendado,
        PostadoEm = r.postado_em != null ? DateTime.Parse((string)r.postado_em, null, System.Globalization.DateTimeStyles.RoundtripKind) : null,
        Erro = r.erro,
        CriadoEm = DateTime.Parse((string)r.criado_em, null, System.Globalization.DateTimeStyles.RoundtripKind)
    };
}
