/*
 * Runs one-line text commands against the main window, so scripted runs reach the same handlers as
 * the ribbon, the menus and the mouse. The line is split on spaces, the first word picks a case,
 * and each case returns a single reply string: mostly "ok …" or "err …", but some cases answer
 * "started", "wait" or a mode name instead. The cases share the window's fields (engine, show,
 * patch, keySettings, loadingUi and the child-window references), so some commands only work after
 * another has run. Examples are "traj addkey" after "traj open", "zone to" and "zone end" after
 * "zone begin", and "mcp", "assistant" or "aistream" subcommands after their "open". Several cases
 * post their work through Dispatcher.BeginInvoke or Task.Run, so their "ok" means the action was
 * queued, not that it has finished.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;
using DorviVex.Core.Qlc;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    /// <summary>
    /// Maps one command line to its action and reply. Arguments are read by position from the token
    /// array. Several cases join all remaining tokens back with single spaces, which lets file
    /// paths and names carry spaces. Repeated spaces inside them collapse to one, because empty
    /// entries are dropped by the split.
    /// </summary>
    private string RunAutomation(string line)
    {
        // Splitting with RemoveEmptyEntries means leading, trailing or doubled spaces never
        // produce empty tokens. A blank or all-space line therefore has no tokens and gets the
        // "err vide" reply.
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0)
        {
            return "err vide";
        }

        // Reads token i as a number with the invariant culture, so "1.5" parses the same on any
        // system locale. A missing token or non-numeric text throws rather than producing an "err"
        // reply.
        double Num(int i) => double.Parse(t[i], CultureInfo.InvariantCulture);
        // Palette names start at token 3, after the command, the subcommand and the kind. For
        // example, "pal save color Warm Red" gives the kind "color" and the name "Warm Red".
        string PaletteName() => string.Join(' ', t.Skip(3));

        // The command word is matched case-insensitively. Subcommands are sometimes lowercased and
        // sometimes compared as written, case by case.
        switch (t[0].ToLowerInvariant())
        {
            case "theatreshow":
            case "firststeps":
            case "firstshowdialog":
            case "venuewizard":
            case "firstshow":
            case "aishowwin":
            case "welcome":
            case "wizard":
            case "aishowui":
                {
                    // Every starter-window command word goes to AutomateStarter with the full
                    // token array, so that method tells the variants apart itself.
                    return AutomateStarter(t);
                }

            case "support":
                return AutomateSupport(t);

            case "licshow":
                // licshow [sample|free] applique, sinon relit le fichier de licence :
                // c'est ce qui permet de tester les parcours sans licence sans fermer
                // l'application.
                if (t.Length > 1 && t[1] == "free")
                {
                    // "free" installs an empty license state at level None in memory. No license
                    // file is read for this.
                    Licensing.Set(new LicenseState { Level = LicenseLevel.None });
                }
                else if (t.Length > 2 && t[1] == "sample" && App.Studio)
                {
                    // The sample license is only accepted when App.Studio is set and a holder name
                    // follows "sample". The holder is every token from index 2 on, and the dates
                    // start today, with updates running one year ahead.
                    Licensing.Set(new LicenseState { Level = LicenseLevel.Studio, Data = new LicenseData { Id = "DS-0000-0000", Edition = "full", Holder = string.Join(' ', t.Skip(2)), Issued = DateTime.Today, UpdatesUntil = DateTime.Today.AddYears(1) } });
                }
                else
                {
                    // Any other argument, or none, reloads the license from disk through
                    // LicenseStore.Refresh.
                    LicenseStore.Refresh();
                }
                // The title and the badge are refreshed in every branch. The reply carries the new
                // title, so the caller can check which level took effect.
                UpdateWindowTitle();
                UpdateLicenseBadge();
                return "ok " + Title;
            case "licstate":
                // Lecture littérale du fichier de licence et de ce qu'en fait
                // l'évaluation. Ne dépend pas de la fenêtre.
                var licPath = LicenseStore.LicensePath;
                // licText stays null when reading fails. The exception's type and message then go
                // into err=, and len= comes out empty in the reply.
                string? licText = null;
                var licError = "";
                try { licText = File.ReadAllText(licPath); }
                catch (Exception licException) { licError = licException.GetType().Name + ": " + licException.Message; }
                // Evaluate gets the raw file text, the build date and the current time twice, so
                // the reply shows what a fresh evaluation would decide now. The "current=" field
                // shows the level already installed, which can differ from it.
                var licEval = Licensing.Evaluate(licText, LicenseStore.BuildDate, DateTime.Now, DateTime.Now);
                return $"ok path={licPath} exists={File.Exists(licPath)} len={licText?.Length} err={licError} build={LicenseStore.BuildDate:yyyy-MM-dd} current={Licensing.Current.Level} eval={licEval.Level} problem={licEval.Problem}";

            case "pal":
                // pal edit <id> | pal rgb <r> <g> <b> | ... : la couleur du pad
                // vient des curseurs RGB, c'est eux que les tests pilotent.
                switch (t.Length > 1 ? t[1] : "")
                {
                    case "edit":
                        // Selects step index t[2] in the list, which makes it the step the palette
                        // editor works on. The reply names the selected step, or is just "ok "
                        // when nothing ends up selected.
                        StepList.SelectedIndex = int.Parse(t[2]);
                        return "ok " + Selected?.Name;
                    case "rgb":
                        var (rgbR, rgbG, rgbB) = (int.Parse(t[2]), int.Parse(t[3]), int.Parse(t[4]));
                        // The three sliders are set while loadingUi is raised. The flag is cleared
                        // before OnSceneSlider is called once by hand with RS as the sender, so
                        // the colour is pushed in one explicit call after all three values are in
                        // place.
                        loadingUi = true;
                        RS.Value = rgbR;
                        GS.Value = rgbG;
                        BS.Value = rgbB;
                        loadingUi = false;
                        OnSceneSlider(RS, null);
                        return "ok";
                    case "pantilt":
                        // Pan and tilt go through Num, so decimals are accepted, unlike the
                        // integer RGB values. OnSceneSlider is then called once for each slider.
                        var (ptPan, ptTilt) = (Num(2), Num(3));
                        loadingUi = true;
                        PanS.Value = ptPan;
                        TiltS.Value = ptTilt;
                        loadingUi = false;
                        OnSceneSlider(PanS, null);
                        OnSceneSlider(TiltS, null);
                        return "ok";
                    case "chan":
                        var chopen = new List<(string Name, int Value)>();
                        // Everything between the subcommand and the last token is the channel
                        // name; the last token is its integer value. For example, "pal chan Gobo
                        // wheel 40" yields ("Gobo wheel", 40).
                        chopen.Add((string.Join(' ', t.Skip(2).SkipLast(1)), int.Parse(t[^1])));
                        ApplyExtraChannels(chopen, false);
                        return "ok";
                    case "save":
                        // CapturePalette returns either a palette or a failure text. A null
                        // palette ends the command with that text after "err".
                        var (saved, safail) = CapturePalette(t[2], PaletteName());
                        if (saved is null)
                        {
                            return "err " + safail;
                        }
                        // The palette set is edited on a clone and only replaced through
                        // CommitPalettes. Removing the same kind and name before adding means
                        // saving under an existing name replaces that palette instead of
                        // duplicating it.
                        var sapals = JsonStore.Clone(Palettes);
                        sapals.Palettes.RemoveAll(a => a.Kind == saved.Kind && a.Name == saved.Name);
                        sapals.Palettes.Add(saved);
                        CommitPalettes(sapals);
                        // The palettes window is rebuilt only if it is open. The reply carries the
                        // saved palette as JSON.
                        palettesWindow?.Build();
                        return "ok " + JsonSerializer.Serialize(saved);
                    case "apply":
                        // Lookup uses kind t[2] and the name from token 3 on. An unknown pair
                        // answers "err palette inconnue" without touching anything.
                        var apPal = Palettes.Find(t[2], PaletteName());
                        if (apPal is null)
                        {
                            return "err palette inconnue";
                        }
                        var apErr = ApplyPalette(apPal);
                        // ApplyPalette signals success with an empty string; any other text is
                        // passed back after "err".
                        return apErr.Length == 0 ? "ok" : "err " + apErr;
                    case "update":
                        // Remplace la palette sous le même nom par ce que l'éditeur
                        // sélectionne maintenant.
                        var upPal = Palettes.Find(t[2], PaletteName());
                        if (upPal is null)
                        {
                            return "err palette inconnue";
                        }
                        (var upCapture, var upFail) = CapturePalette(upPal.Kind, upPal.Name);
                        if (upCapture is null)
                        {
                            return "err " + upFail;
                        }
                        var upPals = JsonStore.Clone(Palettes);
                        // The replacement keeps the palette's position in the list, because it is
                        // written at the index found in the clone rather than removed and
                        // appended.
                        upPals.Palettes[upPals.Palettes.FindIndex(a => a.Kind == upPal.Kind && a.Name == upPal.Name)] = upCapture;
                        CommitPalettes(upPals);
                        // The reply ends with PaletteUses for the updated palette, which is what a
                        // caller checks after an update.
                        return "ok uses " + PaletteUses(upCapture);
                    case "delete":
                        var dePals = JsonStore.Clone(Palettes);
                        // RemoveAll returns how many palettes matched, and the reply reports that
                        // count. The set is committed even when the count is zero.
                        var dePruned = dePals.Palettes.RemoveAll(a => a.Kind == t[2] && a.Name == PaletteName());
                        CommitPalettes(dePals);
                        palettesWindow?.Build();
                        return "ok " + dePruned;
                    case "entry":
                        // EditGroups may return null, and a missing token 2 compares as null.
                        // Either way the reply is "err pas d'entrée".
                        var psel = EditGroups()?.FirstOrDefault(a => a.Group == t.ElementAtOrDefault(2));
                        return psel is null ? "err pas d'entrée" : "ok " + JsonSerializer.Serialize(psel);
                    case "window":
                        // Opens the palettes window through the same handler as the ribbon button,
                        // with this window as the sender.
                        OnPalettes(this, new RoutedEventArgs());
                        return "ok";
                    default:
                        return "err pal edit|rgb|pantilt|chan|save|apply|update|delete|entry|window";
                }

            case "select":
                {
                    // Checks are only added here, never cleared, so repeated "select" commands
                    // accumulate. "clear" is the way to start over.
                    loadingUi = true;
                    foreach (var id in t.Skip(1))
                    {
                        SetChecked(id, true);
                    }
                    loadingUi = false;
                    // Once all boxes are set, the parent checks are brought in line, the selection
                    // change is raised once, and the tree is expanded to show the selected items.
                    SyncParentChecks();
                    OnSelectionChanged();
                    ExpandSelectionInTree();
                    return "ok";
                }

            case "colorpart":
                {
                    var cp = parts.FirstOrDefault(p => p.Id == t.ElementAtOrDefault(1));
                    if (cp is null)
                    {
                        // An unknown part id answers with the list of valid ids joined by "|".
                        // This works as a discovery command too.
                        return "err colorpart " + string.Join("|", parts.Select(p => p.Id));
                    }
                    // Goes through the same handler as a click on the part. The reply lists all
                    // part ids so the caller can see the choices.
                    OnPartClicked(cp);
                    return "ok " + string.Join(" ", parts.Select(p => p.Id));
                }

            case "rgb":
                {
                    if (t.Length < 4)
                    {
                        return "err rgb <r> <g> <b>";
                    }
                    // Unlike "pal rgb", the sliders are set directly without raising loadingUi and
                    // without an explicit OnSceneSlider call.
                    RS.Value = int.Parse(t[1]);
                    GS.Value = int.Parse(t[2]);
                    BS.Value = int.Parse(t[3]);
                    return "ok";
                }

            case "ringfollow":
                RingFollowsFixture();
                return "ok";

            case "entry":
                {
                    var g = DisplayEntry();
                    if (g is null)
                    {
                        return "err aucune entrée";
                    }
                    return "ok " + JsonSerializer.Serialize(g);
                }

            case "clear":
                {
                    loadingUi = true;
                    // The keys are copied into a list first, because unchecking may change
                    // targetChecks while the loop runs. Every check is cleared under loadingUi
                    // before the selection change is raised once.
                    foreach (var id in targetChecks.Keys.ToList())
                    {
                        SetChecked(id, false);
                    }
                    loadingUi = false;
                    SyncParentChecks();
                    OnSelectionChanged();
                    return "ok";
                }

            case "mode":
                {
                    // "aim" or "zone" turns that toggle on and the other off. Any other word, or
                    // none, unchecks both.
                    var m = t.Length > 1 ? t[1].ToLowerInvariant() : "none";
                    AimToggle.IsChecked = m == "aim";
                    ZoneToggle.IsChecked = m == "zone";
                    return "ok";
                }

            case "aim":
                {
                    if (t.Length < 3)
                    {
                        return "err aim x y";
                    }
                    AimToggle.IsChecked = true;
                    // Le même chemin que le clic ou le drag.
                    AimSelectedAt(Num(1), Num(2), 0);
                    return "ok";
                }

            case "zone":
                {
                    if (t.Length < 2)
                    {
                        return "err zone begin|to|end";
                    }
                    switch (t[1].ToLowerInvariant())
                    {
                        case "begin":
                            ZoneToggle.IsChecked = true;
                            // The zone starts at the plan point (t[2], t[3]). The lambda converts
                            // a plan point to scaled screen pixels, or null when PlanToScreen
                            // gives none. 22 / simScale keeps the handle offset constant on
                            // screen; for example, at simScale 2 it is 11.
                            ZoneBegin(Num(2), Num(3), PlanToScreen(Num(2), Num(3)), (x, y) => PlanToScreen(x, y) is Point p2 ? new Point(p2.X * simScale, p2.Y * simScale) : null, 22 / simScale, 9);
                            ShowZoneShape();
                            return "ok";
                        case "to":
                            // Each "to" moves the free corner, redraws the shape and applies the
                            // zone live. Intermediate steps are visible the same way a drag shows
                            // them.
                            ZoneUpdate(Num(2), Num(3));
                            PlaceZoneShape();
                            ZoneLiveApply();
                            return "ok";
                        case "handle":
                            if (zone is not { } hz)
                            {
                                return "err pas de zone";
                            }
                            // The handle sits on the zone's local axis, 22 / simScale beyond edge
                            // B. It is converted back to plan coordinates, so a caller can aim at
                            // it with later commands.
                            var (hx, hy) = hz.ToPlan(0, -hz.B - 22 / simScale);
                            return string.Format(CultureInfo.InvariantCulture, "ok {0:0.###} {1:0.###}", hx, hy);
                        case "end":
                            // When ZoneEnd accepts the zone, the selected fixtures are aimed to
                            // cover it. Otherwise the shape is hidden and the simulation simply
                            // redrawn.
                            if (ZoneEnd())
                            {
                                ShowZoneShape();
                                AimCoverZone(zone!, false);
                            }
                            else
                            {
                                HideZoneShape();
                                RefreshSim();
                            }
                            return "ok";
                        default:
                            return "err zone begin|to|end";
                    }
                }

            case "traj":
                {
                    if (t.Length < 2)
                    {
                        return "err traj open|addkey|play|rewind|close";
                    }
                    switch (t[1].ToLowerInvariant())
                    {
                        case "open":
                            // Trajectories load only from TrajDir. The name is every token after
                            // "open", so "traj open my path" looks for "my path".
                            if (TrajDir is not { } trajDir)
                            {
                                return "err pas de dossier de trajectoires";
                            }
                            var trajFile = Trajectory.TryLoad(trajDir, string.Join(' ', t.Skip(2)));
                            if (trajFile is null)
                            {
                                return "err trajectoire introuvable";
                            }
                            EnterTrajectoryMode(trajFile);
                            return "ok";
                        case "addkey":
                            if (trajEditor is null)
                            {
                                return "err aucune trajectoire ouverte";
                            }
                            // A key is appended at the end. Its value is t[2] when given,
                            // otherwise 2.
                            trajEditor.AddKeyAtEnd(t.Length > 2 ? Num(2) : 2);
                            return "ok";
                        case "play":
                            // Play and rewind do nothing when no trajectory editor is open, yet
                            // still answer "ok".
                            trajEditor?.Play();
                            return "ok";
                        case "rewind":
                            trajEditor?.Rewind();
                            return "ok";
                        case "close":
                            // Closing needs the trajectory that was being edited; when none is
                            // recorded, it answers "ok" without doing anything.
                            if (editingTraj is { } original)
                            {
                                EndTrajectoryMode(original);
                            }
                            return "ok";
                        case "live":
                            LiveToggle.IsChecked = t.Length > 2 && t[2] == "1";
                            return "ok";
                        default:
                            return "err traj open|addkey|play|rewind|close";
                    }
                }

            case "mcp":
                {
                    // With no subcommand, "mcp" means "mcp open".
                    var sub = t.Length > 1 ? t[1].ToLowerInvariant() : "open";
                    if (sub == "open")
                    {
                        // OpenMcpWindow returns null when the license does not allow it, which is
                        // reported as "err licence".
                        return OpenMcpWindow() is null ? "err licence" : "ok";
                    }
                    if (mcpWindow is null)
                    {
                        return "err fenêtre fermée (mcp open)";
                    }
                    if (sub == "close")
                    {
                        mcpWindow.Close();
                        return "ok";
                    }
                    // Any other subcommand is forwarded with the whole token array to the window's
                    // own Automate.
                    return mcpWindow.Automate(t);
                }

            case "assistant":
                {
                    var sub = t.Length > 1 ? t[1].ToLowerInvariant() : "open";
                    if (sub == "open")
                    {
                        // Same pattern as "mcp": open can be refused by the license, and later
                        // subcommands need the window to exist.
                        return OpenAssistant() is null ? "err licence" : "ok";
                    }
                    if (assistantWindow is null)
                    {
                        return "err fenêtre fermée (assistant open)";
                    }
                    if (sub == "close")
                    {
                        assistantWindow.Close();
                        return "ok";
                    }
                    return assistantWindow.Automate(t);
                }

            case "aistream":
                {
                    var sub = t.Length > 1 ? t[1].ToLowerInvariant() : "open";
                    // The argument is every token after the subcommand, so it can be a path or a
                    // name with spaces.
                    var arg = t.Length > 2 ? string.Join(' ', t.Skip(2)) : "";
                    if (sub == "open")
                    {
                        // Par la même porte que le ruban, pour les tests comme pour les utilisateurs.
                        OnAiStream(this, new RoutedEventArgs());
                        // Success is judged by whether the handler left aiWindow set. The
                        // handler's result is not read.
                        return aiWindow is not null ? "ok" : "err";
                    }
                    if (aiWindow is null)
                    {
                        return "err fenetre fermee";
                    }
                    switch (sub)
                    {
                        case "audio":
                            // "audio" and "import" answer "started" rather than "ok", and the
                            // reply does not report how the call turned out.
                            aiWindow.SelectAudio(arg);
                            return "started";
                        case "request":
                            // La réponse est écrite dans un fichier : les tests regardent
                            // le fichier.
                            var rbody = aiWindow.RequestText();
                            if (rbody is null)
                            {
                                return "err " + aiWindow.StatusText;
                            }
                            // The request text is written to the path given as argument,
                            // overwriting any file there. The reply gives its length in
                            // characters.
                            File.WriteAllText(arg, rbody);
                            return "ok " + rbody.Length;
                        case "import":
                            aiWindow.Import(arg);
                            return "started";
                        case "add":
                            return aiWindow.AddScene() ? "ok" : "err rien a ajouter";
                        case "status":
                            // Newlines become " | " so the status fits the one-line reply.
                            return aiWindow.StatusText.Replace("\n", " | ");
                        case "close":
                            aiWindow.Close();
                            return "ok";
                        default:
                            return "err sous-commande";
                    }
                }

            case "view":
                // "3d" in any case selects the second view; anything else, or nothing, selects the
                // first.
                SimViewMode.SelectedIndex = t.Length > 1 && t[1].Equals("3d", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                return "ok";

            case "uimode":
                if (t.Length > 1 && t[1].Equals("simple", StringComparison.OrdinalIgnoreCase))
                {
                    // Both modes are applied without remembering them. The reply reports
                    // simpleMode afterwards, so "uimode" alone just reads the current state.
                    SelectScreenMode("essential", false);
                }
                else if (t.Length > 1 && t[1].Equals("full", StringComparison.OrdinalIgnoreCase))
                {
                    SelectScreenMode("all", false);
                }
                return simpleMode ? "simple" : "full";

            case "screenmode":
                // `status` ne change rien : il répond l'état courant.
                if (t.Length > 1 && t[1] != "status")
                {
                    // The mode name is lowercased before use. It is remembered only when the third
                    // token is exactly "remember".
                    SelectScreenMode(t[1].ToLowerInvariant(), t.Length > 2 && t[2] == "remember");
                }
                return ScreenMode;

            case "custommode":
                return RunCustomModeAutomation(t);

            case "pause":
                if (engine is not null)
                {
                    // Pause only sets the engine flag; "jump" is the case that clears it again.
                    // Without an engine it still answers "ok".
                    engine.Paused = true;
                }
                return "ok";

            case "floatsim":
                {
                    // Ouvrir la simulation dans une fenêtre détachée.
                    var w = t.Length > 1 ? Num(1) : 1100;
                    var h = t.Length > 2 ? Num(2) : 800;
                    // Floats the simulation only when it is not already floating. The window is
                    // 1100×800 unless the size is given; for example, "floatsim 900 600" opens it
                    // at 900×600 at (20, 20).
                    if (!floatingPanels.ContainsKey("sim"))
                    {
                        // Picks the first slot currently assigned to the "sim" panel, so the float
                        // knows which docked slot it leaves.
                        var slot = slotAssign.First(a => a.Value == "sim").Key;
                        FloatPanel(slot, "sim", new FloatState { Panel = "sim", X = 20, Y = 20, W = w, H = h });
                    }
                    return "ok";
                }

            case "record":
                return AutomateRecord(t);

            case "shot":
            case "shotwin":
                {
                    if (t.Length < 2)
                    {
                        return "err shot <fichier.png>";
                    }
                    // Le chemin peut contenir des espaces : tout le reste de la ligne.
                    var rest = string.Join(' ', t.Skip(1));
                    // shotwin rend la fenêtre entière, shot le panneau de simulation.
                    var basisS = t[0].Equals("shotwin", StringComparison.OrdinalIgnoreCase)
                        ? (Content as FrameworkElement ?? PanelSim)
                        : PanelSim;
                    var basis = basisS;
                    // Layout is updated before reading ActualWidth and ActualHeight, so the size
                    // reflects pending changes. Each dimension is at least 1 pixel, because
                    // RenderTargetBitmap needs a positive size.
                    basis.UpdateLayout();
                    var w = (int)Math.Max(1, basis.ActualWidth);
                    var h = (int)Math.Max(1, basis.ActualHeight);
                    // The capture is made at 96 dpi, so one device-independent unit is one pixel.
                    // A 640×480 panel gives a 640×480 PNG, whatever the screen scaling.
                    var shotwrap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                    shotwrap.Render(basis);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(shotwrap));
                    using var fs = File.Create(rest);
                    enc.Save(fs);
                    return $"ok {w}x{h}";
                }

            case "help":
                {
                    var sub = t.Length > 1 ? t[1].ToLowerInvariant() : "";
                    if (sub == "topic")
                    {
                        var part = string.Join(' ', t.Skip(2));
                        // Windows are ordered with this main window last, so a child window whose
                        // title ends with the same text wins over the main window.
                        var window = System.Windows.Application.Current.Windows.OfType<Window>()
                            .OrderBy(w => w == this ? 1 : 0)
                            .FirstOrDefault(w => w.Title.EndsWith(part, StringComparison.OrdinalIgnoreCase));
                        // The reply gives the help topic that window maps to, which is the topic
                        // F1 would open.
                        return window is null ? "err fenetre absente" : "ok " + Help.TopicFor(window);
                    }
                    if (sub == "close")
                    {
                        // The window list is copied first, because closing a window removes it
                        // from Application.Windows.
                        System.Windows.Application.Current.Windows.OfType<HelpWindow>().ToList().ForEach(w => w.Close());
                        return "ok";
                    }
                    if (sub == "search")
                    {
                        // Opens the help window with no topic, then searches in the first help
                        // window found. The reply carries that window's search result.
                        Help.Open(null);
                        var help = System.Windows.Application.Current.Windows.OfType<HelpWindow>().First();
                        return "ok " + help.SearchFor(string.Join(' ', t.Skip(2)));
                    }
                    // Any other word is passed as the topic to open; "help" alone opens with no
                    // topic.
                    Help.Open(t.Length > 1 ? t[1] : null);
                    return "ok";
                }

            case "undo":
            case "redo":
            case "history":
                // The command word is passed as is, lowercased, and AutomateUndo tells undo, redo
                // and history apart.
                return AutomateUndo(t[0].ToLowerInvariant());

            case "steps":
                // Each step is written as "id#name:trackCount:itemCount", with steps joined by "
                // || ". This gives a compact fingerprint of the show's structure.
                return string.Join(" || ", show.Steps.Select(s => s.Id + "#" + s.Name + ":" + s.Tracks.Count + ":" + s.Tracks.Sum(a => a.Items.Count)));

            case "venue":
                if (t.Length < 2)
                {
                    return "err venue <fichier .venue.json>";
                }
                // The venue path is every token after the command. The reply adds " *" when the
                // show has unsaved changes afterwards.
                SwitchVenue(string.Join(' ', t.Skip(1)));
                return "ok " + patch?.Venue.Name + (dirty ? " *" : "");

            case "menu":
                {
                    // Ouvre un sous-menu comme le ferait un clic.
                    if (t.Length < 3 || !int.TryParse(t[1], out var top) || !int.TryParse(t[2], out var entry))
                    {
                        return "err menu <top> <entry>";
                    }
                    var mn = FirstMenu(this);
                    if (mn is null)
                    {
                        return "err pas de menu";
                    }
                    // Indices count MenuItem children only, so separators and other items in the
                    // menu do not shift them.
                    var roots = mn.Items.OfType<MenuItem>().ToList();
                    if (top < 0 || top >= roots.Count)
                    {
                        return "err menu absent";
                    }
                    var children = roots[top].Items.OfType<MenuItem>().ToList();
                    if (entry < 0 || entry >= children.Count)
                    {
                        return "err entree absente";
                    }
                    var sm = children[entry];
                    // The submenu is opened later on the dispatcher, so the reply returns before
                    // it appears. The reply gives the entry's header, or "?" when the header is
                    // not a plain string.
                    Dispatcher.BeginInvoke(new Action(() => sm.IsSubmenuOpen = true));
                    return "ok " + (sm.Header as string ?? "?");
                }

            case "showmode":
                // Queued on the dispatcher, so "ok" only means the show-mode handler has been
                // scheduled.
                Dispatcher.BeginInvoke(new Action(() => OnShowMode(this, new RoutedEventArgs())));
                return "ok";

            case "playerexport":
                // Also queued: the export handler runs after this reply, as if the menu entry had
                // been clicked.
                Dispatcher.BeginInvoke(new Action(() => OnPlayerExport(this, new RoutedEventArgs())));
                return "ok";

            case "plugsample":
                {
                    // Les états d'attribution déclarés pour la preuve : c'est la commande
                    // qui les branche sur le conducteur.
                    if (!App.Studio || showWindow is null)
                    {
                        return "err studio + conducteur requis";
                    }
                    // Each tuple is a name and two nullable flags. The show window calls
                    // PlugStates whenever it needs them, and from then on gets this fixed list.
                    var sample = new List<(string, bool?, bool?)> { ("Façade", true, true), ("Jardin", true, true), ("Arbres", false, true), ("Fontaine", null, null), ("Enseigne", null, false) };
                    showWindow.PlugStates = () => sample;
                    return "ok";
                }

            case "showsize":
                if (showWindow is null || t.Length < 3)
                {
                    return "err conducteur + taille requis";
                }
                // Width and height are read with Num, so they accept decimals.
                showWindow.Width = Num(1);
                showWindow.Height = Num(2);
                return "ok";

            case "showfit":
                if (showWindow is null)
                {
                    return "err conducteur requis";
                }
                showWindow.FitToContent();
                // The reply gives the size after fitting, rounded to whole units.
                return $"ok {showWindow.Width:0}x{showWindow.Height:0}";

            case "mini":
                // Only "on" enables the mini layout; any other value or none disables it. Nothing
                // happens when no show window is open.
                showWindow?.SetMini(t.Length > 1 && t[1] == "on");
                return "ok";

            case "go":
                if (engine is null)
                {
                    return "err pas de moteur";
                }
                // When GoAllowed refuses, the command answers "wait" and does not advance,
                // matching the reply of "goallowed".
                if (!GoAllowed(engine, show))
                {
                    return "wait";
                }
                engine.Go();
                return "ok";

            case "goallowed":
                {
                    var goEngine = engine;
                    // Read-only twin of "go": the same test, with no engine also counting as
                    // "wait".
                    return goEngine is null || !GoAllowed(goEngine, show) ? "wait" : "ok";
                }

            case "volume":
                {
                    if (t.Length < 2 || !double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var volume))
                    {
                        return "err volume <0-100>";
                    }
                    // Both channel sliders get the same value, clamped to 0–100; for example,
                    // "volume 150" sets both to 100.
                    AVolL.Value = AVolR.Value = Math.Clamp(volume, 0, 100);
                    return "ok";
                }

            case "speechfeed":
                {
                    if (speechCue is null || t.Length < 2)
                    {
                        return "err speechfeed <wav>";
                    }
                    // The WAV is read as mono samples with its rate. The rate is handed to the
                    // speech cue as its external rate before processing starts.
                    var (rate, pcm) = ReadWavMono(string.Join(' ', t.Skip(1)));
                    speechCue.ExternalRate = rate;
                    // The cue is copied to a local so the background task keeps that same object
                    // even if the field changes. The reply gives the clip's length; for example,
                    // 48,000 samples at 16,000 Hz gives "ok 3.0 s".
                    var cue = speechCue;
                    _ = Task.Run(() => cue.ProcessClip(pcm, rate));
                    return string.Format(CultureInfo.InvariantCulture, "ok {0:0.0} s", pcm.Length / (double)rate);
                }

            case "monitorsreload":
                callboardServer?.ReloadMonitors();
                return "ok";

            case "prompteragain":
                callboardServer?.PrompterSayAgain();
                return "ok";

            case "prompter":
                {
                    // Without a callboard server the state falls back to (0, 0, false), so the
                    // reply reads ecran=1/0.
                    var (screen, total, black) = callboardServer?.PrompterState ?? (0, 0, false);
                    // The screen index is shown 1-based. lecture and ecoute are 1/0 flags, and
                    // taux is 0 when the voice prompter is not running.
                    return $"ok ecran={screen + 1}/{total} noir={(black ? 1 : 0)} lecture={(prompterVoice?.Saying == true ? 1 : 0)} " +
                        $"ecoute={(prompterVoice is null ? 0 : 1)} taux={prompterVoice?.SampleRate ?? 0} entendu={prompterVoice?.Heard}";
                }

            case "prompterfeed":
                {
                    // La reconnaissance se teste sans micro : le fichier est décodé au taux
                    // du recognizer, suivi de deux secondes de silence.
                    if (prompterVoice is not { } pvf || t.Length < 2)
                    {
                        return "err prompterfeed <fichier> (prompteur à la voix arrêté)";
                    }
                    // MediaFoundationReader decodes the file, so any format Media Foundation can
                    // read is accepted.
                    using var preader = new MediaFoundationReader(string.Join(' ', t.Skip(1)));
                    ISampleProvider pchain = preader.ToSampleProvider();
                    // Stereo is folded to mono before resampling, because the recognizer is fed a
                    // single channel.
                    if (pchain.WaveFormat.Channels == 2)
                    {
                        pchain = new StereoToMonoSampleProvider(pchain);
                    }
                    // Resamples to the recognizer's own rate, so the samples match what the live
                    // microphone path delivers.
                    var presampled = new WdlResamplingSampleProvider(pchain, pvf.SampleRate);
                    var ppcm = new List<short>();
                    var pbuf = new float[4096];
                    int pr;
                    while ((pr = presampled.Read(pbuf, 0, pbuf.Length)) > 0)
                    {
                        for (var i = 0; i < pr; i++)
                        {
                            // Each float sample in -1..1 is scaled to 16-bit and clamped; for
                            // example, 0.5 becomes 16383, and 1.2 is held at 32767.
                            ppcm.Add((short)Math.Clamp(pbuf[i] * 32767f, -32768f, 32767f));
                        }
                    }
                    // SampleRate * 2 zero samples add two seconds of silence; at 16,000 Hz that is
                    // 32,000 samples. The silence comes after the speech.
                    ppcm.AddRange(new short[pvf.SampleRate * 2]);
                    var px = ppcm.ToArray();
                    var prate = pvf.SampleRate;
                    // Recognition runs on a background task with local copies of the samples and
                    // rate. The reply reports the fed length, silence included.
                    _ = Task.Run(() => pvf.ProcessClip(px, prate));
                    return string.Format(CultureInfo.InvariantCulture, "ok {0:0.0} s", px.Length / (double)prate);
                }

            case "jump":
                {
                    if (engine is null || t.Length < 2 || !int.TryParse(t[1], out var jumpTo))
                    {
                        return "err jump <index>";
                    }
                    // Jumping also clears Paused, so playback resumes from the chosen step even
                    // after "pause".
                    engine.JumpTo(jumpTo);
                    engine.Paused = false;
                    return "ok";
                }

            case "step":
                // Replies -1 when there is no engine.
                return "ok " + (engine?.Snapshot().CurrentStep ?? -1);

            case "scene":
                // scene <index> : le rappel direct d'un bouton, sans la souris.
                if (t.Length < 2 || !int.TryParse(t[1], out var si) || si < 0 || si >= StepList.Items.Count)
                {
                    return "err scene <index>";
                }
                StepList.SelectedIndex = si;
                // Scrolls the chosen step into view, as a click would leave it visible.
                StepList.ScrollIntoView(StepList.SelectedItem!);
                return "ok";

            case "position":
                {
                    if (engine is null)
                    {
                        return "err pas de moteur";
                    }
                    var snap = engine.Snapshot();
                    // The reply gives step index, seconds into the step with two decimals, and
                    // "paused" or "playing", all with invariant formatting.
                    return string.Format(CultureInfo.InvariantCulture, "ok {0} {1:0.00} {2}", snap.CurrentStep, snap.SecondsInStep, snap.Paused ? "paused" : "playing");
                }

            case "dmx":
                {
                    if (engine is null || t.Length < 3 || !int.TryParse(t[1], out var du) || !int.TryParse(t[2], out var dc))
                    {
                        return "err dmx <univers> <canal>";
                    }
                    // Universe and channel are typed 1-based and passed 0-based; for example, "dmx
                    // 1 1" reads Peek(0, 0).
                    return "ok " + engine.Peek(du - 1, dc - 1);
                }

            case "blackout":
                // 1 only when a snapshot reports blackout; no engine reads as 0.
                return "ok " + (engine?.Snapshot().Blackout == true ? 1 : 0);

            case "dynfxdialog":
                {
                    // La fenêtre de l'effet dynamique du premier bloc de la scène.
                    var it = Selected?.Tracks.SelectMany(a => a.Items).FirstOrDefault(a => a.Content.Kind == ContentKind.DynamicFx);
                    if (it is null)
                    {
                        return "err pas d'effet dynamique dans la scène";
                    }
                    // The dialog opens later on the dispatcher, so the reply does not wait for it.
                    Dispatcher.BeginInvoke(new Action(() => OpenDynFxDialog(it)));
                    return "ok";
                }

            case "pixdialog":
                {
                    var it = Selected?.Tracks.SelectMany(a => a.Items).FirstOrDefault(a => a.Content.Kind == ContentKind.PixelMapping);
                    // Pixel mapping also needs a patch; without one, the same "err" text is
                    // returned as when no block is found.
                    if (it is null || patch is null)
                    {
                        return "err pas de pixel mapping dans la scène";
                    }
                    Dispatcher.BeginInvoke(new Action(() => OpenPixelMappingDialog(it)));
                    return "ok";
                }

            case "library":
                {
                    // library [search <texte> | import <fichier> | update <url> | count | edit | editor]
                    if (patch is null)
                    {
                        return "err pas de salle";
                    }
                    // The library folder comes from the current venue and VenueDir, which is why a
                    // venue must be loaded first.
                    var libDir = LibraryDirFor(patch.Venue, VenueDir);
                    var sub = t.Length > 1 ? t[1] : "";
                    var rest = string.Join(' ', t.Skip(2));
                    switch (sub)
                    {
                        case "":
                            OnFixtureLibrary(this, new RoutedEventArgs());
                            return "ok";
                        case "count":
                            var defs = FixtureLibrary.Scan(libDir);
                            // Counts visible and hidden definitions, then breaks the visible ones
                            // down by source as "source count" pairs.
                            return $"ok {defs.Count(a => !a.Hidden)} visibles, {defs.Count(a => a.Hidden)} masquées, {string.Join(", ", defs.Where(a => !a.Hidden).GroupBy(a => a.Source).Select(a => $"{a.Key} {a.Count()}"))}";
                        case "search":
                            // Searching goes through the open library window, so "library" with no
                            // subcommand must have opened it first.
                            return libraryWindow is null ? "err bibliothèque fermée" : libraryWindow.Search(rest);
                        case "import":
                            // The file is imported into the library folder, definitions are
                            // reloaded, and the imported file is loaded again for its key and mode
                            // names. Warnings are appended when there are any.
                            var (dest, warnings) = FixtureLibraryWindow.ImportFile(libDir, rest);
                            ReloadDefinitions();
                            var def = QlcFixtureDef.Load(dest);
                            return $"ok {def.Key} · {def.Modes.Count} mode(s) · {string.Join(" / ", def.Modes.Select(a => a.Name))}{(warnings.Count > 0 ? " · " + string.Join(" | ", warnings) : "")}";
                        case "update":
                            // La même chaîne que le bouton. L'URL explicite est un raccourci
                            // pour les tests ; sinon l'adresse publiée par défaut.
                            var url = rest.Length > 0 ? rest : FixtureLibraryWindow.UpdateUrl;
                            var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                            try
                            {
                                // Task.Run keeps the update off the calling thread's
                                // synchronisation context. GetResult then blocks this command
                                // until the update finishes, so the reply can report the counts.
                                var result = Task.Run(() => FixtureLibrary.UpdateAsync(http, url, libDir)).GetAwaiter().GetResult();
                                ReloadDefinitions();
                                // The counts read as published, then added (+), updated (~),
                                // unchanged (=) and removed (-), followed by the number of errors.
                                return $"ok {result.Listed} publiées, +{result.Added} ~{result.Updated} ={result.Unchanged} -{result.Removed}, erreurs {result.Errors.Count}";
                            }
                            finally { http.Dispose(); }
                        case "edit":
                            // "new" opens an empty editor. Otherwise the last scanned definition
                            // with that key is used, so a later duplicate wins over an earlier
                            // one.
                            var edited = rest == "new" ? null : FixtureLibrary.Scan(libDir).LastOrDefault(a => a.Key == rest);
                            if (rest != "new" && edited is null)
                            {
                                return "err définition inconnue";
                            }
                            Dispatcher.BeginInvoke(new Action(() => OpenFixtureEditor(libDir, edited)));
                            return "ok";
                        case "editor":
                            var editor = System.Windows.Application.Current.Windows
                                .OfType<FixtureEditorWindow>().FirstOrDefault();
                            // The tokens after "editor" are forwarded to the first open fixture
                            // editor's own Automate.
                            return editor is null ? "err éditeur fermé" : editor.Automate(t.Skip(2).ToArray());
                        default:
                            return "err library [search|count|import|update|edit|editor]";
                    }
                }

            case "closewin":
                {
                    // closewin <titre> : ferme la fenêtre dont le titre se termine ainsi.
                    var cw = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(a => a.Title.EndsWith(t[1], StringComparison.OrdinalIgnoreCase));
                    if (cw is null)
                    {
                        return "err fenetre absente";
                    }
                    Dispatcher.BeginInvoke(new Action(() => cw.Close()));
                    return "ok";
                }

            case "elshot":
            case "winshotc":
                {
                    // Argument order is scale, name, then file path. The path is every token from
                    // index 3 on.
                    if (t.Length < 4 || !double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var agrandi))
                    {
                        return "err " + t[0] + " <echelle> <nom> <fichier.png>";
                    }
                    FrameworkElement? cca;
                    Brush? fond;
                    var tel = SizeToContent.Manual;
                    if (t[0].Equals("winshotc", StringComparison.OrdinalIgnoreCase))
                    {
                        // winshotc takes the last matching window. Its first visual child is
                        // preferred over Content, so the window's own template and chrome are
                        // included.
                        var mfenetre = System.Windows.Application.Current.Windows.OfType<Window>().LastOrDefault(a => a.Title.EndsWith(t[2], StringComparison.OrdinalIgnoreCase));
                        cca = mfenetre is not null && VisualTreeHelper.GetChildrenCount(mfenetre) > 0
                            ? VisualTreeHelper.GetChild(mfenetre, 0) as FrameworkElement ?? mfenetre.Content as FrameworkElement
                            : mfenetre?.Content as FrameworkElement;
                        // The window's SizeToContent and background are kept, because the measure
                        // step below and the opaque fill depend on them.
                        tel = mfenetre?.SizeToContent ?? SizeToContent.Manual;
                        fond = mfenetre?.Background;
                    }
                    else
                    {
                        // elshot looks up a named element of this window, and uses this window's
                        // background for the fill.
                        cca = FindName(t[2]) as FrameworkElement;
                        fond = Background;
                    }
                    if (cca is null)
                    {
                        return "err absent";
                    }
                    cca.UpdateLayout();
                    // La largeur vient du conteneur : ne pas mesurer à largeur infinie,
                    // le texte des cartes se réorganiserait autrement.
                    var cw = (int)Math.Max(1, cca.ActualWidth);
                    var ch = (int)Math.Max(1, cca.ActualHeight);
                    if (t[0].Equals("winshotc", StringComparison.OrdinalIgnoreCase) && tel != SizeToContent.Manual)
                    {
                        // Only self-sizing windows are re-measured, at their current width and
                        // unlimited height. When the content wants more than one unit beyond the
                        // current height, it is arranged at that taller size so nothing is cut
                        // off.
                        cca.Measure(new Size(cw, double.PositiveInfinity));
                        if (cca.DesiredSize.Height > ch + 1)
                        {
                            ch = (int)Math.Ceiling(cca.DesiredSize.Height);
                            cca.Arrange(new Rect(0, 0, cw, ch));
                        }
                    }
                    if (t[0].Equals("winshotc", StringComparison.OrdinalIgnoreCase))
                    {
                        var box = VisualTreeHelper.GetDescendantBounds(cca);
                        if (!box.IsEmpty)
                        {
                            // Content that draws past the element's bounds widens the capture,
                            // capped at 1.5 times the laid-out size. For example, width 400 with
                            // content reaching 700 gives min(600, max(400, 700)) = 600.
                            cw = (int)Math.Min(cw * 1.5, Math.Max(cw, Math.Ceiling(box.Right)));
                            ch = (int)Math.Min(ch * 1.5, Math.Max(ch, Math.Ceiling(box.Bottom)));
                        }
                    }
                    // Pixel size and dpi are both multiplied by the scale, so drawing stays in
                    // device-independent units. For example, scale 2 on 400×300 gives an 800×600
                    // PNG at 192 dpi.
                    var zoom = new RenderTargetBitmap((int)(cw * agrandi), (int)(ch * agrandi), 96 * agrandi, 96 * agrandi, PixelFormats.Pbgra32);
                    var avis = new DrawingVisual();
                    using (var dc = avis.RenderOpen())
                    {
                        // Fond opaque d'abord : RenderTargetBitmap rend transparent.
                        dc.DrawRectangle(fond ?? Brushes.Black, null, new Rect(0, 0, cw, ch));
                        dc.DrawRectangle(ExactBrush(cca, cw, ch), null, new Rect(0, 0, cw, ch));
                    }
                    zoom.Render(avis);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(zoom));
                    // The file path is every token from index 3 on. An existing file is
                    // overwritten.
                    using var fs = File.Create(string.Join(' ', t.Skip(3)));
                    enc.Save(fs);
                    return $"ok {zoom.PixelWidth}x{zoom.PixelHeight}";
                }

            case "openshow":
                // The path is every token after the command. The reply carries the window title,
                // which reflects the opened show.
                OpenShowFile(string.Join(' ', t.Skip(1)));
                return "ok " + Title;

            case "elbounds":
                {
                    // Le rectangle qui réunit les éléments nommés visibles, dans la fenêtre.
                    if (Content is not FrameworkElement root)
                    {
                        return "err";
                    }
                    // Starts from Rect.Empty, so the first union simply takes that element's
                    // rectangle.
                    var bounds = Rect.Empty;
                    foreach (var name in t.Skip(1))
                    {
                        // Names that are missing, not framework elements or not visible are
                        // skipped. If none remain, the reply is "err absent".
                        if (FindName(name) is FrameworkElement el && el.IsVisible)
                        {
                            // Each element's own rectangle is mapped into the coordinates of the
                            // window's root content before being added.
                            bounds.Union(el.TransformToAncestor(root).TransformBounds(new Rect(0, 0, el.ActualWidth, el.ActualHeight)));
                        }
                    }
                    return !bounds.IsEmpty
                        ? FormattableString.Invariant($"ok {bounds.X:0} {bounds.Y:0} {bounds.Width:0} {bounds.Height:0}")
                        : "err absent";
                }

            case "itemdialog":
                {
                    // itemdialog <type> [rang] : la fenêtre d'un bloc de la scène choisie.
                    var index = t.Length > 2 && int.TryParse(t[2], out var n) ? n : 0;
                    var st = Selected;
                    // The kind is compared to the enum name without regard to case, so
                    // "pixelmapping" matches PixelMapping.
                    var item = st?.Tracks.SelectMany(a => a.Items).Where(a => a.Content.Kind.ToString().Equals(t.ElementAtOrDefault(1), StringComparison.OrdinalIgnoreCase)).Skip(index).FirstOrDefault();
                    if (st is null || item is null)
                    {
                        return "err bloc absent";
                    }
                    // The dialog is queued on the dispatcher with the step and block captured now.
                    Dispatcher.BeginInvoke(new Action(() => OpenItemDialog(st, item)));
                    return "ok";
                }

            case "closewins":
                {
                    // Ferme les autres fenêtres sans sauvegarder leur état.
                    foreach (var w in System.Windows.Application.Current.Windows.OfType<Window>().Where(a => a != this).ToList())
                    {
                        try { w.Close(); }
                        catch { }
                    }
                    return "ok";
                }

            case "wins":
                // Lists every open window as "title:widthxheight", with sizes truncated to whole
                // units.
                return "ok " + string.Join(" | ", System.Windows.Application.Current.Windows.OfType<Window>().Select(a => a.Title + ":" + (int)a.ActualWidth + "x" + (int)a.ActualHeight));

            case "winshot":
            case "winshotx":
                {
                    var scale = 1.0;
                    if (t[0].Equals("winshotx", StringComparison.OrdinalIgnoreCase))
                    {
                        // winshotx takes a scale first, clamped to 0.25–4. Dropping that token
                        // lets the rest be parsed exactly like winshot.
                        if (t.Length < 4 || !double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
                        {
                            return "err winshotx <echelle> <titre> <fichier.png>";
                        }
                        scale = Math.Clamp(scale, 0.25, 4);
                        t = t.Skip(1).ToArray();
                    }
                    if (t.Length < 3)
                    {
                        return "err winshot <titre> <fichier.png>";
                    }
                    // Like "help topic", the main window is sorted last, so a child window with
                    // the same title ending is preferred.
                    var win = System.Windows.Application.Current.Windows.OfType<Window>().OrderBy(w => w == this ? 1 : 0).FirstOrDefault(a => a.Title.EndsWith(t[1], StringComparison.OrdinalIgnoreCase));
                    if (win?.Content is not FrameworkElement fw)
                    {
                        return "err fenetre absente";
                    }
                    fw.UpdateLayout();
                    var mw = (int)Math.Max(1, fw.ActualWidth);
                    var mh = (int)Math.Max(1, fw.ActualHeight);
                    // Only the window's Content is captured, without its frame. The size and dpi
                    // are scaled as in winshotc.
                    var rtb = new RenderTargetBitmap((int)(mw * scale), (int)(mh * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        // Fond opaque d'abord : RenderTargetBitmap rend transparent.
                        dc.DrawRectangle(win.Background ?? Brushes.Black, null, new Rect(0, 0, mw, mh));
                        dc.DrawRectangle(ExactBrush(fw, mw, mh), null, new Rect(0, 0, mw, mh));
                    }
                    rtb.Render(dv);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    // The file path is every token after the title.
                    using var fs = File.Create(string.Join(' ', t.Skip(2)));
                    enc.Save(fs);
                    return $"ok {rtb.PixelWidth}x{rtb.PixelHeight}";
                }

            case "tc":
                {
                    // tc follow [off] | feed <s> | start <scène> <s|none> | mtc <h> <m> <s> <f>
                    switch (t.Length > 1 ? t[1] : "state")
                    {
                        case "follow":
                            if (t.Length > 2 && t[2] == "off")
                            {
                                StopTimecode();
                                return "ok";
                            }
                            // Following always switches the source to MTC first. StartTimecode
                            // reports failure as a non-empty text.
                            keySettings.TcSource = "mtc";
                            var tcErr = StartTimecode();
                            return tcErr.Length != 0 ? "err " + tcErr : "ok";
                        case "feed":
                            // Feeds a timecode given in seconds at 25 frames per second, as if it
                            // had been received.
                            ReceiveTimecode(Num(2), 25);
                            return "ok";
                        case "start":
                            // Sets or clears the timecode start of the step at index t[2]; "none"
                            // removes it.
                            show.Steps[int.Parse(t[2])].TcStart = t[3] == "none" ? null : Num(3);
                            return "ok";
                        case "mtc":
                            // The given hours, minutes, seconds and frames at 25 fps are encoded
                            // to MIDI quarter frames. Each one goes through OnMidiQuarterFrame,
                            // the same entry as real MIDI input.
                            foreach (var qf in MtcDecoder.Encode(new Timecode(int.Parse(t[2]), int.Parse(t[3]), int.Parse(t[4]), int.Parse(t[5]), 25)))
                            {
                                OnMidiQuarterFrame(qf);
                            }
                            return "ok";
                        default:
                            // With no subcommand, the reply is the state: following as 1/0, then
                            // the current and last timecode in seconds.
                            return string.Format(CultureInfo.InvariantCulture, "ok following={0} now={1:0.00} last={2:0.00}", TimecodeFollowing ? 1 : 0, TimecodeNow, TimecodeLast);
                    }
                }

            case "s2l":
                {
                    // Son vers lumière : on|off|group|mode|depth|autogo|tap|beat, sinon l'état.
                    switch (t.Length > 1 ? t[1] : "state")
                    {
                        case "on":
                            // Starting reports failure as a non-empty text, returned after "err".
                            var s2lErr = StartSoundToLight();
                            return s2lErr.Length != 0 ? "err " + s2lErr : "ok";
                        case "off":
                            StopSoundToLight();
                            return "ok";
                        case "group":
                            // Changing the group or the mode reapplies the target at once; depth
                            // and auto-go only update the settings.
                            keySettings.S2lGroup = string.Join(' ', t.Skip(2));
                            ApplyS2lTarget();
                            return "ok";
                        case "mode":
                            keySettings.S2lMode = t[2];
                            ApplyS2lTarget();
                            return "ok";
                        case "depth":
                            keySettings.S2lDepth = Num(2);
                            return "ok";
                        case "autogo":
                            keySettings.S2lAutoGoBeats = int.Parse(t[2]);
                            return "ok";
                        case "tap":
                            TapTempo();
                            return "ok";
                        case "beat":
                            // Injects an audio onset at the current tempo time, so beat detection
                            // can be driven without sound input.
                            Tempo.AudioOnset(TempoNow, 0);
                            return "ok";
                        default:
                            // The state shows on as 1/0, BPM, tempo source, envelope and the
                            // engine's modulation. The modulation reads 1 when there is no engine.
                            return string.Format(CultureInfo.InvariantCulture, "ok on={0} bpm={1:0.#} src={2} env={3:0.00} mod={4:0.00}",
                                SoundToLightOn ? 1 : 0, Tempo.Bpm, Tempo.Source, S2lEnvelope, engine?.Modulation ?? 1f);
                    }
                }

            case "visualizer":
                {
                    // Only "on" starts the visualizer, and a start failure is returned after
                    // "err". Any other word, or none, stops it.
                    if (t.Length > 1 && t[1] == "on")
                    {
                        var verr = StartVisualizer();
                        return verr.Length == 0 ? "ok" : "err " + verr;
                    }
                    StopVisualizer();
                    return "ok";
                }

            case "simdmx":
                {
                    // La simulation lit les octets que le moteur vient d'émettre.
                    if (t.Length < 3 || !int.TryParse(t[1], out var su) || !int.TryParse(t[2], out var sc))
                    {
                        return "err simdmx <univers> <canal>";
                    }
                    // The simulation is refreshed first, so the peek reads the latest engine
                    // output. Channel numbers are 1-based, as in "dmx".
                    RefreshSim();
                    return "ok " + SimPeek(su - 1, sc - 1);
                }

            case "live":
                // 1 only when an engine exists and its output is enabled.
                return "ok " + (engine?.OutputEnabled == true ? 1 : 0);

            case "midiin":
                {
                    // statut hexa (par ex. 90), canal 1-16, puis données 0-127.
                    if (t.Length < 6)
                    {
                        return "err midiin <appareil> <statut> <canal> <d1> <d2>";
                    }
                    // The hex status keeps only its high nibble, and the channel is given
                    // separately, 1–16. For example, "midiin pad 9F 3 60 100" becomes status 0x90
                    // on channel index 2.
                    OnMidi(t[1], new MidiEvent(Convert.ToInt32(t[2], 16) & 0xF0, int.Parse(t[3]) - 1, int.Parse(t[4]), int.Parse(t[5])));
                    return "ok";
                }

            case "midilearn":
                {
                    // The index must refer to an existing MIDI mapping; learning then waits for
                    // the next MIDI event for that mapping.
                    if (t.Length < 2 || !int.TryParse(t[1], out var mli) || mli < 0 || mli >= keySettings.MidiMappings.Count)
                    {
                        return "err midilearn <index>";
                    }
                    BeginMidiLearn(keySettings.MidiMappings[mli]);
                    return "ok";
                }

            case "midimap":
                if (t.Length < 2 || !int.TryParse(t[1], out var mapi) || mapi < 0 || mapi >= keySettings.MidiMappings.Count)
                {
                    return "err midimap <index>";
                }
                // The reply shows the control text of that mapping, so a caller can check what
                // "midilearn" captured.
                return "ok " + keySettings.MidiMappings[mapi].ControlText;

            case "quality":
                // A missing or non-numeric level is passed as 0.
                SetSim3DQuality(t.Length > 1 && int.TryParse(t[1], out var quality) ? quality : 0);
                return "ok";

            case "stats":
                // Timings and counts from the 3D view and the simulation loop. Every 3D field
                // reads 0 when no 3D view exists.
                return string.Format(CultureInfo.InvariantCulture,
                    "ok build={0:0.0} apply={1:0.00} models={2} quality={3} rate={4:0.0}/s uimax={5:0.0} data={6:0.00} d2={7:0.00} d3={8:0.00}",
                    sim3d?.LastBeamBuildMs ?? 0, sim3d?.LastBeamApplyMs ?? 0, sim3d?.LastBeamModels ?? 0, sim3d?.Quality ?? 0,
                    simRateLast, simUiMaxLast, simDataLast, sim2DLast, sim3DLast);

            case "eye":
                if (sim3d is null || t.Length < 7)
                {
                    return "err eye ex ey ez tx ty tz";
                }
                // Six numbers: eye position, then target point. The beams are redrawn before the
                // simulation refresh so the new view is shown whole.
                sim3d.LookFrom(Num(1), Num(2), Num(3), Num(4), Num(5), Num(6));
                RedrawGpuBeams();
                RefreshSim();
                return "ok";

            case "zoom":
                if (sim3d is null || t.Length < 2)
                {
                    return "err zoom <factor>";
                }
                // Zooms the 3D view by the factor, then redraws as "eye" does.
                sim3d.Zoom(Num(1));
                RedrawGpuBeams();
                RefreshSim();
                return "ok";

            case "ping":
                // Answers a fixed text without touching any state, so a caller can check that
                // commands get through.
                return "ok 2026.296";

            case "log":
                {
                    if (t.Length < 2)
                    {
                        return "err log <fichier>";
                    }
                    // The recent log entries are written one per line to the path given as
                    // argument. The reply gives how many were written.
                    var recent = AppLog.Recent();
                    File.WriteAllLines(string.Join(' ', t.Skip(1)), recent.Select(e => e.ToString()));
                    return "ok " + recent.Count;
                }

            default:
                // Unknown command words answer with the same "err" text whatever their arguments.
                return "err commande inconnue";
        }
    }

}
