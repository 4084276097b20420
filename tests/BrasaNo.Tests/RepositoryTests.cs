/*
 * Tests the SQLite repositories of BrasaNo.Data on a real database file in a fresh temporary folder
 * per test: one test for each repository's jobs, then the rules they rest on (cascading deletes,
 * all-or-nothing bulk inserts, dedup keys, date filters compared as text). TempDb, also used by
 * CoreTests.cs, creates the schema and removes the folder.
 */
using BrasaNo.Core.Models;
using BrasaNo.Data;
using BrasaNo.Data.Repositories;
using BrasaNo.Data.Sqlite;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BrasaNo.Tests;

/// <summary>
/// Each instance uses a new GUID-named folder under the temp path, and the schema is created before
/// any test uses Db.
/// </summary>
internal sealed class TempDb : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "brasano-" + Guid.NewGuid().ToString("N"));

    public TempDb()
    {
        Db = new DatabaseContext(Path.Combine(_dir, "test.db"));
        SchemaInitializer.EnsureCreated(Db);
    }

    public DatabaseContext Db { get; }

    /// <summary>
    /// The table name is pasted into the SQL text, so callers pass fixed table names.
    /// </summary>
    public long Count(string table)
    {
        using var conn = Db.OpenConnection();
        return conn.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}");
    }

    public void Dispose()
    {
        // Pooled connections keep the database file open. Clearing the pools first lets the
        // folder, file included, be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}

public sealed class RepositoryTests : IDisposable
{
    /// <summary>
    /// A fixed UTC moment lets tests compare stored times exactly and check that DateTimeKind.Utc
    /// survives a round trip.
    /// </summary>
    private static readonly DateTime T0 = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly TempDb _t = new();

    public void Dispose() => _t.Dispose();

    private Task<long> NewCampaign(string nome = "C") => new CampaignRepository(_t.Db).InsertAsync(new Campaign { Nome = nome });

    [Fact]
    public async Task Campaigns_InsertGetUpdateList()
    {
        var repo = new CampaignRepository(_t.Db);
        var a = new Campaign { Nome = "A", Estado = CampaignState.Pronta, Rotacao = ContentRotation.Alternada, CriadaEm = T0 };
        // InsertAsync returns the new Id and also writes it into the object, as the next assert
        // checks.
        var id = await repo.InsertAsync(a);
        await repo.InsertAsync(new Campaign { Nome = "B", CriadaEm = T0.AddDays(1) });

        var got = await repo.GetByIdAsync(id);
        Assert.Equal(id, a.Id);
        Assert.Equal(("A", CampaignState.Pronta, ContentRotation.Alternada, T0, DateTimeKind.Utc),
            (got!.Nome, got.Estado, got.Rotacao, got.CriadaEm, got.CriadaEm.Kind));
        // AtualizadaEm stays null until the first update.
        Assert.Null(got.AtualizadaEm);

        got.Nome = "A2";
        got.Estado = CampaignState.Executando;
        await repo.UpdateAsync(got);
        var upd = await repo.GetByIdAsync(id);
        // The update changes name and state but keeps CriadaEm.
        Assert.Equal(("A2", CampaignState.Executando, T0), (upd!.Nome, upd.Estado, upd.CriadaEm));
        Assert.NotNull(upd.AtualizadaEm);

        // Campaigns list newest CriadaEm first: B, created a day later, comes before A2.
        Assert.Equal(new[] { "B", "A2" }, (await repo.GetAllAsync()).Select(c => c.Nome));
        Assert.Null(await repo.GetByIdAsync(999));
    }

    [Fact]
    public async Task Campaigns_Delete_RemovesContentsMediaScheduleAndQueueItems()
    {
        var (campaigns, contents, schedules, queue) = (new CampaignRepository(_t.Db), new ContentRepository(_t.Db),
            new ScheduleRepository(_t.Db), new QueueRepository(_t.Db));
        var gone = await NewCampaign("gone");
        var kept = await NewCampaign("kept");
        foreach (var c in new[] { gone, kept })
        {
            // Each campaign gets a content with one media file, a schedule and a queue item.
            await contents.InsertAsync(new Content { CampaignId = c, Midias = { new ContentMedia { CaminhoLocal = "a.jpg" } } });
            await schedules.UpsertAsync(new Schedule { CampaignId = c });
            // Group and content 1 are never stored, yet the insert succeeds. The keys differ per
            // campaign because duplicate keys are dropped.
            await queue.InsertBulkAsync(new[] { new QueueItem { CampaignId = c, GroupId = 1, ContentId = 1, DedupKey = "k" + c } });
        }

        await campaigns.DeleteAsync(gone);

        Assert.Null(await campaigns.GetByIdAsync(gone));
        Assert.Empty(await contents.GetByCampaignAsync(gone));
        Assert.Null(await schedules.GetByCampaignAsync(gone));
        Assert.Empty(await queue.GetByCampaignAsync(gone));
        Assert.Single(Assert.Single(await contents.GetByCampaignAsync(kept)).Midias);
        // One media row remains, so the deleted campaign's media went with its content.
        Assert.Equal(1, _t.Count("content_media"));
        Assert.NotNull(await schedules.GetByCampaignAsync(kept));
        Assert.Single(await queue.GetByCampaignAsync(kept));
    }

    [Fact]
    public async Task Contents_InsertGetUpdateReorderDelete()
    {
        var camp = await NewCampaign();
        var repo = new ContentRepository(_t.Db);
        var second = new Content { CampaignId = camp, TituloInterno = "second", Texto = "t2", Ordem = 1 };
        var first = new Content
        {
            CampaignId = camp, TituloInterno = "first", Texto = "t1", Link = "http://x", Preco = "10,00", Ordem = 0,
            Midias = { new ContentMedia { CaminhoLocal = "b.mp4", Tipo = MediaKind.Video, Ordem = 1 }, new ContentMedia { CaminhoLocal = "a.jpg", Ordem = 0 } },
        };
        var foreign = new Content { CampaignId = await NewCampaign(), TituloInterno = "foreign", Ordem = 5 };
        // Inserted out of order and mixed with another campaign's content, to test both ordering
        // and filtering.
        foreach (var c in new[] { second, first, foreign }) await repo.InsertAsync(c);

        var list = await repo.GetByCampaignAsync(camp);
        Assert.Equal(new[] { "first", "second" }, list.Select(c => c.TituloInterno));
        Assert.Equal(("t1", "http://x", "10,00"), (list[0].Texto, list[0].Link, list[0].Preco));
        // Contents sort by Ordem and so do their media: a.jpg (0) before b.mp4 (1). Each media row
        // gets its content's Id, and Tipo defaults to Imagem.
        Assert.Equal(new[] { (first.Id, "a.jpg", MediaKind.Imagem), (first.Id, "b.mp4", MediaKind.Video) },
            list[0].Midias.Select(m => (m.ContentId, m.CaminhoLocal, m.Tipo)));

        first.Texto = "novo";
        first.Midias = new() { new ContentMedia { CaminhoLocal = "c.jpg" } };
        await repo.UpdateAsync(first);
        var upd = await repo.GetByIdAsync(first.Id);
        Assert.Equal("novo", upd!.Texto);
        // UpdateAsync replaces the whole media list, leaving one row in the table.
        Assert.Equal("c.jpg", Assert.Single(upd.Midias).CaminhoLocal);
        Assert.Equal(1, _t.Count("content_media"));

        // Positions follow the array index. The foreign Id belongs to another campaign and keeps
        // its Ordem of 5.
        await repo.ReorderAsync(camp, new[] { second.Id, first.Id, foreign.Id });
        Assert.Equal(new[] { "second", "first" }, (await repo.GetByCampaignAsync(camp)).Select(c => c.TituloInterno));
        Assert.Equal(5, (await repo.GetByIdAsync(foreign.Id))!.Ordem);

        await repo.DeleteAsync(first.Id);
        Assert.Null(await repo.GetByIdAsync(first.Id));
        // Deleting the content also deletes its media.
        Assert.Equal(0, _t.Count("content_media"));
    }

    [Fact]
    public async Task Groups_InsertBulkSearchUpdateStatusLastPublish()
    {
        var repo = new GroupRepository(_t.Db);
        var rio = new GroupInfo { Nome = "Vendas Rio", Url = "u1", Cidade = "Rio", Categoria = "Vendas", LimiteIndividual = 3 };
        await repo.InsertAsync(rio);
        await repo.InsertBulkAsync(new[]
        {
            new GroupInfo { Nome = "Autos SP", Url = "u2", Cidade = "São Paulo", Status = GroupStatus.Pendente },
            new GroupInfo { Nome = "Bazar", Url = "u3", Categoria = "rio antigo", Status = GroupStatus.Pendente },
        });

        // GetAll sorts by name.
        Assert.Equal(new[] { "Autos SP", "Bazar", "Vendas Rio" }, (await repo.GetAllAsync()).Select(g => g.Nome));
        // The text filter ignores case and matches Categoria too: Bazar matches through "rio
        // antigo".
        Assert.Equal(new[] { "Bazar", "Vendas Rio" }, (await repo.SearchAsync("rio", null)).Select(g => g.Nome));
        // Blank text means no text filter, leaving only the status filter.
        Assert.Equal(new[] { "Autos SP", "Bazar" }, (await repo.SearchAsync(" ", GroupStatus.Pendente)).Select(g => g.Nome));
        // Both filters must match. Vendas Rio was inserted with the default status, which is not
        // Pendente.
        Assert.Equal("Bazar", Assert.Single(await repo.SearchAsync("rio", GroupStatus.Pendente)).Nome);

        rio.Nome = "Rio 2";
        rio.Observacoes = "obs";
        rio.Ativo = false;
        rio.Autorizado = false;
        rio.LimiteIndividual = null;
        await repo.UpdateAsync(rio);
        await repo.UpdateStatusAsync(rio.Id, GroupStatus.ExigeRevisao);
        await repo.UpdateLastPublishAsync(rio.Id, T0);
        var got = await repo.GetByIdAsync(rio.Id);
        // Cidade was not changed and stays Rio, while LimiteIndividual is stored as null.
        Assert.Equal(("Rio 2", "obs", false, false, (int?)null, GroupStatus.ExigeRevisao, "Rio"),
            (got!.Nome, got.Observacoes, got.Ativo, got.Autorizado, got.LimiteIndividual, got.Status, got.Cidade));
        Assert.Equal((T0, DateTimeKind.Utc), (got.UltimaPublicacao!.Value, got.UltimaPublicacao.Value.Kind));
    }

    [Fact]
    public async Task Groups_InsertBulk_KeepsNoneWhenOneRowFails()
    {
        var repo = new GroupRepository(_t.Db);
        // A null Nome makes the second row fail with a SqliteException.
        await Assert.ThrowsAsync<SqliteException>(() => repo.InsertBulkAsync(new[]
        {
            new GroupInfo { Nome = "ok", Url = "u" },
            new GroupInfo { Nome = null!, Url = "u" },
        }));
        // The first row, which was valid, is not kept either: the bulk insert is all or nothing.
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public async Task Groups_Delete_LeavesQueueItemAndReportWithoutName()
    {
        var camp = await NewCampaign();
        var (groups, queue, reports) = (new GroupRepository(_t.Db), new QueueRepository(_t.Db), new ReportRepository(_t.Db));
        var g = await groups.InsertAsync(new GroupInfo { Nome = "G", Url = "u" });
        await queue.InsertBulkAsync(new[] { new QueueItem { CampaignId = camp, GroupId = g, ContentId = 1, DedupKey = "k" } });
        await reports.InsertAsync(new PublishReport { CampaignId = camp, GroupId = g, ContentId = 1 });
        Assert.Equal("G", Assert.Single(await queue.GetByCampaignAsync(camp)).GroupNome);

        await groups.DeleteAsync(g);

        Assert.Null(await groups.GetByIdAsync(g));
        var item = Assert.Single(await queue.GetByCampaignAsync(camp));
        // The queue item keeps its GroupId, but the group name it is joined with is now null.
        Assert.Equal((g, (string?)null), (item.GroupId, item.GroupNome));
        var report = Assert.Single(await reports.SearchAsync(null, null, null, g, null));
        // The report still shows the campaign name and has no group name.
        Assert.Equal(("C", (string?)null), (report.CampaignNome, report.GroupNome));
    }

    [Fact]
    public async Task Groups_InsertAfterDeletingHighestId_GetsNewId()
    {
        var (groups, reports) = (new GroupRepository(_t.Db), new ReportRepository(_t.Db));
        await groups.InsertAsync(new GroupInfo { Nome = "A", Url = "a" });
        var last = await groups.InsertAsync(new GroupInfo { Nome = "B", Url = "b" });
        await reports.InsertAsync(new PublishReport { CampaignId = await NewCampaign(), GroupId = last, ContentId = 1 });
        await groups.DeleteAsync(last);

        var novo = await groups.InsertAsync(new GroupInfo { Nome = "C", Url = "c" });

        // Ids are not reused after the highest one is deleted. If they were, the report of the
        // deleted group would show C's name, so its name must stay null.
        Assert.True(novo > last);
        Assert.Null(Assert.Single(await reports.SearchAsync(null, null, null, last, null)).GroupNome);
    }

    [Fact]
    public async Task Queue_BulkInsertDedupNextPendingUpdateCount()
    {
        var camp = await NewCampaign();
        var repo = new QueueRepository(_t.Db);
        await repo.InsertBulkAsync(new[]
        {
            new QueueItem { CampaignId = camp, GroupId = 1, ContentId = 1, DedupKey = "a" },
            new QueueItem { CampaignId = camp, GroupId = 2, ContentId = 1, DedupKey = "b" },
            new QueueItem { CampaignId = camp, GroupId = 3, ContentId = 1, DedupKey = "a" },
        });
        var items = await repo.GetByCampaignAsync(camp);
        // The third item repeats key "a" and is silently dropped, leaving groups 1 and 2.
        Assert.Equal(new long[] { 1, 2 }, items.Select(i => i.GroupId));
        Assert.True(await repo.ExistsDedupKeyAsync("b"));
        Assert.False(await repo.ExistsDedupKeyAsync("c"));
        Assert.Equal(items[0].Id, (await repo.GetNextPendingAsync(camp))!.Id);

        await repo.UpdateStateAsync(items[0].Id, QueueItemState.Executando);
        await repo.UpdateStateAsync(items[0].Id, QueueItemState.Erro, "falhou");
        var failed = (await repo.GetByCampaignAsync(camp))[0];
        // Tentativas rose once per state update here: 2 after the two calls. The update also
        // stamps ProcessadoEm.
        Assert.Equal((QueueItemState.Erro, 2, "falhou"), (failed.Estado, failed.Tentativas, failed.Erro));
        Assert.NotNull(failed.ProcessadoEm);
        // The Erro item is no longer pending, so the next pending item is the second one.
        Assert.Equal(items[1].Id, (await repo.GetNextPendingAsync(camp))!.Id);
        Assert.Equal((1, 1), (await repo.CountByStateAsync(camp, QueueItemState.Erro), await repo.CountByStateAsync(camp, QueueItemState.Pendente)));

        await repo.UpdateStateAsync(items[0].Id, QueueItemState.Pendente);
        var back = (await repo.GetNextPendingAsync(camp))!;
        // Back to Pendente without a message, the item returns first in line with Tentativas 3 and
        // Erro cleared.
        Assert.Equal((items[0].Id, 3, (string?)null), (back.Id, back.Tentativas, back.Erro));

        await repo.ClearByCampaignAsync(camp);
        Assert.Null(await repo.GetNextPendingAsync(camp));
    }

    [Fact]
    public async Task Reports_SearchCountClear()
    {
        var camp = await NewCampaign("Camp");
        var other = await NewCampaign();
        var repo = new ReportRepository(_t.Db);
        await repo.InsertAsync(new PublishReport { CampaignId = camp, GroupId = 1, ContentId = 1, Timestamp = T0, NumeroTentativa = 2, DuracaoMs = 5, UrlConfirmacao = "u" });
        await repo.InsertAsync(new PublishReport { CampaignId = camp, GroupId = 2, ContentId = 1, Timestamp = T0.AddDays(1), Resultado = PublishResult.Erro, MotivoErro = "x" });
        await repo.InsertAsync(new PublishReport { CampaignId = camp, GroupId = 1, ContentId = 1, Timestamp = T0.AddDays(2) });
        await repo.InsertAsync(new PublishReport { CampaignId = other, GroupId = 1, ContentId = 1, Timestamp = T0.AddDays(3) });

        var all = await repo.SearchAsync(null, null, camp, null, null);
        // Search returns the newest timestamp first.
        Assert.Equal(new[] { T0.AddDays(2), T0.AddDays(1), T0 }, all.Select(r => r.Timestamp));
        Assert.Equal((camp, "Camp", PublishResult.Sucesso, 2, 5L, "u"),
            (all[2].CampaignId, all[2].CampaignNome, all[2].Resultado, all[2].NumeroTentativa, all[2].DuracaoMs, all[2].UrlConfirmacao));
        // The range includes both ends: the reports one and two days after T0 both match.
        Assert.Equal(new[] { T0.AddDays(2), T0.AddDays(1) }, (await repo.SearchAsync(T0.AddDays(1), T0.AddDays(2), null, null, null)).Select(r => r.Timestamp));
        Assert.Equal(new[] { T0.AddDays(2), T0 }, (await repo.SearchAsync(null, null, camp, 1, PublishResult.Sucesso)).Select(r => r.Timestamp));
        // Paging runs on the newest-first list of all four reports, so offset 2 with limit 1 picks
        // the report one day after T0, which is the Erro one.
        Assert.Equal("x", Assert.Single(await repo.SearchAsync(null, null, null, null, null, offset: 2, limit: 1)).MotivoErro);

        Assert.Equal(3, await repo.CountAsync(null, null, camp, null));
        Assert.Equal(1, await repo.CountAsync(T0.AddDays(1), null, null, PublishResult.Erro));
        Assert.Equal(4, await repo.CountAsync(null, null, null, null));

        // Reports before the cutoff are removed, and the one exactly at the cutoff is kept.
        await repo.ClearAsync(T0.AddDays(2));
        Assert.Equal(new[] { T0.AddDays(3), T0.AddDays(2) }, (await repo.SearchAsync(null, null, null, null, null)).Select(r => r.Timestamp));
        // A null cutoff clears all reports.
        await repo.ClearAsync(null);
        Assert.Equal(0, await repo.CountAsync(null, null, null, null));
    }

    [Fact]
    public async Task Schedules_UpsertTwiceKeepsOneRowWithSecondValues()
    {
        var camp = await NewCampaign();
        var repo = new ScheduleRepository(_t.Db);
        await repo.UpsertAsync(new Schedule { CampaignId = camp, LimiteDiarioTotal = 10 });
        var first = await repo.GetByCampaignAsync(camp);
        var second = new Schedule
        {
            Id = first!.Id, CampaignId = camp, Inicio = T0, DiasSemana = 62, JanelaInicioMinutos = 480, JanelaFimMinutos = 1080,
            IntervaloMinSegundos = 60, IntervaloMaxSegundos = 120, LimiteDiarioTotal = 20, LimitePorGrupo = 2,
            ParadaAutomatica = false, PausarForaHorario = false, Repeticao = ScheduleRepeat.Semanal,
        };
        // The second upsert carries the first one's Id and must update that row, not add another.
        await repo.UpsertAsync(second);

        Assert.Equal(1, _t.Count("schedules"));
        // With strict set, every property read back must match the second schedule.
        Assert.Equivalent(second, await repo.GetByCampaignAsync(camp), strict: true);

        await repo.DeleteByCampaignAsync(camp);
        Assert.Null(await repo.GetByCampaignAsync(camp));
    }

    [Fact]
    public async Task Settings_SetGetDeleteList()
    {
        var repo = new SettingsRepository(_t.Db);
        await repo.SetAsync("b", "1");
        // Setting an existing key replaces its value.
        await repo.SetAsync("b", "2");
        await repo.SetAsync("a", "x");

        Assert.Equal("2", await repo.GetAsync("b"));
        Assert.Null(await repo.GetAsync("zz"));
        // GetAll sorts by key.
        Assert.Equal(new[] { ("a", "x"), ("b", "2") }, (await repo.GetAllAsync()).Select(s => (s.Chave, s.Valor)));

        await repo.DeleteAsync("a");
        Assert.Null(await repo.GetAsync("a"));
        Assert.Equal("b", Assert.Single(await repo.GetAllAsync()).Chave);
    }

    [Fact]
    public async Task Stories_InsertDueUpdateStatusDelete()
    {
        var repo = new StoryRepository(_t.Db);
        var due = await repo.InsertAsync(new StoryItem { CaminhoImagem = "due.jpg", AgendadoPara = T0.AddMinutes(-5) });
        var exact = await repo.InsertAsync(new StoryItem { CaminhoImagem = "exact.jpg", AgendadoPara = T0 });
        var later = await repo.InsertAsync(new StoryItem { CaminhoImagem = "later.jpg", AgendadoPara = T0.AddMinutes(5) });
        await repo.InsertAsync(new StoryItem { CaminhoImagem = "posted.jpg", AgendadoPara = T0.AddHours(-1), Status = StoryStatus.Postado });

        // Due means scheduled at or before the given time and not yet posted: the exact match
        // counts, and the later and already posted stories do not.
        Assert.Equal(new[] { "due.jpg", "exact.jpg" }, (await repo.GetDueAsync(T0)).Select(s => s.CaminhoImagem));

        await repo.UpdateStatusAsync(due, StoryStatus.Falhou, erro: "falhou");
        await repo.UpdateStatusAsync(exact, StoryStatus.Postado, T0);
        var stories = (await repo.GetAllAsync()).ToDictionary(s => s.Id);
        Assert.Equal((StoryStatus.Falhou, "falhou"), (stories[due].Status, stories[due].Erro));
        Assert.Equal((StoryStatus.Postado, T0), (stories[exact].Status, stories[exact].PostadoEm));
        // Once marked Falhou or Postado, neither story is due any longer.
        Assert.Empty(await repo.GetDueAsync(T0));

        await repo.DeleteAsync(later);
        // Deleting the later story leaves three stories.
        Assert.Equal(3, (await repo.GetAllAsync()).Count);
    }
}
