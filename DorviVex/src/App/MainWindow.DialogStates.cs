/*
 * Nested helper classes of MainWindow that hold the state and event handlers for the audio panel,
 * the timeline item dialogs and the upload of media files to robots. None of them has a
 * constructor: the creator fills their public fields, and these must be set before any method or
 * handler runs. The audio handlers share the window's volSyncing and loadingUi flags, and the
 * upload state shares the window's robotFilesConfirmed set, keyed as "robot|file".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;
using DorviVex.Core.Mcp;

namespace DorviVex.App;

public partial class MainWindow : Window, IMcpHost
{
    /// Audio panel handlers: the two volume sliders (kept equal while the
    /// link toggle is on), the link toggle itself, and the peak meter's
    /// decaying display levels.
    private sealed class AudioPanelHandlers
    {
        /// <summary>
        /// Only the null-forgiving operator makes this compile without a value, so a handler that
        /// runs before owner is assigned throws.
        /// </summary>
        public MainWindow owner = null!;
        /// <summary>
        /// Meter levels as currently drawn; they persist between ticks so that each bar can fall
        /// slowly.
        /// </summary>
        public double dispL;
        public double dispR;

        internal void OnLeftVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Setting the other slider below raises its own changed handler, and volSyncing makes
            // that call return at once, so the volumes are applied and saved only once; loadingUi
            // skips events that fire while the window fills the controls.
            if (owner.volSyncing || owner.loadingUi) return;
            if (owner.ALink.IsChecked == true)
            {
                owner.volSyncing = true;
                owner.AVolR.Value = owner.AVolL.Value;
                owner.volSyncing = false;
            }
            owner.ApplyAudioVolumes();
            owner.SaveSettings();
        }

        internal void OnRightVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (owner.volSyncing || owner.loadingUi) return;
            if (owner.ALink.IsChecked == true)
            {
                owner.volSyncing = true;
                owner.AVolL.Value = owner.AVolR.Value;
                owner.volSyncing = false;
            }
            owner.ApplyAudioVolumes();
            owner.SaveSettings();
        }

        /// <summary>
        /// When the sliders are linked, the left value wins and is copied onto the right slider.
        /// </summary>
        internal void OnLinkChecked(object sender, RoutedEventArgs e)
        {
            if (owner.loadingUi) return;
            owner.keySettings.VolumeLinked = true;
            owner.volSyncing = true;
            owner.AVolR.Value = owner.AVolL.Value;
            owner.volSyncing = false;
            owner.ApplyAudioVolumes();
            owner.SaveSettings();
        }

        /// <summary>
        /// Unlinking leaves both sliders where they are and only records the choice.
        /// </summary>
        internal void OnLinkUnchecked(object sender, RoutedEventArgs e)
        {
            if (owner.loadingUi) return;
            owner.keySettings.VolumeLinked = false;
            owner.SaveSettings();
        }

        internal void OnMeterTick(object? sender, EventArgs e)
        {
            // With no meter both peaks read 0, so the bars fall away to nothing over the next
            // ticks.
            var (left, right) = owner.vuMeter?.Peaks() ?? (0f, 0f);
            // A new peak shows at once, and otherwise the bar keeps 82% of its height on each
            // tick: 0.5 with a new peak of 0.1 gives max(0.1, 0.41) = 0.41.
            dispL = Math.Max(left, dispL * 0.82);
            dispR = Math.Max(right, dispR * 0.82);
            // The level scales the box height less 2, and the result is clamped to 0 while the box
            // has no layout and ActualHeight is still 0.
            owner.AMeterL.Height = dispL * Math.Max(0, owner.AMeterBoxL.ActualHeight - 2);
            owner.AMeterR.Height = dispR * Math.Max(0, owner.AMeterBoxR.ActualHeight - 2);
        }
    }

    /// Timeline item dialog: labelled rows, reference matching, OK button.
    private sealed class TimelineDialogState
    {
        public StackPanel panel = null!;
        public TimelineItem item = null!;
        public Window win = null!;

        /// <summary>
        /// The field is added last, so with DockPanel's default LastChildFill it takes the width
        /// the label leaves; the row is returned so the caller can change it later.
        /// </summary>
        internal DockPanel AddRow(string label, FrameworkElement field)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            row.Children.Add(FieldLabel(label));
            row.Children.Add(field);
            panel.Children.Add(row);
            return row;
        }

        /// <summary>
        /// A null Ref counts as an empty string, and the comparison ignores case.
        /// </summary>
        internal bool MatchesRef(string n) => n.Equals(item.Ref ?? "", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Setting DialogResult on a window shown with ShowDialog closes it, and ShowDialog then
        /// returns true.
        /// </summary>
        internal void OnOk(object sender, RoutedEventArgs e) => win.DialogResult = true;
    }

    private sealed class NameMatch
    {
        public string name = null!;

        internal bool Matches(string n) => n.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    /// Pushes the media files a venue's robots need, skipping the ones
    /// already confirmed present.
    private sealed class RobotUploadState
    {
        public Venue venue = null!;
        public MainWindow owner = null!;
        public List<(string, string)> todo = null!;
        public string mediaDir = null!;
        public RobotHub hub = null!;

        /// <summary>
        /// A null or empty name returns null without searching; otherwise the first mask whose name
        /// matches, ignoring case, is returned.
        /// </summary>
        internal MaskDecl? FindMask(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            return venue.Masks.FirstOrDefault(m => m.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The key is built exactly as SendPending stores it: the robot, a '|' and the file name.
        /// </summary>
        internal bool NotConfirmed((string, string) p) => !owner.robotFilesConfirmed.Contains(p.Item1 + "|" + p.Item2);

        /// <summary>
        /// Pairs whose local file is missing, or whose robot has no known host, are skipped. A
        /// robot that already holds the file at the same size is marked as confirmed without a
        /// send. Otherwise the file is sent, and it is confirmed only when the reply starts with
        /// "OK" in any case; any other reply is logged and stays out of the set.
        /// </summary>
        internal void SendPending()
        {
            foreach (var (robot, file) in todo)
            {
                string path = Path.Combine(mediaDir, file);
                if (!File.Exists(path)) continue;
                if (hub.StateOf(robot)?.Host == null) continue;
                long size = new FileInfo(path).Length;
                if (hub.HasFile(robot, file, size))
                {
                    // Additions to the shared set happen under a lock on the set itself.
                    lock (owner.robotFilesConfirmed)
                        owner.robotFilesConfirmed.Add(robot + "|" + file);
                    continue;
                }
                string reply = hub.PutFile(robot, path, null);
                if (reply.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                {
                    lock (owner.robotFilesConfirmed)
                        owner.robotFilesConfirmed.Add(robot + "|" + file);
                    AppLog.Info("robot", Loc.T("« {0} » envoyé à {1}", file, robot));
                }
                else
                {
                    AppLog.Warn("robot", Loc.T("Envoi de « {0} » à {1} : {2}", file, robot, reply));
                }
            }
        }
    }

    /// Timeline item editor: the chosen action, its parameter controls and
    /// the duration box (filled with the action's default until edited).
    private sealed partial class TimelineEditState
    {
        public TimelineItem item = null!;
        public TextBox durBox = null!;
        /// <summary>
        /// Becomes true only when the text changes while the box has focus, so text written by
        /// UpdateDefaultDuration never counts as an edit.
        /// </summary>
        public bool durTouched;
        public ComboBox actionBox = null!;
        public List<string> actionKeys = null!;
        public bool isRobot;
        public ComboBox? paramCombo;
        public TextBox? valBox;
        public TextBox? val2Box;
        public TextBox? textBox;
        public MainWindow owner = null!;
        public StackPanel argPanel = null!;
        public CheckBox paCheck = null!;
        public ComboBox maskCombo = null!;
        public Venue venue = null!;
        public bool ok;
        public Window win = null!;

        internal bool MatchesRef(string t) => t.Equals(item.Ref ?? "", StringComparison.OrdinalIgnoreCase);

        internal bool MatchesCommand(string k) => k.Equals(item.Command ?? "", StringComparison.OrdinalIgnoreCase);

        internal void OnDurationTextChanged(object sender, TextChangedEventArgs e)
        {
            if (durBox.IsFocused) durTouched = true;
        }

        /// <summary>
        /// actionKeys is read at the same index as the combo's items; with no selection (-1) the
        /// result is an empty string.
        /// </summary>
        internal string SelectedAction() =>
            actionBox.SelectedIndex < 0 ? "" : actionKeys[actionBox.SelectedIndex];

        /// <summary>
        /// The string for the item's parameter is chosen by the ParamKind of the selected action,
        /// from the robot or the mask catalog. For kinds that pick from a list, the combo index is
        /// looked up in the matching catalog list and its Key is returned, or null when nothing is
        /// selected.
        /// </summary>
        internal string? ParamText()
        {
            string action = SelectedAction();
            if (isRobot)
            {
                switch (RobotCatalog.Find(action)?.ParamKind)
                {
                    case "file":
                        return paramCombo?.SelectedItem as string;
                    case "dance":
                        return paramCombo != null && paramCombo.SelectedIndex >= 0 ? RobotCatalog.Dances[paramCombo.SelectedIndex].Key : null;
                    case "fight":
                        return paramCombo != null && paramCombo.SelectedIndex >= 0 ? RobotCatalog.Fights[paramCombo.SelectedIndex].Key : null;
                    case "gesture":
                        return paramCombo != null && paramCombo.SelectedIndex >= 0 ? RobotCatalog.Gestures[paramCombo.SelectedIndex].Key : null;
                    case "mode":
                        return paramCombo != null && paramCombo.SelectedIndex >= 0 ? RobotCatalog.Modes[paramCombo.SelectedIndex].Key : null;
                    case "head":
                        // Two numbers in invariant culture with at most one decimal, joined by
                        // ';', so 12.34 and -5 give "12.3;-5".
                        return string.Create(CultureInfo.InvariantCulture, $"{ReadDouble(valBox, 0):0.#};{ReadDouble(val2Box, 0):0.#}");
                    case "onoff":
                        // Index 1 is body, 2 is all and 3 is off; anything else, including no
                        // combo or no selection, gives "on".
                        return paramCombo?.SelectedIndex switch { 1 => "body", 2 => "all", 3 => "off", _ => "on" };
                    case "onoff2":
                        return paramCombo?.SelectedIndex == 1 ? "off" : "on";
                    default:
                        return null;
                }
            }
            switch (MaskCatalog.Find(action)?.ParamKind)
            {
                case "face":
                    return paramCombo != null && paramCombo.SelectedIndex >= 0 ? MaskCatalog.Faces[paramCombo.SelectedIndex].Key : null;
                case "file":
                    return paramCombo?.SelectedItem as string;
                case "text":
                    return textBox?.Text;
                case "numbers":
                    return MaskCatalog.CleanSlotList(textBox?.Text);
                default:
                    return null;
            }
        }

        /// <summary>
        /// For mask actions of kind "mode" the result is the 1-based combo index, 1 when nothing is
        /// selected; numeric kinds read valBox, and every other kind gives null.
        /// </summary>
        internal double? ParamValue()
        {
            string action = SelectedAction();
            string? kind = isRobot ? RobotCatalog.Find(action)?.ParamKind : MaskCatalog.Find(action)?.ParamKind;
            if (kind == "mode" && !isRobot)
                return paramCombo != null && paramCombo.SelectedIndex >= 0 ? paramCombo.SelectedIndex + 1 : 1;
            bool numeric = kind is "meters" or "degrees" or "level" or "number" or "speed";
            if (!numeric || valBox == null) return null;
            return ReadDouble(valBox, 0);
        }

        internal void UpdateDefaultDuration()
        {
            if (durTouched) return;
            // Robot actions take their default from the catalog, and mask actions default to 1
            // second.
            double secs = isRobot ? RobotCatalog.DefaultDuration(SelectedAction(), ParamText(), ParamValue()) : 1;
            // For say and talkto with a media file, a positive probed length replaces that
            // default, rounded up to a tenth: 3.42 s gives Ceiling(34.2) / 10 = 3.5.
            if (SelectedAction() is "say" or "talkto"
                && paramCombo?.SelectedItem is string media
                && owner.ProbeMediaDuration(media) is double len && len > 0)
                secs = Math.Ceiling(len * 10) / 10;
            // Formatted in the current culture with up to two decimals.
            durBox.Text = secs.ToString("0.##");
        }
    }
}
