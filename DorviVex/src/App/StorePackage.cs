using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DorviVex.Core;

namespace DorviVex.App;

/// <summary>
/// What matters when DorviVex runs as a Microsoft Store package: the package
/// identity (from kernel32, or a WindowsApps install path), the path and way to
/// relaunch, and the per-user data folder.
/// </summary>
public static class StorePackage {
    const string AppId = "DorviVex";
    const string Alias = "dorvivex.exe"; // the Store's execution alias for the package
    static readonly Lazy<string?> family = new(() => {
        try {
            int length = 0;
            if (GetCurrentPackageFamilyName(ref length, null) != 122) return null;
            StringBuilder builder = new(length);
            return GetCurrentPackageFamilyName(ref length, builder) == 0 ? builder.ToString() : null;
        } catch { return null; }
    });

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFamilyName(ref int length, StringBuilder? name);

    /// <summary>True when the process has a package identity, or runs from under
    /// a WindowsApps folder.</summary>
    public static bool IsPackaged => family.Value != null || AppContext.BaseDirectory.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase);

    /// <summary>ms-windows-store downloads and updates page.</summary>
    public static string StoreUpdatesUri => "ms-windows-store://downloadsandupdates";

    /// <summary>Path to relaunch: the package's execution alias when packaged and
    /// present, else the running executable.</summary>
    public static string ExePath {
        get {
            if (IsPackaged) {
                string alias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", Alias);
                if (File.Exists(alias)) return alias;
            }
            return Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "DorviVex.exe");
        }
    }

    /// <summary>Start the application again: through its package identity when
    /// there is one, else the executable in the application folder.</summary>
    public static void Relaunch() {
        if (family.Value is { } pfn) Process.Start(new ProcessStartInfo("explorer.exe", "shell:AppsFolder\\" + pfn + "!" + AppId) { UseShellExecute = true });
        else Process.Start(Path.Combine(AppContext.BaseDirectory, "DorviVex.exe"));
    }

    /// <summary>Documents\DorviVex: the per-user root folder.</summary>
    public static string UserRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppId);

    /// <summary>Copy the shipped data folder into UserRoot the first time, and
    /// whenever the shipped build or folder changed. Returns the user data folder
    /// (null when none is shipped).</summary>
    public static string? EnsureUserData() {
        string shipped = Path.Combine(AppContext.BaseDirectory, "data");
        string target = Path.Combine(UserRoot, "data");
        string stamp = Path.Combine(target, ".version-store");
        try {
            if (!Directory.Exists(shipped)) return null;
            string want = $"2026.296 {Directory.GetLastWriteTimeUtc(shipped).Ticks}";
            if (File.Exists(stamp) && File.ReadAllText(stamp) == want) return target; // unchanged since last copy: keep user edits
            Directory.CreateDirectory(target);
            foreach (string source in Directory.EnumerateFiles(shipped, "*", SearchOption.AllDirectories)) {
                string relative = Path.GetRelativePath(shipped, source);
                string first = relative.Split(Path.DirectorySeparatorChar)[0].ToLowerInvariant();
                if (first == "help" || first == "speech") continue;
                string destination = Path.Combine(target, relative);
                // fixtures\custom and fixtures\online are the user's library: never overwritten
                if (first == "fixtures" && relative.Split(Path.DirectorySeparatorChar) is { Length: > 2 } parts &&
                    (string.Equals(parts[1], "custom", StringComparison.OrdinalIgnoreCase) || string.Equals(parts[1], "online", StringComparison.OrdinalIgnoreCase))) continue;
                bool keep = first == "trajectoires" || (!relative.Contains(Path.DirectorySeparatorChar) && relative.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                if (File.Exists(destination)) {
                    if (keep) continue;
                    FileInfo d = new(destination), s = new(source);
                    if (d.Length == s.Length && File.GetLastWriteTimeUtc(destination) == File.GetLastWriteTimeUtc(source)) continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(source, destination, overwrite: true);
                File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
            }
            File.WriteAllText(stamp, want);
            return target;
        } catch (Exception e) {
            AppLog.Error("store", Loc.T("Dossier de données impossible à préparer : {0}", e.Message));
            return Directory.Exists(target) && Directory.EnumerateFiles(target, "*.venue.json").Any() ? target : null;
        }
    }
}
