/*
 * Runs the client side of licensing against a license API: trial check and start, key activation,
 * validation, heartbeat and deactivation. Every token from the server passes Ed25519 signature
 * verification before it is stored or its payload is used. Verified tokens are saved to an
 * ILicenseStore together with the local validation time. A LicenseInfo snapshot is kept in
 * _cachedInfo, and most paths overwrite it. ValidateAsync chooses its route from the stored token:
 * trial tokens are revalidated online, while paid tokens go online first and fall back to an
 * offline window of _offlineDays counted from the last successful validation. Trial calls identify
 * the device by HardwareFingerprint component hashes, and paid-license calls use the stable device
 * id.
 */
using System.Globalization;
using System.Text.Json;
using BrasaNo.Core.Abstractions;
using BrasaNo.Core.Models;
using BrasaNo.Core.Services;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Serviço de licenciamento: ativar, validar, heartbeat, deativar.
///
/// Regras:
/// 1. Token assinado SEMPRE verificado antes de confiar
/// 2. Cache offline de até 7 dias
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private readonly LicenseApiClient _api;
    private readonly TokenVerifier _verifier;
    private readonly ILicenseStore _store;
    private readonly DeviceKeyManager _deviceKeyManager;
    /// <summary>
    /// Length of the offline grace window in days. It is added to the last validation time in
    /// ValidateOffline, GetCachedInfo and PersistAndCache.
    /// </summary>
    private readonly int _offlineDays;
    /// <summary>
    /// Sent with trial start and trial validate requests.
    /// </summary>
    private readonly string _appVersion;

    /// <summary>
    /// In-memory snapshot of the latest license state. It is null until a call fills it and again
    /// after DeactivateAsync; GetCachedInfo rebuilds it from the store when it is null.
    /// </summary>
    private LicenseInfo? _cachedInfo;

    /// <summary>
    /// offlineDays sets the offline grace window, and appVersion falls back to a fixed default when
    /// null.
    /// </summary>
    public LicenseService(LicenseApiClient api, TokenVerifier verifier, ILicenseStore store, DeviceKeyManager deviceKeyManager, int offlineDays = 7, string? appVersion = null)
    {
        _api = api;
        _verifier = verifier;
        _store = store;
        _deviceKeyManager = deviceKeyManager;
        _offlineDays = offlineDays;
        _appVersion = appVersion ?? "1.5.0";
    }

    // =========================================================================
    // TRIAL
    // =========================================================================

    public async Task<TrialCheckResult> CheckTrialAsync(string email)
    {
        var hashes = HardwareFingerprint.GetComponentHashes();
        var resp = await _api.TrialCheckAsync(hashes, email);
        // Queries trial eligibility for this hardware and e-mail without storing anything. Days
        // remaining come from the trial object when present, otherwise from the top-level
        // TrialDays.
        return new TrialCheckResult(
            resp.Success,
            resp.Status ?? "UNKNOWN",
            resp.Message,
            resp.Trial?.DaysRemaining ?? resp.TrialDays
        );
    }

    /// <summary>
    /// Starts a trial bound to the hardware hashes and, when available, the device public key. It
    /// persists the verified token and returns info built from the response.
    /// </summary>
    public async Task<LicenseActivationResult> StartTrialAsync(string name, string email, string? phone = null)
    {
        var hashes = HardwareFingerprint.GetComponentHashes();

        // Get device public key for key binding (TPM or software)
        string devicePublicKey = "";
        bool keyProtectedByTpm = false;
        // Key binding is best effort: if getting the key throws, the request is sent with an empty
        // public key and keyProtectedByTpm false.
        try
        {
            devicePublicKey = _deviceKeyManager.GetOrCreatePublicKey();
            keyProtectedByTpm = _deviceKeyManager.IsTpmProtected;
        }
        catch { /* continue without key binding if crypto fails */ }

        var resp = await _api.TrialStartAsync(hashes, email, name, phone, devicePublicKey, keyProtectedByTpm, _appVersion);

        // A success flag without a token still counts as failure. The message falls back from
        // Message to Error to a fixed text.
        if (!resp.Success || resp.Token == null)
        {
            return new LicenseActivationResult(false, resp.Message ?? resp.Error ?? "Falha ao iniciar trial.", null);
        }

        // Verification happens before persisting, so a token with a bad signature never reaches
        // the store.
        var payload = VerifyToken(resp.Token);
        if (payload == null)
        {
            return new LicenseActivationResult(false, "Token de trial inválido (assinatura).", null);
        }

        PersistAndCache(resp.Token, payload);

        // PersistAndCache has just set _cachedInfo from the token payload; this replaces it with
        // info built from the response, so the expiry comes from the response's ExpiresAt.
        var info = BuildTrialInfo(resp);
        _cachedInfo = info;
        return new LicenseActivationResult(true, null, info);
    }

    // =========================================================================
    // VALIDATE
    // =========================================================================

    public async Task<LicenseValidationResult> ValidateAsync()
    {
        // A stored token that fails verification is treated the same as having no stored token.
        var cache = _store.Load();
        var hashes = HardwareFingerprint.GetComponentHashes();

        // Try cached token first to detect trial
        if (cache != null)
        {
            var cachedPayload = VerifyToken(cache.Token);
            if (cachedPayload != null)
            {
                // Trial: validate online
                if ((cachedPayload.PlanType ?? "") == "trial")
                {
                    // Trial tokens are never accepted offline. A null PlanType compares as empty,
                    // so such tokens take the paid path below.
                    return await ValidateTrialOnline(hashes);
                }

                return await ValidatePaidLicense(cache, cachedPayload, hashes);
            }
        }

        // No cached token — try trial validate (server decides)
        var trialResult = await ValidateTrialOnline(hashes);
        // Without a usable stored token, the server may still recognise this hardware's trial.
        // Otherwise the result has no info and Offline false, although the trial call has already
        // replaced _cachedInfo with a failure snapshot.
        if (trialResult.Valid)
        {
            // Server says we have a valid trial even though cache was empty/corrupt
            return trialResult;
        }

        return new LicenseValidationResult(false, false, "Nenhuma licença ativada neste dispositivo.", null);
    }

    /// <summary>
    /// Validates a trial against the server with device key attestation.
    /// On success, updates the local cache with a fresh token.
    /// </summary>
    private async Task<LicenseValidationResult> ValidateTrialOnline(Dictionary<string, string> hashes)
    {
        // Step 1: Try to sign a nonce (challenge) for key attestation
        string? nonce = null;
        string? nonceSignature = null;
        // If the challenge call throws or returns no nonce, both values stay null. If only
        // SignNonce throws, the nonce is sent without a signature.
        try
        {
            var challengeResp = await _api.DeviceChallengeAsync(hashes);
            if (challengeResp.Success && !string.IsNullOrEmpty(challengeResp.Nonce))
            {
                nonce = challengeResp.Nonce;
                nonceSignature = _deviceKeyManager.SignNonce(nonce);
            }
        }
        catch { /* Nonce attestation failed — proceed with regular validate */ }

        // Step 2: Validate trial with server (with optional nonce signature)
        var resp = await _api.TrialValidateAsync(hashes, _appVersion, nonce, nonceSignature);

        // Success needs both the flag and a token that verifies. Persisting the fresh token resets
        // the last validation time.
        if (resp.Success && resp.Token != null)
        {
            var payload = VerifyToken(resp.Token);
            if (payload == null)
                return new LicenseValidationResult(false, false, "Token inválido (assinatura).", null);

            PersistAndCache(resp.Token, payload);

            var info = BuildTrialInfo(resp);
            _cachedInfo = info;
            return new LicenseValidationResult(true, false, null, info);
        }

        // Trial is expired, already used, revoked, or device mismatch → not valid
        var status = MapStatusToState(resp.Status);
        // On failure the server status is mapped to a state, for example TRIAL_EXPIRED to
        // TrialExpirado, and anything unknown to NaoAtivada. This snapshot, with the expiry parsed
        // from the response when present, replaces _cachedInfo.
        var failInfo = new LicenseInfo
        {
            Estado = status,
            Plano = "trial",
            VenceEm = resp.Trial?.ExpiresAt != null ? DateTime.Parse(resp.Trial.ExpiresAt) : null
        };
        _cachedInfo = failInfo;
        return new LicenseValidationResult(false, false, resp.Message ?? resp.Error ?? "Trial inválido.", failInfo);
    }

    /// <summary>
    /// Validates a cached paid license against the server, falling back to offline.
    /// </summary>
    private async Task<LicenseValidationResult> ValidatePaidLicense(
        LicenseCacheEntry cache, LicenseTokenPayload payload,
        Dictionary<string, string> hashes)
    {
        // Step 1: Validar online
        var fingerprint = HardwareFingerprint.GetStableDeviceId();
        // Sends the key from the verified stored token together with the stable device id.
        var resp = await _api.ValidateAsync(payload.Chave, fingerprint);

        if (resp.Success && resp.Token != null)
        {
            var newPayload = VerifyToken(resp.Token);
            if (newPayload == null)
                return new LicenseValidationResult(false, false, "Token inválido.", null);

            PersistAndCache(resp.Token, newPayload, resp.License);

            // Passing resp.License lets PersistAndCache fill the customer name, e-mail and
            // activated-device count. The info returned is the snapshot it just built.
            var info = _cachedInfo;
            return new LicenseValidationResult(true, false, null, info);
        }

        // Step 2: Falha online — determinar se é erro técnico ou licença inválida
        var estado = resp.Estado;
        // Only these explicit inactive states, in Portuguese or English, end validation without an
        // offline fallback. Any other failure, including a null Estado, is treated as technical
        // and goes offline.
        if (estado == "revogada" || estado == "suspensa" || estado == "vencida" ||
            estado == "expired" || estado == "cancelled" || estado == "suspended")
        {
            // Info is rebuilt from the old stored token, then its state is overwritten from the
            // server's estado, for example suspended becomes Suspensa.
            _cachedInfo = BuildInfo(payload, null);
            _cachedInfo.Estado = MapEstadoToState(resp.Estado);
            return new LicenseValidationResult(false, false, resp.Error ?? "Licença não está ativa.", _cachedInfo);
        }

        // Step 3: Erro técnico — tentar offline
        return ValidateOffline(cache, payload);
    }

    /// <summary>
    /// Tenta validar offline usando o cache.
    /// </summary>
    private LicenseValidationResult ValidateOffline(LicenseCacheEntry cache, LicenseTokenPayload payload)
    {
        // Offline acceptance passes three checks in order: the clock has not gone back, the
        // offline window is still open, and the token has not expired.
        var now = DateTime.UtcNow;

        // Detectar retrocesso de relógio
        if (now < cache.LastValidationUtc.AddMinutes(-5))
        {
            // A current time more than 5 minutes before the last validation means the clock went
            // backwards, and the slack allows small adjustments. For example, with a last
            // validation at 10:00, a current time of 09:54 fails and 09:56 passes.
            return new LicenseValidationResult(false, true, "O relógio do sistema parece ter retrocedido. Ajuste a data/hora e conecte-se à internet.", null);
        }

        // Verificar se o cache ainda é válido (dentro do período offline)
        var offlineExpiry = cache.LastValidationUtc.AddDays(_offlineDays);

        // For example, with 7 days and a last validation on day 1 at 12:00, the window closes on
        // day 8 at 12:00.
        if (now > offlineExpiry)
        {
            return new LicenseValidationResult(
                false,
                true,
                $"Período offline de {_offlineDays} dias expirado. Conecte-se à internet para revalidar.",
                null);
        }

        // The token's own expiry limits offline use separately from the window. If neither expiry
        // field is set, the value is the Unix epoch, so the check fails.
        var tokenExpiry = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt).UtcDateTime;
        if (now > tokenExpiry)
        {
            return new LicenseValidationResult(
                false,
                true,
                "Token de licença expirado. Conecte-se à internet.",
                null);
        }

        // Licença offline válida
        _cachedInfo = BuildInfo(payload, null);
        // Both values come from the stored validation time rather than now, so an offline success
        // never extends the window.
        _cachedInfo.UltimaValidacao = cache.LastValidationUtc;
        _cachedInfo.OfflineExpiraEm = offlineExpiry;

        return new LicenseValidationResult(true, true, null, _cachedInfo);
    }

    // =========================================================================
    // ACTIVATE
    // =========================================================================

    public async Task<LicenseActivationResult> ActivateAsync(string key, string customerName, string email)
    {
        var fingerprint = HardwareFingerprint.GetStableDeviceId();
        // On success the verified token is persisted together with the license object, and the
        // info built by PersistAndCache is returned.
        var resp = await _api.ActivateAsync(key, fingerprint, customerName, email);

        if (!resp.Success || resp.Token == null)
        {
            return new LicenseActivationResult(false, resp.Error ?? "Falha na ativação.", null);
        }

        var payload = VerifyToken(resp.Token);
        if (payload == null)
        {
            return new LicenseActivationResult(false, "Token inválido (assinatura).", null);
        }

        PersistAndCache(resp.Token, payload, resp.License);

        return new LicenseActivationResult(true, null, _cachedInfo);
    }

    // =========================================================================
    // HEARTBEAT
    // =========================================================================

    public async Task SendHeartbeatAsync()
    {
        // Contacts the server only when a stored token still verifies; otherwise it returns
        // without a call.
        var cache = _store.Load();
        if (cache == null) return;

        var payload = VerifyToken(cache.Token);
        if (payload == null) return;

        var fingerprint = HardwareFingerprint.GetStableDeviceId();
        await _api.HeartbeatAsync(payload.Chave, fingerprint);
    }

    // =========================================================================
    // DEACTIVATE
    // =========================================================================

    public async Task DeactivateAsync()
    {
        var cache = _store.Load();
        if (cache != null)
        {
            var payload = VerifyToken(cache.Token);
            if (payload != null)
            {
                var fingerprint = HardwareFingerprint.GetStableDeviceId();
                await _api.DeactivateAsync(payload.Chave, fingerprint);
            }
        }

        // The store and snapshot are cleared even when there was no stored token or it failed
        // verification.
        _store.Clear();
        _cachedInfo = null;
    }

    // =========================================================================
    // CACHED INFO
    // =========================================================================

    public LicenseInfo? GetCachedInfo()
    {
        // Returns the memory snapshot if one exists. Otherwise it rebuilds one from the stored
        // token without contacting the server, and the offline expiry it reports may already be in
        // the past.
        if (_cachedInfo != null) return _cachedInfo;

        var cache = _store.Load();
        if (cache == null) return null;

        var payload = VerifyToken(cache.Token);
        if (payload == null) return null;

        _cachedInfo = BuildInfo(payload, null);
        _cachedInfo.UltimaValidacao = cache.LastValidationUtc;
        _cachedInfo.OfflineExpiraEm = cache.LastValidationUtc.AddDays(_offlineDays);

        return _cachedInfo;
    }

    // =========================================================================
    // HELPERS
    // =========================================================================

    private LicenseTokenPayload? VerifyToken(string token)
    {
        // Returns null when the token format or signature fails. A verified payload is then
        // deserialized, and malformed JSON makes JsonSerializer throw.
        var json = _verifier.VerifyAndDecode(token);
        if (json == null) return null;

        return JsonSerializer.Deserialize<LicenseTokenPayload>(json);
    }

    private void PersistAndCache(string token, LicenseTokenPayload payload, LicensePayload? license = null)
    {
        // Stores the token with local UTC now as the last validation time. The server's time
        // string is kept, or now in round-trip format when the payload has none, and the offline
        // window runs _offlineDays from now.
        var now = DateTime.UtcNow;
        var serverTime = payload.ServerTime ?? now.ToString("o");

        _store.Save(token, now, serverTime);

        _cachedInfo = BuildInfo(payload, license);
        _cachedInfo.UltimaValidacao = now;
        _cachedInfo.OfflineExpiraEm = now.AddDays(_offlineDays);
    }

    /// <summary>
    /// Prefers new payload fields over legacy ones: plan_type over plano, license_status over
    /// estado, and vence_em before trial_expires_at. Customer, e-mail and device count come only
    /// from the optional license object and default to empty and 0.
    /// </summary>
    private static LicenseInfo BuildInfo(LicenseTokenPayload payload, LicensePayload? license)
    {
        // Support both old (plano/vence_em) and new (plan_type/trial_expires_at) formats
        var info = new LicenseInfo
        {
            Chave = payload.Chave,
            Cliente = license?.Cliente ?? string.Empty,
            Email = license?.Email ?? string.Empty,
            Plano = payload.PlanType ?? payload.Plano ?? "unknown",
            Estado = MapStatusToState(payload.LicenseStatus ?? payload.Estado),
        };

        // Parse expiration from either format
        var parsed = ParseDate(payload.VenceEm);
        // An empty or unparsable vence_em falls back to trial_expires_at. If that is 0 or
        // negative, VenceEm stays null.
        if (parsed.HasValue)
            info.VenceEm = parsed;
        else
            info.VenceEm = ParseUnixDate(payload.TrialExpiresAt);

        info.MaxDispositivos = payload.MaxDevices;
        info.DispositivosAtivados = license?.DispositivosAtivados ?? 0;

        return info;
    }

    /// <summary>
    /// Builds a LicenseInfo from a trial validate/start response.
    /// </summary>
    private LicenseInfo BuildTrialInfo(TrialResponse resp)
    {
        // Plan and state are fixed, and the offline expiry is one hour from now instead of
        // _offlineDays. VenceEm uses DateTime.Parse, so a malformed server string throws.
        var info = new LicenseInfo
        {
            Plano = "trial",
            Estado = LicenseState.TrialAtivo,
            VenceEm = resp.Trial?.ExpiresAt != null ? DateTime.Parse(resp.Trial.ExpiresAt) : null,
            MaxDispositivos = 2,
            UltimaValidacao = DateTime.UtcNow,
            OfflineExpiraEm = DateTime.UtcNow.AddHours(1) // 1h grace for trial
        };
        return info;
    }

    private static LicenseState MapStatusToState(string? status)
    {
        // Uses an exact, case-sensitive match. Null and unknown strings map to NaoAtivada, as do
        // TRIAL_AVAILABLE and ONLINE_VALIDATION_REQUIRED.
        return status switch
        {
            // Trial v2.0 statuses from server
            "TRIAL_AVAILABLE"     => LicenseState.NaoAtivada,
            "TRIAL_ACTIVE"        => LicenseState.TrialAtivo,
            "TRIAL_EXPIRED"       => LicenseState.TrialExpirado,
            "TRIAL_ALREADY_USED"  => LicenseState.TrialJaUsado,
            "LIFETIME_ACTIVE"     => LicenseState.Ativa,
            "MONTHLY_ACTIVE"      => LicenseState.Ativa,
            "MONTHLY_EXPIRED"     => LicenseState.Vencida,
            "REVOKED"             => LicenseState.Revogada,
            "DEVICE_MISMATCH"     => LicenseState.RevisaoDispositivo,
            "DEVICE_REVIEW_REQUIRED" => LicenseState.RevisaoDispositivo,
            "ONLINE_VALIDATION_REQUIRED" => LicenseState.NaoAtivada,

            // Old v1.5.0 compat (lowercase)
            "active"              => LicenseState.Ativa,
            _                     => LicenseState.NaoAtivada
        };
    }

    private static LicenseState MapEstadoToState(string? estado)
    {
        // Accepts Portuguese or English estado values. Anything else, including null, gives
        // NaoAtivada.
        return estado switch
        {
            "ativa" or "active" => LicenseState.Ativa,
            "suspensa" or "suspended" => LicenseState.Suspensa,
            "vencida" or "expired" => LicenseState.Vencida,
            "revogada" or "cancelled" or "revoked" => LicenseState.Revogada,
            _ => LicenseState.NaoAtivada
        };
    }

    private static DateTime? ParseDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // RoundtripKind keeps the offset kind from the string, so a trailing Z yields a UTC
        // DateTime.
        if (DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var d)) return d;
        return null;
    }

    private static DateTime? ParseUnixDate(long timestamp)
    {
        // An absent field deserializes to 0, so non-positive values return null instead of the
        // Unix epoch.
        if (timestamp <= 0) return null;
        return DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime;
    }
}
