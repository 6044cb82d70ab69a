/*
 * Builds an editor window for one dynamic effect and gives back the edited copy. The constructor
 * takes a clone of the incoming effect, fills a two-column grid of combo boxes and text boxes from
 * it, and on OK checks the target and period before writing each field that parses back into the
 * clone, clamped to its range. Result stays null unless OK succeeds, so after the window closes
 * the caller can tell an accept from a cancel by testing it. The three label arrays line up by
 * index with DynFx.Attributes, Shapes and Orders, which is how a combo selection turns back into a
 * stored code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Édition d'un <see cref="DynFx"/> : cible (projecteurs sélectionnés, nom de groupe ou liste),
/// attribut changé, forme d'onde, période, plage bas → haut, décalage de phase et sens de la vague.
/// </summary>
public sealed class DynFxWindow : Window
{
    /// <summary>
    /// Index i of this array labels DynFx.Attributes[i]. If the two orders drift apart, both
    /// Describe and the combo box will show and save the wrong attribute.
    /// </summary>
    private static readonly string[] AttributeLabels =
        { "Intensité", "Couleur (pulsation)", "Arc-en-ciel", "Pan", "Tilt", "Cercle (pan + tilt)", "Huit (pan + tilt)" };
    /// <summary>
    /// Same index pairing, with DynFx.Shapes.
    /// </summary>
    private static readonly string[] ShapeLabels =
        { "Sinus", "Triangle", "Carré", "Dent de scie", "Rampe descendante", "Chenillard", "Aléatoire" };
    /// <summary>
    /// Same index pairing, with DynFx.Orders.
    /// </summary>
    private static readonly string[] OrderLabels =
        { "De jardin à cour (gauche → droite vu de la salle)", "De cour à jardin", "De l'avant-scène au lointain",
          "Du centre vers l'extérieur", "Ordre du patch" };

    /// <summary>
    /// Set only when OK passes validation, and left null after Cancel or after closing the window.
    /// </summary>
    public DynFx Result { get; private set; }

    /// <summary>
    /// An unknown attribute or shape code falls back to the raw string. The period uses at most two
    /// decimals, and the degrees part is added only when Spread is non-zero, so a Spread of 45
    /// appends " · 45°".
    /// </summary>
    public static string Describe(DynFx fx)
    {
        int ai = Array.IndexOf(DynFx.Attributes, fx.Attribute);
        int si = Array.IndexOf(DynFx.Shapes, fx.Shape);
        string att = ai >= 0 ? Loc.T(AttributeLabels[ai]) : fx.Attribute;
        // The shape word is left out for circle, eight and rainbow. Every other attribute gets the
        // shape label in lowercase with a leading space.
        string shape = fx.Attribute is "circle" or "eight" or "rainbow" ? "" : " " + (si >= 0 ? Loc.T(ShapeLabels[si]).ToLowerInvariant() : fx.Shape);
        return $"∿ {att}{shape} · {fx.Target} · {fx.Period:0.##} s" + (fx.Spread != 0 ? $" · {fx.Spread:0}°" : "");
    }

    public DynFxWindow(DynFx fx, IEnumerable<string> targets)
    {
        // Math.Max turns the -1 of a code that isn't found into index 0. An unknown stored code is
        // therefore shown as the first entry, and OK saves it as that entry.
        ComboBox Combo(string[] labels, int sel) => new ComboBox
        {
            ItemsSource = labels.Select(l => Loc.T(l)).ToList(),
            SelectedIndex = Math.Max(0, sel),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        TextBlock Hint(string t) => new TextBlock
        {
            Text = t, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, FontSize = 12
        };

        // All edits go to r, the value returned by fx.Clone(), and never to fx directly.
        var r = fx.Clone();
        Title = Loc.T("Effet dynamique");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        // ContainsOrdinal matches the typed text anywhere in a suggestion, case-sensitively.
        var target = new AutoCompleteBox { ItemsSource = targets.ToList(), Text = r.Target,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal, MinimumPrefixLength = 0 };
        var attribute = Combo(AttributeLabels, Array.IndexOf(DynFx.Attributes, r.Attribute));
        var shape = Combo(ShapeLabels, Array.IndexOf(DynFx.Shapes, r.Shape));
        var order = Combo(OrderLabels, Array.IndexOf(DynFx.Orders, r.Order));
        var period = Box(Num(r.Period), 80);
        // Levels are stored as fractions from 0 to 1 and shown as percentages, so a Low of 0.25
        // displays as "25".
        var low = Box(Num(r.Low * 100), 80);
        var high = Box(Num(r.High * 100), 80);
        var spread = Box(Num(r.Spread), 80);
        var blocks = Box(r.Blocks.ToString(CultureInfo.InvariantCulture), 80);
        var width = Box(Num(r.Width * 100), 80);
        // The colour is shown as its components joined by commas, for example "255,128,0".
        var color = Box(string.Join(",", r.Color), 140);
        var cpan = Box(Num(r.CenterPan * 100), 80);
        var ctilt = Box(Num(r.CenterTilt * 100), 80);
        var size = Box(Num(r.Size * 100), 80);
        var error = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*"), RowSpacing = 6 };
        void Row(string label, Control c)
        {
            // Each call appends a new auto-height row, so rows appear in the order Row is called.
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var lbl = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            Grid.SetRow(lbl, row);
            Grid.SetRow(c, row);
            Grid.SetColumn(c, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(c);
        }
        Row(Loc.T("Projecteurs (groupe ou projecteur)"), target);
        Row(Loc.T("Attribut"), attribute);
        Row(Loc.T("Forme"), shape);
        Row(Loc.T("Période (secondes par cycle)"), period);
        Row(Loc.T("Niveau bas → haut"), Pair(low, Hint(Loc.T("   à")), high, Hint("%")));
        Row(Loc.T("Décalage de phase (°, 0 = tous ensemble)"), spread);
        Row(Loc.T("Sens de la vague"), order);
        Row(Loc.T("Projecteurs en phase par paquet"), blocks);
        Row(Loc.T("Largeur allumée (carré, chenillard, %)"), width);
        Row(Loc.T("Couleur"), Pair(color, Hint(Loc.T("   rouge,vert,bleu 0-255"))));
        Row(Loc.T("Centre et taille"), Pair(Hint(Loc.T("pan")), cpan, Hint(Loc.T("   tilt")), ctilt, Hint(Loc.T("   rayon")), size));

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), IsCancel = true, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        // Only the target and the period can stop a save. Any other field that fails to parse
        // silently keeps its previous value.
        ok.Click += (_, _) =>
        {
            string tgt = (target.Text ?? "").Trim();
            if (tgt.Length == 0) { error.Text = Loc.T("Choisissez un groupe ou un projecteur."); return; }
            // The period must parse and be at least 0.05 s, so "0,02" reads as 0.02 and is
            // rejected.
            if (!Parse(period, out double per) || per < 0.05) { error.Text = Loc.T("Période invalide (au moins 0,05 s)."); return; }
            r.Target = tgt;
            // The selected index maps back to the stored code through the paired array. Math.Max
            // guards against the -1 returned when nothing is selected.
            r.Attribute = DynFx.Attributes[Math.Max(0, attribute.SelectedIndex)];
            r.Shape = DynFx.Shapes[Math.Max(0, shape.SelectedIndex)];
            r.Order = DynFx.Orders[Math.Max(0, order.SelectedIndex)];
            r.Period = per;
            // Percent becomes a fraction and is clamped, so "150" saves as 1 and "-10" as 0.
            if (Parse(low, out double lo)) r.Low = Math.Clamp(lo / 100, 0, 1);
            if (Parse(high, out double hi)) r.High = Math.Clamp(hi / 100, 0, 1);
            if (Parse(spread, out double sp)) r.Spread = sp;
            // Any block count below 1 is raised to 1.
            if (int.TryParse(blocks.Text, out int b)) r.Blocks = Math.Max(1, b);
            // The width has a floor of 0.01, so "0" saves as 1%.
            if (Parse(width, out double wd)) r.Width = Math.Clamp(wd / 100, 0.01, 1);
            // Splits on commas, semicolons and spaces, drops empty or non-numeric pieces as -1,
            // and clamps numbers to 0–255. For example, "255,300,x,0" gives [255,255,0].
            var parts = (color.Text ?? "").Split(new[] { ',', ';', ' ' }).Select(x => int.TryParse(x.Trim(), out int v) ? Math.Clamp(v, 0, 255) : -1).Where(v => v >= 0).ToArray();
            // Any count other than exactly three values keeps the old colour.
            if (parts.Length == 3) r.Color = parts;
            if (Parse(cpan, out double cp)) r.CenterPan = Math.Clamp(cp / 100, 0, 1);
            if (Parse(ctilt, out double ct)) r.CenterTilt = Math.Clamp(ct / 100, 0, 1);
            if (Parse(size, out double sz)) r.Size = Math.Clamp(sz / 100, 0, 1);
            // Result is assigned only after every field has been copied.
            Result = r;
            Close();
        };

        var buttons = Pair(cancel, ok);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 12,
                    Text = Loc.T("Une forme d'onde appliquée à un attribut des projecteurs choisis ; le décalage de phase fait voyager le mouvement d'un projecteur à l'autre (vague, chenillard, éventail de cercles…).")
                },
                grid, error,
                buttons,
            }
        };
    }

    /// <summary>
    /// Formats in invariant culture with up to two decimals, so 12.5 shows as "12.5" and 40 as
    /// "40".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Commas become dots before invariant parsing, so "0,5" and "0.5" both read as 0.5, and
    /// "1,000" reads as 1.
    /// </summary>
    private static bool Parse(TextBox t, out double v) =>
        double.TryParse((t.Text ?? "").Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    /// <summary>
    /// Returns a left-aligned text box of fixed width, so it doesn't stretch across the grid
    /// column.
    /// </summary>
    internal static TextBox Box(string text, double w = 80) { var t = new TextBox { Text = text, Width = w }; t.HorizontalAlignment = HorizontalAlignment.Left; return t; }
    /// <summary>
    /// Lays the controls out left to right in argument order, which is why Pair(cancel, ok) puts OK
    /// on the right.
    /// </summary>
    internal static StackPanel Pair(params Control[] cs) { var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; foreach (var c in cs) p.Children.Add(c); return p; }
}
