/*
 * Builds the dialog that edits one timeline block in place, choosing its title, width and input
 * rows from the block's Type string. The constructor keeps each control it creates in a nullable
 * local. The OK handler then reads back only the controls that belong to that type, writes them
 * onto the TimelineItem and sets Accepted. The editor for wait blocks is built by BuildWait, which
 * returns a reader closure that the OK handler calls to collect its values. The static helpers for
 * key capture, display tokens, hint text and lenient number parsing are public or internal, so
 * other dialogs can use them too.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Render;
using static DorviVex.Core.Loc;
using static DorviVex.Mac.MacDialogs;

namespace DorviVex.Mac;

/// <summary>Fenêtre des propriétés d'un bloc : départ, durée, fondus, volume…</summary>
public sealed class BlockPropertiesWindow : Window
{
    /// <summary>
    /// Only the OK button sets this to true. After the window closes, the caller checks it to learn
    /// whether the item was changed; Cancel or closing the window leaves it false.
    /// </summary>
    public bool Accepted { get; private set; }
    static readonly IBrush DlgMuted = MacDialogs.Muted;
    /// <summary>
    /// Numbers are shown with a dot whatever the system locale. Parsing also replaces commas with
    /// dots, so "1,5" and "1.5" both read as 1.5.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;


    /// <summary>
    /// The item is edited directly and no copy is made, so its fields change only when OK is
    /// clicked. trackNames is used only to build the checkboxes of a stop block.
    /// </summary>
    public BlockPropertiesWindow(ShowSession session, TimelineItem item, IReadOnlyList<string> trackNames)
    {
        var show = session.Show;
        var venue = session.Patch.Venue;
        var isEvent = item.IsAudioEvent;
        // Block types are compared as exact strings; every branch below and in the OK handler is
        // keyed on these same strings.
        var isVolume = item.Type == "audio-volume";
        var isStop = item.Type == "audio-stop";
        // Titre spécifique par type de bloc plutôt que « Propriétés du bloc » générique.
        Title = isVolume ? T("Niveau sonore") :
                isStop ? T("Stop son — pistes à arrêter") :
                item.Type == "goto" ? T("Aller à la scène") :
                item.Type == "togglepause" ? T("Pause (attendre)") :
                item.Type == "parallel" ? T("Démarrer une séquence parallèle") :
                item.Type == "parallel-end" ? T("Terminer la séquence parallèle") :
                item.Type == "waitkey" ? T("Attendre une touche") :
                item.Type == "wait" ? T("Attendre une heure, une date, le soleil") :
                item.Type == "monitor" ? T("Afficheur backstage") :
                isEvent ? T("Événement") : T("Propriétés du bloc");
        // Largeur selon le type de bloc ; la hauteur suit le contenu.
        Width = item.Type == "monitor" ? 460 :
                item.Type == "wait" ? 540 :
                item.Type is "parallel" or "parallel-end" ? 400 : 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Fond commun aux dialogues.
        Background = Back;
        FontSize = 13;

        var panel = new StackPanel { Margin = new Thickness(14) };

        // Adds a labelled row to the panel and returns its box. A null value shows as 0, and the
        // "0.##" format keeps two decimals, so 1.2345 shows as "1.23" and is saved back as 1.23 if
        // OK is clicked without editing.
        TextBox Box(string label, double? value)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3) };
            var caption = new TextBlock { Text = label, MinWidth = 130, VerticalAlignment = VerticalAlignment.Center,
                Foreground = DlgMuted, FontSize = 12 };
            DockPanel.SetDock(caption, Dock.Left);
            line.Children.Add(caption);
            var box = new TextBox { Text = (value ?? 0).ToString("0.##", Inv), MinWidth = 70,
                HorizontalAlignment = HorizontalAlignment.Left, Width = 90 };
            line.Children.Add(box);
            panel.Children.Add(line);
            return box;
        }

        // The selected index is clamped to the option range: asking for index 7 among 3 options
        // selects 2, and an empty list gets index 0.
        ComboBox Combo(string label, IEnumerable<string> options, int selected, double width = 170)
        {
            var line = new DockPanel { Margin = new Thickness(0, 3) };
            var caption = new TextBlock { Text = label, MinWidth = 130, VerticalAlignment = VerticalAlignment.Center,
                Foreground = DlgMuted, FontSize = 12 };
            DockPanel.SetDock(caption, Dock.Left);
            line.Children.Add(caption);
            var list = options.ToList();
            var combo = new ComboBox { Width = width, FontSize = 12, ItemsSource = list,
                HorizontalAlignment = HorizontalAlignment.Left };
            combo.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, list.Count - 1));
            line.Children.Add(combo);
            panel.Children.Add(line);
            return combo;
        }

        // Heure de départ : réglable pour tous les types de bloc.
        var startBox = Box(T("Départ (s)"), item.Start);
        // Toutes les cases des propriétés n'existent pas dans les dialogues de chaque type de bloc : on
        // déclare à l'avance toutes les propriétés possibles et on les relie uniquement dans les bons cas.
        TextBox? durBox = null, fiBox = null, foBox = null, volLBox = null, volRBox = null, offBox = null,
                 msgBox = null, parFadeBox = null;
        // These names are captured here so that the OK handler can map a screen combo index back
        // to a name.
        var screenNames = venue.Screens.Select(s => s.Name).ToList();
        ComboBox? gotoBox = null, preloadBox = null, screenBox = null;
        CheckBox? allTracks = null;
        var trackChecks = new List<CheckBox>();
        var monitorChecks = new List<CheckBox>();
        // Defaults to "Space" when the block has no Ref. The key-capture callback overwrites it,
        // and OK copies it into Ref.
        var waitKey = item.Ref ?? "Space";
        // Set only for wait blocks; the OK handler calls it to read the wait editor's current
        // state.
        Func<(string kind, string param, double value, string days)>? waitSpec = null;

        if (isVolume)
        {
            // Volumes are stored as fractions from 0 to 1 and shown as percentages; a missing
            // volume counts as 1, so it shows as 100.
            volLBox = Box(T("Volume gauche (%)"), (item.VolumeLeft ?? 1) * 100);
            volRBox = Box(T("Volume droit (%)"), (item.VolumeRight ?? 1) * 100);
            durBox = Box(T("Durée (s)"), item.Duration ?? 5);
        }
        else if (isStop)
        {
            // Durée (optionnelle), pistes à arrêter, ou toutes si la liste est vide.
            durBox = Box(T("Durée (s)"), item.Duration ?? 0);
            // A null or empty StopTracks list means all tracks. In that case each track checkbox
            // starts disabled and unchecked.
            var ask = item.StopTracks is not { Count: > 0 };
            allTracks = new CheckBox { Content = T("Toutes les pistes"), IsChecked = ask, Margin = new Thickness(0, 8, 0, 4) };
            panel.Children.Add(allTracks);
            foreach (var n in trackNames)
            {
                var c = new CheckBox { Content = n, Margin = new Thickness(16, 2, 0, 2), IsEnabled = !ask,
                    IsChecked = !ask && item.StopTracks!.Contains(n, StringComparer.OrdinalIgnoreCase) };
                trackChecks.Add(c);
                panel.Children.Add(c);
            }
            // Toggling the all-tracks box only enables or disables the individual boxes and leaves
            // their checks as they are; OK ignores those checks while all tracks is ticked.
            allTracks.IsCheckedChanged += (_, _) =>
            {
                foreach (var tc in trackChecks) tc.IsEnabled = !allTracks.IsChecked.GetValueOrDefault();
            };
        }
        else if (item.Type == "goto")
        {
            // Labels are numbered from 1, but each combo index equals the step index.
            var names = Enumerable.Range(0, show.Steps.Count).Select(i => $"{i + 1} · {show.Steps[i].Name}");
            // When the Ref no longer resolves to a step, StepIndexOf yields null and the first
            // step is selected.
            gotoBox = Combo(T("Scène cible"), names, session.StepIndexOf(item.Ref) ?? 0, 200);
        }
        else if (item.Type is "parallel" or "parallel-end")
        {
            var isStart = item.Type == "parallel";
            var names = new List<string>();
            if (!isStart) names.Add(T("(la séquence parallèle où se trouve ce bloc)"));
            for (var i = 0; i < show.Steps.Count; i++) names.Add($"{i + 1}. {session.StepLabel(i)}");
            var at = session.StepIndexOf(item.Ref);
            // For parallel-end the extra first entry shifts every step down by one. A Ref at step
            // 2 therefore selects index 3 for an end block and index 2 for a start block. An
            // unresolved Ref selects index 0, which is the enclosing sequence for an end block and
            // the first step for a start block.
            var sel = at is int a ? a + (isStart ? 0 : 1) : 0;
            gotoBox = Combo(isStart ? T("Scène de départ") : T("Séquence à terminer"), names, sel, 230);
            // For both parallel types, Value holds the fade length in seconds.
            parFadeBox = Box(isStart ? T("Fondu d'entrée (s)") : T("Fondu de sortie (s)"), item.Value ?? 0);
            panel.Children.Add(Hint(isStart
                ? T("La séquence joue cette scène puis les suivantes selon leur déclenchement automatique, "
                    + "en même temps que la conduite. Go ne fait avancer que la conduite principale. Donnez un "
                    + "repère à la scène pour qu'elle reste visée si l'ordre change.")
                : T("Placé dans la séquence parallèle, ce bloc la termine ; placé dans la conduite, il termine "
                    + "la séquence partie de la scène choisie.")));
        }
        else if (item.Type == "togglepause") { }
        else if (item.Type == "waitkey")
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3) };
            row.Children.Add(new TextBlock { Text = T("Touche"), MinWidth = 130, VerticalAlignment = VerticalAlignment.Center,
                Foreground = DlgMuted, FontSize = 12 });
            // The label is read-only and cannot take focus, so only the capture button changes the
            // key.
            var keyBox = new TextBox { Text = Conduct.KeyLabel(waitKey), Width = 100, IsReadOnly = true,
                Focusable = false, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(keyBox);
            // The callback updates both the captured waitKey, which OK will save, and the visible
            // label.
            var set = KeyCaptureButton(k => { waitKey = k; keyBox!.Text = Conduct.KeyLabel(k); });
            set.Margin = new Thickness(6, 0, 0, 0);
            row.Children.Add(set);
            panel.Children.Add(row);
            panel.Children.Add(Hint(T("Message pendant l'attente :"), 12));
            msgBox = new TextBox { Text = item.Command ?? "", Height = 54, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Margin = new Thickness(0, 2, 0, 0) };
            panel.Children.Add(msgBox);
        }
        else if (item.Type == "wait")
        {
            // BuildWait appends its rows to this same panel and hands back a reader for the OK
            // handler.
            waitSpec = BuildWait(panel, item, venue);
        }
        else if (item.Type == "monitor")
        {
            panel.Children.Add(Hint(T("Message (vide = efface l'écran) :"), 12, 6));
            msgBox = new TextBox { Text = item.Command ?? "", Height = 70, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Margin = new Thickness(0, 2, 0, 0) };
            panel.Children.Add(msgBox);
            panel.Children.Add(TokenButtons(msgBox));
            panel.Children.Add(Hint(T("{durée} = temps depuis le 1er GO (0:00:00 avant). Les couleurs teintent le texte qui suit."), 10, 0));
            panel.Children.Add(Hint(T("Afficheurs destinataires :"), 12, 6));
            // A null Monitors list on the venue is handled the same way as an empty one.
            var monitors = venue.Monitors ?? new List<string>();
            if (monitors.Count == 0)
                panel.Children.Add(Hint(T("Aucun afficheur déclaré (Salle → Afficheurs backstage…)."), 11, 0));
            foreach (var m in monitors)
            {
                var mc = new CheckBox { Content = m, Margin = new Thickness(0, 2),
                    IsChecked = item.Monitors?.Contains(m, StringComparer.OrdinalIgnoreCase) ?? false };
                monitorChecks.Add(mc);
                panel.Children.Add(mc);
            }
        }
        else if (item.Type == "dmx")
        {
            durBox = Box(T("Durée (s)"), item.Duration ?? 10);
        }
        else if (!isEvent)
        {
            // Default editor for every other non-event type: duration with a default of 5 seconds,
            // plus fade-in and fade-out.
            durBox = Box(T("Durée (s)"), item.Duration ?? 5);
            fiBox = Box(T("Fondu entrée (s)"), item.FadeIn);
            foBox = Box(T("Fondu sortie (s)"), item.FadeOut);
            // Lecture d'un média à partir d'un point ≠ 0.
            if (item.Type == "media")
            {
                offBox = Box(T("Lire à partir de (s)"), item.MediaOffset ?? 0);
                // Stratégie de chargement du média : « scene » par défaut.
                var slot = (item.Preload ?? "scene").ToLowerInvariant() switch { "none" => 0, "project" => 1, _ => 2 };
                preloadBox = Combo(T("Chargement"), new[] { T("Sans préchargement"), T("Au chargement du projet"),
                    T("Au chargement de la scène") }, slot, 170);
                // Écran d'affichage ; la première entrée garde l'écran du tag du fichier.
                if (item.Ref is not null && !ShowCompiler.IsAudioFile(item.Ref))
                {
                    var screenOptions = new List<string> { T("(tag du fichier / défaut)") };
                    screenOptions.AddRange(screenNames);
                    // FindIndex returns -1 when the stored screen is unknown, and adding 1 gives
                    // 0, the tag/default entry. A match at index i selects entry i+1 because of
                    // the leading option.
                    var sel = item.Screen != null && item.Screen.Length > 0
                        ? Math.Max(0, screenNames.FindIndex(n => n.Equals(item.Screen, StringComparison.OrdinalIgnoreCase)) + 1)
                        : 0;
                    screenBox = Combo(T("Écran"), screenOptions, sel, 170);
                }
            }
        }

        // Boutons alignés à droite.
        var panelButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 12, 0, 0) };
        // IsDefault and IsCancel let Enter trigger OK and Escape trigger Cancel.
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = T("Annuler"), MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        // Start is written first for every type. Each type's branch then writes only its own
        // fields and returns. The handler keeps running after Close(), so those writes still
        // happen.
        ok.Click += (_, _) =>
        {
            // Le départ se règle pour tous les types de bloc.
            item.Start = Num(startBox, item.Start);
            Accepted = true;
            Close();
            if (isVolume)
            {
                // The percentage is clamped to the 0–100 range and divided by 100, so 150 saves as
                // 1.0. Num rejects negative text, so entering -10 keeps the previous volume.
                item.VolumeLeft = Math.Clamp(Num(volLBox!, (item.VolumeLeft ?? 1) * 100), 0, 100) / 100.0;
                item.VolumeRight = Math.Clamp(Num(volRBox!, (item.VolumeRight ?? 1) * 100), 0, 100) / 100.0;
                item.Duration = Num(durBox!, item.Duration ?? 0);
                return;
            }
            if (isStop)
            {
                item.Duration = Num(durBox!, item.Duration ?? 0);
                // liste des pistes cochées, ou null = toutes
                var tracks = trackChecks.Where(cb => cb.IsChecked.GetValueOrDefault())
                    .Select(cb => (string)cb.Content!).ToList();
                // Null means all tracks. This is stored both when the all-tracks box is ticked and
                // when no individual track is checked.
                item.StopTracks = allTracks?.IsChecked.GetValueOrDefault() == true || tracks.Count == 0 ? null : tracks;
                return;
            }
            // Event blocks only have a start time to save.
            if (isEvent) return; // départ seulement
            if (item.Type == "goto")
            {
                if (gotoBox != null && gotoBox.SelectedIndex >= 0) item.Ref = session.StepRef(gotoBox.SelectedIndex);
                return;
            }
            if (item.Type is "parallel" or "parallel-end")
            {
                if (gotoBox != null && gotoBox.SelectedIndex >= 0)
                    item.Ref = item.Type == "parallel" ? session.StepRef(gotoBox.SelectedIndex)
                        : gotoBox.SelectedIndex == 0 ? null : session.StepRef(gotoBox.SelectedIndex - 1);
                // Unlike Num, a negative fade is clamped to 0 here rather than replaced by a
                // fallback, and unparseable text leaves Value unchanged.
                if (double.TryParse((parFadeBox?.Text ?? "").Replace(',', '.'),
                        System.Globalization.NumberStyles.Float, Inv, out var pf))
                    item.Value = Math.Max(0, pf);
                return;
            }
            if (item.Type == "togglepause")
                return;
            if (item.Type == "waitkey")
            {
                item.Ref = waitKey;
                // An empty message is stored as null.
                item.Command = msgBox?.Text is { Length: > 0 } wm ? wm : null;
                return;
            }
            if (item.Type == "wait")
            {
                // The reader returns null days when every day or no day is ticked. A wait block
                // always stores a zero Duration.
                var (kind, param, value, days) = waitSpec!();
                item.Command = kind;
                item.Param = param;
                item.Value = value;
                item.Days = days;
                item.Duration = 0;
                return;
            }
            if (item.Type == "monitor")
            {
                // An empty string is kept rather than turned into null, because an empty message
                // clears the display.
                item.Command = msgBox?.Text ?? ""; // vide = efface l'écran
                item.Monitors = monitorChecks.Where(cb => cb.IsChecked.GetValueOrDefault())
                    .Select(cb => (string)cb.Content!).ToList();
                return;
            }
            if (item.Type == "dmx") { item.Duration = Num(durBox!, item.Duration ?? 10); return; }
            var d = Num(durBox!, item.Duration ?? 5);
            var fi = Num(fiBox!, 0);
            var fo = Num(foBox!, 0);
            // Fades are fitted inside the duration. With d=5, fi=7 and fo=3, fade-in becomes 5 and
            // fade-out 0. With d=5, fi=2 and fo=4, fade-out becomes 3.
            if (fi > d) fi = d; // fondus bornés à la durée
            if (fi + fo > d) fo = d - fi;
            item.Duration = d;
            // A fade of zero is stored as null, meaning no fade.
            item.FadeIn = fi > 0 ? fi : null;
            item.FadeOut = fo > 0 ? fo : null;
            // An offset of zero is stored as null, meaning playback starts from the beginning.
            if (offBox != null) { var o = Num(offBox, item.MediaOffset ?? 0); item.MediaOffset = o > 0 ? o : null; }
            if (preloadBox != null) item.Preload = preloadBox.SelectedIndex switch { 0 => "none", 1 => "project", _ => null };
            // Index 0 is the tag/default entry and stores null; any other index maps to
            // screenNames[index−1].
            if (screenBox != null) item.Screen = screenBox.SelectedIndex > 0 ? screenNames[screenBox.SelectedIndex - 1] : null;
        };
        panelButtons.Children.Add(ok);
        panelButtons.Children.Add(cancel);
        panel.Children.Add(panelButtons);
        Content = panel;
    }

    // ------------------------------------------------------------ type wait

    /// <summary>Construit l'éditeur du bloc <c>wait</c> : durée, heure, date ou soleil, plus l'aperçu de
    /// l'échéance réelle. Renvoie une fonction qui lit le spécificateur (kind, paramètre, valeur, jours).</summary>
    static Func<(string kind, string param, double value, string days)> BuildWait(StackPanel panel,
        TimelineItem item, Venue venue)
    {
        TextBox WBox(string m, double w) => new()
        {
            Text = m,
            Width = w,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        TextBlock Hint(string t) => new() { Text = t, Foreground = DlgMuted, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center };
        // Each row is added to the panel and also returned, so Rafraîchir can later show or hide
        // it as a whole.
        StackPanel Rangée(string label, params Control[] cs)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3) };
            line.Children.Add(new TextBlock { Text = label, MinWidth = 96, VerticalAlignment = VerticalAlignment.Center,
                Foreground = DlgMuted, FontSize = 12 });
            foreach (var ctl in cs) line.Children.Add(ctl);
            panel.Children.Add(line);
            return line;
        }

        var kindBox = new ComboBox
        {
            Width = 230,
            FontSize = 12,
            ItemsSource = new[]
            {
                T("une durée"), T("une heure"), T("une date (chaque année)"),
                T("le lever / coucher du soleil"),
            },
            SelectedIndex = (item.Command ?? "time") switch { "duration" => 0, "date" => 2, "sun" => 3, _ => 1 },
        };
        Rangée(T("Attendre"), kindBox);
        // Each text box shows the item's value only when the item already uses that kind;
        // otherwise it shows a sample value, so switching kinds never shows an empty field.
        var durBox = WBox(item.Command == "duration" ? WaitSchedule.Hms(item.Value ?? 0) : "1 h", 110);
        var rowDur = Rangée(T("Durée"), durBox, Hint(T(" (1h30, 90 min, 5400 s)")));
        var timeBox = WBox(item.Command == "time" ? item.Param ?? "18:30" : "18:30", 80);
        var rowTime = Rangée(T("Heure"), timeBox, Hint("  hh:mm"));
        var dateBox = WBox(item.Command == "date" ? item.Param ?? "24/12 18:00" : "24/12 18:00", 130);
        var rowDate = Rangée(T("Date"), dateBox, Hint("  jj/mm [hh:mm]"));
        var sunBox = new ComboBox { Width = 110, FontSize = 12, ItemsSource = new[] { "coucher", "lever" } };
        // The sun direction is read from a case-insensitive "sunrise" prefix on Param; anything
        // else means sunset.
        sunBox.SelectedIndex = (item.Param ?? "sunset").StartsWith("sunrise", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        // The sun offset is in minutes and is taken from Value only for sun waits; otherwise it
        // defaults to 60.
        var offBox = WBox(item.Command == "sun" ? (item.Value ?? 0).ToString("0.#", Inv) : "60", 55);
        var rowSun = Rangée(T("Soleil"), sunBox, Hint(T("  décalage ")), offBox, Hint(T(" min (négatif = avant)")));
        var dayShort = new[] { "L", "M", "M", "J", "V", "S", "D" };
        var dayFull = new[] { "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche" };
        // The mask is a string of seven '1'/'0' characters, Monday at index 0 through Sunday at
        // index 6 as in dayFull. Any value that is not exactly seven characters long counts as
        // every day.
        var mask0 = item.Days is { Length: 7 } ? item.Days : "1111111";
        var dayChecks = Enumerable.Range(0, 7).Select(i =>
        {
            var c = new CheckBox
            {
                Content = dayShort[i],
                IsChecked = mask0[i] == '1',
                MinWidth = 0,
                Margin = new Thickness(0, 0, 9, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(c, T(dayFull[i]));
            return c;
        }).ToList();
        var rowDays = Rangée(T("Jours"), dayChecks.Cast<Control>().ToArray());
        var preview = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(166, 216, 230)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        panel.Children.Add(preview);
        // Every input change refreshes both row visibility and the preview of the next deadline.
        kindBox.SelectionChanged += (_, _) => Rafraîchir();
        sunBox.SelectionChanged += (_, _) => Rafraîchir();
        foreach (var t in new[] { durBox, timeBox, dateBox, offBox }) t.TextChanged += (_, _) => Rafraîchir();
        foreach (var c in dayChecks) c.IsCheckedChanged += (_, _) => Rafraîchir();

        // Shows only the row for the selected kind. Weekday checkboxes appear only for time and
        // sun waits, matching the kinds for which Lire keeps a day mask.
        void Rafraîchir()
        {
            var index = kindBox.SelectedIndex;
            rowDur.IsVisible = index == 0;
            rowTime.IsVisible = index == 1;
            rowDate.IsVisible = index == 2;
            rowSun.IsVisible = index == 3;
            rowDays.IsVisible = index is 1 or 3;
            var (kind, prm, val, days) = Lire();
            preview.Text = WaitPreview(kind, prm, val, days, venue);
        }

        (string kind, string param, double value, string days) Lire()
        {
            // Reads the spec from the controls as they are now. Duration text goes through
            // ParseDuration, and the sun offset through a culture-independent parse, which gives 0
            // when parsing fails.
            var kind = kindBox.SelectedIndex switch { 0 => "duration", 2 => "date", 3 => "sun", _ => "time" };
            var param = kind switch
            {
                "time" => (timeBox.Text ?? "").Trim(),
                "date" => (dateBox.Text ?? "").Trim(),
                "sun" => sunBox.SelectedIndex == 1 ? "sunrise" : "sunset",
                _ => "",
            };
            double value = 0;
            if (kind == "duration") WaitSchedule.ParseDuration(durBox.Text ?? "", out value);
            else if (kind == "sun")
                double.TryParse((offBox.Text ?? "").Replace(',', '.'),
                    System.Globalization.NumberStyles.Float, Inv, out value);
            var days = new string(dayChecks.Select(c => c.IsChecked.GetValueOrDefault() ? '1' : '0').ToArray());
            var applyDays = kind is "time" or "sun";
            // Days are kept only for time and sun waits, and only when the mask is partial:
            // "1111100" is kept, while "1111111" and "0000000" both give null, meaning every day.
            return (kind, param, value, applyDays && days != "1111111" && days.Contains('1') ? days : null);
        }
        // The first refresh runs once all handlers are attached, so the dialog opens with only the
        // matching row visible and a preview already filled in.
        Rafraîchir();
        // The method returns Lire itself rather than a snapshot, so OK reads the control state at
        // click time.
        return Lire;
    }

    /// <summary>Aperçu d'une attente : sa description, puis la prochaine échéance ou, à défaut, l'avis
    /// que la règle ne peut pas être satisfaite.</summary>
    public static string WaitPreview(string kind, string param, double value, string? days, Venue venue)
    {
        // Looks for the next deadline after the current UTC time, using the venue's coordinates
        // for sun waits and the local time zone; a null result means no date satisfies the rule.
        var t = WaitSchedule.NextUtc(kind, param, value, days, DateTime.UtcNow, venue.Latitude, venue.Longitude, TimeZoneInfo.Local);
        var local = t?.ToLocalTime();
        // The description comes first, followed either by the local day and time with the
        // remaining delay formatted by Hms, or by the notice that the rule can never be met.
        return WaitSchedule.Describe(kind, param, value, days) + " —" + Environment.NewLine
            + (local is { } d
                ? T("prochaine échéance {0:dddd d MMMM} à {1:HH}h{2:mm}", d, d, d)
                    + T(" (dans {0})", WaitSchedule.Hms((t!.Value - DateTime.UtcNow).TotalSeconds))
                : T("règle impossible à satisfaire : le bloc serait ignoré au passage"));
    }

    // ------------------------------------------------------------ widgets

    /// <summary>Nom de touche compatible <see cref="Conduct.KeyLabel"/> : Enter → Return, PageDown → Next,
    /// PageUp → Prior, Back ; les autres gardent leur nom Avalonia.</summary>
    public static string KeyName(Avalonia.Input.Key k) => k switch
    {
        Avalonia.Input.Key.Enter => "Return", Avalonia.Input.Key.PageDown => "Next",
        Avalonia.Input.Key.PageUp => "Prior", Avalonia.Input.Key.Back => "Back",
        _ => k.ToString(),
    };

    /// <summary>Bouton de saisie d'une touche : cliquer « Définir… » puis presser la touche visée.</summary>
    public static Button KeyCaptureButton(Action<string> picked)
    {
        var btn = new Button { Content = T("Définir…"), Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(btn, T("Cliquez, puis pressez la touche à attendre."));
        // Each button keeps its own capturing flag inside these closures.
        var capturing = false;
        btn.Click += (_, _) => { capturing = true; btn.Content = T("Pressez une touche…"); btn.Focus(); };
        // Clicking elsewhere while waiting for a key cancels the capture and restores the label.
        btn.LostFocus += (_, _) => { if (capturing) { capturing = false; btn.Content = T("Définir…"); } };
        // Tunnel routing makes this handler run before the button's own bubbling handlers, so a
        // key such as Enter or Space can be captured. Setting Handled then stops that key from
        // clicking the button.
        btn.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, ke) =>
        {
            if (!capturing) return;
            var k = ke.Key;
            // These keys are skipped while the capture stays active; the shift-to-alt test relies
            // on those keys lying in one contiguous range of the Key enum.
            if (k == Avalonia.Input.Key.None || k == Avalonia.Input.Key.LWin || k == Avalonia.Input.Key.RWin
                || (k >= Avalonia.Input.Key.LeftShift && k <= Avalonia.Input.Key.RightAlt)) return; // touches de modification ignorées
            capturing = false; btn.Content = T("Définir…"); ke.Handled = true;
            picked(KeyName(k));
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        return btn;
    }

    /// <summary>Boutons d'insertion des jetons d'affichage (heures, scènes, couleurs) dans une zone de texte.</summary>
    public static Control TokenButtons(TextBox box, Action? inserted = null)
    {
        // The panel has two rows of buttons: text tokens first, then colour tokens, and each
        // button inserts its token at the caret.
        var panel = new StackPanel();
        var rowTemps = new WrapPanel { Margin = new Thickness(0, 4, 0, 2) };
        foreach (var (tok, desc) in new[] { ("{heure}", T("heure courante")), ("{durée}", T("durée du spectacle")),
            ("{fin}", T("heure de fin estimée")), ("{scène}", T("scène en cours")), ("{suivante}", T("scène suivante")) })
        {
            var b = new Button { Content = tok, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1), FontSize = 11 };
            ToolTip.SetTip(b, T("Insérer : ") + desc);
            b.Click += (_, _) => Insérer(box, tok, inserted);
            rowTemps.Children.Add(b);
        }
        panel.Children.Add(rowTemps);
        var rowCouleurs = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        foreach (var (tok, col) in new[] { ("{rouge}", 0xE05A5A), ("{vert}", 0x5AD18A), ("{jaune}", 0xE6C84B),
            ("{orange}", 0xE69445), ("{bleu}", 0x6FA8FF), ("{blanc}", 0xF0F0F4), ("{alerte}", 0xE05A5A) })
        {
            var b = new Button { Content = tok, Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 1), FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb((byte)(col >> 16), (byte)(col >> 8), (byte)col)) };
            ToolTip.SetTip(b, tok == "{alerte}" ? T("Fond rouge d'alerte")
                : T("Colore le texte qui suit"));
            b.Click += (_, _) => Insérer(box, tok, inserted);
            rowCouleurs.Children.Add(b);
        }
        panel.Children.Add(rowCouleurs);
        return panel;
    }

    /// <summary>
    /// Clamps the caret to the text length, inserts the token there, places the caret just after
    /// it, returns focus to the box and calls the optional callback.
    /// </summary>
    static void Insérer(TextBox box, string tok, Action? inserted)
    {
        var t = box.Text ?? "";
        var at = Math.Clamp(box.CaretIndex, 0, t.Length);
        box.Text = t.Insert(at, tok);
        box.CaretIndex = at + tok.Length;
        box.Focus();
        inserted?.Invoke();
    }

    /// <summary>
    /// Muted, wrapping hint text, 11 points by default, with an 8-pixel gap above unless another is
    /// given.
    /// </summary>
    internal static TextBlock Hint(string t, double size = 11, double top = 8) => new()
    {
        Text = t, Foreground = DlgMuted, FontSize = size,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0),
    };

    /// <summary>
    /// Commas are read as decimal points, and NumberStyles.Float also accepts exponents, so "2,5"
    /// gives 2.5 and "1e2" gives 100. Negative or unparseable text returns the fallback, so "-3"
    /// never gets through.
    /// </summary>
    internal static double Num(TextBox b, double fallback) =>
        double.TryParse((b.Text ?? "").Replace(',', '.'),
            System.Globalization.NumberStyles.Float, Inv, out var v) && v >= 0 ? v : fallback;
}
