/*
 * Defines the JSON payload carried inside license tokens and verifies tokens of the form
 * base64url(payload).base64url(signature) against an Ed25519 public key. VerifyAndDecode returns
 * the payload as UTF-8 text only after the signature checks out, and callers deserialize that text
 * into LicenseTokenPayload. The payload class accepts both legacy and newer field names, and
 * ExpiresAt chooses between the two expiry fields.
 */
using System.Text;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Payload do token da licença (migração v2.0 — campos novos).
/// </summary>
public sealed class LicenseTokenPayload
{
    [JsonPropertyName("chave")]
    public string Chave { get; set; } = string.Empty;

    [JsonPropertyName("plano")]
    public string? Plano { get; set; }

    [JsonPropertyName("estado")]
    public string? Estado { get; set; }

    [JsonPropertyName("vence_em")]
    public string? VenceEm { get; set; }

    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    // ---- v2.0 fields ----
    [JsonPropertyName("trial_id")]
    public long TrialId { get; set; }

    [JsonPropertyName("user_id")]
    public long UserId { get; set; }

    [JsonPropertyName("device_id")]
    public long DeviceId { get; set; }

    [JsonPropertyName("plan_type")]
    public string? PlanType { get; set; }

    [JsonPropertyName("license_status")]
    public string? LicenseStatus { get; set; }

    /// <summary>
    /// Unix seconds. It is 0 when absent, which ParseUnixDate treats as no date.
    /// </summary>
    [JsonPropertyName("trial_expires_at")]
    public long TrialExpiresAt { get; set; }

    [JsonPropertyName("app_version")]
    public string? AppVersion { get; set; }

    [JsonPropertyName("nonce")]
    public string? Nonce { get; set; }

    [JsonPropertyName("iat")]
    public long IssuedAtLegacy { get; set; }

    [JsonPropertyName("issued_at")]
    public long IssuedAt { get; set; }

    /// <summary>
    /// Legacy expiry in Unix seconds, used only when expires_at is 0 or negative.
    /// </summary>
    [JsonPropertyName("exp")]
    public long ExpiresAtLegacy { get; set; }

    [JsonPropertyName("expires_at")]
    public long ExpiresAtNew { get; set; }

    /// <summary>Legacy or new expiration timestamp (whichever exists).</summary>
    [JsonIgnore]
    public long ExpiresAt => ExpiresAtNew > 0 ? ExpiresAtNew : ExpiresAtLegacy;

    /// <summary>
    /// Stored alongside the token; PersistAndCache substitutes local now when it is absent.
    /// </summary>
    [JsonPropertyName("server_time")]
    public string? ServerTime { get; set; }
}

/// <summary>
/// Verifica a assinatura Ed25519 do token de licença no cliente.
/// </summary>
public sealed class TokenVerifier
{
    /// <summary>
    /// Imported once from raw 32-byte Ed25519 key material. Bad base64 or invalid key bytes make
    /// the constructor throw.
    /// </summary>
    private readonly PublicKey _publicKey;

    public TokenVerifier(string publicKeyBase64)
    {
        var publicKeyBytes = Convert.FromBase64String(publicKeyBase64);
        _publicKey = PublicKey.Import(
            SignatureAlgorithm.Ed25519,
            publicKeyBytes,
            KeyBlobFormat.RawPublicKey);
    }

    /// <summary>
    /// Verifica a assinatura do token e retorna o payload se válido.
    /// Retorna null se a assinatura for inválida ou o token corrompido.
    /// </summary>
    public string? VerifyAndDecode(string token)
    {
        // Exactly one dot is allowed; any other shape returns null before decoding.
        var parts = token.Split('.');
        if (parts.Length != 2) return null;

        var payloadBytes = Base64UrlDecode(parts[0]);
        var signature = Base64UrlDecode(parts[1]);

        if (payloadBytes == null || signature == null) return null;
        // Checking the length first lets a wrong-sized signature return null instead of reaching
        // Verify.
        if (signature.Length != 64) return null; // Ed25519 = 64 bytes

        // The signature covers the decoded payload bytes, not the base64url text.
        var isValid = SignatureAlgorithm.Ed25519.Verify(_publicKey, payloadBytes, signature);
        if (!isValid) return null;

        return Encoding.UTF8.GetString(payloadBytes);
    }

    private static byte[]? Base64UrlDecode(string input)
    {
        try
        {
            // Maps base64url characters to standard base64 and restores padding. For example, a
            // 6-character input has remainder 2 and gets two pad characters to reach 8. A
            // remainder of 1 is left unpadded, so FromBase64String throws and null is returned.
            var base64 = input.Replace('-', '+').Replace('_', '/');
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            return Convert.FromBase64String(base64);
        }
        catch
        {
            return null;
        }
    }
}
