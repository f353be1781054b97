/*
 * Formats timestamped log lines, passes each one to MessageLogged subscribers and appends it to a
 * daily file. Initialise sets the target folder and should run first, because before that the
 * folder is empty.
 */
namespace DCSCockpitLauncher.Services;

/// <summary>
/// File + event logger for Go/No-Go
/// </summary>
public static class LogService
{
    private static readonly object _lock = new();
    private static string _logFolder = string.Empty;

    public static event Action<string>? MessageLogged;

    public static void Initialise(string folder)
    {
        // A blank or whitespace folder falls back to a Logs folder under the application's base
        // directory.
        _logFolder = string.IsNullOrWhiteSpace(folder)
            ? Path.Combine(AppContext.BaseDirectory, "Logs")
            : folder;
        Directory.CreateDirectory(_logFolder);
    }

    public static void Info(string message)  => Write("INFO ", message);
    public static void Warn(string message)  => Write("WARN ", message);
    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        var ts   = DateTime.Now.ToString("HH:mm:ss");
        var line = $"[{ts}] [{level}] {message}";

        // Subscribers receive the line even when the file write below fails.
        MessageLogged?.Invoke(line);

        try
        {
            var logFile = Path.Combine(_logFolder, $"{DateTime.Now:yyyy-MM-dd}.log");
            // The lock keeps appends from different threads in this process from overlapping.
            lock (_lock) File.AppendAllText(logFile, line + Environment.NewLine);
        }
        catch { /* non-fatal */ }
    }

    public static string GetLogFolder() => _logFolder;
}
