/*
 * Replies of the licence API as LicenseApiClient reads them: licence calls, trial calls, the
 * device challenge and the app-version query. Wire names are snake_case, as in TrialInfo.
 */
using System.Text.Json.Serialization;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Reply to the licence calls. With System.Text.Json, a field missing from the JSON keeps its
/// default: false for Success and null for the strings and License.
/// </summary>
public sealed class ApiResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    /// <summary>
    /// The state is kept as raw text; nothing here parses it into an enum.
    /// </summary>
    [JsonPropertyName("estado")] public string? Estado { get; set; }
    [JsonPropertyName("license")] public LicensePayload? License { get; set; }
}

public sealed class LicensePayload
{
    [JsonPropertyName("cliente")] public string? Cliente { get; set; }
    [JsonPropertyName("email")] public string? Email { get; set; }
    /// <summary>
    /// Reads as 0 when the reply leaves the field out.
    /// </summary>
    [JsonPropertyName("dispositivos_ativados")] public int DispositivosAtivados { get; set; }
}

/// <summary>
/// Besides Error, this reply carries Status and Message. LicenseViewModel.CheckTrialAsync shows
/// Message, and shows Status only when Message is empty.
/// </summary>
public sealed class TrialResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("trial")] public TrialInfo? Trial { get; set; }
    /// <summary>
    /// Reads as 0 when the field is absent.
    /// </summary>
    [JsonPropertyName("trial_days")] public int TrialDays { get; set; }
}

public sealed class ChallengeResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("nonce")] public string? Nonce { get; set; }
}

/// <summary>
/// Read by UpdateService. Versao is compared with Version.TryParse, and Sha256 is compared
/// case-insensitively with the downloaded file's hex hash. An empty Sha256 makes the download
/// refuse to start.
/// </summary>
public sealed class AppVersionResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("versao")] public string? Versao { get; set; }
    [JsonPropertyName("changelog")] public string? Changelog { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
    /// <summary>
    /// Reads as false when absent, and is copied to UpdateCheckResult.IsRequired.
    /// </summary>
    [JsonPropertyName("obrigatoria")] public bool Obrigatoria { get; set; }
}
