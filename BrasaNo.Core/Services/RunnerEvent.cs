/*
 * Represents each runner notification as a sealed record nested in an abstract base. Static
 * factories all return the base type, so producers build events without naming the nested types,
 * while consumers can pattern-match on those types to read their payloads.
 */
namespace BrasaNo.Core.Services;

/// <summary>
/// Outbound events from the runner loop to the UI.
/// </summary>
public abstract record RunnerEvent
{
    /// <summary>
    /// Protected so that only derived records, such as the nested ones, can construct the base.
    /// </summary>
    protected RunnerEvent() { }

    public sealed record PublishingEvent(string GroupName, string ContentTitle) : RunnerEvent;
    public sealed record PublishedEvent(string GroupName, int DailyCount) : RunnerEvent;
    public sealed record ErrorEvent(string GroupName, string ErrorMessage) : RunnerEvent;
    public sealed record WaitingEvent(TimeSpan Duration) : RunnerEvent;
    public sealed record RequiresInterventionEvent(string Reason) : RunnerEvent;
    public sealed record StoppedEvent : RunnerEvent;
    public sealed record QueueEmptyEvent : RunnerEvent;
    public sealed record DailyLimitReachedEvent : RunnerEvent;
    public sealed record SessionLostEvent : RunnerEvent;
    public sealed record WaitingOutsideWindowEvent : RunnerEvent;
    public sealed record LicenseExpiredEvent : RunnerEvent;

    public static RunnerEvent Publishing(string group, string content) => new PublishingEvent(group, content);
    public static RunnerEvent Published(string group, int count) => new PublishedEvent(group, count);
    public static RunnerEvent Error(string group, string error) => new ErrorEvent(group, error);
    public static RunnerEvent Waiting(TimeSpan duration) => new WaitingEvent(duration);
    public static RunnerEvent RequiresIntervention(string reason) => new RequiresInterventionEvent(reason);
    /// <summary>
    /// Parameterless events are properties that create a fresh instance on each access, and record
    /// value equality still makes two such instances compare equal.
    /// </summary>
    public static RunnerEvent Stopped => new StoppedEvent();
    public static RunnerEvent QueueEmpty => new QueueEmptyEvent();
    public static RunnerEvent DailyLimitReached => new DailyLimitReachedEvent();
    public static RunnerEvent SessionLost => new SessionLostEvent();
    public static RunnerEvent WaitingOutsideWindow => new WaitingOutsideWindowEvent();
    public static RunnerEvent LicenseExpired => new LicenseExpiredEvent();
}
