/*
 * Checks the licence API for a newer app version, downloads the announced installer into a local
 * folder, verifies its SHA-256 and starts it. CheckForUpdateAsync turns the version reply into an
 * UpdateCheckResult, which is the input of DownloadUpdateAsync. The FilePath of a successful
 * DownloadResult is then the path for LaunchInstaller, which starts the installer and shuts the
 * application down. An empty or unsuccessful version reply, and any failure while downloading,
 * come back as result objects with Portuguese messages; LaunchInstaller throws instead.
 */
using BrasaNo.Core.Licensing;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrasaNo.Desktop.Services;

public sealed class UpdateService
{
    private readonly LicenseApiClient _apiClient;
    private readonly string _currentVersion;
    private readonly string _downloadFolder;

    public UpdateService(LicenseApiClient apiClient, string currentVersion, string downloadFolder)
    {
        _apiClient = apiClient;
        _currentVersion = currentVersion;
        _downloadFolder = downloadFolder;
        // Creating the folder is a no-op when it already exists. Doing it here lets the download
        // call File.Create directly.
        Directory.CreateDirectory(_downloadFolder);
    }

    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        var response = await _apiClient.GetVersionAsync();
        // Any of these cases gives HasUpdate false with an Error, and every version field left
        // null.
        if (response == null || !response.Success || string.IsNullOrEmpty(response.Versao))
        {
            return new UpdateCheckResult { HasUpdate = false, Error = "Não foi possível verificar atualizações." };
        }

        // Version compares each part as a number. For example, "1.2.10" against "1.2.9" counts as
        // newer, although a plain string comparison would rank it lower. An unparseable reply
        // becomes 0.0.0 and is never newer.
        var available = ParseVersion(response.Versao);
        var current = ParseVersion(_currentVersion);
        var hasUpdate = available > current;

        // The reply's fields are filled in even when HasUpdate is false.
        return new UpdateCheckResult
        {
            HasUpdate = hasUpdate,
            CurrentVersion = _currentVersion,
            AvailableVersion = response.Versao,
            Changelog = response.Changelog,
            DownloadUrl = response.Url,
            Sha256 = response.Sha256,
            IsRequired = response.Obrigatoria
        };
    }

    public async Task<DownloadResult> DownloadUpdateAsync(UpdateCheckResult update, IProgress<int>? progress = null)
    {
        if (string.IsNullOrEmpty(update.DownloadUrl))
        {
            return new DownloadResult(false, null, "URL de download não disponível.");
        }
        // Without the SHA-256 from the version reply the file cannot be verified, so it is not
        // downloaded or offered for installation.
        if (string.IsNullOrEmpty(update.Sha256))
        {
            return new DownloadResult(false, null, "Atualização sem SHA-256 para verificação. Download recusado por segurança.");
        }

        try
        {
            // The file name comes from AvailableVersion, and File.Create truncates, so downloading
            // the same version again overwrites the earlier file.
            var fileName = $"BrasaNoDesktopPRO_Setup_{update.AvailableVersion}.exe";
            var filePath = Path.Combine(_downloadFolder, fileName);

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead returns once the headers arrive. The body then streams in chunks
            // while Content-Length is already known for the progress.
            using var response = await http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);

            response.EnsureSuccessStatusCode();

            // -1 means there was no Content-Length, and then no progress is reported. With
            // 40,000,000 bytes in total and 10,000,000 received, the report is 25. The
            // multiplication is done in long so it cannot overflow int.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            await using var stream = await response.Content.ReadAsStreamAsync();
            await using var fileStream = File.Create(filePath);

            var buffer = new byte[81920];
            long downloaded = 0;
            int read;

            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read));
                downloaded += read;

                if (totalBytes > 0)
                {
                    progress?.Report((int)(downloaded * 100 / totalBytes));
                }
            }

            // Validate SHA-256 (required above)
            if (!string.IsNullOrEmpty(update.Sha256))
            {
                // Closing flushes the written bytes, so the hash reads the complete file.
                fileStream.Close();
                var computedHash = await ComputeSha256Async(filePath);
                // ComputeSha256Async yields lowercase hex, and the reply's hash may use either
                // case, so the comparison ignores case.
                if (!string.Equals(computedHash, update.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The mismatched file is removed, so no unverified installer is left in the
                    // folder.
                    File.Delete(filePath);
                    return new DownloadResult(false, null,
                        "Verificação de integridade falhou (SHA-256 não confere). Download descartado por segurança.");
                }
            }

            return new DownloadResult(true, filePath, null);
        }
        catch (Exception ex)
        {
            // HTTP error statuses (from EnsureSuccessStatusCode), the 10-minute timeout and file
            // errors all end here as a failed result.
            return new DownloadResult(false, null, $"Erro no download: {ex.Message}");
        }
    }

    public void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Arquivo do instalador não encontrado.", installerPath);
        }

        // Only a file ending in .exe is started.
        if (!installerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Arquivo de atualização inválido.");
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = true
        });

        // Close the app so the installer can replace files
        System.Windows.Application.Current.Shutdown();
    }

    private static async Task<string> ComputeSha256Async(string filePath)
    {
        await using var stream = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(stream);
        // Convert.ToHexString gives uppercase, so the hash is lowered to match the
        // case-insensitive check.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static Version ParseVersion(string v)
    {
        // Null or empty becomes 0.0.0, the same value an unparseable string gets.
        if (string.IsNullOrEmpty(v)) return new Version(0, 0, 0);
        return Version.TryParse(v, out var parsed) ? parsed : new Version(0, 0, 0);
    }
}

public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string? CurrentVersion { get; set; }
    public string? AvailableVersion { get; set; }
    public string? Changelog { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
    public bool IsRequired { get; set; }
    public string? Error { get; set; }
}

public sealed record DownloadResult(bool Success, string? FilePath, string? Error);
