/*
 * Carries a trial check's success flag, status, message and remaining days.
 */
namespace BrasaNo.Core.Abstractions;

public record TrialCheckResult(
    bool Success,
    string Status,
    string Message,
    int DaysRemaining);
