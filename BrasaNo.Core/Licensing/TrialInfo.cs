namespace BrasaNo.Core.Licensing;

/// <summary>
/// Informações de trial retornadas pela API.
/// </summary>
public sealed class TrialInfo
{
    /// <summary>ID do trial no servidor.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("trial_id")]
    public long TrialId { get; set; }

    /// <summary>Data de ativação do trial (ISO 8601).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("started_at")]
    public string? StartedAt { get; set; }

    /// <summary>Data de expiração do trial (ISO 8601).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    /// <summary>Dias restantes neste momento.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("days_remaining")]
    public int DaysRemaining { get; set; }

    /// <summary>Tipo do plano: "trial" ou "paid".</summary>
    [System.Text.Json.Serialization.JsonPropertyName("plan_type")]
    public string PlanType { get; set; } = "trial";
}
