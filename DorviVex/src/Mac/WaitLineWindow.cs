/*
 * Edits a "waitline" timeline block: the spoken line the run waits for (typed, or picked from the
 * prompter script), whether only its exact end counts or an approximate line is accepted, the
 * fallback delay and the key phrase (SpeechCue), plus the microphone and the spoken language that
 * the listening uses. OK writes the line fields into the item and sets Accepted; the microphone
 * (null = the system default) and the language code are read back by MacPlatform.EditWaitLine.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac;

/// <summary>
/// Attente d'une réplique : la régie continue quand le micro entend la ligne, ou au délai de
/// secours, ou sur la phrase clé, ou au GO.
/// </summary>
public sealed class WaitLineWindow : Window
{
    static readonly IBrush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    /// <summary>Vrai quand OK a écrit la réplique dans le bloc.</summary>
    public bool Accepted { get; private set; }
    /// <summary>Nom (ou partie du nom) du micro choisi ; null = micro par défaut du système.</summary>
    public string? Microphone { get; private set; }
    /// <summary>Code de la langue parlée choisie (SpeechModels).</summary>
    public string Language { get; private set; }

    public WaitLineWindow(TimelineItem item, Show show, string? microphone)
    {
        Microphone = microphone;
        Language = SpeechModels.Get(show.SpeechLanguage).Code;
        AccueilUi.Dress(this, Loc.T("Attendre une réplique"));
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var root = new StackPanel { Margin = new Thickness(14), Spacing = 4 };
        root.Children.Add(new TextBlock
        {
            Foreground = MacDialogs.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
            Text = Loc.T("La régie attend que le comédien dise cette réplique, puis continue seule. GO la fait toujours continuer."),
        });
        var line = new TextBox { Text = item.Command ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 64 };
        root.Children.Add(Label(Loc.T("Réplique à attendre")));
        root.Children.Add(line);
        // Les répliques du texte du prompteur, à reprendre telles quelles.
        if (show.Prompter is { Lines.Count: > 0 } script)
        {
            var pick = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = Loc.T("Reprendre une réplique du texte du prompteur…"),
                ItemsSource = script.Lines.Select(l => (l.Who.Length > 0 ? l.Who + " : " : "") + (l.Text.Length > 90 ? l.Text[..89] + "…" : l.Text)).ToList(),
            };
            pick.SelectionChanged += (_, _) => { if (pick.SelectedIndex >= 0) line.Text = script.Lines[pick.SelectedIndex].Text; };
            root.Children.Add(pick);
        }
        var exact = new CheckBox
        {
            Content = new TextBlock { Text = Loc.T("Fin exacte seulement (sinon une réplique approchée suffit, après 1,5 s de silence)"), Foreground = Fg, TextWrapping = TextWrapping.Wrap },
            IsChecked = item.Param == "exact", Margin = new Thickness(0, 4, 0, 0),
        };
        root.Children.Add(exact);
        var fallback = new TextBox { Width = 80, Text = item.Value is > 0.0 ? item.Value.Value.ToString("0.#", CultureInfo.CurrentCulture) : "", Watermark = "0" };
        root.Children.Add(Row(Loc.T("Délai de secours (s)"), fallback, Loc.T("0 ou vide : pas de délai, GO pour continuer")));
        var key = new TextBox { Text = item.KeyPhrase ?? "", MinWidth = 300 };
        root.Children.Add(Row(Loc.T("Phrase clé de secours"), key, null));

        // Micro : le premier choix est le micro par défaut du système (null).
        var mic = new ComboBox { MinWidth = 300 };
        mic.Items.Add(Loc.T("Micro par défaut de Windows").Replace("Windows", HostOs.Name));
        var names = new System.Collections.Generic.List<string>();
        try { names = MacMicInput.Devices().Select(d => d.Name).ToList(); }
        catch (Exception ex) { AppLog.Debug("répliques", ex.Message); }
        foreach (var n in names) mic.Items.Add(n);
        int sel = string.IsNullOrWhiteSpace(microphone) ? 0 : names.FindIndex(n => n.Contains(microphone, StringComparison.OrdinalIgnoreCase)) + 1;
        // Un micro enregistré mais absent reste affiché et choisi.
        if (sel <= 0 && !string.IsNullOrWhiteSpace(microphone)) { mic.Items.Add(microphone); sel = mic.Items.Count - 1; }
        mic.SelectedIndex = sel;
        root.Children.Add(Row(Loc.T("Micro"), mic, null));

        var lang = new ComboBox { MinWidth = 300 };
        foreach (var l in SpeechModels.All)
            lang.Items.Add(SpeechModels.Find(l.Code) != null ? l.Name : Loc.T("{0} (à télécharger, {1} Mo)", l.Name, l.SizeMb));
        lang.SelectedIndex = Math.Max(0, Array.FindIndex(SpeechModels.All, l => l.Code == Language));
        root.Children.Add(Row(Loc.T("Langue parlée"), lang, null));

        var error = new TextBlock { Foreground = Bad, TextWrapping = TextWrapping.Wrap };
        root.Children.Add(error);
        var ok = new Button { Content = Loc.T("OK"), MinWidth = 90, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), MinWidth = 90, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        ok.Click += (_, _) =>
        {
            var text = (line.Text ?? "").Trim();
            if (text.Length == 0) { error.Text = Loc.T("Écrivez la réplique à attendre."); return; }
            var fb = (fallback.Text ?? "").Trim().Replace(',', '.');
            double seconds = 0;
            if (fb.Length > 0 && (!double.TryParse(fb, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0))
            { error.Text = Loc.T("Délai de secours : un nombre de secondes, 0 pour aucun."); return; }
            item.Command = text;
            item.Param = exact.IsChecked == true ? "exact" : null;
            item.Value = seconds > 0 ? seconds : null;
            item.KeyPhrase = (key.Text ?? "").Trim() is { Length: > 0 } k ? k : null;
            Microphone = mic.SelectedIndex <= 0 ? null : mic.SelectedItem as string;
            if (lang.SelectedIndex >= 0) Language = SpeechModels.All[lang.SelectedIndex].Code;
            Accepted = true;
            Close();
        };
        root.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0), Children = { cancel, ok },
        });
        Content = root;
        Opened += (_, _) => line.Focus();
    }

    static TextBlock Label(string text) => new() { Text = text, Foreground = Fg, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 2) };

    /// <summary>Libellé à gauche, champ, et une note grise à droite s'il y en a une.</summary>
    static StackPanel Row(string label, Control field, string? note)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(new TextBlock { Text = label, Width = 170, Foreground = Fg, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(field);
        if (note != null)
            row.Children.Add(new TextBlock { Text = note, Foreground = MacDialogs.Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) });
        return row;
    }
}
