using System.Text.RegularExpressions;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Serial key validation for Go/No-Go.
/// Key format: GONO-XXXX-XXXX-XXXX
/// First group: type indicator (GONO = standard, BETA = beta tester)
/// Last group: checksum of the first three groups
/// </summary>
public static class LicenseService
{
    private static readonly Regex KeyPattern = new(
        @"^(GONO|BETA)-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Validate a key entered by the user
    /// </summary>
    public static ValidationResult ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new ValidationResult(false, "Please enter a serial key.");

        // Trimming and upper-casing lets lowercase or padded input still match the upper-case hex
        // and prefix pattern.
        var cleaned = key.Trim().ToUpperInvariant();

        if (!KeyPattern.IsMatch(cleaned))
            return new ValidationResult(false, "Invalid key format. Expected: GONO-XXXX-XXXX-XXXX");

        // The pattern guarantees exactly four dash-separated groups, so parts[3] always exists
        // here.
        var parts = cleaned.Split('-');
        // This must equal the payload built in GenerateKey: prefix plus the first two groups,
        // without dashes. The prefix is part of it, so changing GONO to BETA breaks the checksum.
        var payload = parts[0] + parts[1] + parts[2];
        var expectedChecksum = ComputeChecksum(payload);

        if (parts[3] != expectedChecksum)
            return new ValidationResult(false, "Invalid serial key. Please check and try again.");

        var isBeta = parts[0] == "BETA";
        return new ValidationResult(true, isBeta ? "Beta access activated!" : "Serial key activated successfully!");
    }

    /// <summary>
    /// Generate a valid key (for admin/distribution use)
    /// </summary>
    public static string GenerateKey(KeyType type = KeyType.Standard)
    {
        var prefix = type == KeyType.Beta ? "BETA" : "GONO";
        var rand1 = GenerateRandomHexGroup();
        var rand2 = GenerateRandomHexGroup();
        var payload = prefix + rand1 + rand2;
        var checksum = ComputeChecksum(payload);
        return $"{prefix}-{rand1}-{rand2}-{checksum}";
    }

    /// <summary>
    /// Compute a 4-char hex checksum from a payload string.
    /// </summary>
    private static string ComputeChecksum(string seed)
    {
        unchecked
        {
            uint hash = 0x5A3C;
            for (int i = 0; i < seed.Length; i++)
            {
                int c = seed[i];
                hash ^= (uint)(c << (i % 8));
                // Every step masks to 16 bits, so X4 always yields exactly four hex digits, as the
                // pattern's last group requires.
                hash = ((hash << 5) | (hash >> 11)) & 0xFFFF; // rotate and mask to 16-bit
                hash = (hash + (uint)(c * (i + 1))) & 0xFFFF;
            }
            // Ensure non-zero
            if (hash == 0) hash = 0x1A2B;
            return ((uint)hash).ToString("X4");
        }
    }

    private static string GenerateRandomHexGroup()
    {
        // Two bytes give four upper-case hex digits once the dashes BitConverter inserts are
        // removed.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(2);
        return BitConverter.ToString(bytes).Replace("-", "");
    }

    public record ValidationResult(bool IsValid, string Message);

    public enum KeyType { Standard, Beta }
}
