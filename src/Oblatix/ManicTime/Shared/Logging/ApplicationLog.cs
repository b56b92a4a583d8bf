/*
 * Writes go through one lock so that lines from parallel callers don't interleave in the file, and
 * until Initialize runs, every write is dropped without error.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends dated lines to server.log in the logs folder once Initialize has named that folder.
/// </summary>
public static class ApplicationLog
{
    private static readonly object SyncRoot = new();
    private static string? _filePath;

    public static void Initialize(string logsDir)
    {
        Directory.CreateDirectory(logsDir);
        _filePath = Path.Combine(logsDir, "server.log");
    }

    public static void WriteError(Exception exception) => Write("ERROR", exception.ToString());

    public static void WriteInfo(string message) => Write("INFO", message);

    /// <summary>
    /// Arguments format with the invariant culture, so numbers read the same on any machine.
    /// </summary>
    public static void WriteInfo(string format, params object[] args)
        => Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args));

    /// <summary>
    /// A null ToString result writes an empty message.
    /// </summary>
    public static void WriteInfo(object entry) => Write("INFO", entry.ToString() ?? "");

    private static void Write(string level, string message)
    {
        // The stamp is local time, not UTC, with milliseconds; the line ends with the platform's
        // newline.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}";
        lock (SyncRoot)
        {
            if (_filePath != null)
            {
                File.AppendAllText(_filePath, line);
            }
        }
    }
}
