namespace DorviVex.Core;

using System.Linq;
using System.Net.Sockets;

public sealed record LogEntry(DateTime Time, LogLevel Level, string Source, string Message);

/// <summary>
/// In-process logger for the whole app. Post() is cheap and thread-safe; every entry is raised
/// through <see cref="Posted"/> and the most recent entries are kept in memory.
/// </summary>
public static class AppLog
{
    private const int Keep = 1000;
    private static readonly object gate = new();
    private static readonly LinkedList<LogEntry> recent = new();

    /// <summary>Raised for every log entry; may be called from any thread.</summary>
    public static event Action<LogEntry>? Posted;

    public static void Debug(string source, string message) => Post(LogLevel.Debug, source, message);
    public static void Info(string source, string message) => Post(LogLevel.Info, source, message);
    public static void Warn(string source, string message) => Post(LogLevel.Warning, source, message);
    public static void Error(string source, string message) => Post(LogLevel.Error, source, message);

    public static void Post(LogLevel level, string source, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, source, message);
        lock (gate)
        {
            recent.AddLast(entry);
            while (recent.Count > Keep) recent.RemoveFirst();
        }

        try { Posted?.Invoke(entry); }
        catch { /* a failing subscriber never disturbs the caller */ }
    }

    public static IReadOnlyList<LogEntry> Recent()
    {
        lock (gate) return recent.ToList();
    }
}
