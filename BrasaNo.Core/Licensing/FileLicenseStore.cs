/*
 * Keeps the offline license cache in a single file, license.dat, inside the given folder. Save
 * serializes the token and two timestamps to JSON, encrypts it with DpapiProtection for the
 * current Windows user and overwrites the file. Load reverses those steps and returns null,
 * instead of throwing, when the file is absent, cannot be decrypted or holds unreadable JSON.
 * After Clear, Load returns null.
 */
using System.Text.Json;

namespace BrasaNo.Core.Licensing;

/// <summary>
/// Armazena o token offline protegido por DPAPI em arquivo local.
/// </summary>
public sealed class FileLicenseStore : ILicenseStore
{
    private readonly string _filePath;

    public FileLicenseStore(string dataFolder)
    {
        // Creates the folder when it is missing, so Save can write without checking first; if the
        // folder already exists, nothing changes.
        Directory.CreateDirectory(dataFolder);
        _filePath = Path.Combine(dataFolder, "license.dat");
    }

    public void Save(string token, DateTime lastValidationUtc, string lastServerTimeIso)
    {
        // LastValidationUtc is written in the round-trip "o" format because Load parses it back
        // with RoundtripKind, which keeps the DateTime's Kind.
        var payload = JsonSerializer.Serialize(new StoredData
        {
            Token = token,
            LastValidationUtc = lastValidationUtc.ToString("o"),
            LastServerTimeIso = lastServerTimeIso
        });
        var protected_ = DpapiProtection.Protect(payload);
        File.WriteAllBytes(_filePath, protected_);
    }

    public LicenseCacheEntry? Load()
    {
        if (!File.Exists(_filePath)) return null;

        try
        {
            var raw = File.ReadAllBytes(_filePath);
            var json = DpapiProtection.Unprotect(raw);
            if (json is null) return null;

            var obj = JsonSerializer.Deserialize<StoredData>(json);
            if (obj is null) return null;

            return new LicenseCacheEntry(
                obj.Token,
                DateTime.Parse(obj.LastValidationUtc, null, System.Globalization.DateTimeStyles.RoundtripKind),
                obj.LastServerTimeIso
            );
        }
        catch { return null; }
    }

    public void Clear()
    {
        if (File.Exists(_filePath)) File.Delete(_filePath);
    }

    private sealed class StoredData
    {
        public string Token { get; set; } = string.Empty;
        public string LastValidationUtc { get; set; } = string.Empty;
        public string LastServerTimeIso { get; set; } = string.Empty;
    }
}
