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
        /// Kept as a Task rather than awaited at once, so later code can check it or await it; it
        /// stays null until assigned.
        /// </summary>
        private Task? initialLoad;
        private readonly PlanView plan = new();

        /// <summary>
        /// Label and tooltip are built once, at field initialization, so they keep the text L.T
        /// returned when the window was created.
        /// </summary>
        private readonly ToggleButton robotsArm = new() { Content = "⌖ " + L.T("plan.arm"), ToolTip = L.T("plan.armTip") };

        /// <summary>
        /// Readonly with no initializer, so only a constructor can set it; the same holds for the
        /// other readonly fields below that lack one.
        /// </summary>
        private readonly StageView3D view3d;

        // la scène 3D et le plan 2D sont deux visionneuses d'un même document, elles
        // s'excluent
        private readonly ToggleButton planButton = new()
        {
            Content = BandIcon.Create("Plan", 12, 12), ToolTip = L.T("plan.tip"),
            Theme = Get<ControlTheme>("TabButton")
        };
        /// <summary>
        /// Uses the same "TabButton" theme as planButton, so the two viewer buttons look like tabs
        /// of one control.
        /// </summary>
        private readonly ToggleButton view3dButton = new()
        {
            Content = BandIcon.Create("Scene3D", 12, 12), ToolTip = L.T("plan.view3dTip"),
            Theme = Get<ControlTheme>("TabButton")
        };
        private readonly ScenePanel scenePanel;
        /// <summary>
        /// The null-forgiving initializer only silences the compiler: the field is really null
        /// until assigned, and any use before that throws.
        /// </summary>
        private Button goButton = null!;
        private readonly TextBox renameBox;
        private readonly LibraryPanel library;
        private readonly LogPanel logPanel;
        private readonly TimelineBar timeline = new();
        private readonly ListBox steps = new() { Width = 220 };
        private readonly TextBlock status;
        private readonly TextBlock title;
        private readonly DispatcherTimer timer;
        private readonly TextBlock nowName, nextName, clockLine, stateText;

        private readonly ProgressBar progress;
        private readonly ToggleButton blackout = new() { Content = "⏺ " + L.T("menu.blackout"), ToolTip = L.T("menu.blackoutTip") };
        private readonly ToggleButton liveToggle = new() { Content = "▶ " + L.T("menu.liveMode"), ToolTip = L.T("menu.liveTip") };
        private readonly ToggleButton pause = new() { Content = "⏸", ToolTip = L.T("menu.pause") };
        /// <summary>
        /// Both sliders span 0 to 1 and start at 0.8; the right slider and the link checkbox start
        /// hidden, so one slider is visible until code shows the others.
        /// </summary>
        private readonly Slider volume = new() { Minimum = 0, Maximum = 1, Value = 0.8, Width = 110, VerticalAlignment = VerticalAlignment.Center };
        private readonly Slider volumeRight = new() { Minimum = 0, Maximum = 1, Value = 0.8, Width = 110, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        private readonly CheckBox volumeLink = new() { Content = L.T("transport.linkVol"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        /// <summary>
        /// Starts at -1, below any valid list index, so no real step index matches it at first.
        /// </summary>
        private int shownStep = -1;
        private bool mute;
        private bool syncingList;
        private bool closingConfirmed;

        private readonly MacSettings settings;
        private readonly MacUsage usage;   // statistiques d'utilisation (local, off par défaut)
        private readonly MacMcp mcp;
        private readonly MacPoursuite poursuite;
        private readonly MacRemote remote = new();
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
        private double timelineHeight;
        /// <summary>
        /// Being a set, adding a key that is already present changes nothing.
        /// </summary>
        private readonly HashSet<Avalonia.Input.Key> held = new();
        private bool simOut, timelineOut, inspectorOut, propsOut;
        private readonly Grid topRow;          // conducteur plan 2D | séparateur | panneaux
        private readonly GridSplitter topSplit;
        private readonly DockPanel inspectorHost;
        private readonly DockPanel propsHost;
        private readonly DockPanel bandStack;  // frise et inspecteur en bas
        private bool inspectorDragged;
        private double inspectorHeight;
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
        private readonly Dictionary<string, Action?> menuIndex = new();
        private bool projectBusy;
        private bool importing;

        private string? screenMode;    // null = Opérateur
        private string workspace = "Plan";

        private bool modeSwitching;
        private bool customEditing;
        private bool customQuiet;                            // « Dispositions » personnalisées : montage en cours, le toast reste muet
        private DockPanel? modeTop, modeBar, modeCentre;     // zones du champ nu : bandeau, désignation, conducteur au centre
        private readonly DockPanel modeHost;                 // colonne d'ongles à gauche
        private readonly Grid modeGrid;                                          // la grille à mosaïque du champ nu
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
        private int perfGc0;
        private int perfGc1;
        private int perfGc2;
        private TimeSpan lastCpu;
        private long lastCpuTicks;
        /// <summary>
        /// The cached strings start null, so the first comparison against a freshly built string
        /// always differs.
        /// </summary>
        private string? lastCpuText;
        private string? lastRateText;
    }
}
