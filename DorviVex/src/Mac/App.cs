/*
 * Sets up the Avalonia application in two stages. Initialize applies the dark Fluent theme and the
 * language, plugs in the image loader, and attaches the file log.
 * OnFrameworkInitializationCompleted then routes UI-thread exceptions to the crash writer, creates
 * the main window from the command-line arguments and builds the native application menu. The log
 * path is fixed once, when the class is first used. The platform name is recomputed on every read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Application Avalonia (Mac/Linux) : thème, langue, journal d'activité, fenêtre
/// principale et menu d'application natif.
/// </summary>
public sealed class App : Application
{
    /// <summary>Chemin du journal d'activité (~/Library/Logs sur macOS).</summary>
    public static string JournalPath { get; } = OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                       "Library", "Logs", "DorviVex", "journal.txt")
        : HostOs.IsLinux
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "DorviVex", "journal.txt")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                           "DorviVex", "mac-journal.txt");

    /// <summary>
    /// The checks run in this order and the first match wins, so any host not recognised reports
    /// "Bureau".
    /// </summary>
    public static string PlatformName => OperatingSystem.IsIOS() ? "iOS"
        : OperatingSystem.IsAndroid() ? "Android"
        : OperatingSystem.IsMacOS() ? "Mac"
        : HostOs.IsLinux ? "Linux"
        : "Bureau";

    /// <summary>Branche le journal d'activité sur un fichier ;
    /// purge > 2 Mo au démarrage.</summary>
    private static void StartJournal()
    {
        try
        {
            // The folder is created first because both the size check and every later append
            // expect it to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
            // The purge is all or nothing, and it only runs at startup: a 2,500,000-byte log is
            // deleted outright, while a 1,999,999-byte log is kept and keeps growing for the whole
            // session.
            if (File.Exists(JournalPath)
                && new FileInfo(JournalPath).Length > 2_000_000) File.Delete(JournalPath);
            // The handler captures this private lock object, so entries posted from several
            // threads are appended one at a time and never interleave within the file.
            var gate = new object();
            AppLog.Posted += e =>
            {
                lock (gate)
                {
                    // If a write fails, that one entry is dropped silently instead of throwing
                    // back into the code that posted it.
                    try
                    {
                        // The level is padded to 7 characters and the source to 10, so the message
                        // column lines up across entries.
                        File.AppendAllText(JournalPath,
                            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e.Level,-7} {e.Source,-10} {e.Message}{Environment.NewLine}");
                    }
                    catch { }
                }
            };
            // This first entry already goes through the handler attached just above and records
            // the platform and the assembly version.
            AppLog.Info("app", $"DorviVex ({PlatformName}) "
                               + typeof(App).Assembly.GetName().Version + " démarré");
        }
        catch { }
    }

    public override void Initialize()
    {
        Name = "DorviVex";
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        if (HostOs.IsLinux) LinuxText.Install();
        // Langue depuis les réglages, sinon celle du système.
        try { Loc.Load(DataLocator.FindDataDir(), MacSettings.Load().Language ?? Loc.FromSystem()); }
        catch { }
        PixelMap.ImageLoader = MacImage.Load;
        StartJournal();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Setting Handled keeps the app running after the exception has been written with the "ui"
        // tag.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Crash.Write(e.Exception, "ui");
            e.Handled = true;
        };
        // Only the classic desktop lifetime gets a main window and a menu; any other lifetime goes
        // straight to the base call.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(desktop.Args ?? []);
            // Identité macOS : activité de processus + menu d'application natif.
            MacActivity.Begin("Régie de spectacle (DorviVex)");
            var about = new NativeMenuItem(Loc.T("À propos de DorviVex"));
            about.Click += (_, _) => ShowAbout(desktop.MainWindow);
            // Cmd+Q closes the main window rather than exiting directly, so the window still
            // raises its closing events.
            var quit = new NativeMenuItem(Loc.T("Quitter DorviVex")) { Gesture = new KeyGesture(Key.Q, KeyModifiers.Meta) };
            quit.Click += (_, _) => desktop.MainWindow?.Close();
            NativeMenu.SetMenu(this, new NativeMenu { Items = { about, new NativeMenuItemSeparator(), quit } });
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Boîte « À propos », modale si une fenêtre propriétaire existe.</summary>
    private static void ShowAbout(Window? owner)
    {
        var w = new AboutWindow();
        if (owner != null) w.ShowDialog(owner);
        else w.Show();
    }
}
