/*
 * Publishes one content item to one group using variables, and reports whether the session is
 * active.
 */
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;

namespace BrasaNo.Core.Services;

public interface IPublisher
{
    Task<PublishAttemptResult> PublishAsync(GroupInfo group, Content content, VariableContext variables, CancellationToken ct);
    Task<bool> IsSessionActiveAsync();
}
