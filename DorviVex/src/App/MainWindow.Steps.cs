/*
 * Edits the show's list of scenes (steps) and the inspector for the selected scene. Duplicate,
 * delete and move change show.Steps and then patch the numeric scene indexes stored in timeline
 * items so that jumps still hit the same scene. Each of these edits rebuilds StepList, sets a
 * selection and calls MarkDirty. FillInspector copies a scene into the editing controls with
 * loadingUi set, so that OnStepPropsChanged, which writes the controls back into the selected
 * scene, ignores those programmatic changes.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.App;

public partial class MainWindow
{
    private void OnDuplicateStep(object sender, RoutedEventArgs e)
    {
        FirstStepDone("scene");
        int i = StepList.SelectedIndex;
        // The selected index is checked against show.Steps as well as the list, so an index past
        // the end of the scenes does nothing.
        if (i < 0 || i >= show.Steps.Count) return;
        var copy = JsonStore.Clone(show.Steps[i]);

        // Nom suivant la convention « #n » : on incrémente le compteur
        // du nom de base (« Scène 2 #3 »), jamais de « (copie) ».
        var m = System.Text.RegularExpressions.Regex.Match(copy.Name, @"^(.*?)\s*#(\d+)$");
        // The base name is the text before a trailing "#n", with the spaces before it removed; a
        // name without one is its own base.
        string stem = m.Success ? m.Groups[1].Value : copy.Name;
        // Every scene sharing the base name, compared case-insensitively, counts with its number,
        // or 1 if it has none. With "Scène 2" and "Scène 2 #3" present, duplicating either gives
        // max 3 and the name "Scène 2 #4"; a lone "Intro" becomes "Intro #2".
        int max = 1;
        foreach (var st in show.Steps)
        {
            var sm = System.Text.RegularExpressions.Regex.Match(st.Name, @"^(.*?)\s*#(\d+)$");
            string sStem = sm.Success ? sm.Groups[1].Value : st.Name;
            if (!sStem.Equals(stem, StringComparison.OrdinalIgnoreCase)) continue;
            int n = sm.Success && int.TryParse(sm.Groups[2].Value, out var k) ? k : 1;
            max = Math.Max(max, n);
        }
        copy.Name = $"{stem} #{max + 1}";
        show.Steps.Insert(i + 1, copy);

        // Runs after the insert with the copy's index, before the list is rebuilt from show.Steps.
        RenumberGotosOnInsert(i + 1);
        BuildStepList();
        StepList.SelectedIndex = i + 1;
        MarkDirty();
    }

    private void OnDeleteStep(object sender, RoutedEventArgs e)
    {
        int i = StepList.SelectedIndex;
        if (i < 0) return;
        if (MessageBox.Show(Loc.T("Supprimer la scène « {0} » ?", show.Steps[i].Name), "DorviVex",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        show.Steps.RemoveAt(i);
        // The returned count is the number of jump references that were aimed at the removed
        // scene; it drives the warning below.
        int broken = RenumberGotosOnDelete(i);
        BuildStepList();
        if (broken > 0)
            MessageBox.Show(
                Loc.T("{0} « aller à la scène » pointai(en)t vers la scène supprimée : ", broken) +
                Loc.T("à corriger (affiché en rouge ⚠ sur la timeline)."),
                "DorviVex", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Clearing the selection under loadingUi and then selecting again forces a fresh selection
        // of whatever scene now occupies the slot.
        loadingUi = true;
        StepList.SelectedIndex = -1;
        loadingUi = false;
        // Keeps the same slot, or the new last scene when the last one was deleted: removing index
        // 4 of 5 selects 3. Removing the only scene gives -1, and the timeline, final list and
        // simulation are emptied instead.
        int next = Math.Min(i, show.Steps.Count - 1);
        if (next >= 0) StepList.SelectedIndex = next;
        else { TimelinePanel.Children.Clear(); trackRowCanvases.Clear(); FinalList.Items.Clear(); RefreshSim(); }
        MarkDirty();
    }

    private void OnStepUp(object sender, RoutedEventArgs e) => MoveStep(-1);
    private void OnStepDown(object sender, RoutedEventArgs e) => MoveStep(1);

    private void MoveStep(int delta)
    {
        int i = StepList.SelectedIndex, j = i + delta;
        // Moving the first scene up or the last one down returns without changes.
        if (i < 0 || j < 0 || j >= show.Steps.Count) return;
        (show.Steps[i], show.Steps[j]) = (show.Steps[j], show.Steps[i]);
        // Swapping the scenes alone would leave references pointing at the old positions.
        RenumberGotosOnSwap(i, j);
        BuildStepList();
        StepList.SelectedIndex = j;
        MarkDirty();
    }

    /// <summary>
    /// Après un échange de deux scènes, les « aller à la scène » (goto)
    /// visaient l'index d'avant l'échange : on remappe i↔j pour que chacun
    /// cible encore la MÊME scène.
    /// </summary>
    private void RenumberGotosOnSwap(int a, int b)
    {
        foreach (var item in show.Steps.SelectMany(s => s.Tracks).SelectMany(t => t.Items))
        {
            // Only these item types hold a scene index in Ref, and a non-numeric Ref is left
            // alone. Swapping 2 and 3 turns Ref "2" into "3" and "3" into "2"; other indexes do
            // not move.
            if ((item.Type is "goto" or "parallel" or "parallel-end")
                && int.TryParse(item.Ref, out int x))
            {
                if (x == a) item.Ref = b.ToString();
                else if (x == b) item.Ref = a.ToString();
            }
        }
    }

    private void FillInspector(ShowStep s)
    {
        // Setting the controls raises their change events; loadingUi makes OnStepPropsChanged skip
        // them.
        loadingUi = true;
        StepNameBox.Text = s.Name;
        StepLabelBox.Text = s.Label ?? "";
        NoteBox.Text = s.Note;
        FadeBox.Text = s.FadeSeconds.ToString("0.##");
        // "auto:5" selects the automatic trigger with delay "5"; "auto" without a delay shows "2".
        // "chain" maps to index 2, and any other value shows as index 0, "go".
        if (s.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase))
        {
            TriggerBox.SelectedIndex = 1;
            int idx = s.Trigger.IndexOf(':');
            AutoDelayBox.Text = idx > 0 ? s.Trigger[(idx + 1)..] : "2";
        }
        else if (s.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase)) TriggerBox.SelectedIndex = 2;
        else TriggerBox.SelectedIndex = 0;
        LoopBox.IsChecked = s.Loop;
        // A missing or non-positive maximum shows an empty box.
        LoopMaxBox.Text = s.LoopMaxSeconds is > 0 ? s.LoopMaxSeconds.Value.ToString("0.##") : "";
        LoopMaxBox.IsEnabled = s.Loop;
        ExtraBox.Text = s.ExtraCommands ?? "";
        loadingUi = false;
    }

    private void OnStepPropsChanged(object sender, RoutedEventArgs e)
    {
        if (loadingUi || Selected is not { } s) return;
        s.Name = StepNameBox.Text;
        // The label is trimmed and loses leading '@' characters; an empty label is stored as null.
        s.Label = StepLabelBox.Text.Trim() is { Length: > 0 } l ? l.TrimStart('@') : null;
        s.Note = NoteBox.Text;
        // The comma is accepted as decimal separator and parsing is culture-invariant; text that
        // does not parse keeps the previous fade.
        if (double.TryParse(FadeBox.Text.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double f)) s.FadeSeconds = f;
        s.Trigger = TriggerBox.SelectedIndex switch
        {
            1 => "auto:" + AutoDelayBox.Text.Replace(',', '.'),
            2 => "chain",
            _ => "go",
        };
        s.Loop = LoopBox.IsChecked == true;
        // Text that does not parse, or a value of 0 or less, clears the limit.
        s.LoopMaxSeconds = double.TryParse(LoopMaxBox.Text.Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double lmax) && lmax > 0
            ? lmax : null;
        LoopMaxBox.IsEnabled = s.Loop;
        s.ExtraCommands = string.IsNullOrEmpty(ExtraBox.Text) ? null : ExtraBox.Text;

        // rafraîchit la ligne de la liste
        int i = StepList.SelectedIndex;
        loadingUi = true;
        // Replacing the list entry can lose the selection, so it is restored under loadingUi to
        // avoid re-entering the selection handling.
        StepList.Items[i] = StepDisplay(i);
        StepList.SelectedIndex = i;
        loadingUi = false;
        MarkDirty();
    }
}
