/*
 * Stores campaign content pieces and their ordered media list in SQLite through Dapper, opening a
 * fresh connection from the DatabaseContext for every call. Reads map each contents row and then
 * load its content_media rows sorted by ordem. Writes run inside a transaction, so a piece and its
 * media change together. Timestamps are saved as round-trip ISO 8601 text and media kinds as enum
 * names, and the two private mappers turn them back.
 */
namespace BrasaNo.Data.Repositories;

using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using Dapper;

public sealed class ContentRepository : IContentRepository
{
    private readonly DatabaseContext _db;
    public ContentRepository(DatabaseContext db) => _db = db;

    public async Task<IReadOnlyList<Content>> GetByCampaignAsync(long campaignId)
    {
        using var conn = _db.OpenConnection();
        var rows = await conn.QueryAsync(
            "SELECT * FROM contents WHERE campaign_id = @campaignId ORDER BY ordem", new { campaignId });
        var list = rows.Select(MapContent).ToList();
        // Each piece's media come from one extra query on the same connection, so every returned
        // Content carries its full Midias list.
        foreach (var c in list)
        {
            var mid = await conn.QueryAsync("SELECT * FROM content_media WHERE content_id = @id ORDER BY ordem", new { id = c.Id });
            c.Midias = mid.Select(MapMedia).ToList();
        }
        return list;
    }

    public async Task<Content?> GetByIdAsync(long id)
    {
        using var conn = _db.OpenConnection();
        var r = await conn.QueryFirstOrDefaultAsync("SELECT * FROM contents WHERE id = @id", new { id });
        if (r is null) return null;
        var content = MapContent(r);
        var mid = await conn.QueryAsync("SELECT * FROM content_media WHERE content_id = @id ORDER BY ordem", new { id });
        content.Midias = mid.Select(MapMedia).ToList();
        return content;
    }

    public async Task<long> InsertAsync(Content content)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // The insert and last_insert_rowid() run as one command, so the scalar result is the new
        // row id. The "o" format keeps the DateTime kind for the RoundtripKind parse in
        // MapContent.
        long id = await conn.ExecuteScalarAsync<long>(
            @"INSERT INTO contents (campaign_id, titulo_interno, texto, link, ordem, criado_em, titulo_anuncio, preco)
VALUES (@CampaignId, @TituloInterno, @Texto, @Link, @Ordem, @CriadoEm, @TituloAnuncio, @Preco);
SELECT last_insert_rowid();", new {
            content.CampaignId, content.TituloInterno, content.Texto, content.Link, content.Ordem,
            CriadoEm = content.CriadoEm.ToString("o"),
            content.TituloAnuncio, content.Preco
        }, tx);
        // The passed Content and its media objects get the new id in place.
        content.Id = id;
        foreach (var m in content.Midias)
        {
            m.ContentId = id;
            await conn.ExecuteAsync(
                @"INSERT INTO content_media (content_id, caminho_local, tipo, ordem)
VALUES (@ContentId, @CaminhoLocal, @Tipo, @Ordem)",
                new { m.ContentId, m.CaminhoLocal, Tipo = m.Tipo.ToString(), m.Ordem }, tx);
        }
        // Nothing is kept unless this commit is reached, because disposing an uncommitted
        // transaction rolls it back.
        tx.Commit();
        return id;
    }

    public async Task UpdateAsync(Content content)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // criado_em and campaign_id are left as they were.
        await conn.ExecuteAsync(
            @"UPDATE contents SET titulo_interno=@TituloInterno, texto=@Texto,
    link=@Link, ordem=@Ordem, titulo_anuncio=@TituloAnuncio, preco=@Preco WHERE id=@Id",
            new {
                content.Id, content.TituloInterno, content.Texto, content.Link, content.Ordem,
                content.TituloAnuncio, content.Preco
            }, tx);
        // Media are replaced wholesale: all old rows are deleted and the current list is inserted
        // again, so media ids change on every update.
        await conn.ExecuteAsync("DELETE FROM content_media WHERE content_id = @id", new { id = content.Id }, tx);
        foreach (var m in content.Midias)
        {
            await conn.ExecuteAsync(
                @"INSERT INTO content_media (content_id, caminho_local, tipo, ordem)
VALUES (@ContentId, @CaminhoLocal, @Tipo, @Ordem)",
                new { ContentId = content.Id, m.CaminhoLocal, Tipo = m.Tipo.ToString(), m.Ordem }, tx);
        }
        tx.Commit();
    }

    public async Task DeleteAsync(long id)
    {
        using var conn = _db.OpenConnection();
        await conn.ExecuteAsync("DELETE FROM contents WHERE id = @id", new { id });
    }

    public async Task ReorderAsync(long campaignId, IReadOnlyList<long> orderedIds)
    {
        using var conn = _db.OpenConnection();
        using var tx = conn.BeginTransaction();
        // Each id gets its list position as ordem, so [7, 3, 9] gives 7→0, 3→1, 9→2. An id from
        // another campaign matches no row, and pieces missing from the list keep their old ordem.
        for (int i = 0; i < orderedIds.Count; i++)
            await conn.ExecuteAsync("UPDATE contents SET ordem = @ordem WHERE id = @id AND campaign_id = @campaignId",
                new { ordem = i, id = orderedIds[i], campaignId }, tx);
        tx.Commit();
    }

    /// <summary>
    /// SQLite returns integers as long, hence the (int)(long) cast. link, titulo_anuncio and preco
    /// may be NULL and map to null.
    /// </summary>
    private static Content MapContent(dynamic r) => new()
    {
        Id = (long)r.id, CampaignId = (long)r.campaign_id, TituloInterno = (string)r.titulo_interno,
        Texto = (string)r.texto, Link = r.link as string, Ordem = (int)(long)r.ordem,
        CriadoEm = DateTime.Parse((string)r.criado_em, null, System.Globalization.DateTimeStyles.RoundtripKind),
        TituloAnuncio = r.titulo_anuncio as string,
        Preco = r.preco as string
    };

    /// <summary>
    /// tipo holds the enum name written by ToString, so Enum.Parse restores it and throws on a name
    /// it does not know.
    /// </summary>
    private static ContentMedia MapMedia(dynamic r) => new()
    {
        Id = (long)r.id, ContentId = (long)r.content_id, CaminhoLocal = (string)r.caminho_local,
        Tipo = Enum.Parse<MediaKind>((string)r.tipo), Ordem = (int)(long)r.ordem
    };
}
