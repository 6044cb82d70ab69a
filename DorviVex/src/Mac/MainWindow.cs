/*
 * Declares the state of the main show-control window: the loaded session, the transport controls,
 * the plan and 3D viewers, the timeline and step list, detachable panels, screen-mode layout
 * slots, menus, helper windows and timing counters. Controls given initializers are built when the
 * window object is built, before any constructor body runs. Fields marked readonly without an
 * initializer must be assigned in a constructor. Nullable fields stay null until something assigns
 * them, and the dictionaries start empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using DorviVex.Core;

namespace DorviVex.Mac
{
    /// <summary>
    /// Conduite principale. Charge un fichier <c>.mspp</c>, affiche la frise
    /// et exécute la séquence sur le moteur commun <see cref="Playback"/>.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Nullable, so every use must allow for the window holding no session.
        /// </summary>
        private ShowSession? session;
        /// <summary>
        /// Annuler / Rétablir : le show et sa salle tels qu'ils s'enregistrent, consignés après
        /// chaque édition (NoteChange) ; restoringUndo fait taire la consignation pendant une restauration.
        /// </summary>
        private readonly Core.Files.UndoHistory history = new();
        private DispatcherTimer? undoTimer;
        private bool restoringUndo;
        /// <summary>
        /// Kept as a Task rather than awaited at once, so later code can check it or await it; it
        /// stays null until assigned.
        /// </summary>
        private Task? initialLoad;
        private readonly PlanView plan = new();

        /// <summary>
        /// Hidden when built (IsVisible = false); the constructor gives it its label and click.
        /// </summary>
        private readonly ToggleButton robotsArm = new() { Margin = new Thickness(4, 0) };

        /// <summary>
        /// Starts hidden while planButton starts checked, so the plan is the first view shown;
        /// ShowView3D switches between them.
        /// </summary>
        private readonly StageView3D view3d = new() { IsVisible = false };

        // la scène 3D et le plan 2D sont deux visionneuses d'un même document, elles
        // s'excluent
        private readonly ToggleButton planButton = new() { Margin = new Thickness(4, 0), IsChecked = true };
        private readonly ToggleButton view3dButton = new() { Margin = new Thickness(4, 0, 12, 0) };
        /// <summary>
        /// Readonly with no initializer, so only a constructor can set it; the same holds for the
        /// other readonly fields below that lack one.
        /// </summary>
        private readonly ScenePanel scenePanel;
        /// <summary>
        /// The null-forgiving initializer only silences the compiler: the field is really null
        /// until assigned, and any use before that throws.
        /// </summary>
        private Button goButton = null!;
        /// <summary>
        /// Scene-name editor; it commits through CommitStepRename when it loses focus, and on Enter.
        /// </summary>
        private readonly TextBox renameBox = new();
        private readonly LibraryPanel library;
        private readonly LogPanel logPanel;
        private readonly TimelineBar timeline;
        private readonly ListBox steps = new() { Width = 220 };
        private readonly TextBlock status = new() { Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), Margin = new Thickness(10, 4), TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock title = new() { FontSize = 18, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
        /// <summary>
        /// 33 ms between ticks gives about 30 calls to Tick per second (1000 / 33 ≈ 30.3).
        /// </summary>
        private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(33) };
        private readonly TextBlock nowName = new() { FontSize = 26, FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock nextName = new() { FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock clockLine = new() { FontFamily = new FontFamily("Menlo, Consolas, monospace"), FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(154, 154, 165)), Margin = new Thickness(0, 4, 0, 0) };
        private readonly TextBlock stateText = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) };

        private readonly ProgressBar progress = new() { Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 6, 0, 0) };
        private readonly ToggleButton blackout = new() { Margin = new Thickness(4, 0) };
        /// <summary>
        /// Starts checked; a click goes to ApplyLive.
        /// </summary>
        private readonly ToggleButton liveToggle = new() { Content = " LIVE ", IsChecked = true, Margin = new Thickness(4, 0), FontWeight = FontWeight.SemiBold };
        private readonly ToggleButton pause = new() { Margin = new Thickness(4, 0) };
        /// <summary>
        /// Both sliders run from 0 to 100, while settings keep the gain from 0 to 1, so the constructor
        /// multiplies by 100 on load and the volume handlers divide by 100.
        /// </summary>
        private readonly Slider volume = new() { Minimum = 0, Maximum = 100, Width = 80, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
        private readonly Slider volumeRight = new() { Minimum = 0, Maximum = 100, Width = 80, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        private readonly CheckBox volumeLink = new() { Content = Loc.T("Liés"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0), MinWidth = 0 };
        /// <summary>
        /// Starts at -1, below any valid list index, so no real step index matches it at first.
        /// </summary>
        private int shownStep = -1;
        private bool mute;
        private bool syncingList;
        private bool closingConfirmed;

        /// <summary>
        /// Loaded as a field initializer, so the settings already exist when the constructor body reads
        /// LastShow to detect a first start.
        /// </summary>
        private readonly MacSettings settings = MacSettings.Load();
        private readonly MacUsage usage;   // statistiques d'utilisation (local, off par défaut)
        private readonly MacMcp mcp;
        private readonly MacPoursuite poursuite;
        private readonly MacRemote remote;
        private PoursuiteWindow? poursuiteWindow;
        private McpWindow? mcpWindow;
        private AssistantWindow? assistantWindow;
        private bool timelinePlaying;
        private int pendingGoStep = -1;   // saut demandé pendant une étape vivante, -1 = aucun
        private bool playingPage;

        // volets détachables sur écran externe : un flottant par volet
        private readonly Dictionary<string, FloatSlot> floats = new();
        /// <summary>
        /// A struct or class field without an initializer: if FloatParts is a struct its members
        /// start at their defaults, otherwise it starts null.
        /// </summary>
        private FloatParts fp;                   // pièces de la fenêtre-mode (livret, méta, badge)

        private bool floatsClosingForExit;
        private bool timelineDragged;
        /// <summary>
        /// Same 320 as the timeline row of the work grid ("*,6,320").
        /// </summary>
        private double timelineHeight = 320;
        /// <summary>
        /// Being a set, adding a key that is already present changes nothing.
        /// </summary>
        private readonly HashSet<Avalonia.Input.Key> held = new();
        private bool simOut, timelineOut, inspectorOut, propsOut;
        private readonly Grid topRow = new() { ColumnDefinitions = new ColumnDefinitions("*,6,*") };          // conducteur plan 2D | séparateur | panneaux
        private readonly GridSplitter topSplit = new() { Background = new SolidColorBrush(Color.FromRgb(58, 58, 69)), ResizeDirection = GridResizeDirection.Columns };
        private readonly DockPanel inspectorHost = new();
        private readonly DockPanel propsHost = new();
        private readonly DockPanel bandStack = new();  // frise et inspecteur en bas
        private bool inspectorDragged;
        private double inspectorHeight = 300;
        /// <summary>
        /// Fixed at compile time, 40 units wider than the step list's fixed width of 220.
        /// </summary>
        private const double SideWidth = 260;

        // menus nus, le texte des items arrive au montage, avec les libellés en main
        private readonly NativeMenu recentMenu = new();
        private readonly NativeMenu langMenu = new();
        /// <summary>
        /// Values are nullable, so a key may be present with no action; lookups must check for null
        /// as well as for a missing key.
        /// </summary>
        private readonly Dictionary<string, Action?> menuActions = new();
        /// <summary>
        /// Compares with OrdinalIgnoreCase, so lookups here ignore letter case, unlike menuActions.
        /// </summary>
        private readonly Dictionary<string, Action?> menuIndex = new(StringComparer.OrdinalIgnoreCase);
        private bool projectBusy;
        private bool importing;

        private string? screenMode;    // null = Opérateur
        private string? workspace;     // null = la disposition normale

        private bool modeSwitching;
        private bool customEditing;
        private bool customQuiet;                            // « Dispositions » personnalisées : montage en cours, le toast reste muet
        private DockPanel? modeTop, modeBar, modeCentre;     // zones du champ nu : bandeau, désignation, conducteur au centre
        private readonly DockPanel modeHost = new();         // colonne d'ongles à gauche
        private readonly Grid modeGrid = new();                                  // la grille à mosaïque du champ nu
        private readonly Dictionary<string, ModeSlot> modeSlots = new();          // le conducteur et ses volets
        private readonly Dictionary<string, ToggleButton> modeButtons = new();    // les ongles
        private readonly Dictionary<string, Window> customFloats = new();
        private ToggleButton? editToggle;
        private Button? resetButton;
        private Control? libBody, logBody;
        private List<TabItem>? sideTabs;                     // les onglets de la colonne
        private ColumnDefinition? leftDef, rightDef, topLeftDef, topRightDef;  // une colonne vide qui garde sa largeur
        private RowDefinition? inspDef, bottomDef;           // idem pour la frise et les sélecteurs
        private string? dragFrom;                            // flottant en cours de glissement
        /// <summary>
        /// Until first assigned, Mode is null and At is DateTime.MinValue, so comparisons against
        /// it must tolerate both.
        /// </summary>
        private (string Mode, DateTime At) lastModeKey;
        private bool floatsClosingForExitApp;
        private bool automationCall;
        private DmxMenu? dmxMenu;
        private VenueManager? venues;
        private readonly MacStarter starter;
        private readonly MacRecovery recovery;
        private MacPlatform? platform;
        private ConduiteHost? conduite;
        private ScreenSim? screenSim;
        /// <summary>
        /// Keyed by type, so at most one editor window per type can be held at a time.
        /// </summary>
        private readonly Dictionary<Type, Window> deviceEditors = new();
        private MacLyres? lyres;
        private TrajectoriesWindow? trajWindow;
        /// <summary>
        /// The timing accumulators start at zero; with doubles, dividing perfTickSum by a zero
        /// perfTicks gives NaN rather than throwing.
        /// </summary>
        private double perfTickSum;
        private double perfTickMax;
        private double perfGapMax;
        private int perfTicks;
        private long perfPrev;
        private long perfSince;
        private int perfGc0 = GC.CollectionCount(0);
        private int perfGc1 = GC.CollectionCount(1);
        private int perfGc2 = GC.CollectionCount(2);
        private TimeSpan lastCpu;
        private long lastCpuTicks;
        /// <summary>
        /// Start empty, so the first computed text always counts as a change.
        /// </summary>
        private string lastCpuText = "";
        private string lastRateText = "";
    }
}
