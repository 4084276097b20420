/* Licensing through the first commit's code against the licence stand-in (stubs/LicenseServer),
   run in-process on a free loopback port: every licence and trial call is refused, transport
   failures are reported as such, the update announcement is read, and bad tokens or stored data
   are rejected. The token key comes from BrasaNo.Desktop/appsettings.json; no private key. */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BrasaNo.Core;
using BrasaNo.Core.Licensing;
using LicenseServer;

namespace BrasaNo.Tests;

/// <summary>
/// Each instance gets its own temporary directory and loopback address, so tests never share a
/// licence store or a port.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brasano-licence-").FullName;
    /// <summary>
    /// The port is chosen once per instance. Each test starts its own server on it, except the one
    /// that checks that nothing is listening.
    /// </summary>
    private readonly string _address = $"http://127.0.0.1:{FreePort()}/";

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Binding port 0 lets the operating system pick an unused port. The port is read from the
    /// bound endpoint and the listener is stopped so a server can take it.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
    }

    /// <summary>
    /// This reads the app's appsettings.json copied next to the test binaries, so the verifier uses
    /// the same TokenPublicKey as the app.
    /// </summary>
    private static TokenVerifier AppVerifier()
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        return new TokenVerifier(settings.RootElement.GetProperty("TokenPublicKey").GetString()!);
    }

    /// <summary>
    /// The store sits inside _dir, so Dispose removes it with everything else.
    /// </summary>
    private string StoreFolder => Path.Combine(_dir, "store");

    /// <summary>
    /// A new service is built per call from an API client on _address, the app's verifier, a file
    /// store in StoreFolder and the app's version.
    /// </summary>
    private LicenseService AppService() => new(new LicenseApiClient(_address), AppVerifier(),
        new FileLicenseStore(StoreFolder), new DeviceKeyManager(), appVersion: AppInfo.Version);

    [Fact]
    public async Task StandInRefusesLicenceAndTrial()
    {
        using var standIn = LicenseStandIn.Start(_address);
        var service = AppService();

        var validation = await service.ValidateAsync();
        Assert.False(validation.Valid);
        // With no licence stored, validation fails with this message.
        Assert.Equal("Nenhuma licença ativada neste dispositivo.", validation.ErrorMessage);

        var activation = await service.ActivateAsync("CHAVE-1234", "Cliente", "cliente@example.com");
        Assert.False(activation.Success);
        Assert.StartsWith("Licença recusada", activation.ErrorMessage);
        // Refusal messages name the key or e-mail that was sent.
        Assert.Contains("CHAVE-1234", activation.ErrorMessage);

        var trial = await service.StartTrialAsync("Cliente", "cliente@example.com");
        Assert.False(trial.Success);
        Assert.StartsWith("Licença recusada", trial.ErrorMessage);
        Assert.Contains("cliente@example.com", trial.ErrorMessage);

        var check = await service.CheckTrialAsync("outro@example.com");
        Assert.False(check.Success);
        // A refused trial check reports the status TRIAL_ALREADY_USED.
        Assert.Equal("TRIAL_ALREADY_USED", check.Status);
        Assert.StartsWith("Licença recusada", check.Message);
        Assert.Contains("outro@example.com", check.Message);
    }

    [Fact]
    public async Task UnreadableStoreIsIgnoredByHeartbeatAndClearedByDeactivate()
    {
        using var standIn = LicenseStandIn.Start(_address);
        var service = AppService();
        var store = new FileLicenseStore(StoreFolder);
        Assert.Null(store.Load());

        var file = Path.Combine(StoreFolder, "license.dat");
        // Four arbitrary bytes make license.dat unreadable, and Load returns null instead of
        // throwing.
        File.WriteAllBytes(file, [1, 2, 3, 4]);
        Assert.Null(store.Load());

        // A heartbeat with an unreadable store completes without throwing. Deactivation then
        // deletes the file.
        await service.SendHeartbeatAsync();
        await service.DeactivateAsync();
        Assert.False(File.Exists(file));
        Assert.Null(store.Load());
    }

    [Fact]
    public async Task NothingListeningIsReportedAsTransportFailure()
    {
        // No server is started here, so every call fails at the connection.
        var service = AppService();

        var activation = await service.ActivateAsync("CHAVE-1234", "Cliente", "cliente@example.com");
        Assert.False(activation.Success);
        Assert.StartsWith("Erro de conexão: ", activation.ErrorMessage);

        var check = await service.CheckTrialAsync("cliente@example.com");
        Assert.False(check.Success);
        // A connection failure during the trial check yields ONLINE_VALIDATION_REQUIRED, and the
        // version query returns null.
        Assert.Equal("ONLINE_VALIDATION_REQUIRED", check.Status);

        using var client = new LicenseApiClient(_address);
        Assert.Null(await client.GetVersionAsync());
    }

    [Fact]
    public async Task UpdateAnnouncementIsRead()
    {
        var installer = Path.Combine(_dir, "setup.exe");
        // 4096 random bytes serve as the installer, whose SHA-256 the announcement must carry in
        // lowercase hex.
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(4096));
        using var standIn = LicenseStandIn.Start(_address, "1.6.0", installer);
        using var client = new LicenseApiClient(_address);

        var version = await client.GetVersionAsync();
        Assert.NotNull(version);
        Assert.True(version.Success);
        Assert.Equal("1.6.0", version.Versao);
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(installer))), version.Sha256);
        Assert.StartsWith(_address, version.Url);
    }

    /// <summary>
    /// Three cases: no dot at all; a dot, but characters outside base64url; and a well-formed
    /// two-part token whose signature part is 86 'A' characters. Each must decode to null.
    /// </summary>
    public static TheoryData<string> RejectedTokens => new()
    {
        "semponto",
        "*payload*.*assinatura*",
        "eyJjaGF2ZSI6IlgifQ." + new string('A', 86),
    };

    [Theory]
    [MemberData(nameof(RejectedTokens))]
    public void VerifierRejectsMalformedOrUnsignedTokens(string token) =>
        Assert.Null(AppVerifier().VerifyAndDecode(token));
}
