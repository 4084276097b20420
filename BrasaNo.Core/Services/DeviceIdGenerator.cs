/*
 * Builds a per-machine identifier by hashing the registry MachineGuid, machine name, user name and
 * baseboard serial number, joined with '|', into a lowercase hex SHA-256 string. It is computed on
 * the first call and then served from a static cache. Both lookups swallow failures and yield an
 * empty string, so a missing value changes the hash rather than throwing.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace BrasaNo.Core.Services;

public static class DeviceIdGenerator
{
    private static string? _cached;

    public static string GetDeviceId()
    {
        if (_cached is not null) return _cached;

        var fingerprint = new StringBuilder();
        fingerprint.Append(GetRegistryValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
        fingerprint.Append('|');
        fingerprint.Append(Environment.MachineName);
        fingerprint.Append('|');
        fingerprint.Append(Environment.UserName);
        fingerprint.Append('|');

        var wmi = GetWmiValue("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
        fingerprint.Append(wmi);

        _cached = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint.ToString())))
            .ToLowerInvariant();
        return _cached;
    }

    private static string GetRegistryValue(string keyPath, string valueName)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(keyPath.Replace(@"HKEY_LOCAL_MACHINE\", ""));
            return key?.GetValue(valueName)?.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static string GetWmiValue(string query, string property)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -Command \"(Get-WmiObject -Query '{query}').{property}\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return "";
            // Output is read to the end before waiting, so the child cannot stall on a full pipe,
            // and the 3-second wait only bounds the exit after output closes.
            var output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(3000);
            return output;
        }
        catch { return ""; }
    }
}
