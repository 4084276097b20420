/*
 * Wraps a licensing web service. Each public method builds an anonymous request body, posts or
 * gets JSON at a fixed path under one base URL, and deserializes the reply. License calls go
 * through PostAsync and trial calls through PostTrialAsync, and both share one HttpClient with a
 * 15-second timeout. Network, timeout and JSON failures are turned into failed response objects
 * instead of being thrown, so callers check Success (or null for the version call). The client
 * owns its HttpClient and releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Cliente HTTP para a API de licenciamento
/// </summary>
public sealed class LicenseApiClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public LicenseApiClient(string baseUrl)
    {
        // Ensures exactly one trailing slash so the slash-less endpoint paths concatenate cleanly;
        // for example "base//" and "base" both become "base/".
        _baseUrl = baseUrl.TrimEnd('/') + "/";
        // When this timeout elapses, HttpClient throws TaskCanceledException, which the post
        // helpers map to their timeout message.
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        _http.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    // ── Trial Endpoints ────────────────────────────────────────────────────

    /// <summary>
    /// Verifica se o hardware atual tem trial.
    /// </summary>
    public async Task<TrialResponse> TrialCheckAsync(Dictionary<string, string> hardwareHashes, string email)
    {
        // The member names are already lowercase, so the camel-case naming used by the default web
        // JSON options leaves them unchanged on the wire (hardware_hashes, email).
        var request = new { hardware_hashes = hardwareHashes, email = email };
        return await PostTrialAsync("api/trial/check", request);
    }

    /// <summary>
    /// Inicia um trial para o hardware atual.
    /// </summary>
    public async Task<TrialResponse> TrialStartAsync(
        Dictionary<string, string> hardwareHashes,
        string email,
        string name,
        string phone,
        string devicePublicKey,
        bool tpmProtected,
        string appVersion)
    {
        var request = new
        {
            hardware_hashes      = hardwareHashes,
            email                = email,
            name                 = name,
            phone                = phone ?? "",
            device_public_key    = devicePublicKey,
            tpm_protected        = tpmProtected,
            app_version          = appVersion
        };
        return await PostTrialAsync("api/trial/start", request);
    }

    /// <summary>
    /// Validação online em tempo real — chamada antes de liberar uso em modo trial.
    /// </summary>
    public async Task<TrialResponse> TrialValidateAsync(
        Dictionary<string, string> hardwareHashes,
        string appVersion,
        string? nonce = null,
        string? nonceSignature = null)
    {
        var request = new
        {
            hardware_hashes  = hardwareHashes,
            app_version      = appVersion,
            nonce            = nonce ?? "",
            nonce_signature  = nonceSignature ?? ""
        };
        return await PostTrialAsync("api/trial/validate", request);
    }

    /// <summary>
    /// Consulta o desafio de device nonce para o app.
    /// </summary>
    public async Task<ChallengeResponse> DeviceChallengeAsync(Dictionary<string, string> hardwareHashes)
    {
        try
        {
            var url = $"{_baseUrl}api/device/challenge";
            var response = await _http.PostAsJsonAsync(url, new { hardware_hashes = hardwareHashes });
            // A null deserialized body gives Success = false with no Error text. Any exception,
            // including a timeout, is reported only through Error, without the status marker the
            // trial helper adds.
            return await response.Content.ReadFromJsonAsync<ChallengeResponse>() ?? new() { Success = false };
        }
        catch (Exception ex)
        {
            return new ChallengeResponse { Success = false, Error = ex.Message };
        }
    }

    public async Task<ApiResponse> ActivateAsync(
        string chave, string deviceId, string cliente, string email)
    {
        // Members declared by bare identifier (chave, cliente, email) serialize under those same
        // names.
        return await PostAsync("api/licenses/activate",
            new { chave, device_id = deviceId, cliente, email });
    }

    public async Task<ApiResponse> ValidateAsync(string chave, string deviceId)
    {
        return await PostAsync("api/licenses/validate",
            new { chave, device_id = deviceId });
    }

    public async Task<ApiResponse> HeartbeatAsync(string chave, string deviceId)
    {
        return await PostAsync("api/licenses/heartbeat",
            new { chave, device_id = deviceId });
    }

    public async Task<ApiResponse> DeactivateAsync(string chave, string deviceId)
    {
        return await PostAsync("api/licenses/deactivate",
            new { chave, device_id = deviceId });
    }

    public async Task<AppVersionResponse?> GetVersionAsync()
    {
        try
        {
            // GetFromJsonAsync throws on a non-success status as well as on connection or JSON
            // errors, and every such case returns null here.
            return await _http.GetFromJsonAsync<AppVersionResponse>(
                $"{_baseUrl}api/app/version");
        }
        catch { return null; }
    }

    private async Task<ApiResponse> PostAsync(string endpoint, object body)
    {
        try
        {
            var url = $"{_baseUrl}{endpoint}";
            var response = await _http.PostAsJsonAsync(url, body);
            // The HTTP status code is not inspected, and whatever body arrives is parsed as
            // ApiResponse. JSON that cannot be read raises an exception, which falls to the
            // generic catch.
            var result = await response.Content.ReadFromJsonAsync<ApiResponse>();

            // Reached when deserialization yields null, for example a body consisting of JSON
            // null.
            if (result == null)
            {
                result = new ApiResponse();
                result.Success = false;
                result.Error = "Resposta vazia do servidor.";
            }
            return result;
        }
        catch (TaskCanceledException)
        {
            // This catch must stay ahead of the generic one, because a timeout surfaces as
            // TaskCanceledException rather than HttpRequestException.
            return new ApiResponse { Success = false, Error = "Servidor não respondeu (timeout)." };
        }
        catch (HttpRequestException ex)
        {
            return new ApiResponse { Success = false, Error = $"Erro de conexão: {ex.Message}" };
        }
        catch (Exception ex)
        {
            return new ApiResponse { Success = false, Error = $"Erro inesperado: {ex.Message}" };
        }
    }

    /// <summary>
    /// Follows the same flow as PostAsync but with TrialResponse. On any exception it also sets
    /// Status to ONLINE_VALIDATION_REQUIRED, which the null-body case below does not.
    /// </summary>
    private async Task<TrialResponse> PostTrialAsync(string endpoint, object body)
    {
        try
        {
            var url = $"{_baseUrl}{endpoint}";
            var response = await _http.PostAsJsonAsync(url, body);
            var result = await response.Content.ReadFromJsonAsync<TrialResponse>();

            if (result == null)
            {
                result = new TrialResponse();
                result.Success = false;
                result.Error = "Resposta vazia.";
            }
            return result;
        }
        catch (TaskCanceledException)
        {
            return new TrialResponse { Success = false, Error = "Servidor não respondeu (timeout).", Status = "ONLINE_VALIDATION_REQUIRED" };
        }
        catch (HttpRequestException ex)
        {
            return new TrialResponse { Success = false, Error = $"Erro de conexão: {ex.Message}", Status = "ONLINE_VALIDATION_REQUIRED" };
        }
        catch (Exception ex)
        {
            return new TrialResponse { Success = false, Error = $"Erro inesperado: {ex.Message}", Status = "ONLINE_VALIDATION_REQUIRED" };
        }
    }

    /// <summary>
    /// Disposes the owned HttpClient, so this instance cannot send further requests.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
