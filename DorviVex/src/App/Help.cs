using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

/// <summary>
/// The integrated manual: F1 in any window, and a "?" button in the title bar of each
/// dialog, open the manual at the topic associated with that window.
/// The pages themselves live under data/help/&lt;lang&gt;/.
/// </summary>
public static class Help
{
    // ========================================================================
    // Topics — attachable, for a control that is not a window.
    // ========================================================================

    public static readonly DependencyProperty TopicProperty =
        DependencyProperty.RegisterAttached("Topic", typeof(string), typeof(Help),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetTopic(DependencyObject d, string v) => d.SetValue(TopicProperty, v);
    public static string? GetTopic(DependencyObject d) => (string?)d.GetValue(TopicProperty);

    private static HelpWindow? window;

    /// <summary>F1 anywhere opens the manual at the topic of the window in front.</summary>
    public static void HookF1()
    {
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((s, e) =>
            {
                if (e.Key != Key.F1 || s is not Window w) return;
                if (w is HelpWindow) return;
                e.Handled = true;
                Open(TopicFor(w));
            }));
    }

    /// <summary>
    /// Each window that has a topic gets its own "?" button when it is loaded.
    /// </summary>
    public static void HookButtons()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => { if (s is Window w) AttachButton(w); }));
    }

    /// <summary>
    /// What the "?" button opens first: the window's own declaration, then its class,
    /// then its title, and last a topic declared inside the content of a dialog owned
    /// by the main window.
    /// </summary>
    public static string? OwnTopic(Window w)
    {
        string? own = GetTopic(w);
        if (!string.IsNullOrEmpty(own)) return own;
        if (ByWindow.TryGetValue(w.GetType().Name, out string? t)) return t;
        foreach (var (title, topic) in ByTitle)
            if (w.Title.Contains(Loc.T(title), StringComparison.OrdinalIgnoreCase)
                || w.Title.Contains(title, StringComparison.OrdinalIgnoreCase)) return topic;
        if (w.Content is DependencyObject body && w.Owner is MainWindow)
            return FindTopicBelow(body);
        return null;
    }

    /// <summary>
    /// A topic set locally anywhere in the logical tree below <paramref name="d"/>.
    /// </summary>
    public static string? FindTopicBelow(DependencyObject d)
    {
        if (d.ReadLocalValue(TopicProperty) is string t && t.Length > 0) return t;
        foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>())
        {
            if (FindTopicBelow(child) is string found) return found;
        }
        return null;
    }

    private static readonly System.Collections.Generic.HashSet<Window> withButton = new();

    private sealed class HelpAdorner : Adorner
    {
        private readonly Button button;
        private readonly VisualCollection children;

        public HelpAdorner(UIElement adorned, Action show) : base(adorned)
        {
            button = new Button
            {
                Content = "?", Width = 20, Height = 20, Padding = new Thickness(0),
                FontSize = 12, FontWeight = FontWeights.Bold, Focusable = false,
                Cursor = System.Windows.Input.Cursors.Hand, Opacity = 0.85,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xEE)),
                Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x3A)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x70)),
                ToolTip = Loc.T("Aide sur cette fenêtre (F1)"),
            };
            button.Click += (_, _) => show();
            children = new VisualCollection(this) { button };
        }

        protected override int VisualChildrenCount => children.Count;
        protected override Visual GetVisualChild(int index) => children[index];

        protected override Size MeasureOverride(Size constraint)
        {
            button.Measure(new Size(20, 20));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size s = AdornedElement.RenderSize;
            // Top right corner of the content.
            button.Arrange(new Rect(Math.Max(0, s.Width - 24), 3, 20, 20));
            return finalSize;
        }
    }

    private static void AttachButton(Window w)
    {
        if (w is MainWindow || w is HelpWindow) return;   // the main window has no dialog, the manual has it integrated
        if (withButton.Contains(w)) return;               // Loaded can fire more than once for the same window
        // No topic, no button: a dialog without help offers none.
        if (OwnTopic(w) is null || Root() is null) return;
        withButton.Add(w);
        w.Closed += (_, _) => withButton.Remove(w);
        // A native title bar button is preferred: no widget in the content, and it
        // stays at the same place whatever buttons the window brings.
        if (w.ResizeMode == ResizeMode.NoResize && w.WindowStyle != WindowStyle.None &&
            NativeButton(w, () => Help.Open(Help.OwnTopic(w) ?? Help.TopicFor(w)))) return;
        var deco = FindDecorator(w);
        if (deco?.Child is UIElement ui &&
            AdornerLayer.GetAdornerLayer(ui) is { } layer)
            layer.Add(new HelpAdorner(ui, () => Help.Open(Help.OwnTopic(w) ?? Help.TopicFor(w))));
    }

    private static AdornerDecorator? FindDecorator(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is AdornerDecorator ad) return ad;
            if (FindDecorator(c) is { } found) return found;
        }
        return null;
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_CONTEXTHELP = 0x400;
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_CONTEXTHELP = 0xF180;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_FRAMECHANGED = 0x0020;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint h, int index);
    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint h, int index, int value);
    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The real "?" button in the title bar: WS_EX_CONTEXTHELP on the window, and the
    /// system draws the button and sends WM_SYSCOMMAND/SC_CONTEXTHELP when it is clicked.
    /// </summary>
    private static bool NativeButton(Window w, Action show)
    {
        nint hwnd = new WindowInteropHelper(w).Handle;
        if (hwnd == IntPtr.Zero || HwndSource.FromHwnd(hwnd) is not { } src) return false;
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_CONTEXTHELP);
        // The style takes effect only once the frame is recalculated.
        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
        // A hook on the window itself, so only this window's title bar button opens the manual.
        // The low four bits of the system command are used by the system: mask them off.
        src.AddHook((IntPtr _, int msg, IntPtr wp, IntPtr _, ref bool handled) =>
        {
            if (msg == WM_SYSCOMMAND && ((long)wp & 0xFFF0) == SC_CONTEXTHELP)
            {
                handled = true;
                w.Dispatcher.BeginInvoke(show);   // out of the message handler
            }
            return IntPtr.Zero;
        });
        return true;
    }

    /// <summary>
    /// The topic of a window — the element under the pointer or with the keyboard focus,
    /// its own declaration, its class, its title, else the one of its owner.
    /// </summary>
    public static string TopicFor(Window w)
    {
        foreach (var fe in new DependencyObject?[] { Mouse.DirectlyOver as DependencyObject, Keyboard.FocusedElement as DependencyObject })
        {
            if (fe is null || Window.GetWindow(fe) != w) continue;   // an element belonging to another window must not steal ours
            if (GetTopic(fe) is { Length: > 0 } t) return t;
        }
        if (GetTopic(w) is { Length: > 0 } own) return own;
        if (ByWindow.TryGetValue(w.GetType().Name, out var t2)) return t2;
        foreach (var (title, topic) in ByTitle)
            if (w.Title.Contains(Loc.T(title), StringComparison.OrdinalIgnoreCase)
                || w.Title.Contains(title, StringComparison.OrdinalIgnoreCase)) return topic;
        return w.Owner is { } o && o != w ? TopicFor(o) : "bienvenue";
    }

    /// <summary>The class name of a window → the id of its page.</summary>
    static readonly System.Collections.Generic.Dictionary<string, string> ByWindow = new()
    {
        ["AboutWindow"] = "installation-et-mises-a-jour",
        ["AfficheursEditorWindow"] = "afficheurs-backstage",
        ["AiShowWindow"] = "show-avec-une-ia",
        ["AiStreamWindow"] = "stream-dmx-par-une-ia",
        ["AssistantWindow"] = "assistant-ia",
        ["McpWindow"] = "connecteur-mcp",
        ["CalibrationWindow"] = "calibration-des-lyres",
        ["ConnectionsWindow"] = "connexions-dmx",
        ["DmxFadersWindow"] = "valeurs-et-potentiometres-dmx",
        ["DmxMonitorWindow"] = "valeurs-et-potentiometres-dmx",
        ["DynFxWindow"] = "effets-dynamiques",
        ["FirstShowWizard"] = "premier-show",
        ["FirstStepsWindow"] = "premiers-pas",
        ["FixtureEditorWindow"] = "bibliotheque-de-projecteurs",
        ["FixtureLibraryWindow"] = "bibliotheque-de-projecteurs",
        ["LicenseWindow"] = "licence",
        ["MainWindow"] = "ecran-principal",
        ["ManualControlWindow"] = "controles-manuels",
        ["MasksWindow"] = "masques-led",
        ["MidiWindow"] = "controleurs-midi",
        ["OscWindow"] = "telecommande-osc",
        ["PalettesWindow"] = "palettes",
        ["PixelMapWindow"] = "pixel-mapping",
        ["PlayerExportWindow"] = "player-autonome",
        ["RemoteEditorWindow"] = "telecommande-touches-go",
        ["RobotsWindow"] = "robots",
        ["ScreenTestCard"] = "ecrans-video",
        ["ScreensEditorWindow"] = "ecrans-video",
        ["ShowWindow"] = "mode-show-et-conduite",
        ["SoundToLightWindow"] = "son-lumiere-et-tempo",
        ["TimecodeWindow"] = "timecode",
        ["TrajectoryEditorWindow"] = "trajectoires",
        ["VenueEditorWindow"] = "fixtures-adresses-positions",
        ["VenueWizard"] = "assistant-de-salle",
        ["VisualizerWindow"] = "mode-visualiseur",
        ["WebRemoteWindow"] = "telecommande-web",
        ["WelcomeWindow"] = "premiers-pas",
    };

    /// <summary>
    /// Title → page, for windows which cannot be identified any other way.
    /// </summary>
    static readonly (string Title, string Topic)[] ByTitle =
    {
        ("Poursuite", "poursuite-tablettes"), ("Attendre une heure", "attentes"), ("Attendre une touche", "attentes"),
        ("Aller à la scène", "sauts-et-reperes"),
        ("séquence parallèle", "sequences-paralleles"),
        ("Afficheur", "afficheurs-backstage"),
        ("Robot", "robots"), ("Masque", "masques-led"), ("Effet dynamique", "effets-dynamiques"),
        ("Pixel mapping", "pixel-mapping"), ("Niveau sonore", "blocs-son-et-video"),
        ("Propriétés", "timeline"),
    };

    public static void Open(string? page = null)
    {
        if (window is { IsLoaded: true })
        {
            if (page != null) window.Navigate(page);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }
        window = new HelpWindow();
        window.Closed += (_, _) => window = null;
        window.Show();
        window.Navigate(page ?? "bienvenue");
    }

    // ========================================================================
    // Locating and reading the text
    // ========================================================================

    /// <summary>The folder of the pages, or null if they are missing.</summary>
    public static string? Root()
    {
        // The data folder first, then a copy beside the executable.
        foreach (var d in new[] { DataLocator.FindDataDir(), Path.Combine(AppContext.BaseDirectory, "data") })
        {
            if (d is not null && Directory.Exists(Path.Combine(d, "help"))) return Path.Combine(d, "help");
        }
        return null;
    }

    /// <summary>
    /// The page folders, from the current language to English, then French. A language
    /// with no pages of its own falls back on the others rather than on nothing.
    /// </summary>
    public static IEnumerable<string> LangDirs()
    {
        string? root = Root();
        if (root is null) yield break;
        foreach (string lg in new[] { Loc.Current, "en", "fr" }.Distinct())
        {
            string d = Path.Combine(root, lg);
            if (File.Exists(Path.Combine(d, "sommaire.md"))) yield return d;
        }
    }

    /// <summary>
    /// Open the manual's PDF in the system's own reader, else in a browser.
    /// </summary>
    public static void OpenPdf(Window? owner)
    {
        string? pdf = PdfPath();
        if (pdf is null)
        {
            MessageBox.Show(Loc.T("Le manuel PDF n'est pas installé : réinstallez DorviVex."), "DorviVex");
            return;
        }
        // The default PDF reader is tried first; a browser is the fallback.
        if (HasPdfReader())
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true }); return; }
            catch (Exception ex) { AppLog.Warn("aide", ex.Message); }
        }
        AppLog.Info("aide", Loc.T("Pas de lecteur PDF : le manuel s'ouvre dans un navigateur."));
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var exe in new[]
        {
            Path.Combine(pf86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,   @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf,   @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(pf,   @"Mozilla Firefox\firefox.exe"),
        })
        {
            if (!File.Exists(exe)) continue;
            try
            {
                // The file is passed as an escaped file:// URI.
                var args = new System.Diagnostics.ProcessStartInfo(exe);
                args.ArgumentList.Add(new Uri(pdf).AbsoluteUri);
                System.Diagnostics.Process.Start(args);
                return;
            }
            catch (Exception ex) { AppLog.Warn("aide", ex.Message); }
        }
        // Nothing that can open a PDF: say so, and show where the file is.
        var msg = Loc.T("Aucun programme ne sait ouvrir les PDF sur ce PC. Le même manuel est dans l'aide (F1) ; le fichier PDF est ici :") +
                  "\n" + pdf;
        if (owner != null) MessageBox.Show(owner, msg, "DorviVex");
        else MessageBox.Show(msg, "DorviVex");
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pdf + "\""); } catch { }
    }

    /// <summary>Is there an application registered for opening .pdf files?</summary>
    private static bool HasPdfReader()
    {
        uint len = 0;
        int hr = AssocQueryString(0, ASSOCSTR_EXECUTABLE, ".pdf", "open", null, ref len);
        return (uint)hr <= 1 && len != 0;   // S_OK or S_FALSE, and the length tells how much
    }

    // The shell's own file-association answer, as used by ShellExecute.
    private const int ASSOCSTR_EXECUTABLE = 2;
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, int str, string assoc, string extra, StringBuilder? output, ref uint size);

    public static string? PdfPath()
    {
        foreach (string d in LangDirs())
            foreach (string f in Directory.GetFiles(d, "*.pdf")) return f;
        return null;
    }
}
