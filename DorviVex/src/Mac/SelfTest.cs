/*
 * Runs a windowless diagnostic of the installed program. Each probe is wrapped in a local Check
 * helper that times it, logs an OK or ÉCHEC line to the console and a buffer, and counts
 * exceptions as failures. Probes run in a fixed order, and the demo show check stores the demo
 * sound path that the later audio check reads. Helpers locate the app bundle and the demo show,
 * run system tools without a shell, and broadcast an ArtPoll to list the nodes that answer. The
 * buffer then goes to the report file, and the exit code is 0 only when nothing failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// <c>--selftest</c> : déroule tous les composants SANS fenêtre et trace ce
/// qui marche et ce qui ne marche pas, dans le rapport
/// <c>~/Desktop/DorviVex-diagnostic.txt</c> (ou le chemin donné après l'option).
///
/// Il charge les vraies données (bibliothèque de projecteurs, démo compilée),
/// décode une vraie image, lit la durée d'un vrai son, interroge la carte
/// réseau et les ports série.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Returns the process exit code: 0 when every check passed and 1 otherwise, whether or not the
    /// report could be written.
    /// </summary>
    public static int Run(string[] args)
    {
        int idx = Array.IndexOf(args, "--selftest");
        // The argument after --selftest is the report path unless it is missing or starts with
        // "--". For example, "--selftest /tmp/r.txt" writes /tmp/r.txt, while "--selftest --x"
        // falls back to the desktop file.
        string report = idx >= 0 && idx + 1 < args.Length && !args[idx + 1].StartsWith("--")
            ? args[idx + 1]
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "DorviVex-diagnostic.txt");

        var sb = new System.Text.StringBuilder();
        int failures = 0;
        void Line(string tag, string text)
        {
            // The tag is padded to six characters so the texts line up whatever the tag is.
            string l = $"{tag,-6} {text}";
            sb.AppendLine(l);
            Console.WriteLine(l);
        }

        // Only an exception counts as a failure. A test that returns a warning text, such as a
        // present quarantine, is still logged as OK, and the elapsed time is logged on success
        // only.
        void Check(string what, Func<string> test)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                string detail = test();
                Line("OK", $"{what} : {detail} ({sw.ElapsedMilliseconds} ms)");
            }
            catch (Exception ex)
            {
                failures++;
                Line("ÉCHEC", $"{what} : {ex.GetType().Name} — {ex.Message}");
            }
        }

        Line("INFO", $"DorviVex ({App.PlatformName}) {DorviVex.App.AppInfo.Version} — " +
            $"autodiagnostic du {DateTime.Now:dd/MM/yyyy HH:mm}");
        Line("INFO", $"Système : {RuntimeInformation.OSDescription} " +
            $"({RuntimeInformation.ProcessArchitecture}), .NET {Environment.Version}");
        Line("INFO", $"Programme : {Environment.ProcessPath}");
        Line("INFO", $"Dossier : {AppContext.BaseDirectory}");

        // macOS : le .app doit être un vrai paquet, sans quarantaine.
        if (OperatingSystem.IsMacOS())
        {
            var appDir = FindApp();
            // Fails when no ancestor of the program folder ends in .app, or when that bundle has
            // no Contents/Info.plist. Otherwise it reports the bundle path.
            Check("Paquet .app", () => appDir is null
                ? throw new Exception("DorviVex ne tourne pas depuis un .app")
                : File.Exists(Path.Combine(appDir, "Contents", "Info.plist"))
                    ? appDir : throw new Exception("Info.plist absent"));
            // The quarantine and signature checks need the bundle path, so they are skipped rather
            // than failed when it is missing.
            if (appDir is not null)
            {
                Check("Quarantaine (Gatekeeper)", () =>
                {
                    // Shell returns null when xattr exits with an error, and that is reported as
                    // "aucune", just like empty output.
                    var q = Shell("xattr", "-p", "com.apple.quarantine", appDir);
                    return q is null or { Length: 0 }
                        ? "aucune"
                        : "PRÉSENTE : lancer « xattr -cr » sur le .app (" + q.Trim() + ")";
                });
                // codesign -dv prints its details on standard error, hence stderr: true. The first
                // signature, authority or ad hoc line is shown, or "non signée" when no line
                // matches.
                Check("Signature", () =>
                    (Shell("codesign", "-dv", appDir, stderr: true) ?? "")
                        .Split('\n')
                        .FirstOrDefault(l => l.StartsWith("Signature=") ||
                                             l.StartsWith("Authority=") || l.Contains("adhoc"))
                        ?? "non signée");
            }
        }

        // Les données livrées.
        string? data = DataLocator.FindDataDir();
        // Counts are recursive and give 0 for a missing subfolder, so a partial data folder still
        // passes with zeros.
        Check("Données livrées", () => data is null
            ? throw new Exception("dossier data introuvable")
            : $"{data} — langues {Count(data, "lang", "*.json")}, " +
              $"fixtures {Count(data, "fixtures", "*.qxf")}, " +
              $"manuels {Count(data, "help", "*.pdf")}");
        Check("Traduction", () =>
        {
            Loc.Load(data!, Loc.FromSystem());
            return $"langue {Loc.Current} — « Enregistrer » = « {Loc.T("Enregistrer")} »";
        });
        Check("Dossier de l'utilisateur", () =>
        {
            // Only reports the folder. When UserData.Dir is null, the Documents/DorviVex fallback
            // is shown and nothing is created here.
            string dir = UserData.Dir ?? Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.MyDocuments), "DorviVex");
            return dir + (Directory.Exists(dir) ? " (existe)" : " (créé au premier lancement)");
        });

        // demoMedia stays null unless the demo check below finds a .wav, and the sound check
        // further down depends on that.
        string? demoShow = FindDemo(data), demoMedia = null;
        Check("Show de démonstration", () =>
        {
            if (demoShow is null)
                throw new Exception("demo-*.show.json introuvable");
            var show = JsonStore.Load<Show>(demoShow);
            string dir = Path.GetDirectoryName(demoShow)!;
            // Picks the venue file in the show's folder whose Name matches show.Venue, ignoring
            // case. First throws when none matches, which fails this check.
            var patch = PatchRuntime.Load(Directory.EnumerateFiles(dir, "*.venue.json")
                .First(v => string.Equals(JsonStore.Load<Venue>(v).Name, show.Venue,
                    StringComparison.OrdinalIgnoreCase)));
            // The media folder is named after the show file minus ".show.json":
            // demo-club.show.json uses medias/demo-club.
            string media = Path.Combine(dir, "medias", Path.GetFileName(demoShow)[..^".show.json".Length]);
            demoMedia = Directory.Exists(media)
                ? Directory.EnumerateFiles(media, "*.wav").FirstOrDefault() : null;
            // An empty fixture library fails the check only on macOS. Elsewhere the compile still
            // runs and reports 0 models.
            if (patch.Definitions.Count == 0 && OperatingSystem.IsMacOS())
                throw new Exception("aucun modèle de projecteur chargé (bibliothèque data/fixtures " +
                                    "introuvable)");
            // Trajectories are read from the data folder, or from the show's own folder when no
            // data folder was found.
            return $"{Path.GetFileName(demoShow)} : {ShowCompiler.Compile(patch, show, null, media, Path.Combine(data ?? dir, "trajectoires")).Count} scènes, " +
                   $"{patch.Venue.Fixtures.Count} projecteurs, {patch.Definitions.Count} modèles";
        });
        Check("Décodage d'image (Skia)", () =>
        {
            // Round-trips a 4×2 bitmap filled with the colour (255, 0, 0) through a temporary PNG,
            // so the decoder is tested on known content.
            string jpg = Path.Combine(Path.GetTempPath(), "dorvivex-selftest.png");
            using (var bmp = new SkiaSharp.SKBitmap(4, 2, false))
            {
                bmp.Erase(new SkiaSharp.SKColor(255, 0, 0));
                using var s = File.Create(jpg);
                bmp.Encode(s, SkiaSharp.SKEncodedImageFormat.Png, 100);
            }
            var img = MacImage.Load(jpg);
            File.Delete(jpg);
            // The pattern requires width 4, height 2 and pixel data that starts with 255 then 0,
            // matching the colour written above.
            return img is (4, 2, [255, 0, ..]) ? "4×2 rouge relu" : throw new Exception("image mal relue");
        });
        Check("libVLC", () =>
        {
            // MacVlc.Init runs before the LibVLC instance is created. The instance is disposed
            // when the check returns.
            MacVlc.Init();
            using var lib = new LibVLCSharp.Shared.LibVLC("--no-video", "--quiet");
            return $"version {lib.Version} — {MacVlc.LibDir ?? "paquet NuGet"}";
        });
        Check("Lecture d'un son (durée)", () =>
        {
            if (demoMedia is null)
                return "pas de son dans la démo (ignoré)";
            // Blocks on the asynchronous probe. A null, zero or negative duration fails the check.
            double? d = MacAudioSink.ProbeDuration(demoMedia).GetAwaiter().GetResult();
            return d is > 0 ? $"{Path.GetFileName(demoMedia)} = {d:0.0} s"
                            : throw new Exception("durée illisible");
        });
        // Only macOS runs a real keychain probe. Linux only reports whether /usr/bin/secret-tool
        // exists, and other systems pass as skipped.
        Check("Trousseau", () => OperatingSystem.IsMacOS() ? MacSecrets.SelfTest()
            : HostOs.IsLinux
                ? (File.Exists("/usr/bin/secret-tool")
                    ? "secret-tool présent (clé de l'assistant dans le trousseau du bureau)"
                    : "secret-tool absent : clé de l'assistant dans un fichier lisible par vous seul")
                : "pas un Mac (ignoré)");
        Check("Interfaces réseau", () =>
        {
            var addrs = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => $"{n.Name} {a.Address}/{a.PrefixLength}"))
                .ToList();
            return addrs.Count > 0 ? string.Join(" ; ", addrs) : throw new Exception("aucune adresse IPv4");
        });
        Check("Découverte Art-Net (ArtPoll)", () =>
            OperatingSystem.IsMacOS() || HostOs.IsLinux ? ArtPoll()
            : "pas un Mac (ignoré : pare-feu Windows)");
        Check("Ports série (Enttec USB PRO)", () =>
        {
            var ports = System.IO.Ports.SerialPort.GetPortNames();
            return ports.Length > 0 ? string.Join(", ", ports) : "aucun";
        });
        // Passes this same Check, so platform-specific probes land in this report and add to the
        // failure count.
        PlatformSelfTest.Run(Check);
        Check("Connecteur MCP (127.0.0.1)", () =>
        {
            // Un essai d'écoute éphémère, sans toucher au vrai connecteur.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return $"écoute locale possible (port d'essai {port})";
        });
        Check("Statistiques d'usage", () =>
            MacUsage.Possible ? "envoyées une fois par jour (désactivables dans « ? »)"
                              : "désactivées pour ce lancement");

        Line(failures == 0 ? "OK" : "BILAN", failures == 0
            ? "tout est bon"
            : $"{failures} point(s) à corriger");

        try
        {
            // A failed write is only printed and does not change the exit code.
            File.WriteAllText(report, sb.ToString());
            Console.WriteLine("Rapport : " + report);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Rapport non écrit : " + ex.Message);
        }
        return failures == 0 ? 0 : 1;
    }

    private static int Count(string data, string sub, string pattern)
    {
        string dir = Path.Combine(data, sub);
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, pattern, SearchOption.AllDirectories).Count() : 0;
    }

    private static string? FindApp()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the program folder, so /Applications/DorviVex.app/Contents/MacOS/ yields
        // /Applications/DorviVex.app. Reaching the root without a match gives null.
        while (dir is not null && !dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            dir = dir.Parent;
        return dir?.FullName;
    }

    /// <summary>La démo embarquée : dossier de l'utilisateur, dossier data,
    /// puis installer/demo à côté du dossier data.</summary>
    private static string? FindDemo(string? data)
    {
        var dirs = new List<string>();
        if (UserData.Dir is { } user)
            dirs.Add(user);
        if (data is not null)
        {
            dirs.Add(data);
            // Trailing separators are trimmed so the parent is that of the data folder itself. For
            // example, "/x/data/" gives "/x", and so "/x/installer/demo".
            if (Path.GetDirectoryName(Path.GetFullPath(data).TrimEnd('/', '\\')) is { } parent)
                dirs.Add(Path.Combine(parent, "installer", "demo"));
        }
        // Folders are tried in this order, and only their top level is searched. The first
        // demo-*.show.json found wins.
        foreach (string d in dirs.Where(Directory.Exists))
            if (Directory.EnumerateFiles(d, "demo-*.show.json").FirstOrDefault() is { } show)
                return show;
        return null;
    }

    /// <summary>Lance un outil système et rend sa sortie, sans shell.</summary>
    private static string? Shell(string exe, string a1, string? a2 = null, string? a3 = null, bool stderr = false)
    {
        // Arguments go through ArgumentList and nulls are dropped, so paths with spaces need no
        // quoting.
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string? a in new[] { a1, a2, a3 })
            if (a is not null)
                psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
        p.WaitForExit(5000);
        // With stderr set, the error stream is returned whatever the exit code. Otherwise standard
        // output is returned only on exit code 0, and null on any other code.
        return stderr ? e : p.ExitCode == 0 ? o : null;
    }

    /// <summary>ArtPoll : qui sur mon réseau écoute l'Art-Net (ArtPollReply).</summary>
    private static string ArtPoll()
    {
        var any = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
        using var u = new System.Net.Sockets.UdpClient(any);
        // Sending to the broadcast address below requires this flag to be set first.
        u.EnableBroadcast = true; // AVANT l'envoi
        // The 14-byte poll holds the "Art-Net" text with its terminating zero, an opcode in bytes
        // 8–9 with the low byte first, and a protocol version in bytes 10–11.
        byte[] poll = new byte[14];
        System.Text.Encoding.ASCII.GetBytes("Art-Net\0").CopyTo(poll, 0);
        poll[9] = 0x20;
        poll[11] = 14;
        u.Send(poll, poll.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, ArtNetOutput.Port));
        var found = new List<string>();
        // Listens for two seconds and checks Available every 50 ms, so Receive is only called when
        // data is waiting and never blocks past the deadline.
        var deadline = DateTime.Now.AddSeconds(2);
        while (DateTime.Now < deadline)
        {
            if (u.Available == 0)
            {
                Thread.Sleep(50);
                continue;
            }
            var ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
            byte[] r = u.Receive(ref ep);
            // Replies must be at least 44 bytes so the 18-byte name field at offset 26 fits. The
            // opcode test also drops this program's own poll if the broadcast comes back to it.
            if (r.Length >= 44 && System.Text.Encoding.ASCII.GetString(r, 0, 7) == "Art-Net" &&
                r[8] == 0 && r[9] == 0x21)
            {
                string name = System.Text.Encoding.ASCII.GetString(r, 26, 18).TrimEnd('\0', ' ');
                found.Add($"{ep.Address} « {name} »");
            }
        }
        // Distinct merges repeated replies that carry the same address and name.
        return found.Count > 0 ? string.Join(" ; ", found.Distinct())
                               : "aucune interface Art-Net n'a répondu (normal sans nœud sur le réseau)";
    }
}
