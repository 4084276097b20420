/* The licence server stand-in itself, startable from code: an HttpListener on a loopback prefix
   that refuses every licence, trial and device-challenge call (success false, no token, a
   Portuguese refusal text) and, when given a version and an installer file, announces them at
   api/app/version and serves the file at api/app/installer. It holds no key and signs nothing. */
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LicenseServer;

public sealed class LicenseStandIn : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly string? _version, _installerPath, _sha256;

    public string Prefix { get; }

    private LicenseStandIn(string prefix, string? version, string? installerPath)
    {
        Prefix = prefix.TrimEnd('/') + "/";
        if (version != null && installerPath != null)
        {
            (_version, _installerPath) = (version, Path.GetFullPath(installerPath));
            using var file = File.OpenRead(_installerPath);
            _sha256 = Convert.ToHexStringLower(SHA256.HashData(file));
        }
        _listener.Prefixes.Add(Prefix);
    }

    /// <summary>Starts listening on prefix; version and installerPath together enable the update answer.</summary>
    public static LicenseStandIn Start(string prefix, string? version = null, string? installerPath = null)
    {
        var server = new LicenseStandIn(prefix, version, installerPath);
        server._listener.Start();
        _ = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    public void Dispose() { if (_listener.IsListening) _listener.Stop(); _listener.Close(); }

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            try { var ctx = await _listener.GetContextAsync(); _ = Task.Run(() => HandleAsync(ctx)); }
            catch (Exception) { if (!_listener.IsListening) return; }
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        using var res = ctx.Response;
        var root = new Uri(Prefix).AbsolutePath;
        var path = ctx.Request.Url!.AbsolutePath;
        path = path.StartsWith(root) ? path[root.Length..] : path;
        if (path == "api/app/installer" && _installerPath != null)
        {
            res.ContentType = "application/octet-stream";
            await using var file = File.OpenRead(_installerPath);
            res.ContentLength64 = file.Length;
            await file.CopyToAsync(res.OutputStream);
            return;
        }
        object? reply = path switch
        {
            "api/licenses/activate" or "api/licenses/validate" or "api/licenses/heartbeat" or "api/licenses/deactivate" =>
                new { success = false, error = Refused("a chave", await FieldAsync(ctx, "chave"), "não foi aceita") },
            "api/trial/check" or "api/trial/start" or "api/trial/validate" =>
                new { success = false, status = "TRIAL_ALREADY_USED", message = Refused("o período de teste", await FieldAsync(ctx, "email"), "não está disponível") },
            "api/device/challenge" => new { success = false, error = "Licença recusada: nenhum desafio é emitido para este dispositivo." },
            "api/app/version" when _version != null => new
            {
                success = true, versao = _version, changelog = $"Versão {_version} disponível.",
                url = Prefix + "api/app/installer", sha256 = _sha256, obrigatoria = false,
            },
            "api/app/version" => new { success = false, error = "Nenhuma versão publicada." },
            _ => null,
        };
        res.StatusCode = reply == null ? 404 : 200;
        reply ??= new { success = false, error = "Rota desconhecida." };
        res.ContentType = "application/json; charset=utf-8";
        await JsonSerializer.SerializeAsync(res.OutputStream, reply, reply.GetType(), Json);
    }

    private static string Refused(string what, string? whose, string why) =>
        $"Licença recusada: {what}{(string.IsNullOrEmpty(whose) ? "" : $" ({whose})")} {why}.";

    /// <summary>Reads one string field of the JSON body, or null; nothing else of the body is kept.</summary>
    private static async Task<string?> FieldAsync(HttpListenerContext ctx, string name)
    {
        try { return (await JsonNode.ParseAsync(ctx.Request.InputStream))?[name]?.GetValue<string>(); }
        catch (Exception) { return null; }
    }
}
