/*
 * Tests the Core services: CampaignRunner driving the real SQLite repositories (TempDb from
 * RepositoryTests.cs) over a queue built by QueueBuilder, with a recording IPublisher double in the
 * place of the app's WebView publisher; QueueBuilder's rotations and dedup; ReportExporter's CSV and
 * HTML; VariableResolver; dedup keys and device ids on a machine without WMI, registry or PowerShell.
 */
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;
using BrasaNo.Data.Repositories;
using static BrasaNo.Core.Services.RunnerEvent;

namespace BrasaNo.Tests;

/// <summary>
/// Each test gets a new instance, so every test has its own TempDb file, repositories, publisher
/// double and event list. A test queues items, runs the runner, and then checks three things: the
/// state of each queue item, the stored reports, and the events, where the last event tells why the
/// run ended.
/// </summary>
public sealed class CampaignRunnerTests : IDisposable
{
    /// <summary>
    /// As the tests use them, the positional fields are success, needs-intervention, confirmation
    /// URL and error message. Ok is a plain success, and the URL it carries must reach the reports.
    /// </summary>
    private static readonly PublishAttemptResult Ok = new(true, false, "https://fb/post", null);
    private readonly TempDb _t = new();
    private readonly GroupRepository _groups;
    private readonly ContentRepository _contents;
    private readonly QueueRepository _queue;
    private readonly ReportRepository _reports;
    private readonly FakePublisher _pub = new();
    private readonly List<RunnerEvent> _events = new();
    private readonly Campaign _campaign = new() { Nome = "Camp" };
    /// <summary>
    /// A window of 0 to 1440 minutes spans the whole day, so a run is not held back by the window,
    /// and both interval bounds are zero. Tests mutate this one instance to exercise the limits and
    /// the window.
    /// </summary>
    private readonly Schedule _schedule = new() { JanelaInicioMinutos = 0, JanelaFimMinutos = 1440, IntervaloMinSegundos = 0, IntervaloMaxSegundos = 0 };

    /// <summary>
    /// Target-typed new gives each field its own repository type, and all four share one database.
    /// </summary>
    public CampaignRunnerTests()
    {
        (_groups, _contents, _queue, _reports) = (new(_t.Db), new(_t.Db), new(_t.Db), new(_t.Db));
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Session sets what IsSessionActiveAsync returns, and Answer decides each attempt's result per
    /// group (by default Ok). Calls records every publish in order, so tests can check which group
    /// got which content with which variables.
    /// </summary>
    private sealed class FakePublisher : IPublisher
    {
        public bool Session = true;
        public Func<GroupInfo, PublishAttemptResult> Answer = _ => Ok;
        public readonly List<(string Group, string Content, VariableContext Vars)> Calls = new();

        public Task<bool> IsSessionActiveAsync() => Task.FromResult(Session);

        public Task<PublishAttemptResult> PublishAsync(GroupInfo group, Content content, VariableContext variables, CancellationToken ct)
        {
            // The call is recorded before Answer runs, so it is logged even when Answer cancels
            // the run's token.
            Calls.Add((group.Nome, content.TituloInterno, variables));
            return Task.FromResult(Answer(group));
        }
    }

    /// <summary>Stores the campaign, groups G1.. and contents T1.., and queues them with Fixa rotation.</summary>
    private async Task<List<GroupInfo>> Queue(int groups, int contents)
    {
        // The campaign is stored first, because InsertAsync fills _campaign.Id, which the contents
        // and the queue items then carry.
        await new CampaignRepository(_t.Db).InsertAsync(_campaign);
        // Groups are named G1..Gn and all have the city Rio. The city reaches the publisher
        // through VariableContext.
        var gs = Enumerable.Range(1, groups).Select(i => new GroupInfo { Nome = "G" + i, Url = "u" + i, Cidade = "Rio" }).ToList();
        // The list is returned and reused with the Ids that insertion gave it, which tests pass to
        // group repository calls.
        await _groups.InsertBulkAsync(gs);
        // Ordem = i keeps the contents in the order T1, T2, ...
        var cs = Enumerable.Range(1, contents).Select(i => new Content { CampaignId = _campaign.Id, TituloInterno = "T" + i, Ordem = i }).ToList();
        foreach (var c in cs) await _contents.InsertAsync(c);
        // Fixa pairs every group with every content in group-major order, so Queue(1, 2) gives
        // G1-T1 and then G1-T2.
        await new QueueBuilder(_queue).BuildAsync(_campaign, gs, cs, ContentRotation.Fixa);
        return gs;
    }

    /// <summary>
    /// Each call builds a new runner, but every runner adds its events to the same _events list. A
    /// test that runs twice therefore sees the events of both runs.
    /// </summary>
    private CampaignRunner Runner()
    {
        var runner = new CampaignRunner(_queue, _groups, _contents, _reports, _pub);
        runner.OnEvent += _events.Add;
        return runner;
    }

    /// <summary>
    /// This awaits the whole run and then reads the queue back in repository order, which the tests
    /// index as items[0], items[1].
    /// </summary>
    private async Task<IReadOnlyList<QueueItem>> Run(int minDays = 0, CancellationToken ct = default)
    {
        await Runner().RunAsync(_campaign, _schedule, ct, minDays);
        return await _queue.GetByCampaignAsync(_campaign.Id);
    }

    /// <summary>
    /// SearchAsync returns the newest timestamp first, so the reports are re-sorted by Id to match
    /// the order of the attempts.
    /// </summary>
    private async Task<List<PublishReport>> Reports() =>
        (await _reports.SearchAsync(null, null, _campaign.Id, null, null)).OrderBy(r => r.Id).ToList();

    [Fact]
    public async Task Run_AllPublished_CompletesItemsReportsAndStampsGroups()
    {
        // Two groups and one content give two items, G1-T1 and G2-T1.
        await Queue(2, 1);

        var items = await Run();

        Assert.All(items, i => Assert.Equal(QueueItemState.Concluido, i.Estado));
        Assert.Equal(new[] { "G1", "G2" }, _pub.Calls.Select(c => c.Group));
        Assert.Equal(("G1", "Rio"), (_pub.Calls[0].Vars.NomeGrupo, _pub.Calls[0].Vars.Cidade));
        var reports = await Reports();
        Assert.Equal(items.Select(i => i.GroupId), reports.Select(r => r.GroupId));
        // Each report is a success with the URL from Ok and attempt number 1.
        Assert.All(reports, r => Assert.Equal((PublishResult.Sucesso, "https://fb/post", 1), (r.Resultado, r.UrlConfirmacao, r.NumeroTentativa)));
        Assert.All(await _groups.GetAllAsync(), g => Assert.NotNull(g.UltimaPublicacao));
        // DailyCount counts the publications made so far in the run: 1 after G1, 2 after G2.
        Assert.Equal(new[] { ("G1", 1), ("G2", 2) }, _events.OfType<PublishedEvent>().Select(e => (e.GroupName, e.DailyCount)));
        Assert.IsType<QueueEmptyEvent>(_events[^1]);
    }

    [Fact]
    public async Task Run_FailedAttempt_MarksErroAndGoesOn()
    {
        var gs = await Queue(2, 1);
        // Only G1 fails, and it does not ask for intervention, so the run should carry on to G2.
        _pub.Answer = g => g.Nome == "G1" ? new(false, false, null, "boom") : Ok;

        var items = await Run();

        Assert.Equal((QueueItemState.Erro, "boom"), (items[0].Estado, items[0].Erro));
        Assert.Equal(QueueItemState.Concluido, items[1].Estado);
        // Both attempts are reported, and the successful report has no failure reason.
        Assert.Equal(new[] { (PublishResult.Erro, "boom"), (PublishResult.Sucesso, (string?)null) },
            (await Reports()).Select(r => (r.Resultado, r.MotivoErro)));
        // A failed attempt leaves the group's last-publication stamp unset.
        Assert.Null((await _groups.GetByIdAsync(gs[0].Id))!.UltimaPublicacao);
        // Contains matches on value equality of the event, with group name and message.
        Assert.Contains(new ErrorEvent("G1", "boom"), _events);
        Assert.IsType<QueueEmptyEvent>(_events[^1]);
    }

    [Fact]
    public async Task Run_InterventionNeeded_RequeuesItemAndStops()
    {
        await Queue(2, 1);
        // Every attempt asks for intervention, but the run should stop after the first one.
        _pub.Answer = _ => new(false, true, null, "captcha");

        var items = await Run();

        // The item goes back to Pendente and keeps the reason. The second item is never tried, as
        // the single publisher call shows.
        Assert.Equal((QueueItemState.Pendente, "captcha"), (items[0].Estado, items[0].Erro));
        Assert.Equal(QueueItemState.Pendente, items[1].Estado);
        Assert.Single(_pub.Calls);
        var report = Assert.Single(await Reports());
        Assert.Equal((PublishResult.AguardandoUsuario, "captcha"), (report.Resultado, report.MotivoErro));
        Assert.Equal(new RequiresInterventionEvent("captcha"), _events[^1]);
    }

    [Fact]
    public async Task Run_SessionLost_PublishesNothing()
    {
        await Queue(1, 1);
        // The session is reported lost before any item is taken.
        _pub.Session = false;

        var items = await Run();

        Assert.Equal(QueueItemState.Pendente, Assert.Single(items).Estado);
        Assert.Empty(_pub.Calls);
        Assert.Empty(await Reports());
        // The only event is SessionLost: no item is attempted and no report is written.
        Assert.IsType<SessionLostEvent>(Assert.Single(_events));
    }

    [Fact]
    public async Task Run_DailyTotalLimit_StopsOnlyWithParadaAutomatica()
    {
        await Queue(3, 1);
        // With a total daily limit of 1, only the first of three items is published before the run
        // stops.
        _schedule.LimiteDiarioTotal = 1;

        var items = await Run();

        Assert.Equal(new[] { QueueItemState.Concluido, QueueItemState.Pendente, QueueItemState.Pendente }, items.Select(i => i.Estado));
        Assert.IsType<DailyLimitReachedEvent>(_events[^1]);

        // When ParadaAutomatica is off, the same limit does not stop a second run, which completes
        // the two remaining items.
        _schedule.ParadaAutomatica = false;
        Assert.All(await Run(), i => Assert.Equal(QueueItemState.Concluido, i.Estado));
    }

    [Fact]
    public async Task Run_PerGroupLimit_SkipsFurtherItemsForTheGroup()
    {
        await Queue(1, 2);
        // With a per-group limit of 1, one group with two contents hits the limit on its second
        // item. This reason, and not the once-per-run reason of the next test, proves the limit is
        // checked first.
        _schedule.LimitePorGrupo = 1;

        var items = await Run();

        Assert.Equal(QueueItemState.Concluido, items[0].Estado);
        Assert.Equal((QueueItemState.Pulado, "Limite diário do grupo atingido."), (items[1].Estado, items[1].Erro));
        Assert.Single(_pub.Calls);
    }

    [Fact]
    public async Task Run_SecondContentForSameGroup_IsSkippedInThisRun()
    {
        // With no per-group limit, a group still gets only one publication per run. The second
        // content is skipped with its own reason and no report.
        await Queue(1, 2);

        var items = await Run();

        Assert.Equal(QueueItemState.Concluido, items[0].Estado);
        Assert.Equal((QueueItemState.Pulado, "Grupo já recebeu uma publicação nesta execução."), (items[1].Estado, items[1].Erro));
        Assert.Equal(("G1", "T1"), (_pub.Calls.Single().Group, _pub.Calls.Single().Content));
        Assert.Single(await Reports());
    }

    [Fact]
    public async Task Run_MinDaysBetweenPosts_SkipsRecentlyPublishedGroup()
    {
        var gs = await Queue(2, 1);
        // G1 published one day ago and G2 five days ago. With a minimum of 3 days, only G2
        // qualifies.
        await _groups.UpdateLastPublishAsync(gs[0].Id, DateTime.UtcNow.AddDays(-1));
        await _groups.UpdateLastPublishAsync(gs[1].Id, DateTime.UtcNow.AddDays(-5));

        var items = await Run(minDays: 3);

        Assert.Equal(QueueItemState.Pulado, items[0].Estado);
        Assert.Contains("(mínimo: 3)", items[0].Erro);
        Assert.Equal(QueueItemState.Concluido, items[1].Estado);
        Assert.Equal("G2", _pub.Calls.Single().Group);
    }

    [Fact]
    public async Task Run_GroupDeleted_MarksErroWithoutReport()
    {
        var gs = await Queue(2, 1);
        // The group is removed after queueing, so its item points at a group that no longer
        // exists.
        await _groups.DeleteAsync(gs[0].Id);

        var items = await Run();

        // That item becomes Erro without a report, and the run still completes the next item.
        Assert.Equal((QueueItemState.Erro, "Grupo ou conteúdo não encontrado."), (items[0].Estado, items[0].Erro));
        Assert.Equal(QueueItemState.Concluido, items[1].Estado);
        Assert.Equal(gs[1].Id, Assert.Single(await Reports()).GroupId);
    }

    [Fact]
    public async Task Run_Cancelled_EmitsStopped()
    {
        await Queue(2, 1);
        using var cts = new CancellationTokenSource();
        // The token is cancelled during the first publish, yet that publish returns Ok. The item
        // completes, and the run stops before the second one.
        _pub.Answer = _ => { cts.Cancel(); return Ok; };

        // Here cancellation ends the run with StoppedEvent and no exception. Compare the window
        // test below, where it throws.
        var items = await Run(ct: cts.Token);

        Assert.Equal(new[] { QueueItemState.Concluido, QueueItemState.Pendente }, items.Select(i => i.Estado));
        Assert.DoesNotContain(_events, e => e is WaitingEvent);
        Assert.IsType<StoppedEvent>(_events[^1]);
    }

    [Fact]
    public async Task Run_OutsideWindow_WaitsUnlessPauseIsOff()
    {
        await Queue(1, 1);
        // Start and end are both 0, so the window is empty and the current time is always outside
        // it.
        _schedule.JanelaFimMinutos = 0;
        using var cts = new CancellationTokenSource();
        var runner = Runner();
        // The first event cancels the token, which ends the wait that would otherwise go on
        // indefinitely.
        runner.OnEvent += _ => cts.Cancel();

        // Cancelled while waiting outside the window, RunAsync throws instead of emitting
        // StoppedEvent.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => runner.RunAsync(_campaign, _schedule, cts.Token));
        Assert.IsType<WaitingOutsideWindowEvent>(Assert.Single(_events));
        Assert.Empty(_pub.Calls);

        // With PausarForaHorario off, the empty window no longer holds the run back.
        _schedule.PausarForaHorario = false;
        Assert.Equal(QueueItemState.Concluido, Assert.Single(await Run()).Estado);
    }
}

/// <summary>
/// Only the campaign is stored. Groups 1-3 and contents 10 and 20 exist only as Ids, which is all
/// the builder is given to pair.
/// </summary>
public sealed class QueueBuilderTests : IDisposable
{
    private readonly TempDb _t = new();
    private readonly QueueRepository _queue;
    private readonly Campaign _campaign = new() { Nome = "C" };
    private static readonly GroupInfo[] Groups = { new() { Id = 1 }, new() { Id = 2 }, new() { Id = 3 } };
    private static readonly Content[] Contents = { new() { Id = 10 }, new() { Id = 20 } };

    public QueueBuilderTests()
    {
        _queue = new QueueRepository(_t.Db);
        // Constructors cannot await, so the insert is run synchronously to set _campaign.Id before
        // any test.
        new CampaignRepository(_t.Db).InsertAsync(_campaign).GetAwaiter().GetResult();
    }

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// Pairs come back in repository order, so the asserted sequences also check the order of
    /// insertion.
    /// </summary>
    private async Task<IEnumerable<(long, long)>> Pairs() => (await _queue.GetByCampaignAsync(_campaign.Id)).Select(i => (i.GroupId, i.ContentId));

    [Fact]
    public async Task Build_Fixa_GivesEveryGroupEveryContent()
    {
        // Two groups times two contents gives 4, and BuildAsync returns how many items it queued.
        Assert.Equal(4, await new QueueBuilder(_queue).BuildAsync(_campaign, Groups[..2], Contents, ContentRotation.Fixa));

        Assert.Equal(new[] { (1L, 10L), (1L, 20L), (2L, 10L), (2L, 20L) }, await Pairs());
        var item = (await _queue.GetByCampaignAsync(_campaign.Id))[1];
        // Item [1] is (1, 20). Its dedup key is built from campaign, group and content Ids in that
        // order, and it starts Pendente.
        Assert.Equal((QueueItemState.Pendente, DedupKeyGenerator.Generate(_campaign.Id, 1, 20)), (item.Estado, item.DedupKey));
    }

    [Fact]
    public async Task Build_Alternada_GivesContentsRoundRobin()
    {
        // Alternada gives group i the content at (i - 1) mod 2: 1→10, 2→20, 3→10. That is one item
        // per group.
        Assert.Equal(3, await new QueueBuilder(_queue).BuildAsync(_campaign, Groups, Contents, ContentRotation.Alternada));

        Assert.Equal(new[] { (1L, 10L), (2L, 20L), (3L, 10L) }, await Pairs());
    }

    [Fact]
    public async Task Build_SameCampaignTwice_InsertsNothingNew()
    {
        var builder = new QueueBuilder(_queue);
        await builder.BuildAsync(_campaign, Groups, Contents, ContentRotation.Fixa);
        var first = (await _queue.GetByCampaignAsync(_campaign.Id))[0];
        await _queue.UpdateStateAsync(first.Id, QueueItemState.Concluido);

        // The second build repeats all six pairs.
        await builder.BuildAsync(_campaign, Groups, Contents, ContentRotation.Fixa);

        var items = await _queue.GetByCampaignAsync(_campaign.Id);
        // The count stays at 3 × 2 = 6, and the completed item keeps its state, so existing items
        // are neither duplicated nor reset.
        Assert.Equal(6, items.Count);
        Assert.Equal(QueueItemState.Concluido, items[0].Estado);
    }

    [Fact]
    public async Task Build_NoGroupsOrNoContents_QueuesNothing()
    {
        var builder = new QueueBuilder(_queue);

        // With either list empty the result is 0. This covers both rotations, including Alternada
        // with no contents to cycle through.
        Assert.Equal(0, await builder.BuildAsync(_campaign, Array.Empty<GroupInfo>(), Contents, ContentRotation.Fixa));
        Assert.Equal(0, await builder.BuildAsync(_campaign, Groups, Array.Empty<Content>(), ContentRotation.Alternada));
        Assert.Empty(await _queue.GetByCampaignAsync(_campaign.Id));
    }
}

public sealed class ReportExporterTests
{
    /// <summary>
    /// Trailing whitespace is trimmed, the text is split on \n and each line's \r is dropped, so
    /// both \n and \r\n output parse the same way.
    /// </summary>
    private static string[] Lines(string text) => text.TrimEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

    [Fact]
    public void ToCsv_WritesHeaderAndNineFieldsPerReport()
    {
        // The timestamp is UTC, and the expected cell uses its local time in dd/MM/yyyy HH:mm:ss.
        var ts = new DateTime(2024, 5, 1, 12, 30, 15, DateTimeKind.Utc);
        var lines = Lines(ReportExporter.ToCsv(new[]
        {
            new PublishReport { Timestamp = ts, CampaignNome = "Camp", GroupNome = "G", ContentTitulo = "T", Resultado = PublishResult.Erro,
                MotivoErro = "falhou", NumeroTentativa = 2, DuracaoMs = 1500, UrlConfirmacao = "https://x" },
            new PublishReport(),
        }));

        Assert.Equal(3, lines.Length);
        Assert.Equal("Data;Campanha;Grupo;Conteudo;Resultado;Motivo;Tentativa;DuracaoMs;UrlConfirmacao", lines[0]);
        Assert.Equal(new[] { ts.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), "Camp", "G", "T", "Erro", "falhou", "2", "1500", "https://x" },
            lines[1].Split(';'));
        // The date column is skipped because a default timestamp depends on the local time zone. A
        // default report exports Sucesso, attempt 1 and duration 0.
        Assert.Equal(new[] { "", "", "", "Sucesso", "", "1", "0", "" }, lines[2].Split(';')[1..]);
    }

    [Fact]
    public void ToCsv_QuotesSeparatorsAndQuotes_DefusesFormulas()
    {
        var line = Lines(ReportExporter.ToCsv(new[]
        {
            new PublishReport { CampaignNome = "-a;b", GroupNome = "diz \"oi\"", ContentTitulo = "=1+1", MotivoErro = "+55 erro", UrlConfirmacao = "@cmd" },
        }))[1];

        // Traced: "-a;b" gets a leading ' because it starts with -, then quotes because it holds a
        // ;. In diz "oi" the quotes are doubled and the whole field is quoted. "=1+1", "+55 erro"
        // and "@cmd" only get the leading '. EndsWith avoids the date column, which depends on the
        // time zone.
        Assert.EndsWith(";\"'-a;b\";\"diz \"\"oi\"\"\";'=1+1;Sucesso;'+55 erro;1;0;'@cmd", line);
    }

    [Fact]
    public void ToHtml_EncodesTitleAndCells_MarksResults_CountsRows()
    {
        var html = ReportExporter.ToHtml(new[]
        {
            new PublishReport { GroupNome = "<b>G & H</b>" },
            new PublishReport { Resultado = PublishResult.Erro, MotivoErro = "x<y" },
            new PublishReport { Resultado = PublishResult.Pulado },
        }, "Vendas & <Promo>");

        // The title and the heading are both HTML-encoded.
        Assert.Contains("Vendas &amp; &lt;Promo&gt;</title>", html);
        Assert.Contains("<h1>Vendas &amp; &lt;Promo&gt;</h1>", html);
        Assert.Contains("<td>&lt;b&gt;G &amp; H&lt;/b&gt;</td>", html);
        Assert.Contains("<td>x&lt;y</td>", html);
        Assert.Contains("<td class='sucesso'>Sucesso</td>", html);
        Assert.Contains("<td class='erro'>Erro</td>", html);
        // Sucesso and Erro cells get a matching class, and Pulado gets an empty class.
        Assert.Contains("<td class=''>Pulado</td>", html);
        Assert.Contains("Total de registros: 3.", html);
    }
}

public sealed class VariableResolverTests
{
    /// <summary>
    /// A fixed moment makes {data} and {hora} render the same way on every run, as dd/MM/yyyy and
    /// HH:mm.
    /// </summary>
    private static readonly VariableContext Ctx = new() { NomeGrupo = "Vendas", Cidade = "Rio", Data = new DateTime(2024, 3, 5, 14, 7, 0) };

    [Fact]
    public void Resolve_ReplacesTheFourVariables()
    {
        Assert.Equal("Oi Vendas de Rio em 05/03/2024 às 14:07",
            VariableResolver.Resolve("Oi {nome_grupo} de {cidade} em {data} às {hora}", Ctx));
    }

    [Fact]
    public void Resolve_EmptyVariable_LeavesNoDoubledSpaceNorStrandedDash()
    {
        // Only NomeGrupo is set, so {cidade} resolves to nothing.
        var ctx = new VariableContext { NomeGrupo = "Vendas" };

        // An empty {cidade} between two spaces leaves one space, not two.
        Assert.Equal("Promo em Vendas", VariableResolver.Resolve("Promo em {cidade} {nome_grupo}", ctx));
        // A " - " before an empty variable at the end of a line is dropped with it, and the
        // newline stays.
        Assert.Equal("Promo\nVendas", VariableResolver.Resolve("Promo - {cidade}\n{nome_grupo}", ctx));
        Assert.Equal("Promo Vendas", VariableResolver.Resolve("Promo {nome_grupo} - {cidade}", ctx));
    }

    [Fact]
    public void Resolve_KeepsUnknownPlaceholders_ReturnsNullOrEmptyAsIs()
    {
        // Matching is case-sensitive: {Cidade} is not {cidade}. Unknown names such as {preco} are
        // left as written.
        Assert.Equal("Oi {Cidade} {preco}", VariableResolver.Resolve("Oi {Cidade} {preco}", Ctx));
        Assert.Null(VariableResolver.Resolve(null, Ctx));
        Assert.Equal("", VariableResolver.Resolve("", Ctx));
    }
}

public sealed class IdentifierTests
{
    /// <summary>
    /// 64 lowercase hexadecimal digits and nothing else.
    /// </summary>
    private const string Hex64 = "^[0-9a-f]{64}$";

    [Fact]
    public void DedupKey_IsDistinct64HexPerIdsAndStable()
    {
        var key = DedupKeyGenerator.Generate(1, 2, 3);

        Assert.Matches(Hex64, key);
        Assert.Equal(key, DedupKeyGenerator.Generate(1, 2, 3));
        // These are permutations of the same Ids, plus (12,2,3) and (1,22,3), whose digits would
        // both read 1223 if simply joined. All five keys must differ.
        var keys = new[] { key, DedupKeyGenerator.Generate(3, 2, 1), DedupKeyGenerator.Generate(1, 3, 2), DedupKeyGenerator.Generate(12, 2, 3), DedupKeyGenerator.Generate(1, 22, 3) };
        Assert.Equal(keys.Length, keys.Distinct().Count());
    }

    [Fact]
    public void HardwareFingerprint_StableDeviceId_IsStable64Hex()
    {
        // Two calls must agree, so the id cannot depend on anything that changes between calls.
        var id = HardwareFingerprint.GetStableDeviceId();

        Assert.Matches(Hex64, id);
        Assert.Equal(id, HardwareFingerprint.GetStableDeviceId());
    }

    [Fact]
    public void DeviceIdGenerator_DeviceId_IsStable64Hex()
    {
        var id = DeviceIdGenerator.GetDeviceId();

        Assert.Matches(Hex64, id);
        Assert.Equal(id, DeviceIdGenerator.GetDeviceId());
    }
}
