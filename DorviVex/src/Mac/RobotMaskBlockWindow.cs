/*
 * Lets the user edit one robot or mask block of a show timeline. The constructor builds the form
 * and picks its starting choices from the item's stored values. On each change of action,
 * BuildArgs rebuilds the argument controls for that action's parameter kind and then calls
 * UpdateDuration to suggest a length, which the robot's say and talkto actions take from the audio
 * file. CurKey, CurParam and CurValue read the live controls back into the stored form, and only
 * Commit, run from OK, writes them to the item, so Cancel leaves the item unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorviVex.Mac;

/// Dialog for a robot or mask block: target choice (from the venue's declared
/// robots/masks), an action catalogue with the action's arguments,
/// start and duration.
public sealed class RobotMaskBlockWindow : Window {
    private readonly ShowSession session;
    private readonly DorviVex.Core.Files.TimelineItem item;
    /// <summary>
    /// True only when the item's Type is exactly "robot"; any other type builds the mask form.
    /// </summary>
    private readonly bool isRobot;
    private readonly ComboBox targetBox;
    private readonly ComboBox actionBox;
    private readonly List<string> actionKeys;
    private readonly StackPanel argPanel = new();
    private readonly TextBox startBox, durBox;
    /// <summary>
    /// Set once the user types a duration. While it is set, UpdateDuration stops replacing the
    /// duration with its suggestion.
    /// </summary>
    private bool durTouched;
    private bool building;              // set while the duration is written by code
    private int durGen;                 // cancels a measurement still in flight
    /// <summary>
    /// The single choice box of the current action's parameter, whatever its kind. BuildArgs resets
    /// it to null, and it stays null when the kind needs no list.
    /// </summary>
    private ComboBox paramCombo;
    private ComboBox maskCombo;      // robot block: the mask whose mouth follows the file
    /// <summary>
    /// Value boxes and text box of the current argument. Each stays null unless the current
    /// parameter kind built it, and the readers rely on that null.
    /// </summary>
    private TextBox valBox, val2Box, textBox;
    private CheckBox paCheck;           // robot audio file: also play on the PA

    public bool Accepted { get; private set; }

    public RobotMaskBlockWindow(ShowSession session, DorviVex.Core.Files.TimelineItem item) {
        this.session = session;
        this.item = item;
        isRobot = item.Type == "robot";
        var venue = session.Patch.Venue;
        var targets = isRobot
            ? venue.Robots.Select(r => r.Name).ToList()
            : venue.Masks.Select(m => m.Name).ToList();
        Title = isRobot ? DorviVex.Core.Loc.T("Bloc Robot") : DorviVex.Core.Loc.T("Bloc Masque");
        // Only the width is fixed. The height follows the content, so the dialog grows or shrinks
        // as BuildArgs swaps the argument rows.
        Width = 460; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        var root = new StackPanel { Margin = new Thickness(14) };
        if (targets.Count == 0) {
            root.Children.Add(new TextBlock {
                Text = isRobot ? DorviVex.Core.Loc.T("Aucun robot déclaré : Salle → Robots et masques…") : DorviVex.Core.Loc.T("Aucun masque déclaré : Salle → Robots et masques…"),
                Foreground = DlgMuted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
        if (!isRobot)
            root.Children.Add(new TextBlock {
                Text = ShowSession.NoMaskCtlMessage, Foreground = DlgMuted,
                FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

        // An empty or unknown Ref gives -1, which becomes 0, so the first declared target is
        // preselected. With no targets, Choice leaves the box unselected.
        int curTarget = Math.Max(0, targets.FindIndex(t =>
            t.Equals(item.Ref ?? "", StringComparison.OrdinalIgnoreCase)));
        targetBox = Choice(root, isRobot ? DorviVex.Core.Loc.T("Robot") : DorviVex.Core.Loc.T("Masque"), targets, curTarget);

        // Labels and keys come from the same Actions sequence in the same order, so combo index i
        // always matches actionKeys[i].
        var labels = isRobot
            ? DorviVex.Core.RobotCatalog.Actions.Select(a => a.Label).ToList()
            : DorviVex.Core.MaskCatalog.Actions.Select(a => a.Label).ToList();
        actionKeys = isRobot
            ? DorviVex.Core.RobotCatalog.Actions.Select(a => a.Key).ToList()
            : DorviVex.Core.MaskCatalog.Actions.Select(a => a.Key).ToList();
        int curAction = Math.Max(0, actionKeys.FindIndex(k =>
            k.Equals(item.Command ?? "", StringComparison.OrdinalIgnoreCase)));
        actionBox = Choice(root, "Action", labels, curAction);

        // The argument panel goes in before the start and duration rows, so the arguments appear
        // above them.
        root.Children.Add(argPanel);
        startBox = Text(root, DorviVex.Core.Loc.T("Départ (s)"), item.Start.ToString("0.##"));
        durBox = Text(root, DorviVex.Core.Loc.T("Durée (s)"), (item.Duration ?? 3).ToString("0.##"));
        // Only typing into the focused box counts as a user edit. Writes made by code are wrapped
        // in building and never set the flag.
        durBox.TextChanged += (_, _) => { if (!building && durBox.IsFocused) durTouched = true; };
        actionBox.SelectionChanged += (_, _) => {
            durTouched = false;      // a new action brings its own duration
            BuildArgs();
        };
        // Must run after durBox exists, because UpdateDuration writes into it. The action box got
        // its index at creation, before this handler was attached, so the initial build happens
        // only here.
        BuildArgs();                 // duration suggestion after arguments are ready
        // A stored duration wins over the suggestion. Bumping durGen makes a file probe still
        // awaiting from the call above drop its result instead of overwriting this value.
        if (item.Duration is { } shown) {
            durGen++;                // and not the one a re-selection may still fire
            building = true; durBox.Text = shown.ToString("0.##"); building = false;
        }

        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 12, 0, 0)
        };
        var ok = new Button { Content = DorviVex.Core.Loc.T("OK"), MinWidth = 70, IsDefault = true,
                              HorizontalContentAlignment = HorizontalAlignment.Center };
        // Commit runs before Accepted is set and the window closes, so a caller that sees Accepted
        // finds the item already updated.
        ok.Click += (_, _) => { Commit(); Accepted = true; Close(); };
        var cancel = new Button { Content = DorviVex.Core.Loc.T("Annuler"), MinWidth = 70, IsCancel = true,
                                  HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        root.Children.Add(buttons);
        Content = root;
    }

    // ---- form helpers ----

    private static readonly IBrush DlgMuted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    /// <summary>
    /// Red text for the notes about fall risk.
    /// </summary>
    private static readonly IBrush Danger = new SolidColorBrush(Color.FromRgb(224, 108, 108));

    private static TextBlock Lbl(string t) => new() {
        Text = t, Width = 120, VerticalAlignment = VerticalAlignment.Center, Foreground = DlgMuted, FontSize = 12
    };
    /// <summary>
    /// With no brush given, the note uses the muted grey.
    /// </summary>
    private static TextBlock Note(string t, IBrush fg = null) => new() {
        Text = t, Foreground = fg ?? DlgMuted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };

    /// <summary>
    /// Adds a labelled row to host and returns its combo box. An out-of-range index is clamped into
    /// the list, for example 7 on three options gives 2, and an empty list leaves no selection
    /// (-1). The index is set at creation, before any handler can be attached, so it fires no
    /// caller handler.
    /// </summary>
    private static ComboBox Choice(StackPanel host, string label, IEnumerable<string> options, int selected) {
        var row = new DockPanel { Margin = new Thickness(0, 3) };
        var l = Lbl(label);
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        var values = options.ToList();
        var box = new ComboBox {
            FontSize = 12, ItemsSource = values,
            SelectedIndex = values.Count == 0 ? -1 : Math.Clamp(selected, 0, values.Count - 1),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        row.Children.Add(box);
        host.Children.Add(row);
        return box;
    }

    /// <summary>
    /// Adds a labelled, left-aligned text box row of the given width to host and returns the box.
    /// </summary>
    private static TextBox Text(StackPanel host, string label, string value, double width = 90) {
        var row = new DockPanel { Margin = new Thickness(0, 3) };
        var l = Lbl(label);
        DockPanel.SetDock(l, Dock.Left);
        row.Children.Add(l);
        var t = new TextBox { Text = value, Width = width, HorizontalAlignment = HorizontalAlignment.Left };
        row.Children.Add(t);
        host.Children.Add(row);
        return t;
    }

    /// <summary>
    /// A comma is read as a decimal point, so "2,5" gives 2.5 in any culture. Empty or unparsable
    /// text, such as "1,000.5" which turns into "1.000.5", returns fallback.
    /// </summary>
    private static double Num(TextBox b, double fallback) =>
        double.TryParse((b.Text ?? "").Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    /// <summary>
    /// Empty string when nothing is selected, which makes both catalogue lookups miss.
    /// </summary>
    private string CurKey() => actionBox.SelectedIndex < 0 ? "" : actionKeys[actionBox.SelectedIndex];

    /// <summary>
    /// Builds the item's Param string for the current action from the controls that BuildArgs made.
    /// List kinds map the combo index back into the same catalogue list that BuildArgs built the
    /// labels from, so both must keep the same order.
    /// </summary>
    private string CurParam() {
        string key = CurKey();
        if (isRobot) {
            switch (DorviVex.Core.RobotCatalog.Find(key)?.ParamKind) {
                case "file": return paramCombo?.SelectedItem as string;
                // A null combo or no selection yields null rather than an index error.
                case "dance": return paramCombo is { SelectedIndex: >= 0 } d ? DorviVex.Core.RobotCatalog.Dances[d.SelectedIndex].Key : null;
                case "fight": return paramCombo is { SelectedIndex: >= 0 } f ? DorviVex.Core.RobotCatalog.Fights[f.SelectedIndex].Key : null;
                case "gesture": return paramCombo is { SelectedIndex: >= 0 } g ? DorviVex.Core.RobotCatalog.Gestures[g.SelectedIndex].Key : null;
                case "mode": return paramCombo is { SelectedIndex: >= 0 } m ? DorviVex.Core.RobotCatalog.Modes[m.SelectedIndex].Key : null;
                // Tilt and rotation go out as "tilt;rotation", with one decimal in the invariant
                // culture. For example 12.34 and -5 give "12.3;-5", which the head case of
                // BuildArgs splits back on ';'.
                case "head": return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{Num(valBox, 0):0.#};{Num(val2Box, 0):0.#}");
                case "onoff":
                    // Index 1, 2 and 3 map to body, all and off. Index 0 and a missing combo both
                    // give "on", the reverse of the curIdle mapping in BuildArgs.
                    return paramCombo?.SelectedIndex switch {
                        1 => "body", 2 => "all", 3 => "off", _ => "on"
                    };
                case "onoff2": return paramCombo?.SelectedIndex == 1 ? "off" : "on";
                default: return null;
            }
        }
        switch (DorviVex.Core.MaskCatalog.Find(key)?.ParamKind) {
            case "face": return paramCombo is { SelectedIndex: >= 0 } f ? DorviVex.Core.MaskCatalog.Faces[f.SelectedIndex].Key : null;
            case "file": return paramCombo?.SelectedItem as string;
            case "text": return textBox?.Text;
            // Slot lists are passed through CleanSlotList both when loaded into the box and when
            // saved.
            case "numbers": return DorviVex.Core.MaskCatalog.CleanSlotList(textBox?.Text);
            default: return null;
        }
    }

    // ---- structured argument ----

    private double? CurValue() {
        // Returns the numeric Value for the item, or null when the action's kind stores none.
        string key = CurKey();
        string kind = isRobot ? DorviVex.Core.RobotCatalog.Find(key)?.ParamKind : DorviVex.Core.MaskCatalog.Find(key)?.ParamKind;
        // the stored value is the 1-based rank of the mask's mode
        if (kind == "mode" && !isRobot)
            return (paramCombo?.SelectedIndex ?? -1) >= 0 ? paramCombo.SelectedIndex + 1 : 1;
        // The head kind keeps its two numbers in Param, so it is left out here and gives null.
        return kind is "meters" or "degrees" or "level" or "number" or "speed"
            ? (valBox == null ? null : Num(valBox, 0)) : null;
    }

    /// <summary>
    /// Writes a suggested duration unless the user typed one. Every call takes a new generation
    /// number, so when calls overlap only the latest one may write after its await.
    /// </summary>
    private async void UpdateDuration() {
        if (durTouched) return;
        int gen = ++durGen;
        // Robot actions ask the catalogue using the current key, param and value. Mask actions
        // always start at 1 second.
        double dur = isRobot
            ? DorviVex.Core.RobotCatalog.DefaultDuration(CurKey(), CurParam(), CurValue())
            : 1;
        // a robot saying a file lasts as long as the file
        string cmd = CurKey();
        if (cmd == "say" || cmd == "talkto")
            if (paramCombo?.SelectedItem is string name) {
                var dt = await MacAudioSink.ProbeDuration(session.MediaFullPath(name));
                // The probed length is rounded up to a tenth of a second: 2.43 s gives 24.3, then
                // 25, then 2.5 s. A missing or zero length keeps the catalogue value.
                if (dt is { } secs && secs > 0) dur = Math.Ceiling(secs * 10) / 10;
                // This check runs only after the await. The synchronous path writes at once,
                // because nothing else can run before it.
                if (durTouched || gen != durGen) return;     // typed or re-selected meanwhile
            }
        building = true; durBox.Text = dur.ToString("0.##"); building = false;
    }

    /// <summary>
    /// Rebuilds the argument controls for the current action and finishes with a fresh duration
    /// suggestion. Every choice box gets its starting index from the item's stored values. An
    /// unknown stored value falls back to the first entry.
    /// </summary>
    private void BuildArgs() {
        argPanel.Children.Clear();
        // Cleared first so that CurParam and CurValue never read controls left over from the
        // previous action.
        paramCombo = null; valBox = null; val2Box = null; textBox = null; paCheck = null; maskCombo = null;
        string key = CurKey();
        string kind = isRobot ? DorviVex.Core.RobotCatalog.Find(key)?.ParamKind : DorviVex.Core.MaskCatalog.Find(key)?.ParamKind;
        var venue = session.Patch.Venue;
        switch (kind) {
            case "file":
                // a mask only plays WAV, so its list filters out the rest
                var files = session.AudioFilesOfShow(!isRobot);
                // An unknown or empty stored file name preselects the first file. With no files
                // the combo is empty, and CurParam then returns null.
                int curFile = Math.Max(0, files.FindIndex(f =>
                    f.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                paramCombo = Choice(argPanel, DorviVex.Core.Loc.T("Fichier audio"), files, curFile);
                // a file fixes the length
                paramCombo.SelectionChanged += (_, _) => UpdateDuration();
                if (files.Count == 0)
                    argPanel.Children.Add(Note(isRobot ? DorviVex.Core.Loc.T("Aucun fichier audio dans le dossier medias du show.")
                                                       : DorviVex.Core.Loc.T("Aucun WAV dans le dossier medias du show (la bouche exige un WAV)."), null));
                if (!isRobot) break;
                // Index 0 is the "none" entry. Commit turns it into a null Mask, so only index 1
                // and above name a real mask.
                var masksOnly = new List<string> { DorviVex.Core.Loc.T("(aucun)") };
                masksOnly.AddRange(venue.Masks.Select(m => m.Name));
                // An empty Mask selects "none". A name no longer declared in the venue also falls
                // back to index 0, that is "none".
                int curMask = string.IsNullOrEmpty(item.Mask)
                    ? 0 : Math.Max(0, masksOnly.FindIndex(n =>
                        n.Equals(item.Mask, StringComparison.OrdinalIgnoreCase)));
                maskCombo = Choice(argPanel, DorviVex.Core.Loc.T("Bouche du masque"), masksOnly, curMask);
                // also on the PA; unchanged by a change of file
                paCheck = new CheckBox { Content = DorviVex.Core.Loc.T("Aussi sur la sono (sortie audio de la régie)"),
                                         IsChecked = item.Pa, Margin = new Thickness(120, 4, 0, 2) };
                argPanel.Children.Add(paCheck);
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Le fichier est envoyé au robot à l'ouverture du show ; un WAV est nécessaire pour la bouche du masque."), null));
                break;
            case "dance":
                var danceKeys = DorviVex.Core.RobotCatalog.Dances
                    .Select(d => d.Label).ToList();
                int curDance = Math.Max(0, DorviVex.Core.RobotCatalog.Dances.ToList()
                    .FindIndex(d => d.Key.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                paramCombo = Choice(argPanel, "Danse", danceKeys, curDance);
                paramCombo.SelectionChanged += (_, _) => UpdateDuration();
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Robot debout et stable, 2 m dégagés. « ~ » = durée à mesurer."), null));
                break;
            case "fight":
                var fightKeys = DorviVex.Core.RobotCatalog.Fights.Select(d => d.Label).ToList();
                int curFight = Math.Max(0, DorviVex.Core.RobotCatalog.Fights.ToList()
                    .FindIndex(d => d.Key.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                paramCombo = Choice(argPanel, "Mouvement", fightKeys, curFight);
                paramCombo.SelectionChanged += (_, _) => UpdateDuration();
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Coups de pied du firmware, joués par le même mécanisme que les danses. ") +
                    DorviVex.Core.Loc.T("Robot debout et stable, 2 m dégagés : un coup de pied déplace le centre de gravité. ") +
                    DorviVex.Core.Loc.T("« ~ » = durée estimée, à mesurer sur votre robot."), null));
                break;
            case "gesture":
                var gestKeys = DorviVex.Core.RobotCatalog.Gestures
                    .Select(d => d.Label).ToList();
                int curGest = Math.Max(0, DorviVex.Core.RobotCatalog.Gestures.ToList()
                    .FindIndex(d => d.Key.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                paramCombo = Choice(argPanel, "Geste", gestKeys, curGest);
                paramCombo.SelectionChanged += (_, _) => UpdateDuration();
                break;
            case "mode":
                if (isRobot)
                {
                    var modeKeys = DorviVex.Core.RobotCatalog.Modes
                        .Select(d => d.Label).ToList();
                    int curMode = Math.Max(0, DorviVex.Core.RobotCatalog.Modes.ToList()
                        .FindIndex(d => d.Key.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                    paramCombo = Choice(argPanel, "Mode", modeKeys, curMode);
                    paramCombo.SelectionChanged += (_, _) => UpdateDuration();
                    break;
                }
                // the stored value is the 1-based rank of the mask's mode
                int curModeIndex = (int)Math.Round(item.Value ?? 1) - 1;
                paramCombo = Choice(argPanel, "Mode", DorviVex.Core.MaskCatalog.Modes, Math.Max(0, curModeIndex));
                break;
            case "head":
                // A stored "10;-5" fills tilt 10 and rotation -5. A Param without ';' fills only
                // tilt and puts rotation at 0. These boxes have no change handler, so editing them
                // does not refresh the duration.
                var hv = (item.Param ?? "0;0").Split(';');
                valBox = Text(argPanel, DorviVex.Core.Loc.T("Inclinaison (°)"), hv.Length > 0 ? hv[0] : "0");
                val2Box = Text(argPanel, DorviVex.Core.Loc.T("Rotation (°)"), hv.Length > 1 ? hv[1] : "0");
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Inclinaison positive = tête baissée ; rotation positive = vers la gauche."), null));
                break;
            case "meters":
                // Only the distance and angle boxes re-run UpdateDuration as the user types, since
                // the catalogue's suggestion can depend on them.
                valBox = Text(argPanel, "Distance (m)", (item.Value ?? 0.5).ToString("0.##"));
                valBox.TextChanged += (_, _) => UpdateDuration();
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Négatif = en arrière. Marche à 0,2 m/s, arrêt sur l'odométrie (± 5 cm)."), null));
                break;
            case "degrees":
                valBox = Text(argPanel, DorviVex.Core.Loc.T("Angle (°)"), (item.Value ?? 90).ToString("0.#"));
                valBox.TextChanged += (_, _) => UpdateDuration();
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Positif = vers la gauche."), null));
                break;
            case "level":
                valBox = Text(argPanel, DorviVex.Core.Loc.T("Niveau (0-255)"), (item.Value ?? 200).ToString("0"));
                break;
            case "face":
                var faceKeys = DorviVex.Core.MaskCatalog.Faces.Select(f => f.Label + "  (" + f.Key + ")").ToList();
                int curFace = Math.Max(0, DorviVex.Core.MaskCatalog.Faces.ToList().FindIndex(f =>
                    f.Key.Equals(item.Param ?? "", StringComparison.OrdinalIgnoreCase)));
                paramCombo = Choice(argPanel, DorviVex.Core.Loc.T("Visage"), faceKeys, curFace);
                break;
            case "text":
                textBox = Text(argPanel, DorviVex.Core.Loc.T("Texte"), item.Param ?? "", 260);
                break;
            case "number":
                // The label depends on the action key: img and anim get their own wording, and any
                // other number action uses the third label.
                string numberLabel = key switch {
                    "img" => DorviVex.Core.Loc.T("Image d'usine n°"), "anim" => DorviVex.Core.Loc.T("Animation d'usine n°"),
                    _ => DorviVex.Core.Loc.T("Image mémorisée n°")
                };
                valBox = Text(argPanel, numberLabel, (item.Value ?? 0).ToString("0"), 60);
                argPanel.Children.Add(Note(key == "diy"
                    ? DorviVex.Core.Loc.T("0-19 = les visages du catalogue MaskCtl ; au-delà, vos propres images mémorisées.")
                    : DorviVex.Core.Loc.T("Numéro du catalogue interne du masque. Parcourez-les dans Salle → Masques LED… (flèches ◀ ▶)."), null));
                break;
            case "numbers":
                textBox = Text(argPanel, "Emplacements", DorviVex.Core.MaskCatalog.CleanSlotList(item.Param), 180);
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Numéros séparés par des virgules (10 au maximum) : le masque enchaîne les images tout seul, à la vitesse réglée."), null));
                break;
            case "speed":
                valBox = Text(argPanel, DorviVex.Core.Loc.T("Vitesse (0-255)"), (item.Value ?? 50).ToString("0"), 60);
                break;
            case "onoff2":
                bool bodyPosture = key == "cidle";
                // Only a stored "off" (any case) selects the second entry. Anything else, null
                // included, selects the first, matching CurParam's onoff2 mapping.
                int posCur = item.Param != null && item.Param.Equals("off", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                paramCombo = Choice(argPanel, bodyPosture ? DorviVex.Core.Loc.T("Veille assise") : DorviVex.Core.Loc.T("Bras"),
                    new[] { DorviVex.Core.Loc.T("Activer"), DorviVex.Core.Loc.T("Arrêter") }, posCur);
                argPanel.Children.Add(Note(bodyPosture
                    ? DorviVex.Core.Loc.T("La veille d'un robot assis ou couché : la tête regarde lentement autour ") +
                      DorviVex.Core.Loc.T("et les épaules respirent. Elle exige « Bras pilotables » activé, et se met ") +
                      DorviVex.Core.Loc.T("en pause pendant chaque action du robot.")
                    : DorviVex.Core.Loc.T("Donne les bras et la tête alors que le robot n'est PAS sur ses jambes. ") +
                      DorviVex.Core.Loc.T("Les jambes sont laissées à son propre contrôleur, sans couple, donc elles ") +
                      DorviVex.Core.Loc.T("restent molles : c'est la chaise ou le sol qui le porte. À activer une ") +
                      DorviVex.Core.Loc.T("fois en début de show, et à arrêter à la fin."), null));
                if (!bodyPosture)
                    argPanel.Children.Add(Note(DorviVex.Core.Loc.T("⚠ Le contrôleur d'équilibre est COUPÉ dans ce mode. Le robot doit être ") +
                        DorviVex.Core.Loc.T("assis ou couché, en mode AMORTI, avant d'activer — debout il tomberait. ") +
                        DorviVex.Core.Loc.T("Le robot redevient mou tout seul si DorviVex s'arrête, si le réseau tombe ") +
                        DorviVex.Core.Loc.T("ou si vous ouvrez l'armement 🤖. F1 au dos coupe aussi."), Danger));
                break;
            case "onoff":
                // Same order as CurParam's onoff mapping. A null or unknown Param selects the
                // first entry.
                int curIdle = item.Param?.ToLowerInvariant() switch { "body" => 1, "all" => 2, "off" => 3, _ => 0 };
                paramCombo = Choice(argPanel, "Veille", new[] { DorviVex.Core.Loc.T("Tête seule"), DorviVex.Core.Loc.T("Tête et bras"), DorviVex.Core.Loc.T("Tête, bras et jambes"), DorviVex.Core.Loc.T("Arrêtée") }, curIdle);
                argPanel.Children.Add(Note(DorviVex.Core.Loc.T("En veille, le robot regarde lentement autour de lui (la tête tourne jusqu'à 18°) quand il n'a rien d'autre à faire : il paraît vivant au lieu d'avoir l'air en panne. ") +
                    DorviVex.Core.Loc.T("Avec les bras, une respiration de 3,5° sur les épaules et un lent balancement de 7° s'y ajoutent, en fondu sur 6 secondes. ") +
                    DorviVex.Core.Loc.T("Avec les jambes (ce choix inclut les bras), le robot ne pilote aucune articulation des jambes, c'est impossible sur le K1 : toutes les 15 à 35 secondes, il rend un instant les bras à son propre contrôleur puis les reprend, ") +
                    DorviVex.Core.Loc.T("ce qui fait se réajuster son équilibre : les hanches et le bas du corps bougent vraiment, sans qu'il quitte sa marque. ") +
                    DorviVex.Core.Loc.T("La veille se met en pause pendant chaque action, exige le MODE MARCHE, et s'arrête sur un STOP."), null));
                break;
        }
        // These notes depend on the action key, not the parameter kind, so they are added after
        // the switch whatever kind was built.
        if (isRobot && key == "stop")
            argPanel.Children.Add(Note(DorviVex.Core.Loc.T("Arrêt immédiat du mouvement et du son (envoyé même désarmé)."), null));
        if (isRobot && key == "liedown")
            argPanel.Children.Add(Note(DorviVex.Core.Loc.T("⚠ Le K1 ne sait pas se coucher : la commande du SDK est un emplacement vide chez Booster, ") +
                                       DorviVex.Core.Loc.T("et le robot debout risquerait de tomber. Le service la refuse. Couchez le robot à la main, ") +
                                       DorviVex.Core.Loc.T("en mode amorti. Se relever, en revanche, fonctionne depuis le dos comme depuis le ventre."), Danger));
        // Runs after the controls exist, so the suggestion reads their starting selections.
        UpdateDuration();
    }

    /// <summary>
    /// Copies the dialog state into the item. Fields whose control this action did not build are
    /// cleared to null or false, so values from an earlier action do not stay behind.
    /// </summary>
    private void Commit() {
        // With no target selected, for example when the venue declares none, the previous Ref is
        // kept.
        item.Ref = targetBox.SelectedItem as string ?? item.Ref;
        item.Command = CurKey();
        item.Param = CurParam();
        item.Value = CurValue();
        item.Mask = maskCombo is { SelectedIndex: > 0 } ? maskCombo.SelectedItem as string : null;
        item.Pa = paCheck?.IsChecked == true;
        // Unparsable text keeps the previous start, and negative values are raised to 0: "-2"
        // gives 0 and "abc" keeps the old start.
        item.Start = Math.Max(0, Num(startBox, item.Start));
        // Unparsable text keeps the old duration, or 3 s if there was none. A negative value
        // becomes 0.
        item.Duration = Math.Max(0, Num(durBox, item.Duration ?? 3));
        session.ScheduleRobotPrepare();      // a new action in the block fetches its file
    }
}
