using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Generates a unique machine fingerprint based on stable hardware identifiers.
/// </summary>
public static class MachineIdService
{
    private static string? _cachedId;

    /// <summary>
    /// Returns a deterministic 16-char hex string that identifies this machine.
    /// Based on processor ID + motherboard serial + BIOS serial, hashed with SHA-256.
    /// </summary>
    public static string GetMachineId()
    {
        if (_cachedId != null) return _cachedId;

        var raw = new StringBuilder();

        // Changing the order or the set of these values changes every machine's ID.
        raw.Append(GetWmiValue("Win32_Processor", "ProcessorId"));
        raw.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));
        raw.Append(GetWmiValue("Win32_BIOS", "SerialNumber"));

        // Fallback: if WMI fields are empty, use machine name + user name
        if (raw.Length == 0)
        {
            // These are used only when all three hardware values are empty, so renaming the
            // machine or user changes the ID.
            raw.Append(Environment.MachineName);
            raw.Append(Environment.UserName);
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw.ToString()));
        // Takes the first 16 of the 64 upper-case hex digits of the SHA-256 hash.
        _cachedId = Convert.ToHexString(hash)[..16]; // 16 hex chars = 64 bits
        return _cachedId;
    }

    /// <summary>
    /// Get a friendly machine name for display
    /// </summary>
    public static string GetMachineName() => Environment.MachineName;

    private static string GetWmiValue(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementObject obj in searcher.Get())
            {
                var val = obj[property]?.ToString()?.Trim();
                // Placeholder firmware strings count as missing. The first usable instance wins.
                if (!string.IsNullOrEmpty(val) && val != "To Be Filled By O.E.M." && val != "Default string")
                    return val;
            }
        }
        catch { /* WMI not available or no permission */ }

        return string.Empty;
    }
}
