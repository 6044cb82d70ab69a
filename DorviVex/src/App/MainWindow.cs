/*
 * Declares the state of the application's main window: fields grouped by feature, each group under
 * its own heading comment, covering the lighting engine, the 2D/3D simulation, the timeline, panel
 * layout and focus mode, and the MIDI, OSC, DMX, timecode, MCP, tracking, remote and media links.
 * The file declares state only, with no methods. Most fields start null, false, zero or empty
 * until assigned. A few are readonly or declared with null!, which ties them to construction
 * order. The class also implements IMcpHost from the core library, and the file ends with the
 * named layout elements and the user32 imports for placing windows.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Authoring;
using DorviVex.Core.Drivers;
using DorviVex.Core.Dsk;
using DorviVex.Core.Files;
using DorviVex.Core.Io;
using DorviVex.Core.Render;
using Microsoft.Win32;

namespace DorviVex.App
{
    /// <summary>
    /// Fenêtre principale : contrôle des éclairages, simulation 2D/3D, chronologie,
    /// et les réglages reportés (MIDI, OSC, audio, palettes, médias, trajectoires,
    /// DMX IN, timecode, télécommandes).
    /// </summary>
    public partial class MainWindow : Window, DorviVex.Core.Mcp.IMcpHost
    {
        // ---------- reprise après incident ----------
        private long lastRecoveryMs;
        private bool recoveryResolved;

        private AssistantWindow? assistantWindow;

        // ---------- automatisation & vues personnalisées ----------
        private TcpListener? automation;
        private bool customEditing;
        private bool customQuiet;
        /// <summary>
        /// Both maps are keyed by a string. A Dictionary throws on a second Add with the same key,
        /// so re-creating a view's window or box needs the indexer or a Remove first.
        /// </summary>
        private readonly Dictionary<string, Window> customFloats = new();
        private readonly Dictionary<string, CheckBox> customBoxes = new();
        private bool automationCall;

        // ---------- moniteur & faders DMX ----------
        private DmxMonitorWindow? dmxMonitor;
        /// <summary>
        /// Null until assigned, like every other window reference in this block. A closed window
        /// object cannot be shown again in WPF, so a reopen needs a new instance.
        /// </summary>
        private DmxFadersWindow? dmxFaders;
        private int engineUniverses;
        /// <summary>
        /// Each int key holds a flag array named set and a byte array named values. A byte already
        /// holds only 0 to 255, the full DMX level range, so stored values cannot go out of range.
        /// The dictionary itself is readonly, but its entries and both arrays stay mutable.
        /// </summary>
        private readonly Dictionary<int, (bool[] set, byte[] values)> faderOverride = new();
        /// <summary>
        /// Jagged array: each outer index holds its own byte row, and rows may differ in length.
        /// The whole field is null until a first assignment.
        /// </summary>
        private byte[][]? dmxView;
        private bool faderKeepOnClose;

        private FirstStepsWindow? firstStepsWindow;
        private Border? sceneHint;
        private Border? venueHint;
        private FixtureLibraryWindow? libraryWindow;

        // ---------- espaces de travail & mode focus ----------
        private Workspace workspace;
        private bool workspaceSwitching;
        private bool focusStepSync;
        private bool focusStepHooked;
        private FocusSnapshot focusSaved;
        /// <summary>
        /// A List, not a set: it keeps the order in which windows were added and does not reject
        /// the same window added twice.
        /// </summary>
        private readonly List<Window> focusHiddenFloats = new();
        /// <summary>
        /// Null means no column sizes are held. Each entry pairs a GridLength, which may be a
        /// pixel, star or Auto size, with a minimum kept as a plain double.
        /// </summary>
        private List<(GridLength width, double min)>? inspCols;
        /// <summary>
        /// Keys are the elements themselves. DependencyObject seals Equals to reference equality,
        /// so two distinct elements never share an entry, even when their properties match.
        /// </summary>
        private readonly Dictionary<UIElement, Thickness> inspMargins = new();
        private double inspPaletteSize;

        // ---------- MCP ----------
        private McpHttpServer? mcpServer;
        private McpWindow? mcpWindow;
        private ShowStep? mcpStep;
        private SceneState? mcpSnapshot;
        private bool mcpWasDirty;
        /// <summary>
        /// Being const, the value 8097 is copied into every assembly compiled against it. A change
        /// reaches those assemblies only after they are rebuilt.
        /// </summary>
        public const int McpDefaultPort = 8097;
        /// <summary>
        /// A public field, not a property: other code reads and increments it directly, starting
        /// from 0. usageMcpReported further down is an int of the same kind.
        /// </summary>
        public int McpToolCalls;

        // ---------- MIDI ----------
        private readonly List<MidiInput> midiIns = new();
        private readonly Dictionary<string, MidiOutput> midiOuts = new();
        /// <summary>
        /// Lookups here use MidiMapping's Equals and GetHashCode. These mean reference identity
        /// unless that type overrides them, so two equal-looking mappings may still be separate
        /// keys.
        /// </summary>
        private readonly Dictionary<MidiMapping, bool> midiLedSent = new();
        private readonly List<string> midiLog = new();
        private DispatcherTimer? midiLedTimer;
        private MidiMapping? midiLearn;
        private MidiWindow? midiWindow;

        // ---------- OSC ----------
        public const string OscPrefix = "/dorvivex/";
        private OscServer? osc;
        /// <summary>
        /// Each string key pairs an endpoint with a DateTime named seen. DateTime carries a Kind,
        /// so values taken from Now and from UtcNow do not lie on one scale when compared.
        /// </summary>
        private readonly Dictionary<string, (IPEndPoint endpoint, DateTime seen)> oscClients = new();
        private readonly List<string> oscLog = new();
        private DispatcherTimer? oscFeedbackTimer;
        private string? oscLastState;
        private OscWindow? oscWindow;

        private PalettesWindow? palettesWindow;

        // ---------- prises, robots, masques ----------
        private const string OtherPlug = "Prise…";
        private PlugHub? plugHub;
        private PlugsWindow? plugsEditor;
        /// <summary>
        /// Like every menu label in this class that ends in "…", the ellipsis is the single
        /// character U+2026, so a comparison with three typed dots does not match.
        /// </summary>
        private const string OtherRobot = "Robot…";
        private const string OtherMask = "Masque…";
        private RobotHub? robotHub;
        private bool robotArmed;
        private RobotsWindow? robotsEditor;
        private MasksWindow? masksEditor;
        private bool maskCtlLaunchFailed;
        /// <summary>
        /// The default string comparer is ordinal and case-sensitive, so two paths that differ only
        /// in letter case count as two separate entries.
        /// </summary>
        private readonly HashSet<string> robotFilesConfirmed = new();
        private DispatcherTimer? robotPrepareTimer;

        // ---------- écrans ----------
        private readonly Dictionary<string, ScreenFeed> screenFeeds = new();
        private readonly Dictionary<string, ImageBrush> screenImages = new();
        /// <summary>
        /// A read-only view: no caller can add or remove steps through it. The list behind it can
        /// still change if its owner changes it.
        /// </summary>
        private IReadOnlyList<Step>? compiledSteps;
        private readonly Dictionary<string, Line> simScreenLine = new();

        private LiveAudioInput? liveAudio;

        // ---------- voix & répliques ----------
        private const string OtherWaitLine = "Attendre une réplique…";
        private SpeechCue? speechCue;
        private PrompterVoice? prompterVoice;
        private string? prompterVoiceSig;
        private CueSpeaker? cueVoices;

        // ---------- placement des fenêtres (Win32) ----------
        private const uint SWP_NOACTIVATE = 16u;
        /// <summary>
        /// Win32 SetWindowPos flags, powers of two meant to be OR-ed together. NOACTIVATE 16 +
        /// NOZORDER 4 + NOOWNERZORDER 512 + NOSIZE 1 = 533, which moves a window while keeping its
        /// size, its Z order and the current focus.
        /// </summary>
        private const uint SWP_NOZORDER = 4u;
        private const uint SWP_NOOWNERZORDER = 512u;
        private const uint SWP_NOSIZE = 1u;
        /// <summary>
        /// Passed to GetWindow, this returns the window just below the given one in Z order, or
        /// zero after the last one. Calling it repeatedly walks windows from top to bottom.
        /// </summary>
        private const uint GW_HWNDNEXT = 2u;
        /// <summary>
        /// Index -20 makes GetWindowLong return the extended style bits. A window is a tool window
        /// when (style &amp; 128) != 0, where 128 is 0x80.
        /// </summary>
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 128;

        // ---------- assistance & mises à jour ----------
        private SupportWindow? supportWindow;
        private UpdateInfo? updateAvailable;
        /// <summary>
        /// Starts as an empty string, not null, so it can be compared or measured before any reply
        /// arrives.
        /// </summary>
        private string lastSupportReply = "";

        // ---------- barre du haut ----------
        private const double TopBarTitleMin = 320.0;
        /// <summary>
        /// WPF sizes are device-independent units of 1/96 inch. That makes 260 about 2.7 inches and
        /// the 320 above about 3.3 inches at any screen DPI.
        /// </summary>
        private const double ConnectionsTextMax = 260.0;

        private Engine? engine;
        /// <summary>
        /// Readonly with no initializer, so only a constructor can assign it. The same holds for
        /// recompileTimer, the part and ring controls, and the other readonly fields declared
        /// without a value.
        /// </summary>
        private readonly DispatcherTimer uiTimer;
        private readonly DispatcherTimer recompileTimer;
        /// <summary>
        /// A TimeSpan and a tick count kept as a pair, so a later reading can be set against the
        /// previous one. Both start at zero.
        /// </summary>
        private TimeSpan lastCpu;
        private long lastCpuTicks;
        private PatchRuntime? patch;
        private Show? show;
        private string? showPath;
        /// <summary>venue.json à côté du show — devient le lieu du show à l'enregistrement.</summary>
        private string? venuePath;
        /// <summary>
        /// null! only silences the nullable warning. The field really is null until assigned, and a
        /// member access before then throws NullReferenceException. keySettings further down is
        /// declared the same way.
        /// </summary>
        private EffectLibrary effectLibrary = null!;
        private string effectsPath = "";
        private Effect? editingEffect;
        /// <summary>Trajectoire en cours d'édition dans la bibliothèque.</summary>
        private Trajectory? editingTraj;
        private SceneState? trajPreviewOut;
        private TrajectoryEditorWindow? trajEditor;
        // La scène dont les pistes ont été données à l'éditeur, et ces pistes.
        private ShowStep? trajStep;
        /// <summary>
        /// Starts as an empty list rather than null, so reads need no null check. Replacing the
        /// list changes what trajStep's tracks are paired with.
        /// </summary>
        private List<string> trajTracks = new();
        private Sim3DView? sim3d;
        /// <summary>
        /// All three doubles start at 0 and are declared together, so they share one default and
        /// one type.
        /// </summary>
        private double simScale, simOx, simOy;
        /// <summary>
        /// Point here is the WPF value type, so each stored point is a copy. Changing one after
        /// reading it does not change the dictionary entry.
        /// </summary>
        private readonly Dictionary<string, Point> simScreenPos = new();
        private Rectangle? rubberRect;
        private Point rubberStart;
        /// <summary>
        /// Both flags start false.
        /// </summary>
        private bool orbiting, orbitMoved;
        private Point orbitLast;
        private KeySettings keySettings = null!;
        private ShowWindow? showWindow;
        private VenueEditorWindow? venueEditor;
        /// <summary>Relance en cours depuis l'éditeur de lieu : la fermeture attend ce relais.</summary>
        private bool importRestart;
        /// <summary>Compteur affiché sur « Réglages lieu » — change si le fichier change.</summary>
        private int venueRevision;
        /// <summary>Durée totale de la chronologie — recalculée à chaque recompilation.</summary>
        private double timelineTotalSec;
        /// <summary>
        /// Catégories de projecteurs masquées dans la simulation —
        /// juste une vue, la console n'est pas touchée. Vide par défaut.
        /// </summary>
        private readonly HashSet<string> hiddenSimCats = new();

        /// <summary>Vue plan au lieu de l'élévation dans la simulation — juste un affichage.</summary>
        private bool showPlan;

        /// <summary>
        /// Reprise d'un showtime arrêté — (indice de la scène, décalage dans
        /// l'enveloppe en secondes). Posé par « Stop » sur un show avec
        /// showtime, consommé par « Play ».
        /// </summary>
        private (int step, double within)? showtimeResume;
        /// <summary>Moteur de modules.</summary>
        private ModuleBus? moduleBus;

        private AudioSink? audioSink;
        private string settingsPath = "";
        /// <summary>
        /// Not readonly and non-nullable with no initializer: it is null until assigned, and unlike
        /// uiTimer it may be replaced later.
        /// </summary>
        private DispatcherTimer playheadTimer;
        private bool dirty, loadingUi;
        /// <summary>
        /// The default string comparer is case-sensitive, so target names differing only in case
        /// are two selections.
        /// </summary>
        private readonly HashSet<string> selectedTargets = new();
        /// <summary>
        /// One key may own several check boxes, so a state change for a target has to reach every
        /// box in its list, not just the first.
        /// </summary>
        private readonly Dictionary<string, List<CheckBox>> targetChecks = new();
        private bool mirroring;
        // Arbre par catégories : fixture -> cases d'inclusion (par groupe).
        private readonly Dictionary<string, List<string>> groupsOfFixture = new();
        /// <summary>
        /// Groups and tree items are lists per key. A fixture or group can appear under several
        /// parents, each with its own entry in the list.
        /// </summary>
        private readonly Dictionary<string, List<string>> childrenOfGroup = new();
        private readonly Dictionary<string, List<TreeViewItem>> treeItemOf = new();
        private string? currentTrack;
        /// <summary>
        /// At the starting 80 pixels per second, a 30-second scene takes 30 × 80 = 2400 px of
        /// timeline width. Halving the value halves every width.
        /// </summary>
        private double pxPerSec = 80;
        /// <summary>Moteur timeline en lecture vivante ? (sinon : simulation)</summary>
        private bool timelinePlaying;
        /// <summary>
        /// Starts at -1, a value no zero-based list index can take, so it names no step until set.
        /// lastEngineStep and prompterStep start the same way.
        /// </summary>
        private int pendingGoStep = -1;
        /// <summary>
        /// A list of pairs, not a dictionary: finding a track's canvas means a linear scan, and
        /// nothing prevents one track appearing twice.
        /// </summary>
        private readonly List<(Track track, Canvas canvas)> trackRowCanvases = new();

        // ---------- découpage en volets de la fenêtre ----------
        private bool cascading;

        private bool aimDragging;
        private bool aim3dDragging;
        /// <summary>
        /// A raw pixel buffer held with its width and height in the two ints below. The buffer and
        /// its sizes are only meaningful together.
        /// </summary>
        private byte[]? palettePixels;
        private int paletteW, paletteH;
        /// <summary>
        /// Logement de chaque volet, par son nom stable — son titre, son
        /// corps, et son tiroir au repos.
        /// </summary>
        private readonly Dictionary<string, SlotUi> slotUi = new(StringComparer.Ordinal);
        /// <summary>
        /// Contenant de chaque panneau (son <c>PanelX</c>) — son corps, pour
        /// le ramener dans son volet au retrait.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> panelBodies = new(StringComparer.Ordinal);
        /// <summary>Volet de chaque panneau : { panneau: volet, ... }</summary>
        private Dictionary<string, string> slotAssign = new();
        /// <summary>Fenêtres flottantes ouvertes : { panneau: Window }.</summary>
        private readonly Dictionary<string, Window> floatingPanels = new();
        /// <summary>Dimension d'une ligne pleine avant passage en tiroir.</summary>
        private readonly Dictionary<string, (GridLength size, double min)> slotSaved = new();
        /// <summary>Volets réduits en tiroirs.</summary>
        private readonly HashSet<string> collapsedSlots = new();
        /// <summary>Largeur de la colonne sim avant la chronologie seule intercalée (pour la lui rendre).</summary>
        private GridLength simWidthBeforeTimelineFloat;
        private bool layoutLoading;
        private bool shuttingDown;
        private string? uiLayoutPath;
        /// <summary>Fenêtres à rouvrir depuis le fichier de mise en page ; vidé au premier passage.</summary>
        private List<FloatState>? pendingFloats;
        /// <summary>
        /// Static, so every MainWindow in the process shares one cached icon. trackClipboard below
        /// is static too, so a copied track survives from one window to another.
        /// </summary>
        private static ImageSource? appIconCache;
        /// <summary>Niveau de rendu 3D : 0 faible, 1 limité (défaut), 2 complet.</summary>
        private int sim3dQuality = 1;
        private GpuBeamLayer? gpuBeams;
        /// <summary>
        /// Levé si les shaders ne se compilent pas : on en tient compte plutôt
        /// que de recompiler à chaque faisceau.
        /// </summary>
        private bool gpuBeamsFailed;
        /// <summary>
        /// Null until a first beam list is stored. Being a read-only view, it cannot be changed
        /// through this field.
        /// </summary>
        private IReadOnlyList<GpuBeamLayer.Beam>? gpuBeamsLast;

        private ScreensEditorWindow? screensEditor;
        private AfficheursEditorWindow? monitorsEditor;
        private PrompteurWindow? prompterWindow;
        // Le lecteur vidéo est un processus séparé.
        private bool videoPlayerLaunchFailed;
        private bool videoLaunchPending;
        private long videoRetryAfterMs;
        private bool videoBuildChecked;

        /// <summary>
        /// Médiathèque du lieu : quand un média arrive dans son dossier (copié,
        /// téléchargé, exporté), la liste de médias se met à jour toute seule.
        /// </summary>
        private FileSystemWatcher? mediaWatcher;

        /// <summary>
        /// Une rafale d'écritures (copie d'un dossier entier) ne relit la bibliothèque qu'une
        /// fois : la première modification part, les suivantes attendent la fin du silence.
        /// </summary>
        private DispatcherTimer? mediaRefreshTimer;

        private PpipServer? ppipServer;
        /// <summary>
        /// A private readonly object named as a lock. Readonly means every lock on it uses the same
        /// instance, and private means no outside code can lock on it. callboardLock and
        /// poursuiteLock are declared the same way.
        /// </summary>
        private readonly object ppipLock = new();
        private CallboardServer? callboardServer;
        private readonly object callboardLock = new();
        /// <summary>
        /// Texte du prompteur, tel que poussé via /api/prompter. Null tant que
        /// rien n'a encore été poussé.
        /// </summary>
        private PrompterScript? pushedPrompter;
        private int prompterStep = -1;
        private List<string>? lastOutputErrors;
        private ManualControlWindow? manualWin;
        private DispatcherTimer? manualSaveTimer;
        private CalibrationWindow? calibWin;
        private Trajectory? trajPanFor;
        private double[]? trajPanTimes;
        /// <summary>
        /// Double arrays keyed by string, beside trajPanFor and trajPanTimes. An array stored here
        /// can still be changed in place by any code that reads it.
        /// </summary>
        private readonly Dictionary<string, double[]> trajPanSeq = new();

        // ---------- projecteur actif & roue de couleur ----------
        private readonly List<PartUi> parts = new();
        /// <summary>
        /// Readonly with no initializer, like the ring controls below, so these panels and controls
        /// must be built in a constructor.
        /// </summary>
        private readonly StackPanel partBox;
        private readonly WrapPanel partChips;
        private readonly StackPanel ringRow;
        private readonly Slider ringDim;
        private readonly TextBlock ringDimValue;
        private readonly Button ringFollow;
        /// <summary>
        /// Starts as "Dim" rather than empty, so the dimmer label has a name before any fixture is
        /// chosen.
        /// </summary>
        private string ringDimName = "Dim";
        private readonly HashSet<string> ownColourNames = new();
        private readonly HashSet<string> macroNames = new();
        private bool macroCleared;
        private string partsFor = "";
        /// <summary>
        /// Null until set. An int array, so a colour value outside 0 to 255 is not rejected by the
        /// type.
        /// </summary>
        private int[]? globalRgb;
        private bool partsReady;

        private readonly List<GroupState> finalListGroups = new();

        // Orientation suivie par projecteur, rattrapée aux vitesses maximales pan/tilt.
        private readonly Dictionary<string, (double pan, double tilt)> slewAngle = new(StringComparer.Ordinal);
        /// <summary>
        /// One byte row per outer index, null until first filled.
        /// </summary>
        private byte[][]? simOut;
        private long slewTick;
        /// <summary>
        /// Pan may move faster than tilt: 300 against 200, a ratio of 3 to 2.
        /// </summary>
        private const double PanSlewFastDeg = 300.0;
        private const double TiltSlewFastDeg = 200.0;

        private double simExposureLux;
        /// <summary>
        /// Kept squared so it compares with a squared distance. A point 8 m away gives 8 × 8 = 64,
        /// exactly the reference.
        /// </summary>
        private const double BeamRefDistSq = 64.0; // 8 m²
        private bool simHasStrobe;
        private long lastStrobeTick;
        private long lastPoursuiteSimTick;
        private int simStatCount;
        private double simStatMaxMs;
        private double simStatData;
        private double simStat2D;
        private double simStat3D;
        private long simStatWindow;
        /// <summary>
        /// Internal, so other classes in the same assembly can read these values. All six share one
        /// declaration and start at 0.
        /// </summary>
        internal double simRateLast, simUiMaxLast, simDataLast, sim2DLast, sim3DLast, compFpsLast;

        private bool simRenderOn;
        private BeamLayer? simBeams;
        private readonly Dictionary<string, Shape> simDotOf = new();
        /// <summary>
        /// Holding the RotateTransform and ScaleTransform lets an arrow's Angle and ScaleX/ScaleY
        /// change in place, with no new Path built.
        /// </summary>
        private readonly Dictionary<string, (System.Windows.Shapes.Path arrow, RotateTransform rotate, ScaleTransform scale)> simArrowOf = new();
        private string? simSceneSig;
        private const double AimSpotM = 1.0;

        // ---------- zone de visée ----------
        private ZoneShape zone;
        private ZoneShape zoneOrig;
        private ZoneGesture zoneGesture;
        private Point zoneGrab;
        private double zoneRotPrev;
        private bool zoneEllipse;
        private System.Windows.Shapes.Path? zoneShape;
        private readonly List<Shape> zoneHandles = new();
        /// <summary>
        /// The same rotation-handle distance stated twice: 0.6 for the 3D view and 22 pixels for
        /// the flat canvas.
        /// </summary>
        private const double ZoneRotDist3D = 0.6;
        private const double ZoneRotDistPx = 22.0;
        private long lastZoneApply;
        private bool panning3d;

        // ---------- glisser-déposer dans la chronologie ----------
        private Canvas? dragGhostCanvas;
        private Rectangle? dragGhostRect;
        private TextBlock? dragGhostLabel;
        /// <summary>
        /// At the starting 80 pixels per second, 8 px of snap distance is 8 / 80 = 0.1 s. Zooming
        /// the timeline changes that time, not the pixel distance.
        /// </summary>
        private const double SnapPx = 8.0;
        private static Track? trackClipboard;

        private byte[][]? studioFrame;
        private double studioDt;

        // ---------- timeline ----------
        private double lastSimTime;

        private int lastEngineStep = -1;

        private DispatcherTimer? simDelayTimer;

        // Voies, du haut : gobo, couleur, dynamique.
        private const double LaneTop = 2.0, LaneH = 26;

        /// <summary>Voie fine du bas pour les plages audio.</summary>
        private const double AudioLaneTop = LaneTop + LaneH + 2; // 30

        /// <summary>
        /// With AudioLaneTop at 30, the audio lane spans 30 to 30 + 22 = 52 px from the top of a
        /// track row.
        /// </summary>
        private const double AudioLaneH = 22;

        /// <summary>Variante « Autre » par type, pour cocher la bonne au rafraîchissement.</summary>
        private readonly Dictionary<string, string> otherKeyOf = new();
        /// <summary>
        /// Menu label strings, compared as exact text. Editing one changes the text that matching
        /// code looks for.
        /// </summary>
        private const string OtherStopSound = "Stop son";
        private const string OtherVolume = "Niveau sonore";
        private const string OtherGoto = "Aller à la scène…";
        private const string OtherParallel = "Démarrer une séquence parallèle…";
        private const string OtherParallelEnd = "Terminer la séquence parallèle…";
        private const string OtherTogglePause = "Pause (attendre)";
        private const string OtherBlackout = "Noir";
        private const string OtherSilence = "Silence";
        private const string OtherWaitKey = "Attendre une touche…";
        private const string OtherWait = "Attendre une heure, une date, le soleil…";
        private const string OtherMonitor = "Afficheur…";
        private const string OtherDynFx = "Effet dynamique…";
        private const string OtherPixelMap = "Pixel mapping…";

        // ---------- timeline : audio + vidéo ----------

        /// <summary>
        /// Lecteurs de médias en train de mesurer une durée,
        /// pour qu'un fichier ne soit pas relancé deux fois.
        /// </summary>
        private readonly HashSet<MediaPlayer> refiningPlayers = new();

        /// <summary>
        /// Case-insensitive keys: "Son.wav" and "son.WAV" share one list of waiters, so a file
        /// requested under either spelling is awaited once.
        /// </summary>
        private readonly Dictionary<string, List<RefineWaiter>> refineWaiting = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Fichiers à sonder encore, dans l'ordre de la demande.</summary>
        private readonly Queue<string> refineQueue = new();

        private bool refineChanged;

        private bool refineDirty;

        /// <summary>
        /// A const count of 3, kept beside refineQueue and refiningPlayers.
        /// </summary>
        private const int RefineParallel = 3;

        // ---------- sortie audio, vu-mètres stéréo ----------
        private AudioMeter? vuMeter;
        private DispatcherTimer? vuTimer;
        private bool volSyncing;

        private System.Windows.Controls.Button? licenseBadge;
        private bool projectBusy;
        private AiStreamWindow? aiWindow;

        private DispatcherTimer? saveNoticeTimer;

        // ---------- Journal ----------
        private readonly List<LogEntry> logAll = new();

        // ---------- Poursuite (port 8090) ----------
        private PoursuiteServer? poursuiteServer;

        private Window? poursuiteWindow;
        private readonly object poursuiteLock = new();
        private readonly Dictionary<string, TabletCtl> tablets = new();
        private readonly Dictionary<string, double> pLastPan = new();
        private StackPanel? tabletsPanel;
        private readonly Dictionary<string, (TextBlock pan, TextBlock tilt)> tabletRowUi = new();
        private DispatcherTimer? poursuiteUiTimer;
        private const int PoursuitePort = 8090;

        // ---------- son vers lumière ----------
        private readonly ConcurrentQueue<double> pendingOnsets = new();
        /// <summary>
        /// A new Stopwatch reports zero elapsed time and stays stopped until Start is called.
        /// usageClock below behaves the same way.
        /// </summary>
        private readonly Stopwatch tempoClock = new();
        private DispatcherTimer? s2lTimer;
        private int beatsSinceGo;
        private SoundToLightWindow? s2lWindow;
        // ---------- timecode (LTC / MTC) ----------
        private LtcAudioInput? ltcInput;
        /// <summary>
        /// Readonly and created with the window, so the same decoder instance lasts for the
        /// window's lifetime.
        /// </summary>
        private readonly MtcDecoder mtc = new();
        /// <summary>
        /// All three timecode doubles start at 0 until a first timecode value is stored.
        /// </summary>
        private double tcLast, tcReceivedAt, tcFps;
        private bool tcWasRunning;
        private DispatcherTimer? tcTimer;
        private TimecodeWindow? tcWindow;

        /// <summary>Mode Simple (par utilisateur).</summary>
        private bool simpleMode;

        private bool uiModeApplying;

        /// <summary>
        /// FrameworkElement keys compare by reference, so the set tracks element instances, not
        /// element names.
        /// </summary>
        private readonly HashSet<FrameworkElement> advancedElements = new();

        private readonly HashSet<string> simpleCollapsed = new();

        // ---------- Annuler / rétablir ----------
        private readonly HashSet<FrameworkElement> hiddenByMode = new();
        /// <summary>
        /// Readonly, so the same history instance serves the window's whole lifetime. Its contents
        /// can still be cleared or changed.
        /// </summary>
        private readonly UndoHistory history = new();

        private DispatcherTimer? undoTimer;

        private bool restoringUndo;
        /// <summary>
        /// Null until a JSON text is stored.
        /// </summary>
        private string? savedShowJson;

        // ---------- Usage ----------
        private DispatcherTimer? usageTimer;
        private readonly Stopwatch usageClock = new();
        /// <summary>
        /// A long count of minutes, starting at 0.
        /// </summary>
        private long usageReportedMinutes;
        private int usageMcpReported;

        /// <summary>Session déjà comptée à l'usage.</summary>
        private bool usageSessionCounted;

        // ---------- Visualiseur ----------
        private DmxInput? visInput;
        private VisualizerWindow? visualizerWindow;

        // ---------- Télécommande web ----------
        private WebRemoteServer? webRemote;

        private WebRemoteWindow? webRemoteWindow;

        private bool freshInstall;

        private AiShowWindow? aiShowWindow;

        // ---------- éléments nommés de la mise en page ----------
        internal MenuItem RecentMenu;
        internal MenuItem UndoMenuItem;
        internal MenuItem RedoMenuItem;
        internal MenuItem VenueMenu;
        internal MenuItem LangMenu;
        internal MenuItem UpdateMenuItem;
        internal MenuItem UsageMenuItem;
        internal MenuItem LicenseMenuItem;
        internal DockPanel TopBar;
        internal StackPanel TopBarRight;
        internal System.Windows.Controls.Primitives.ToggleButton SimpleModeToggle;
        internal System.Windows.Controls.Primitives.ToggleButton LightFocusToggle;
        internal System.Windows.Controls.Primitives.ToggleButton WriteToggle;
        internal System.Windows.Controls.Primitives.ToggleButton Custom1Toggle;
        internal System.Windows.Controls.Primitives.ToggleButton Custom2Toggle;
        internal System.Windows.Controls.Primitives.ToggleButton CustomEditToggle;
        internal Button CustomResetButton;
        internal System.Windows.Controls.Primitives.ToggleButton AllToggle;
        internal System.Windows.Controls.Primitives.ToggleButton LiveToggle;
        internal System.Windows.Controls.Primitives.ToggleButton RobotArmToggle;
        internal TextBlock ConnectionsText;
        internal TextBlock ShowTitle;
        internal TextBlock DirtyMark;
        internal TextBlock SaveNotice;
        internal TextBlock StatsText;
        /// <summary>
        /// Like every named element in this block, a non-nullable field with no initializer. It
        /// holds null until assigned, so any handler that runs before then reads null.
        /// </summary>
        internal Grid MainGrid;
        internal ColumnDefinition LeftColDef;
        internal ColumnDefinition LeftSplitDef;
        internal ColumnDefinition CenterColDef;
        internal ColumnDefinition RightSplitDef;
        internal ColumnDefinition RightColDef;
        internal Border SlotLeft;
        internal TextBlock SlotLeftTitle;
        internal ContentControl SlotLeftBody;
        internal DockPanel PanelSteps;
        internal Button GoButton;
        internal ListBox StepList;
        internal GridSplitter LeftSplitter;
        internal RowDefinition TopRowDef;
        internal RowDefinition CenterSplitDef;
        internal RowDefinition SceneRowDef;
        internal RowDefinition SceneSplitDef;
        internal RowDefinition InspRowDef;
        internal RowDefinition LogSplitDef;
        internal RowDefinition LogRowDef;
        internal ColumnDefinition SimColDef;
        internal ColumnDefinition SimSplitDef;
        internal ColumnDefinition TimelineColDef;
        internal Border SlotSim;
        internal TextBlock SlotSimTitle;
        internal ContentControl SlotSimBody;
        internal Border PanelSim;
        internal System.Windows.Controls.Primitives.ToggleButton SimRenderToggle;
        internal ComboBox SimViewMode;
        internal ComboBox Sim3DQualityBox;
        internal System.Windows.Controls.Primitives.ToggleButton AimToggle;
        internal System.Windows.Controls.Primitives.ToggleButton ZoneToggle;
        internal System.Windows.Controls.Primitives.ToggleButton EllipseToggle;
        internal CheckBox AimZoomBox;
        internal TextBox ZoneRotBox;
        internal Slider ExpoSlider;
        internal TextBlock ExpoText;
        internal System.Windows.Controls.Primitives.ToggleButton SimFilterToggle;
        internal System.Windows.Controls.Primitives.Popup SimFilterPopup;
        internal StackPanel SimFilterPanel;
        internal TextBlock SimFpsText;
        internal Canvas SimCanvas;
        internal TextBlock SimOffText;
        internal Border Sim3DHost;
        internal Viewport3D Sim3D;
        internal System.Windows.Controls.Image Sim3DGpu;
        internal GridSplitter SimSplitter;
        internal Border SlotTimeline;
        internal TextBlock SlotTimelineTitle;
        internal ContentControl SlotTimelineBody;
        internal System.Windows.Controls.Primitives.ToggleButton PlayToggle;
        internal TextBlock TimePosText;
        internal CheckBox AutoFadeOff;
        internal ScrollViewer PanelTimeline;
        internal StackPanel TimelinePanel;
        /// <summary>
        /// Line here is the WPF shape from System.Windows.Shapes, which is also the type used for
        /// SnapLine and simScreenLine.
        /// </summary>
        internal Line PlayheadLine;
        internal Line SnapLine;
        internal RowSplitter CenterSplitter;
        internal Border SlotScene;
        internal TextBlock SlotSceneTitle;
        internal ContentControl SlotSceneBody;
        internal DockPanel PanelScene;
        internal StackPanel StepHeaderPanel;
        internal TextBox StepNameBox;
        internal TextBox StepLabelBox;
        internal ComboBox TriggerBox;
        internal TextBox AutoDelayBox;
        internal TextBox FadeBox;
        internal CheckBox LoopBox;
        internal TextBox LoopMaxBox;
        internal TextBox NoteBox;
        internal TextBox ExtraBox;
        internal Border SlotInspector;
        internal TextBlock SlotInspectorTitle;
        internal ContentControl SlotInspectorBody;
        internal DockPanel PanelInspector;
        internal Border ModeBanner;
        internal Button EndEffectBtn;
        internal TextBlock ModeText;
        internal DockPanel FocusStepRow;
        internal ComboBox FocusStepBox;
        internal ScrollViewer InspScroll;
        internal Grid InspGrid;
        internal TreeView TargetTree;
        internal TextBlock SelLabel;
        internal StackPanel DimRow;
        internal Slider DimS;
        internal TextBlock DimLabel;
        internal StackPanel RRow;
        internal Slider RS;
        internal StackPanel VRow;
        internal Slider GS;
        internal StackPanel BRow;
        internal Slider BS;
        internal Border Swatch;
        internal StackPanel PanRow;
        internal Slider PanS;
        internal StackPanel TiltRow;
        internal Slider TiltS;
        internal StackPanel PalettePanel;
        internal System.Windows.Controls.Image PaletteImg;
        internal TextBlock ExtraLabel;
        internal StackPanel ExtraPanel;
        internal TextBlock FinalHeader;
        internal TextBlock FinalHint;
        internal ListBox FinalList;
        internal RowSplitter LogSplitter;
        internal ColumnDefinition LogColDef;
        internal ColumnDefinition AudioColSplitDef;
        internal ColumnDefinition AudioColDef;
        internal ColumnDefinition ClockColSplitDef;
        internal ColumnDefinition ClockColDef;
        internal Border SlotLog;
        internal TextBlock SlotLogTitle;
        internal ContentControl SlotLogBody;
        internal DockPanel PanelLog;
        internal CheckBox LogFInfo;
        internal CheckBox LogFWarn;
        internal CheckBox LogFErr;
        internal CheckBox LogFDebug;
        internal CheckBox LogFollow;
        internal ListBox LogList;
        internal GridSplitter AudioColSplitter;
        internal Border SlotAudio;
        internal TextBlock SlotAudioTitle;
        internal ContentControl SlotAudioBody;
        internal DockPanel PanelAudio;
        internal Button StopSoundsBtn;
        internal CheckBox ALink;
        internal TextBlock ALLabel;
        internal Slider AVolL;
        internal Border AMeterBoxL;
        internal Rectangle AMeterL;
        internal TextBlock ARLabel;
        internal Slider AVolR;
        internal Border AMeterBoxR;
        internal Rectangle AMeterR;
        internal GridSplitter ClockColSplitter;
        internal Border SlotClock;
        internal TextBlock SlotClockTitle;
        internal ContentControl SlotClockBody;
        internal Viewbox PanelClock;
        internal TextBlock ClockNow;
        internal TextBlock ClockStart;
        internal TextBlock ClockElapsed;
        internal TextBlock ClockSys;
        internal GridSplitter RightSplitter;
        internal Border SlotRight;
        internal TextBlock SlotRightTitle;
        internal ContentControl SlotRightBody;
        internal StackPanel PanelLib;
        internal ListBox GroupsList;
        internal ListBox MediaList;
        internal ListBox EffectsList;
        internal ListBox TrajList;
        internal ListBox OthersList;

        // ---------- Win32 ----------
        [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
        private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnum cb, nint data);

        /// <summary>
        /// CharSet.Unicode binds the wide version, which fills MONITORINFOEX with a UTF-16 device
        /// name. Win32 requires the struct's cbSize to be set before the call, and the call fails
        /// without it.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(nint hMon, ref MONITORINFOEX mi);

        /// <summary>
        /// With SWP_NOSIZE the cx and cy arguments are ignored, and with SWP_NOZORDER the after
        /// handle is ignored. A move-only call can pass zero for all three.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// Can return zero, for example while focus is passing between windows, so callers cannot
        /// rely on a non-zero handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern nint GetForegroundWindow();

        /// <summary>
        /// Windows may refuse the request under its foreground rules. It then returns false, and
        /// the window is not brought forward.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(nint h);

        /// <summary>
        /// Returns zero when no window exists in the requested direction.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        private static extern nint GetWindow(nint h, uint cmd);

        /// <summary>
        /// Checks the visible style of the window and its parents. A window fully covered by others
        /// still counts as visible.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(nint h);

        /// <summary>
        /// Returns the title length in characters without the terminating null, and 0 when the
        /// window has no title.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowTextLength")]
        private static extern int GetWindowTextLength(nint h);

        /// <summary>
        /// The 32-bit Win32 call. Combined with GWL_EXSTYLE it returns the extended style flags as
        /// an int.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(nint h, int index);

        /// <summary>
        /// The returned bool tells whether the window was visible before the call, not whether the
        /// call succeeded.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindowNative(nint hWnd, int nCmdShow);

        /// <summary>
        /// Calls the callback once per top-level window, synchronously, before EnumWindows returns.
        /// A callback returning false stops the walk early.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

        /// <summary>
        /// Returns the id of the thread that created the window and writes the owning process id to
        /// the out value.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

        /// <summary>
        /// Writes the class name into the StringBuilder, which needs a capacity of at least max.
        /// Returns the number of characters copied, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(nint hWnd, StringBuilder cls, int max);
    }
}
