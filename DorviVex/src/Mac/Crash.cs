/*
 * Appends exception reports to crash.txt beside the file at App.JournalPath and sends a one-line
 * summary to the app log, swallowing any failure of its own.
 */
using System;
using System.IO;
using DorviVex.Core;

namespace DorviVex.Mac;

internal static class Crash
{
    public static string PathOf => Path.Combine(Path.GetDirectoryName(App.JournalPath)!, "crash.txt");

    public static void Write(Exception e, string where)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf)!);
            // Appending keeps earlier crashes. Each entry holds the full exception text and ends
            // with a blank line.
            File.AppendAllText(PathOf,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  [{where}] {e}{Environment.NewLine}{Environment.NewLine}");
            AppLog.Error("app", $"[{where}] {e?.GetType().Name}: {e?.Message}");
        }
        catch { /* le crash log ne doit jamais provoquer un second plantage */ }
    }
}
