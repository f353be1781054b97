/*
 * Fetches a small JSON document from a feed URL, reads its version and url fields, and compares
 * the version with the executing assembly's. A non-empty GONOGO_UPDATE_URL environment variable
 * replaces the default address. Network and parse failures are caught separately, logged, and
 * turned into a user-facing Error on the returned result rather than thrown, so callers check
 * Error before trusting UpdateAvailable.
 */
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace DCSCockpitLauncher.Services;

/// <summary>
/// Reads the latest version from the update feed ({"version": "...", "url": "..."})
/// and compares it with this assembly's version.
/// The feed address can be pointed elsewhere with the GONOGO_UPDATE_URL environment variable.
/// </summary>
public static class UpdateService
{
    private const string DefaultFeedUrl = "https://licensing.example/api/latest-version.php";
    /// <summary>
    /// One client shared by all checks; a request taking longer than 10 seconds throws and is
    /// handled as an unreachable server.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public class UpdateResult
    {
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string? Error { get; set; }
    }

    public static async Task<UpdateResult> CheckAsync()
    {
        var current = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        var result = new UpdateResult { CurrentVersion = current.ToString(3) };
        var feedUrl = Environment.GetEnvironmentVariable("GONOGO_UPDATE_URL");
        if (string.IsNullOrWhiteSpace(feedUrl))
            feedUrl = DefaultFeedUrl;

        string body;
        try
        {
            body = await _http.GetStringAsync(feedUrl);
        }
        catch (Exception ex)
        {
            LogService.Warn("[Update] Update server unreachable: " + ex.Message);
            result.Error = "Could not reach the update server. Check your internet connection and try again.";
            return result;
        }

        try
        {
            var feed = JObject.Parse(body);
            // A missing version field becomes an empty string, which Version.Parse rejects,
            // landing in the read-error branch.
            var latest = Version.Parse((string?)feed["version"] ?? string.Empty);
            result.LatestVersion = latest.ToString();
            result.DownloadUrl = (string?)feed["url"] ?? string.Empty;
            result.UpdateAvailable = latest > current;
            LogService.Info($"[Update] Current v{result.CurrentVersion}, latest v{result.LatestVersion}.");
        }
        catch (Exception ex)
        {
            LogService.Warn("[Update] Could not read the update feed: " + ex.Message);
            result.Error = "The update server's answer could not be read. Try again later.";
        }
        return result;
    }
}
