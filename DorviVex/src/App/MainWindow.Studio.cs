/*
 * Builds the modal editor for a block that waits for a spoken line, the label and tooltip for such
 * blocks, and the handling that keeps studio-mode windows out of the operator's way. The editor
 * writes its fields back into the TimelineItem only after OK, then stores the chosen microphone in
 * settings and the speech language on the show, and queues EnsureSpeechModel. In studio mode the
 * main window is placed off-screen before it has a handle and moved onto the requested monitor
 * once SourceInitialized fires; the foreground is handed to another process after each activation.
 * AutomateRecord drives its own Engine frame by frame and saves one PNG per frame of the simulator
 * view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;

namespace DorviVex.App
{
    public partial class MainWindow : Window, IMcpHost
    {
        /// <summary>
        /// Returns false and leaves the item untouched on cancel. On OK it overwrites Command,
        /// Param, KeyPhrase, Value and Start, and sets Duration if it was null. It may also change
        /// the shared SpeechMic setting and show.SpeechLanguage, which apply beyond this one block.
        /// </summary>
        private bool EditWaitLineDialog(TimelineItem item)
        {
            var win = new Window {
                Title = Loc.T("Attendre une réplique"), Width = 520, SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, Background = new SolidColorBrush(Color.FromRgb(30, 30, 34))
            };
            if (AppIcon != null) win.Icon = AppIcon;
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = Loc.T("Réplique attendue"), Foreground = DlgMuted, FontSize = 12 });
            var lineBox = new TextBox { Text = item.Command ?? "", TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = false, MinHeight = 54, Margin = new Thickness(0, 3, 0, 0),
                Background = DlgBoxBg, Foreground = DlgFg, FontSize = 13 };
            panel.Children.Add(lineBox);
            // Only prompter lines with visible text are offered, and the filtered list is kept so
            // that a combo index maps straight back to a line.
            var prompterLines = show.Prompter?.Lines.Where(l => !string.IsNullOrWhiteSpace(l.Text)).ToList()
                                ?? new List<PrompterLine>();
            if (prompterLines.Count > 0)
            {
                var pick = new ComboBox { FontSize = 12, Margin = new Thickness(0, 6, 0, 0) };
                pick.Items.Add(Loc.T("Prendre une réplique du texte du prompteur…"));
                foreach (var l in prompterLines)
                {
                    // Shortening applies to the list display only. A 100-character line shows its
                    // first 67 characters plus an ellipsis, while picking it copies the full text.
                    string extrait = l.Text.Length > 70 ? l.Text[..67] + "…" : l.Text;
                    pick.Items.Add(l.Who + " : " + extrait);
                }
                pick.SelectedIndex = 0;
                pick.SelectionChanged += (_, _) =>
                {
                    // Entry 0 is the prompt, so the prompter line is SelectedIndex - 1. Choosing
                    // the prompt again gives k = -1 and leaves the text box as it is.
                    int k = pick.SelectedIndex - 1;
                    if (k >= 0 && k < prompterLines.Count) lineBox.Text = prompterLines[k].Text;
                };
                panel.Children.Add(pick);
            }
            panel.Children.Add(Hint(Loc.T("Seule cette réplique est attendue : la régie écoute le micro pendant ce bloc seulement, puis continue dès qu'elle l'a reconnue."), 4));
            // Only Param "exact" unchecks the box; any other value, null included, shows as
            // approximate accepted, and saving writes null for approximate.
            var accepter = new CheckBox {
                Content = Loc.T("Accepter une réplique dite approximativement"),
                IsChecked = item.Param != "exact",
                Foreground = DlgFg, FontSize = 12, Margin = new Thickness(0, 10, 0, 0)
            };
            panel.Children.Add(accepter);
            panel.Children.Add(Hint(Loc.T("Fin dite comme écrite : la régie continue aussitôt. Sinon, il suffit de l'essentiel de la réplique : elle continue après 1,5 s de silence."), 0));
            // Phrase clé de secours : prises d'abord sur l'item, sinon réutilisée d'une ligne existante
            var keyPhrase = item.KeyPhrase
                            ?? show.Steps.SelectMany(st => st.Tracks).SelectMany(t => t.Items)
                                    .Where(i => i.Type == "waitline" && !string.IsNullOrWhiteSpace(i.KeyPhrase))
                                    .LastOrDefault()?.KeyPhrase;
            // When the item has no key phrase, the last non-empty one found across all waitline
            // items of the show is prefilled, so OK copies it onto this item.
            var keyBox = new TextBox { Text = keyPhrase ?? "", Background = DlgBoxBg, Foreground = DlgFg, FontSize = 13 };
            var keyRow = FieldRow(Loc.T("Phrase clé de secours"), keyBox);
            keyRow.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(keyRow);
            panel.Children.Add(Hint(Loc.T("Facultatif. Si le comédien dit cette phrase (par exemple « voilà voilà »), la régie continue même si la réplique n'a pas été reconnue. Elle doit être dite telle quelle, et ne pas figurer dans le texte."), 0));
            var keyWarn = new TextBlock {
                Text = Loc.T("⚠ Ces mots figurent dans la réplique : la phrase clé risque de partir toute seule. Choisissez des mots absents du texte."),
                Foreground = new SolidColorBrush(Color.FromRgb(255, 159, 69)),
                FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(keyWarn);
            keyBox.TextChanged += (_, _) => UpdateKeyWarn();
            lineBox.TextChanged += (_, _) => UpdateKeyWarn();
            // Runs once up front so that a prefilled key phrase already contained in the line
            // shows the warning immediately.
            UpdateKeyWarn();
            // Empty when no positive fallback delay is set; 2.5 displays as 2.5 and 3 as 3.
            var wait = new TextBox { Text = item.Value is > 0 ? item.Value.Value.ToString("0.#") : "",
                Width = 70, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Background = DlgBoxBg, Foreground = DlgFg };
            var waitRow = FieldRow(Loc.T("Délai de secours (s)"), wait);
            waitRow.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(waitRow);
            panel.Children.Add(Hint(Loc.T("Si la réplique n'est pas reconnue dans ce délai, la régie continue quand même. Vide = elle attend, GO pour continuer."), 0));
            var micNames = MicInput.Devices().Select(d => d.Name).ToList();
            var micPick = new ComboBox { FontSize = 12 };
            micPick.Items.Add(Loc.T("(micro par défaut de Windows)"));
            foreach (var n in micNames) micPick.Items.Add(n);
            // Entry 0 is the system default, and a saved mic maps to its device index plus one.
            // FindIndex returning -1 therefore yields 0, which triggers the absent entry below.
            int micIdx = string.IsNullOrWhiteSpace(keySettings.SpeechMic) ? 0
                         : micNames.FindIndex(n => n == keySettings.SpeechMic) + 1;
            // A saved mic that is no longer listed stays selectable as an extra last entry, so OK
            // does not reset it to the default.
            if (micIdx <= 0 && !string.IsNullOrWhiteSpace(keySettings.SpeechMic))
            {
                micPick.Items.Add(keySettings.SpeechMic + Loc.T(" (absent)"));
                micIdx = micPick.Items.Count - 1;
            }
            micPick.SelectedIndex = Math.Max(0, micIdx);
            var micRow = FieldRow(Loc.T("Micro"), micPick);
            micRow.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(micRow);
            panel.Children.Add(Hint(Loc.T("Le même micro pour tous les blocs de ce PC. Un micro serre-tête sans fil donne la meilleure reconnaissance."), 0));
            var speechCulture = SpeechLanguageBox(show.SpeechLanguage);
            var speechRow = FieldRow(Loc.T("Langue parlée"), speechCulture);
            speechRow.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(speechRow);
            panel.Children.Add(Hint(Loc.T("La même langue pour tout le spectacle (blocs et prompteur à la voix). Une langue autre que le français se télécharge une fois, quand le spectacle est préparé."), 0));
            var start = new TextBox { Text = item.Start.ToString("0.##"), Width = 70,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Background = DlgBoxBg, Foreground = DlgFg };
            var startRow = FieldRow(Loc.T("Départ (s)"), start);
            startRow.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(startRow);
            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                           HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                                           Margin = new Thickness(0, 14, 0, 0) };
            var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
            var cancel = new Button { Content = Loc.T("Annuler"), MinWidth = 80,
                                      Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            ok.Click += (_, _) => win.DialogResult = true;
            buttons.Children.Add(ok); buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            win.Content = panel;
            win.Loaded += (_, _) => lineBox.Focus();
            // Cancel or closing the window returns before any field is written back.
            if (win.ShowDialog() != true) return false;
            item.Command = lineBox.Text.Trim();
            item.Param = accepter.IsChecked == true ? null : "exact";
            // A key phrase is kept only if SpeechWords.Keys finds at least one word in it;
            // otherwise it is cleared to null.
            item.KeyPhrase = SpeechWords.Keys(keyBox.Text).Length > 0 ? keyBox.Text.Trim() : null;
            // Commas become dots so "2,5" parses as 2.5 under the invariant culture. Zero,
            // negative or unparsable input clears the delay, which means waiting for GO.
            item.Value = double.TryParse(wait.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var w) && w > 0 ? w : null;
            // An invalid or negative start keeps the previous Start instead of clearing it.
            if (double.TryParse(start.Text.Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var s) && s >= 0) item.Start = s;
            item.Duration ??= 0;
            // Index 0 maps to null (the default mic), and 1 through micNames.Count map to
            // micNames[index - 1]. The only higher index is the absent entry, which keeps the
            // saved name.
            var chosen = micPick.SelectedIndex <= 0 ? null
                         : micPick.SelectedIndex <= micNames.Count ? micNames[micPick.SelectedIndex - 1]
                         : keySettings.SpeechMic;
            // Settings are written only when the microphone actually changed.
            if (chosen != keySettings.SpeechMic) { keySettings.SpeechMic = chosen; SaveSettings(); }
            // Falls back to "fr" when nothing is selected or the selected item's Tag is not a
            // string.
            var chosenCulture = (speechCulture.SelectedItem as ComboBoxItem)?.Tag as string ?? "fr";
            show.SpeechLanguage = chosenCulture;
            // Queued on the dispatcher, so the speech model check runs later rather than inside
            // this call.
            Dispatcher.BeginInvoke((Action)EnsureSpeechModel);
            return true;

            // Stacks a muted label above the field and overrides the field's Margin, so callers
            // set margins on the returned row instead.
            StackPanel FieldRow(string label, FrameworkElement field)
            {
                var row = new StackPanel();
                row.Children.Add(new TextBlock { Text = label, Foreground = DlgMuted, FontSize = 12 });
                field.Margin = new Thickness(0, 3, 0, 0);
                row.Children.Add(field);
                return row;
            }

            // Shows the warning only when every word of the key phrase also appears in the
            // expected line, and an empty key phrase hides it. For example, key "voilà" against
            // the line "voilà le roi" shows the warning.
            void UpdateKeyWarn()
            {
                var keys = SpeechWords.Keys(keyBox.Text);
                var words = SpeechWords.Keys(lineBox.Text);
                keyWarn.Visibility = keys.Length > 0 && keys.All(k => words.Contains(k))
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>Résumé d'un bloc d'attente de réplique.</summary>

        private string WaitLineLabel(TimelineItem item)
        {
            // Caption built from the expected line shortened by FirstLine, or "?" when there is
            // none. The fallback delay and key phrase segments appear only when they are set.
            string extrait = FirstLine(item.Command ?? "?", 30);
            string secours = item.Value is > 0 ? Loc.T(" · secours {0:0.#} s", item.Value) : "";
            string keyP = item.KeyPhrase;
            string cle = keyP is { Length: > 0 } ? Loc.T(" · clé « {0} »", keyP) : "";
            return $"🎤 « {extrait} »{secours}{cle}";
        }

        string WaitLineTip(TimelineItem item)
        {
            // Only "exact" reads as exact here; anything else reads as approximate, matching the
            // checkbox logic in EditWaitLineDialog.
            string approx = item.Param == "exact" ? Loc.T("\nFin exacte seulement") : Loc.T("\nRéplique approximative acceptée (après 1,5 s de silence)");
            string secours = item.Value is > 0 ? Loc.T("\nDélai de secours : {0:0.#} s", item.Value) : Loc.T("\nPas de délai de secours : GO pour continuer");
            string keyP = item.KeyPhrase;
            string cle = keyP is { Length: > 0 } ? Loc.T("\nPhrase clé de secours : « {0} »", keyP) : "";
            return Loc.T("🎤 Attendre la réplique :\n« {0} »", item.Command ?? "") + approx + secours + cle + Loc.T("\ndépart {0:0.0} s", item.Start);
        }

        /// <summary>
        /// Sends the window to the bottom of the Z order without activating, moving or resizing it.
        /// It repeats this at ContextIdle priority, after work already queued at higher priority
        /// has run.
        /// </summary>
        public static void StudioPark(Window w)
        {
            void Park() => WinApi.SetWindowPos(new System.Windows.Interop.WindowInteropHelper(w).Handle,
                1 /*HWND_BOTTOM*/, 0, 0, 0, 0,
                WinApi.SWP_NOACTIVATE | WinApi.SWP_NOMOVE | WinApi.SWP_NOSIZE);
            Park();
            w.Dispatcher.BeginInvoke((Action)Park, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        // A studio window must never take the foreground: put focus back right after each
        // activation, anywhere it happens (button clicks, shortcuts, MCP commands).
        public static void StudioWatch(Window w)
        {
            // The set makes repeated calls for the same window do nothing, so Activated is hooked
            // only once; Closed removes the window from the set again.
            if (!studioWatched.Add(w)) return;
            // Deferred with BeginInvoke so the foreground is handed away after activation has
            // completed, not from inside the Activated handler.
            w.Activated += (_, _) => w.Dispatcher.BeginInvoke((Action)StudioYieldFocus);
            w.Closed += (_, _) => studioWatched.Remove(w);
            // Also yields once immediately, which covers a window that is already in front when
            // watching starts.
            StudioYieldFocus();
        }
        public static void StudioYieldFocus()
        {
            // Nothing is done when there is no foreground window or when it belongs to another
            // process.
            var fg = GetForegroundWindow();
            if (fg == 0) return;
            GetWindowThreadProcessId(fg, out var pid);
            if (pid != (uint)Environment.ProcessId) return;
            // Destination irrelevant to the operator: the next top-level window of another process,
            // visible, titled, and not a tool window. If none exists, foreground stays with us.
            for (var h = GetWindow(fg, 2 /*GW_HWNDNEXT*/); h != 0; h = GetWindow(h, 2 /*GW_HWNDNEXT*/))
            {
                if (!IsWindowVisible(h) || GetWindowTextLength(h) == 0) continue;
                if ((GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) continue;
                GetWindowThreadProcessId(h, out var owner);
                if (owner == (uint)Environment.ProcessId) continue;          // another of our own windows
                // Stops at the first match, so at most one window receives the foreground per
                // call.
                SetForegroundWindow(h); return;
            }
        }

        /// <summary>Mode studio : positionne la fenêtre avant sa première présentation, sans jamais
        /// créer de HWND. Posée hors écran, non-focus, hors barre des tâches.</summary>

        private void PrepareStudioWindow()
        {
            // Outside studio mode the window keeps its normal startup placement.
            if (!App.Studio) return;
            ShowActivated = false;          // ShowWindow(SW_SHOWNOACTIVATE) : ne vole pas le foreground
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -30000; Top = -30000;    // hors écran : invisible même si un placement se trompe
            Width = 1700; Height = 1000;
            // The monitor is matched and the window moved by handle, so placement waits for
            // SourceInitialized, when a handle first exists.
            SourceInitialized += (_, _) => PlaceStudioWindow();
            Title = "DorviVex — studio";
        }

        /// <summary>Aligne la fenêtre sur l'écran demandé, sans jamais prendre le foreground.</summary>

        private void PlaceStudioWindow()
        {
            // With no screen requested, the window simply stays at -30000, -30000.
            var want = App.StudioScreen;
            if (string.IsNullOrEmpty(want)) return;
            RECT? work = null;
            // Compares each monitor's device name with the requested one, ignoring case. Returning
            // false stops enumeration at the first match after keeping that monitor's work area.
            EnumDisplayMonitors(0, 0, (nint hm, nint _, nint _, nint __) =>
            {
                var mi = new MONITORINFOEX { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFOEX>() };
                if (!GetMonitorInfoW(hm, ref mi)) return true;
                if (!string.Equals(mi.szDevice, want, StringComparison.OrdinalIgnoreCase)) return true;
                work = mi.rcWork;
                return false;   // trouvé
            }, 0);
            // An unknown monitor name only logs a warning, and the window stays off-screen.
            if (work is not { } w) { AppLog.Warn("studio", Loc.T("Moniteur « {0} » introuvable : fenêtre hors de l'écran.", want)); return; }
            // Fills the whole work area, with size derived from its edges; for example,
            // 0,0,1920,1040 gives 1920×1040.
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle, 0, w.Left, w.Top,
                         w.Right - w.Left, w.Bottom - w.Top, 0x0214 /*SWP_NOACTIVATE | SWP_NOZORDER | SWP_NOOWNERZORDER*/);
            AppLog.Info("studio", Loc.T("Mode studio sur {0} : aucune sortie, aucun port, jamais au premier plan.", want));
        }

        /// <summary>
        /// Arguments are a[1] folder, a[2] frames per second, a[3] length in seconds and a[4] scene
        /// index, then optional start offset, scale and GO list. Validation failures are returned
        /// as strings starting with "err". Recording requires compiledSteps and patch to be set.
        /// </summary>
        private string AutomateRecord(string[] a)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (a.Length < 5 || compiledSteps == null || patch == null)
                return "err record <dir> <fps> <seconds> <scene> [start] [scale]";
            var dir = a[1];
            if (!double.TryParse(a[2], System.Globalization.NumberStyles.Float, inv, out var fps) || fps <= 0) return "err fps";
            if (!double.TryParse(a[3], System.Globalization.NumberStyles.Float, inv, out var seconds) || seconds <= 0) return "err seconds";
            if (!int.TryParse(a[4], out var sceneIndex) || sceneIndex < 0 || sceneIndex >= compiledSteps.Count) return "err scene";
            // A missing or unparsable start offset falls back to 0.
            double start = a.Length > 5 && double.TryParse(a[5], System.Globalization.NumberStyles.Float, inv, out var s0) ? s0 : 0;
            // The scale is clamped to 0.25–3.0, so 5 becomes 3; it multiplies both the pixel size
            // and the DPI of each image.
            double scale = a.Length > 6 && double.TryParse(a[6], System.Globalization.NumberStyles.Float, inv, out var sc)
                           ? Math.Clamp(sc, 0.25, 3.0) : 1.0;
            // Optional sub-second GO times (`go:t1,t2,...`), seconds from the
            // start of the recording. They fire at exactly these offsets,
            // deterministically.
            var goAt = new Queue<double>(a.Length > 7 && a[7].StartsWith("go:", StringComparison.OrdinalIgnoreCase)
                ? a[7][3..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                           .Select(x => double.Parse(x, inv)).OrderBy(x => x)
                : Enumerable.Empty<double>());

            Directory.CreateDirectory(dir);
            // A separate Engine with a StudioOutput holds the recording's own timeline state and
            // is disposed in the outer finally.
            var eng = new Engine(new StudioOutput(), compiledSteps, engineUniverses);
            try
            {
                eng.SetBlackoutKeep(patch.BuildBlackoutKeep());
                eng.SetChannelClass(patch.BuildChannelClass(), patch.BuildFinePairs());
                // Time is counted in Stopwatch ticks. dt1 starts at one second's worth and grows
                // by period each frame, so at 25 fps with a frequency of 10,000,000 every frame
                // advances 400,000 ticks, whatever the real elapsed time.
                long f1 = Stopwatch.Frequency;
                double dt1 = (double)f1;
                double period = f1 / fps;

                // Positioned before the first frame, so frame 0 shows the chosen scene at the
                // chosen offset.
                eng.JumpTo(sceneIndex, start);
                // For example, 2.5 s at 24 fps gives 60 frames.
                int frames = (int)Math.Round(seconds * fps);
                // One 512-byte buffer per universe, reused for every frame and exposed through
                // studioFrame for RefreshSim.
                var snap = new byte[engineUniverses][];
                for (int u = 0; u < engineUniverses; u++) snap[u] = new byte[512];
                // The image captures the parent of the simulator canvas, so whatever that
                // container shows is recorded.
                var target = (FrameworkElement)SimCanvas.Parent;
                // Beams in synchronous mode for the recording; restored afterwards.
                bool prevSync = sim3d?.SynchronousBeams ?? false;
                if (sim3d != null) sim3d.SynchronousBeams = true;
                var sw = Stopwatch.StartNew();
                try
                {
                    for (int i = 0; i < frames; i++)
                    {
                    // Le rendu tourne sur l'horloge LOGIQUE de la timeline : toute
                    // demande Go prévue jusqu'à « maintenant » est appliquée d'abord.
                    while (goAt.Count > 0 && goAt.Peek() <= i / fps + 1e-9)
                    { goAt.Dequeue(); eng.Go(); }
                        // The 1e-9 tolerance above lets a GO at 0.04 s fire on frame 1 at 25 fps
                        // despite floating-point rounding of 1/25.
                        eng.RenderTick((long)dt1);
                        var tmp = eng.RenderFrame;
                        // Copies at most as many universes as both sides have, so a shorter engine
                        // frame leaves the remaining buffers unchanged.
                        for (int u = 0; u < engineUniverses && u < tmp.Length; u++)
                            Array.Copy(tmp[u], snap[u], 512);
                        studioFrame = snap;
                        // The first frame reports zero elapsed time, and later frames report
                        // exactly one frame period.
                        studioDt = i == 0 ? 0 : 1.0 / fps;
                        RefreshSim();
                        // Forces a synchronous layout pass so ActualWidth, ActualHeight and the
                        // visual are current before rendering to the bitmap.
                        target.UpdateLayout();
                        // At least 1 pixel on each side; for example, an 800×450 view at scale 2
                        // becomes 1600×900 at 192 dpi.
                        int pw = (int)Math.Max(1, target.ActualWidth * scale);
                        int ph = (int)Math.Max(1, target.ActualHeight * scale);
                        var rtb = new RenderTargetBitmap(pw, ph, 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(target);
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(rtb));
                        // Files are numbered from f00000.png in frame order and replace any
                        // existing files with the same name.
                        using (var fsF = File.Create(Path.Combine(dir, $"f{i:00000}.png"))) enc.Save(fsF);
                        dt1 += period;
                    }
                }
                finally
                {
                    // Runs even when a frame fails, so the recorded frame is no longer fed to the
                    // simulator afterwards.
                    studioFrame = null; simOut = null;
                    if (sim3d != null) sim3d.SynchronousBeams = prevSync;
                }
                // fps.txt is written only after every frame has been saved.
                File.WriteAllText(Path.Combine(dir, "fps.txt"), fps.ToString(inv));
                // The reported time is wall-clock time for the whole loop, not the recorded
                // length.
                return string.Create(inv, $"ok {frames} frames in {sw.Elapsed.TotalSeconds:0.0} s");
            }
            finally { eng.Dispose(); }
        }

        void OnSupport(object sender, RoutedEventArgs e)
        {
            // A loaded support window is brought forward instead of opening a second one.
            if (supportWindow is { IsLoaded: true })
            {
                supportWindow.Activate();
                return;
            }
            // A built-in address is used when settings have none.
            supportWindow = new SupportWindow(SupportDiagnostic,
                keySettings.SupportUrl ?? "https://support.example/support.php") { Owner = this };
            // Clearing the field on close means the next click creates a fresh window.
            supportWindow.Closed += (_, _) => supportWindow = null;
            LocUi.Localize(supportWindow);
            supportWindow.Show();
        }
    }
}
