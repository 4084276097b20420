/*
 * Declares asynchronous storage contracts for campaigns, contents, groups, the publish queue,
 * reports, schedules, settings and stories, plus the license service contract. Campaign ids tie
 * the data together: contents, queue items and schedules are fetched by campaignId, and reports
 * can be filtered by it. Single inserts of campaigns, contents, groups and stories return a long,
 * while bulk inserts and report inserts return nothing.
 */
using BrasaNo.Core.Models;

namespace BrasaNo.Core.Abstractions;

public interface ICampaignRepository
{
    Task<Campaign?> GetByIdAsync(long id);
    Task<IReadOnlyList<Campaign>> GetAllAsync();
    Task<long> InsertAsync(Campaign campaign);
    Task UpdateAsync(Campaign campaign);
    Task DeleteAsync(long id);
}

public interface IContentRepository
{
    Task<IReadOnlyList<Content>> GetByCampaignAsync(long campaignId);
    Task<Content?> GetByIdAsync(long id);
    Task<long> InsertAsync(Content content);
    Task UpdateAsync(Content content);
    Task DeleteAsync(long id);
    /// <summary>
    /// Takes the campaign's content ids as one list whose sequence is the wanted order, so a
    /// reorder covers the whole campaign rather than moving a single item.
    /// </summary>
    Task ReorderAsync(long campaignId, IReadOnlyList<long> orderedIds);
}

public interface IGroupRepository
{
    Task<IReadOnlyList<GroupInfo>> GetAllAsync();
    /// <summary>
    /// Both the term and the status are nullable, so either filter can be omitted by passing null.
    /// </summary>
    Task<IReadOnlyList<GroupInfo>> SearchAsync(string? termo, GroupStatus? status);
    Task<GroupInfo?> GetByIdAsync(long id);
    Task<long> InsertAsync(GroupInfo group);
    Task InsertBulkAsync(IEnumerable<GroupInfo> groups);
    Task UpdateAsync(GroupInfo group);
    Task DeleteAsync(long id);
    Task UpdateStatusAsync(long id, GroupStatus status);
    Task UpdateLastPublishAsync(long id, DateTime timestamp);
}

public interface ILicenseService
{
    Task<LicenseActivationResult> ActivateAsync(string key, string customerName, string email);
    Task<LicenseValidationResult> ValidateAsync();
    Task SendHeartbeatAsync();
    Task DeactivateAsync();
    /// <summary>
    /// Unlike the other license members this one is synchronous and returns LicenseInfo directly
    /// rather than a Task.
    /// </summary>
    BrasaNo.Core.Models.LicenseInfo GetCachedInfo();

    /// <summary>
    /// Consulta o estado do trial atual.
    /// </summary>
    Task<TrialCheckResult> CheckTrialAsync(string email);

    /// <summary>
    /// Returns the same LicenseActivationResult as ActivateAsync, so a trial start and a key
    /// activation are handled through one result type.
    /// </summary>
    Task<LicenseActivationResult> StartTrialAsync(string name, string email, string phone = null);
}

public interface IQueueRepository
{
    Task<IReadOnlyList<QueueItem>> GetByCampaignAsync(long campaignId);
    Task InsertBulkAsync(IEnumerable<QueueItem> items);
    Task<QueueItem?> GetNextPendingAsync(long campaignId);
    /// <summary>
    /// The error text defaults to null, so a state change can be recorded without one.
    /// </summary>
    Task UpdateStateAsync(long id, QueueItemState state, string? erro = null);
    Task ClearByCampaignAsync(long campaignId);
    Task<int> CountByStateAsync(long campaignId, QueueItemState state);

    /// <summary>
    /// Verifica se já existe um item de fila com a mesma chave de deduplicação.
    /// </summary>
    Task<bool> ExistsDedupKeyAsync(string dedupKey);
}

public interface IReportRepository
{
    Task InsertAsync(PublishReport report);
    /// <summary>
    /// Offset and limit default to 0 and 100, giving the first page of up to 100 reports;
    /// CountAsync takes the same filters minus groupId, so its total can differ from a
    /// group-filtered search.
    /// </summary>
    Task<IReadOnlyList<PublishReport>> SearchAsync(DateTime? desde, DateTime? ate, long? campaignId, long? groupId, PublishResult? resultado, int offset = 0, int limit = 100);
    Task<int> CountAsync(DateTime? desde, DateTime? ate, long? campaignId, PublishResult? resultado);
    Task ClearAsync(DateTime? antes);
}

public interface IScheduleRepository
{
    /// <summary>
    /// Returns at most one schedule per campaign, which is why saving goes through an upsert rather
    /// than separate insert and update.
    /// </summary>
    Task<Schedule?> GetByCampaignAsync(long campaignId);
    Task UpsertAsync(Schedule schedule);
    Task DeleteByCampaignAsync(long campaignId);
}

public interface ISettingsRepository
{
    Task<string?> GetAsync(string chave);
    Task SetAsync(string chave, string valor);
    Task DeleteAsync(string chave);
    Task<IReadOnlyList<AppSetting>> GetAllAsync();
}

public interface IStoryRepository
{
    Task<IReadOnlyList<StoryItem>> GetAllAsync();
    Task<IReadOnlyList<StoryItem>> GetDueAsync(DateTime agora);
    Task<long> InsertAsync(StoryItem item);
    /// <summary>
    /// The posting time and error default to null, so a plain status change needs only id and
    /// status.
    /// </summary>
    Task UpdateStatusAsync(long id, StoryStatus status, DateTime? postadoEm = null, string? erro = null);
    Task DeleteAsync(long id);
}
