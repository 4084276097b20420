/*
 * Works through one campaign's queue, one item per loop pass. Each pass first checks licence
 * revalidation, the day rollover, the time window and the daily limit. It then takes the next
 * pending item, filters it through the per-group, once-per-run and minimum-interval rules, and
 * hands it to the publisher. Every publish attempt writes a PublishReport and moves the queue item
 * to a new state; a success also records the group's last publish time. Progress goes out only
 * through OnEvent. The loop ends on cancellation, an empty queue, a lost session, an expired
 * licence, the daily limit or a result that needs the user.
 */
using System.Diagnostics;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;

namespace BrasaNo.Core.Services;

/// <summary>
/// RunAsync checks RequiresUserIntervention before Success, so intervention wins when both are set.
/// </summary>
public sealed record PublishAttemptResult(
    bool Success,
    bool RequiresUserIntervention,
    string? ConfirmationUrl,
    string? ErrorMessage);

public sealed class CampaignRunner
{
    private readonly IQueueRepository _queueRepo;
    private readonly IGroupRepository _groupRepo;
    private readonly IContentRepository _contentRepo;
    private readonly IReportRepository _reportRepo;
    private readonly IPublisher _publisher;
    private static readonly TimeSpan LicenseRecheckInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// When null, licence checks are skipped; a false result ends the run with LicenseExpired.
    /// </summary>
    public Func<Task<bool>>? RevalidateLicense { get; set; }
    /// <summary>
    /// Set at construction, so the first revalidation comes only after 15 minutes. Being an
    /// instance field, it carries over between RunAsync calls on the same runner.
    /// </summary>
    private DateTime _lastLicenseCheck = DateTime.UtcNow;

    public CampaignRunner(
        IQueueRepository queueRepo,
        IGroupRepository groupRepo,
        IContentRepository contentRepo,
        IReportRepository reportRepo,
        IPublisher publisher)
    {
        _queueRepo = queueRepo;
        _groupRepo = groupRepo;
        _contentRepo = contentRepo;
        _reportRepo = reportRepo;
        _publisher = publisher;
    }

    public event Action<RunnerEvent>? OnEvent;

    /// <summary>
    /// A minDaysBetweenPosts of zero or less disables the interval check. All counters are local,
    /// so each call starts with zero daily counts.
    /// </summary>
    public async Task RunAsync(Campaign campaign, Schedule schedule, CancellationToken ct, int minDaysBetweenPosts = 0)
    {
        int dailyCount = 0;
        var dailyPerGroup = new Dictionary<long, int>();
        // Unlike the daily counters, this set is not cleared at day rollover. A group gets at most
        // one publish attempt per call, and since the whole call posts at most once per group, the
        // per-group counts below never exceed 1 within a call.
        var publishedGroups = new HashSet<long>(); // controla 1 post por grupo por execução
        var today = BrazilTime.Today;

        while (!ct.IsCancellationRequested)
        {
            // Revalida licença periodicamente durante a campanha
            if (RevalidateLicense is not null &&
                (DateTime.UtcNow - _lastLicenseCheck) > LicenseRecheckInterval)
            {
                var valid = await RevalidateLicense();
                _lastLicenseCheck = DateTime.UtcNow;
                if (!valid)
                {
                    Emit(RunnerEvent.LicenseExpired);
                    break;
                }
            }

            // Reseta o contador diário quando virar o dia
            if (BrazilTime.Today != today)
            {
                dailyCount = 0;
                dailyPerGroup.Clear();
                today = BrazilTime.Today;
            }

            // Espera fora da janela de horário, se configurado
            if (schedule.PausarForaHorario && !IsWithinTimeWindow(schedule))
            {
                Emit(RunnerEvent.WaitingOutsideWindow);
                // Passing ct makes Task.Delay throw when cancelled. A stop during this wait leaves
                // RunAsync as an exception instead of reaching the Stopped event.
                await Task.Delay(TimeSpan.FromMinutes(1), ct);
                continue;
            }

            // Verifica limite diário total
            if (schedule.ParadaAutomatica && dailyCount >= schedule.LimiteDiarioTotal)
            {
                Emit(RunnerEvent.DailyLimitReached);
                break;
            }

            // Busca o próximo item da fila
            var item = await _queueRepo.GetNextPendingAsync(campaign.Id);
            if (item is null)
            {
                Emit(RunnerEvent.QueueEmpty);
                break;
            }

            // Verifica limite diário por grupo
            dailyPerGroup.TryGetValue(item.GroupId, out int groupCount);
            // A LimitePorGrupo of zero or less means no per-group cap.
            if (schedule.LimitePorGrupo > 0 && groupCount >= schedule.LimitePorGrupo)
            {
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Pulado, "Limite diário do grupo atingido.");
                // Skip paths use continue and so go straight to the next item without the random
                // delay.
                continue;
            }

            var group = await _groupRepo.GetByIdAsync(item.GroupId);
            var content = await _contentRepo.GetByIdAsync(item.ContentId);

            if (group is null || content is null)
            {
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Erro, "Grupo ou conteúdo não encontrado.");
                continue;
            }

            // Se já publicamos neste grupo nesta execução, pula
            if (publishedGroups.Contains(item.GroupId))
            {
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Pulado,
                    "Grupo já recebeu uma publicação nesta execução.");
                continue;
            }

            // Verifica intervalo mínimo entre posts
            if (minDaysBetweenPosts > 0 && group.UltimaPublicacao.HasValue)
            {
                var diasDesdeUltimoPost = (DateTime.UtcNow - group.UltimaPublicacao.Value).TotalDays;
                if (diasDesdeUltimoPost < minDaysBetweenPosts)
                {
                    await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Pulado,
                        $"Último post há {diasDesdeUltimoPost:F0} dias (mínimo: {minDaysBetweenPosts}). Pulando.");
                    continue;
                }
            }

            // Verifica se a sessão ainda está ativa antes de publicar
            if (!await _publisher.IsSessionActiveAsync())
            {
                Emit(RunnerEvent.SessionLost);
                break;
            }

            // Marca como executando
            await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Executando);
            // Added before publishing, so a failed attempt also blocks later items for this group
            // in this call.
            publishedGroups.Add(group.Id);
            Emit(RunnerEvent.Publishing(group.Nome, content.TituloInterno));

            // Tenta publicar
            var sw = Stopwatch.StartNew();
            var ctx = new VariableContext
            {
                NomeGrupo = group.Nome,
                Cidade = group.Cidade,
                Data = BrazilTime.Now
            };

            var result = await _publisher.PublishAsync(group, content, ctx, ct);
            sw.Stop();

            var report = new PublishReport
            {
                CampaignId = campaign.Id,
                GroupId = group.Id,
                ContentId = content.Id,
                NumeroTentativa = item.Tentativas + 1,
                DuracaoMs = sw.ElapsedMilliseconds,
                Timestamp = DateTime.UtcNow
            };

            if (result.RequiresUserIntervention)
            {
                // Captcha/verificação/bloqueio → pausa imediata e aguarda intervenção
                report.Resultado = PublishResult.AguardandoUsuario;
                report.MotivoErro = result.ErrorMessage ?? "Intervenção necessária.";
                await _reportRepo.InsertAsync(report);
                // Returning the item to Pendente lets a later run retry the same item.
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Pendente, result.ErrorMessage);
                Emit(RunnerEvent.RequiresIntervention(result.ErrorMessage ?? "Verificação detectada."));
                break;
            }

            if (result.Success)
            {
                report.Resultado = PublishResult.Sucesso;
                report.UrlConfirmacao = result.ConfirmationUrl;
                await _reportRepo.InsertAsync(report);
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Concluido);
                await _groupRepo.UpdateLastPublishAsync(group.Id, DateTime.UtcNow);
                dailyCount++;
                dailyPerGroup[item.GroupId] = groupCount + 1;
                Emit(RunnerEvent.Published(group.Nome, dailyCount));
            }
            else
            {
                report.Resultado = PublishResult.Erro;
                report.MotivoErro = result.ErrorMessage;
                await _reportRepo.InsertAsync(report);
                await _queueRepo.UpdateStateAsync(item.Id, QueueItemState.Erro, result.ErrorMessage);
                Emit(RunnerEvent.Error(group.Nome, result.ErrorMessage ?? "Erro desconhecido."));
            }

            // Aguarda intervalo randomizado antes do próximo
            if (!ct.IsCancellationRequested)
            {
                // Reached after both success and error. Example: min 30 and max 90 calls Next(30,
                // 91), giving 30 to 90 seconds inclusive.
                var delay = GetRandomInterval(schedule.IntervaloMinSegundos, schedule.IntervaloMaxSegundos);
                Emit(RunnerEvent.Waiting(delay));
                await Task.Delay(delay, ct);
            }
        }

        if (ct.IsCancellationRequested)
            Emit(RunnerEvent.Stopped);
    }

    private static bool IsWithinTimeWindow(Schedule s)
    {
        var now = BrazilTime.Now;
        var totalMinutes = now.Hour * 60 + now.Minute;
        // Half-open window in Brasília minutes. Example: 480 to 1080 allows 08:00 through 17:59. A
        // start at or past the end matches no minute.
        return totalMinutes >= s.JanelaInicioMinutos && totalMinutes < s.JanelaFimMinutos;
    }

    private static TimeSpan GetRandomInterval(int minSec, int maxSec)
    {
        // Also covers min equal to max, giving a fixed delay of minSec.
        if (minSec >= maxSec) return TimeSpan.FromSeconds(minSec);
        return TimeSpan.FromSeconds(Random.Shared.Next(minSec, maxSec + 1));
    }

    /// <summary>
    /// Handlers run synchronously inside RunAsync, so an exception from a handler propagates out of
    /// the run.
    /// </summary>
    private void Emit(RunnerEvent e) => OnEvent?.Invoke(e);
}
