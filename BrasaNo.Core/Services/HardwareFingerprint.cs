/*
 * Builds a Windows hardware fingerprint from seven identifiers read through WMI and the registry.
 * GetComponentHashes collects each raw value, normalizes it, blanks placeholder values and hashes
 * each one separately with its key as a prefix. It caches the resulting dictionary for the rest of
 * the process. GetStableDeviceId hashes the joined hashes of four of those components into one hex
 * id. Each collector catches its own exceptions and returns an empty string, so an unreadable
 * component leaves an empty entry instead of a failure.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BrasaNo.Core.Services;

public static class HardwareFingerprint
{
    // Valores que indicam sistema virtualizado/sem hardware real — ignorados no fingerprint
    private static readonly HashSet<string> InvalidValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "0", "none", "n/a", "na",
        "to be filled by o.e.m.", "to be filled by o.e.m",
        "default string", "system serial number", "system product name",
        "system manufacturer", "0000000000", "00000000-0000-0000-0000-000000000000",
        "ffffffff-ffff-ffff-ffff-ffffffffffff", "not specified", "not available", "unknown"
    };

    /// <summary>
    /// Set on the first GetComponentHashes call and then returned as is, so hardware changes made
    /// while the process runs are not picked up.
    /// </summary>
    private static Dictionary<string, string>? _cachedHashes;

    /// <summary>
    /// Retorna hashes SHA256 de 7 identificadores de hardware.
    /// Cada componente é hasheado individualmente para que a diferença no token
    /// mostre exatamente quais mudaram.
    /// </summary>
    public static Dictionary<string, string> GetComponentHashes()
    {
        if (_cachedHashes != null) return _cachedHashes;

        var raw = new Dictionary<string, string>
        {
            ["smbios_uuid"]    = GetWmiProperty("Win32_ComputerSystemProduct", "UUID"),
            ["mb_serial"]      = GetWmiProperty("Win32_BaseBoard",             "SerialNumber"),
            ["bios_serial"]    = GetWmiProperty("Win32_BIOS",                  "SerialNumber"),
            ["machine_guid"]   = GetMachineGuid(),
            ["disk_serial"]    = GetSystemDiskSerial(),
            ["processor_id"]   = GetWmiProperty("Win32_Processor",             "ProcessorId"),
            ["mac_address"]    = GetPrimaryMac(),
        };

        // Normaliza cada valor e gera SHA256 individual
        var result = new Dictionary<string, string>();
        foreach (var (key, value) in raw)
        {
            var normalized = Normalize(value);
            // The key prefix makes equal raw values under different keys hash differently. Empty
            // or placeholder values are stored as "" and not hashed, so a BIOS serial of "To Be
            // Filled By O.E.M." becomes "".
            result[key] = string.IsNullOrEmpty(normalized) ? "" : Sha256Hex(key + ":" + normalized);
        }

        _cachedHashes = result;
        return result;
    }

    /// <summary>
    /// ID estável do dispositivo para exibição/comparação.
    /// Usa: SMBIOS UUID + MachineGuid + MB Serial + BIOS Serial.
    /// </summary>
    public static string GetStableDeviceId()
    {
        var h = GetComponentHashes();
        var sb = new StringBuilder();
        // Hashes are appended in this fixed order, so the same components always give the same id.
        foreach (var k in new[] { "smbios_uuid", "mb_serial", "bios_serial", "machine_guid" })
        {
            if (h.TryGetValue(k, out var v) && !string.IsNullOrEmpty(v)) sb.Append(v);
        }
        // If all four are empty, every non-empty component hash is used instead. If none is set at
        // all, the id is the SHA-256 of an empty string.
        if (sb.Length == 0)
        {
            // Fallback: todos os componentes disponíveis
            foreach (var v in h.Values)
                if (!string.IsNullOrEmpty(v)) sb.Append(v);
        }
        return Sha256Hex(sb.ToString());
    }

    // ------------------------------------------------------------------
    // Coletores WMI com fallback
    // ------------------------------------------------------------------
    private static string GetWmiProperty(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (var obj in searcher.Get())
            {
                var val = obj[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }
        catch { }
        return "";
    }

    private static string GetSystemDiskSerial()
    {
        try
        {
            // Descobre a letra do disco do Windows
            var drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";
            // Follows logical disk to partition to physical drive, so the serial comes from the
            // disk that holds the Windows folder and not from an arbitrary drive.
            using var searcher = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            foreach (ManagementObject partition in searcher.Get())
            {
                using var diskSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                foreach (var disk in diskSearcher.Get())
                {
                    var serial = disk["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(serial)) return serial;
                }
            }
        }
        catch { }
        // Reached when the association walk throws or finds no serial; it takes the first
        // non-empty serial of any drive.
        return GetWmiProperty("Win32_DiskDrive", "SerialNumber");
    }

    private static string GetPrimaryMac()
    {
        try
        {
            // Queries only physical adapters that have a MAC. The first non-empty one returned is
            // used, so the result follows WMI enumeration order.
            using var searcher = new ManagementObjectSearcher(
                "SELECT MACAddress, PhysicalAdapter FROM Win32_NetworkAdapter WHERE PhysicalAdapter=True AND MACAddress IS NOT NULL");
            foreach (var obj in searcher.Get())
            {
                var mac = obj["MACAddress"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(mac)) return mac;
            }
        }
        catch { }
        return "";
    }

    private static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value gives "", which Normalize treats as absent.
            return key?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { return ""; }
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var trimmed = value.Trim();
        // The placeholder check ignores case and runs on the trimmed value. Inner runs of spaces
        // are then collapsed and the text lowercased, so "  ABC  123 " becomes "abc 123".
        if (InvalidValues.Contains(trimmed)) return "";
        // Remove espaços extras e converte para minúsculas
        return string.Join(" ", trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    private static string Sha256Hex(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Lowercase hex: 64 characters for the 32-byte digest.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
