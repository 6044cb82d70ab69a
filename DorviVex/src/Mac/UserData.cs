/*
 * Resolves a per-user documents folder and fills it from the bundled data directory that
 * DataLocator finds. EnsureAndFindDemo copies shows, media and trajectories only where no file
 * exists yet, then updates the fixture library and returns a demo show path; UpdateLibrary reruns
 * only the fixture step. UpdateFixtures keeps a manifest of the last shipped hashes plus a stamp
 * of the bundled set, so an unchanged bundle is skipped and fixtures the user edited are kept.
 * Both entry points do nothing unless HostOs.IsUserInstall holds, and they log I/O errors instead
 * of throwing.
 */
using Avalonia.Platform.Storage;
using DorviVex.Core;
using DorviVex.Core.Files;
using System;
using System.IO;
namespace DorviVex.Mac;

/// <summary>Données utilisateur : répertoire modifiable où les exemples sont installés
/// au premier démarrage.</summary>
public static class UserData
{
    /// <summary>
    /// Computed once, when the type loads: macOS uses Documents under the user profile, Linux uses
    /// HostOs.LinuxDocuments, and every other system uses the MyDocuments special folder, each with
    /// a DorviVex subfolder.
    /// </summary>
    public static string Dir { get; } = OperatingSystem.IsMacOS() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "DorviVex")
        : HostOs.IsLinux ? Path.Combine(HostOs.LinuxDocuments(), "DorviVex")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DorviVex");

    /// <summary>Dossier de départ d'un sélecteur natif — à défaut la boîte macOS s'ouvre sur
    /// son dernier emplacement, qui peut être un vieux dossier de bin\Release.</summary>
    public static async System.Threading.Tasks.Task<Avalonia.Platform.Storage.IStorageFolder?>
        PickerStart(Avalonia.Platform.Storage.IStorageProvider sp, string? dir)
    {
        // Returns null on Android or iOS, when no dir is given or when it does not exist, and also
        // when the provider throws, so the picker keeps its own default.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() || dir == null || !Directory.Exists(dir)) return null;
        try { return await sp.TryGetFolderFromPathAsync(dir); } catch { return null; }
    }

    /// <summary>Copie les exemples (script + médias) dans le répertoire utilisateur s'il
    /// n'a jamais été initialisé ; renvoie le chemin du script de démonstration.</summary>
    public static string? EnsureAndFindDemo()
    {
        string? src = DataLocator.FindDataDir();
        if (src == null) return null;
        // On a non-user install this returns null without a demo path, even when bundled data
        // exists.
        if (!HostOs.IsUserInstall) return null;
        try
        {
            Directory.CreateDirectory(Dir);
            // scripts, tous les médias et trajectoires
            foreach (var f in Directory.EnumerateFiles(src, "*.json")) CopyIfMissing(f, Path.Combine(Dir, Path.GetFileName(f)));
            foreach (var sub in new[] { "medias", "trajectoires" })
            {
                string from = Path.Combine(src, sub);
                if (!Directory.Exists(from)) continue;
                foreach (var f in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
                    CopyIfMissing(f, Path.Combine(Dir, sub, Path.GetRelativePath(from, f)));
            }
            // La bibliothèque de projecteurs se met à jour sans jamais écraser un projecteur
            // modifié (comparaison contre le manifeste de la dernière mise à jour).
            UpdateFixtures(Path.Combine(src, "fixtures"), Path.Combine(Dir, "fixtures"));
        }
        catch (Exception e) { AppLog.Warn("données", e.Message); }           // lecture seule : on lit sur place
        // Runs even after a failure, so a partly filled folder can still yield a demo; FindDemo
        // returns null if Dir was never created.
        return FindDemo(Dir);
    }

    /// <summary>« Rafraîchir la bibliothèque » : à chaque démarrage (EnsureAndFindDemo)
    /// mais AUSSI sur demande, sans relancer l'application ni recharger le show.</summary>
    public static void UpdateLibrary()
    {
        if (!HostOs.IsUserInstall) return;
        string? src = DataLocator.FindDataDir();
        if (src == null) return;
        try { UpdateFixtures(Path.Combine(src, "fixtures"), Path.Combine(Dir, "fixtures")); }
        catch (Exception e) { AppLog.Warn("données", e.Message); }
    }

    static void UpdateFixtures(string src, string dst)
    {
        if (!Directory.Exists(src)) return;
        var files = System.Linq.Enumerable.ToList(Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories));
        // The stamp is the file count plus the newest write time in ticks, for example "42 N". An
        // empty folder gives "0 0" through DefaultIfEmpty. Adding, removing or touching a bundled
        // file usually changes the stamp.
        string stamp = files.Count + " " + System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(files, File.GetLastWriteTimeUtc))).Ticks;
        string mark = Path.Combine(dst, ".shipped-stamp"), basePath = Path.Combine(dst, ".shipped.json");
        // A matching stamp means the last completed run already handled this bundle, so hashing is
        // skipped.
        if (File.Exists(mark) && File.ReadAllText(mark) == stamp) return;
        var baseline = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        if (File.Exists(basePath))
            try { baseline = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(basePath)) ?? baseline; } catch { }
        var next = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        int added = 0, updated = 0, kept = 0;
        // Hachages calculés en parallèle : deux par projecteur (livré et installé).
        var srcHash = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        var dstHash = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        System.Threading.Tasks.Parallel.ForEach(files, f =>
        {
            // Keys use forward slashes, so the manifest entries match on every platform.
            string rel = Path.GetRelativePath(src, f).Replace('\\', '/');
            srcHash[rel] = Hash(f);
            string test = Path.Combine(dst, rel);
            if (File.Exists(test)) dstHash[rel] = Hash(test);
        });
        foreach (var f in files)
        {
            string rel = Path.GetRelativePath(src, f).Replace('\\', '/'), target = Path.Combine(dst, rel);
            string newHash = srcHash[rel];
            next[rel] = newHash;
            // A fixture that is absent locally is copied and counted as added, and an identical
            // one is left alone.
            if (!dstHash.TryGetValue(rel, out string? oldHash)) { CopyIfMissing(f, target); added++; continue; }
            if (oldHash == newHash) continue;
            // A local hash that differs from the last shipped hash marks a user edit. The old
            // shipped hash is written back to the manifest, so the file still counts as edited on
            // the next run.
            if (baseline.TryGetValue(rel, out string? knownShipped) && knownShipped != oldHash) { next[rel] = knownShipped; kept++; continue; } // modifié par l'utilisateur : conservé
            // With no manifest entry, edited and stale copies cannot be told apart, so the local
            // file is kept as .avant-maj before being overwritten.
            if (!baseline.ContainsKey(rel)) File.Copy(target, target + ".avant-maj", true); // sans manifeste : sauvegarde
            File.Copy(f, target, true); updated++;
        }
        // Needed when the bundle is empty and nothing has created dst yet. The manifest is written
        // before the stamp, so if the run stops between the two writes, the next run compares
        // again.
        Directory.CreateDirectory(dst);
        File.WriteAllText(basePath, System.Text.Json.JsonSerializer.Serialize(next));
        File.WriteAllText(mark, stamp);
        if (added + updated + kept > 0) AppLog.Info("données", Loc.T("Bibliothèque de projecteurs : {0} ajouté(s), {1} mis à jour, {2} modifié(s) par vous conservé(s)", added, updated, kept));
    }
    /// <summary>
    /// Gives the MD5 of the whole file as uppercase hex, used only to compare bundled and installed
    /// copies.
    /// </summary>
    static string Hash(string path) { using var f = File.OpenRead(path); return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(f)); }

    static void CopyIfMissing(string src, string dst)
    {
        // Existing files are never touched, and missing parent folders are created.
        if (File.Exists(dst)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        File.Copy(src, dst);
    }

    static string? FindDemo(string dir)
    {
        // Démo dans la langue courante, sinon l'anglaise, sinon le premier script du dossier.
        string? locale = Path.Combine(dir, "demo-" + DorviVex.Core.Loc.Current + ".show.json");
        if (File.Exists(locale)) return locale;
        string? en = Path.Combine(dir, "demo-en.show.json");
        if (File.Exists(en)) return en;
        return !Directory.Exists(dir) ? null : System.Linq.Enumerable.FirstOrDefault(Directory.EnumerateFiles(dir, "*.show.json"));
    }
}
