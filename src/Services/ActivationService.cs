/*
 * Sends a license key, once it passes a local check, to an activation endpoint together with this
 * machine's ID and name, and turns the JSON reply into a pass/fail result. ActivateAsync and
 * ValidateOnlineAsync build the same payload and post it to the same URL through one shared
 * HttpClient, but they treat failure differently. Activation reports network errors and other
 * exceptions as success with an offline message. Online validation returns true whenever the
 * server can't be reached or its reply can't be used, and fails only on a local rejection, a
 * KEY_REVOKED code or a server-sent false.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DCSCockpitLauncher.Services
{
    public static class ActivationService
    {
        /// <summary>
        /// One client is reused for every request; when the 15-second timeout elapses it surfaces
        /// as TaskCanceledException, which ActivateAsync catches separately.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
        private const string ActivateUrl = "https://activation.example/api/activate.php";

        /// <summary>
        /// ErrorCode is null for offline successes; INVALID_KEY and SERVER_ERROR are set locally,
        /// and any other value comes from the server's Code field.
        /// </summary>
        public record ActivationResult(bool Success, string Message, string? ErrorCode = null);

        public static async Task<ActivationResult> ActivateAsync(string key)
        {
            // The local check runs first so a rejected key never reaches the network, and its
            // message is passed back unchanged.
            var localResult = LicenseService.ValidateKey(key);
            if (!localResult.IsValid)
                return new ActivationResult(false, localResult.Message, "INVALID_KEY");

            try
            {
                // The key is trimmed and upper-cased before sending, so " abcd " goes out as
                // "ABCD".
                var payload = new
                {
                    key = key.Trim().ToUpperInvariant(),
                    machineId = MachineIdService.GetMachineId(),
                    machineName = MachineIdService.GetMachineName()
                };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The HTTP status isn't checked; the body of any reply is parsed, so the server's
                // JSON decides the result.
                var response = await _http.PostAsync(ActivateUrl, content);
                var body = await response.Content.ReadAsStringAsync();

                // Case-insensitive matching lets lower-case JSON names such as success or message
                // bind to the record's PascalCase parameters.
                var data = JsonSerializer.Deserialize<ServerResponse>(body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (data is null)
                    return new ActivationResult(false, "Invalid server response.", "SERVER_ERROR");

                // The server's success flag, message and code pass through unchanged.
                return new ActivationResult(data.Success, data.Message, data.Code);
            }
            catch (HttpRequestException)
            {
                // A connection failure counts as a successful activation, so the user can continue
                // without the server.
                LogService.Warn("[Activation] Server unreachable — using offline validation.");
                return new ActivationResult(true, "Activated offline. Will verify with server next time you're online.");
            }
            catch (TaskCanceledException)
            {
                LogService.Warn("[Activation] Server timeout — using offline validation.");
                return new ActivationResult(true, "Activated offline (server timeout). Will verify next time you're online.");
            }
            catch (Exception ex)
            {
                // Any other failure, including a body that isn't valid JSON, is also reported as
                // an offline success.
                LogService.Warn($"[Activation] Unexpected error: {ex.Message}");
                return new ActivationResult(true, "Activated offline. Will verify with server next time you're online.");
            }
        }

        public static async Task<bool> ValidateOnlineAsync(string key)
        {
            // A blank or whitespace-only key fails at once, without logging.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            var localResult = LicenseService.ValidateKey(key);
            if (!localResult.IsValid)
                return false;

            try
            {
                var payload = new
                {
                    key = key.Trim().ToUpperInvariant(),
                    machineId = MachineIdService.GetMachineId(),
                    machineName = MachineIdService.GetMachineName()
                };
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _http.PostAsync(ActivateUrl, content);
                var body = await response.Content.ReadAsStringAsync();

                var data = JsonSerializer.Deserialize<ServerResponse>(body, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                // A JSON null reply keeps the key valid; an empty or malformed body throws instead
                // and reaches the catch below, which also returns true.
                if (data is null) return true;

                // Revocation is checked before Success, so the revocation is logged whatever the
                // flag says.
                if (data.Code == "KEY_REVOKED")
                {
                    LogService.Warn("[License] Key has been revoked by server.");
                    return false;
                }

                return data.Success;
            }
            catch
            {
                // Any exception, from the network or from parsing, leaves the key treated as
                // valid.
                return true;
            }
        }

        /// <summary>
        /// Nullable Message and Code accept replies that omit them; a missing success field binds
        /// as false.
        /// </summary>
        private record ServerResponse(bool Success, string? Message, string? Code);
    }
}
