/*
 * Edits a pixel map in a modal window and shows a live preview of it. The constructor clones the
 * given map twice. One clone, r, takes the strictly validated form values when OK is pressed and
 * becomes Result. The other, live, is rewritten leniently on every edit by Changed, which also
 * rebuilds the pixel list from the patch. A 40 ms timer repaints Preview, which asks live for each
 * pixel's colour at the stopwatch time. The loading flag keeps Changed idle until the window has
 * opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Render;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DorviVex.Mac;

/// <summary>"Pixel" mapping editor: choose the lights to use (group or single FX),
/// the layout and the content, and see the result laid out as a small LED wall
/// (the way the audience sees it), playing the content live.</summary>
public sealed class PixelMapWindow : Window
{
    /// <summary>
    /// Set only after a strict ReadInto succeeds on OK, so it stays null after Cancel or any other
    /// close.
    /// </summary>
    public PixelMap? Result { get; private set; }

    private readonly PatchRuntime patch;
    private readonly string? mediaDir;
    /// <summary>
    /// A separate clone, so half-typed values never reach pm or r; Preview reads its Brightness and
    /// colours directly.
    /// </summary>
    private readonly PixelMap live;
    private readonly Preview preview;
    private readonly AutoCompleteBox target;
    private readonly ComboBox layout, content, direction;
    private readonly TextBox period, scale, colorA, colorB, width, brightness, image;
    /// <summary>
    /// Replaced wholesale by Changed and read by Preview on each render, so a render always sees
    /// one whole list.
    /// </summary>
    private List<PixelMap.Pixel> pixels = new();
    private readonly TextBlock info = new() { Foreground = Brushes.Gray, FontSize = 12 };
    private readonly CheckBox open = new();
    /// <summary>
    /// 40 ms gives about 25 repaints per second; each tick only invalidates, and colours come from
    /// clock time, so timer jitter does not change the animation speed.
    /// </summary>
    private readonly DispatcherTimer anim = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Stays true until Opened, so the first pixel computation happens once the window is shown,
    /// not during construction.
    /// </summary>
    private bool loading = true;

    // Indices must match PixelMap.Layouts / .Contents / .Directions.
    private static readonly string[] LayoutLabels = {
        "En ligne, de jardin à cour",
        "Une rangée par projecteur (matrices dépliées)",
        "Selon la position des projecteurs (vue de la salle)" };
    /// <summary>
    /// Describe also uses these labels, looked up by the index of the content in PixelMap.Contents.
    /// </summary>
    private static readonly string[] ContentLabels = {
        "Dégradé A → B qui défile",
        "Arc-en-ciel",
        "Vague de la couleur A",
        "Plasma A / B",
        "Chenillard de la couleur A",
        "Scintillement A sur B",
        "Feu",
        "Image" };
    private static readonly string[] DirectionLabels = {
        "Vers cour (droite)", "Vers jardin (gauche)", "Vers le haut", "Vers le bas" };

    public PixelMapWindow(PixelMap pm, IEnumerable<string> targets, PatchRuntime patch,
                          string? mediaDir)
    {
        this.patch = patch;
        this.mediaDir = mediaDir;
        // pm itself is never written; r receives the confirmed values, live the preview values.
        var r = pm.Clone();
        live = pm.Clone();
        Title = Loc.T("Pixel mapping");
        Width = 680; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));
        preview = new Preview { Owner = this, Height = 150 };

        // Array.IndexOf gives -1 for a stored value missing from the list, and Math.Max turns that
        // into the first entry.
        ComboBox Combo(string[] labels, int sel) => new()
        {
            ItemsSource = labels.Select(l => Loc.T(l)).ToList(), SelectedIndex = Math.Max(0, sel),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        TextBlock Hint(string t) => new() { Text = t, Foreground = Brushes.Gray,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("230,*"), RowSpacing = 6 };
        // Each call appends an Auto-height row, so the call order below is the on-screen order.
        void Field(string label, Control c)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(l, row); Grid.SetRow(c, row); Grid.SetColumn(c, 1);
            grid.Children.Add(l); grid.Children.Add(c);
        }

        // MinimumPrefixLength 0 lets suggestions appear with empty text; ContainsOrdinal matches
        // anywhere in a name, case-sensitively.
        target = new AutoCompleteBox
        {
            ItemsSource = targets.ToList(), Text = r.Target,
            FilterMode = AutoCompleteFilterMode.ContainsOrdinal, MinimumPrefixLength = 0
        };
        layout = Combo(LayoutLabels, Array.IndexOf(PixelMap.Layouts, r.Layout));
        content = Combo(ContentLabels, Array.IndexOf(PixelMap.Contents, r.Content));
        direction = Combo(DirectionLabels, Array.IndexOf(PixelMap.Directions, r.Direction));
        period = Small(Num(r.Period));
        scale = Small(Num(r.Scale));
        colorA = Small(string.Join(",", r.ColorA), 120);
        colorB = Small(string.Join(",", r.ColorB), 120);
        // Width and brightness are stored as fractions but edited as percentages: 0.15 shows as
        // "15".
        width = Small(Num(r.Width * 100), 80);
        brightness = Small(Num(r.Brightness * 100), 80);
        image = Small(r.Image ?? "", 300);
        open.Content = Loc.T("Ouvrir les projecteurs (intensité générale et obturateur)");
        open.IsChecked = r.OpenFixtures;
        var browse = new Button { Content = "…" };
        browse.Click += async (_, _) => await PickImage();

        Field(Loc.T("Projecteurs (groupe ou projecteur)"), target);
        Field(Loc.T("Disposition des pixels"), layout);
        Field(Loc.T("Contenu"), content);
        Field(Loc.T("Sens"), direction);
        Field(Loc.T("Durée d'un passage"), Row(period, Hint(Loc.T(" s    répétitions")), scale));
        Field(Loc.T("Couleurs"), Row(colorA, colorB, Hint(Loc.T("   rouge,vert,bleu 0-255"))));
        Field(Loc.T("Largeur (chenillard, scintillement)"), Row(width, Hint(Loc.T(" %    luminosité")), brightness, Hint("%")));
        Field(Loc.T("Image (contenu Image)"), Row(image, browse));
        Field("", open);

        var error = new TextBlock { Foreground = Brushes.OrangeRed, TextWrapping = TextWrapping.Wrap };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), IsCancel = true, MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => Close();
        // On a validation error the window stays open with the message shown; each later OK
        // re-reads every field into r.
        ok.Click += (_, _) =>
        {
            string? err = ReadInto(r, strict: true);
            if (err != null) { error.Text = err; return; }
            Result = r;
            Close();
        };
        var buttons = Row(cancel, ok);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 10 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, FontSize = 12,
            Text = Loc.T("Les cellules des barres, matrices et projecteurs choisis forment une image vue de la salle ; le contenu choisi y est joué, synchronisé avec la conduite.")
        });
        panel.Children.Add(preview);
        panel.Children.Add(info);
        panel.Children.Add(grid);
        panel.Children.Add(error);
        panel.Children.Add(buttons);
        Content = panel;
        // Every editable control funnels into Changed, so the preview follows each keystroke.
        foreach (var c in new Control[] { layout, content, direction })
            ((ComboBox)c).SelectionChanged += (_, _) => Changed();
        foreach (var box in new[] { period, scale, colorA, colorB, width, brightness, image })
            box.TextChanged += (_, _) => Changed();
        target.TextChanged += (_, _) => Changed();
        open.Click += (_, _) => Changed();
        anim.Tick += (_, _) => preview.InvalidateVisual();
        // loading is cleared before Changed so it actually runs, and the timer starts only once
        // pixels exist.
        Opened += (_, _) => { loading = false; Changed(); anim.Start(); };
        // Stopping the timer on close ends the repaint ticks.
        Closed += (_, _) => anim.Stop();
    }

    private async Task PickImage()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Image à jouer sur les pixels"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Images")
                { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" } } }
        });
        if (files.Count == 0) return;
        string? path = files[0].TryGetLocalPath();
        if (path == null) return;
        // Reference by name when the image lives in the show's media folder.
        image.Text = mediaDir != null &&
            string.Equals(System.IO.Path.GetDirectoryName(path),
                          mediaDir.TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetFileName(path) : path;
        // Setting this index raises SelectionChanged, so Changed rebuilds the preview with the new
        // image.
        content.SelectedIndex = Array.IndexOf(PixelMap.Contents, "image");
    }

    /// <summary>Reads the form into <paramref name="r"/>; with strict, validates
    /// it (returns the error message).</summary>
    private string? ReadInto(PixelMap r, bool strict)
    {
        // With strict false nothing is rejected; every field is still written so the preview
        // matches the form.
        r.Target = (target.Text ?? "").Trim();
        if (strict && r.Target.Length == 0) return Loc.T("Choisissez un groupe ou un projecteur.");
        r.Layout = PixelMap.Layouts[Math.Max(0, layout.SelectedIndex)];
        r.Content = PixelMap.Contents[Math.Max(0, content.SelectedIndex)];
        r.Direction = PixelMap.Directions[Math.Max(0, direction.SelectedIndex)];
        // Unparseable text keeps the previous value, and 0.05 is the floor: "abc" leaves Period as
        // it was, "0" gives 0.05.
        r.Period = Math.Max(0.05, Parse(period.Text) ?? r.Period);
        r.Scale = Math.Max(0.05, Parse(scale.Text) ?? r.Scale);
        r.ColorA = ParseRgb(colorA.Text, r.ColorA);
        r.ColorB = ParseRgb(colorB.Text, r.ColorB);
        // Unlike Period, bad text here falls back to 15 % rather than the previous value; "0"
        // becomes 0.01 and "250" becomes 1.
        r.Width = Math.Clamp((Parse(width.Text) ?? 15) / 100, 0.01, 1);
        r.Brightness = Math.Clamp((Parse(brightness.Text) ?? 100) / 100, 0, 1);
        // Blank or whitespace-only text means no image (null).
        r.Image = (image.Text ?? "").Trim().Length > 0 ? image.Text!.Trim() : null;
        r.OpenFixtures = open.IsChecked ?? false;
        // Checked after all fields are read, so r is fully updated even when this error is
        // returned.
        if (strict && r.Content == "image" && r.Image == null)
            return Loc.T("Choisissez l'image à jouer.");
        return null;
    }

    /// <summary>Repaint from the current (possibly half-typed) values.</summary>
    private void Changed()
    {
        if (loading) return;
        // The returned message is ignored here; an empty target simply yields no pixels.
        ReadInto(live, strict: false);
        // Runs on every change, before Pixels, so an edited image name takes effect in the next
        // frame.
        live.LoadImage(mediaDir);
        pixels = live.Pixels(patch);
        // The fixture count is the number of distinct fixture Ids among the pixels.
        info.Text = pixels.Count == 0
            ? Loc.T("Aucune cellule colorée dans cette cible.")
            : Loc.T("{0} pixels sur {1} projecteurs", pixels.Count,
                pixels.Select(p => p.Fixture.Id).Distinct().Count());
        preview.InvalidateVisual();
    }

    /// <summary>Short label describing a pixel map.</summary>
    public static string Describe(PixelMap pm)
    {
        // An unknown content value is shown raw; the period prints with up to two decimals, e.g.
        // 2.5 gives "2.5 s".
        int i = Array.IndexOf(PixelMap.Contents, pm.Content);
        return "⣿ " + (i >= 0 ? Loc.T(ContentLabels[i]) : pm.Content) + " · " + pm.Target
               + $" · {pm.Period:0.##} s";
    }

    internal static TextBox Small(string text, double w = 80) => new()
        { Text = text, Width = w, HorizontalAlignment = HorizontalAlignment.Left };

    internal static StackPanel Row(params Control[] cs)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var c in cs) s.Children.Add(c);
        return s;
    }

    private static string Num(double v) =>
        v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Commas become dots and parsing uses the invariant culture, so "1,5" and "1.5" both read as
    /// 1.5; failure gives null.
    /// </summary>
    private static double? Parse(string? s) =>
        double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;
    /// <summary>
    /// Needs exactly three integers split on commas, semicolons or spaces. Numbers are clamped to
    /// 0–255, and any non-number turns into -1, which forces the fallback. So "300 20 10" gives
    /// [255,20,10], and "10,x,5" or "10,20" return fallback.
    /// </summary>
    internal static int[] ParseRgb(string? s, int[] fallback)
    {
        var p = (s ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out int v) ? Math.Clamp(v, 0, 255) : -1).ToArray();
        return p.Length == 3 && p.All(x => x >= 0) ? p : fallback;
    }

    /// <summary>The pixel strip: each pixel a round LED at its position, painted
    /// with its current colour.</summary>
    private sealed class Preview : Avalonia.Controls.Control
    {
        /// <summary>
        /// Set by the window at creation; while null, only the dark background is drawn.
        /// </summary>
        public PixelMapWindow? Owner;

        public override void Render(DrawingContext ctx)
        {
            Rect b = Bounds;
            ctx.FillRectangle(new SolidColorBrush(Color.FromRgb(12, 12, 16)), new Rect(b.Size));
            var o = Owner;
            if (o == null) return;
            var pix = o.pixels;
            // Width has a floor of 100 so an unmeasured control still lays out.
            double W = Math.Max(100, b.Width), H = b.Height;
            // d is the LED diameter, clamped to 5–22. With W 648, H 150 and 20 pixels: 648/18 = 36
            // and 150/3 = 50, so the smaller is 36, clamped to 22. With 200 pixels, 648/180 = 3.6
            // becomes 5.
            double d = Math.Clamp(Math.Min(W / Math.Max(4, pix.Count * 0.9), H / 3), 5, 22);
            double t = o.clock.Elapsed.TotalSeconds;
            // Brightness is applied here at paint time, scaling every channel of ColorAt's result.
            double level = Math.Clamp(o.live.Brightness, 0, 1);
            var rim = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 58)), 1);
            for (int i = 0; i < pix.Count; i++)
            {
                // The third component, named a, is used as blue; each channel is multiplied by
                // level and 255 before the byte cast.
                var (r, g, a) = o.live.ColorAt(pix[i].U, pix[i].V, t, i);
                var c = Color.FromRgb((byte)(r * level * 255), (byte)(g * level * 255),
                    (byte)(a * level * 255));
                // U and V are mapped into a 10 px inset that also leaves room for the radius: U =
                // 0 centres at 10 + d/2, and U = 1 at W − 10 − d/2.
                var p = new Point(10 + pix[i].U * (W - 20 - d) + d / 2,
                                  10 + pix[i].V * (H - 20 - d) + d / 2);
                ctx.DrawEllipse(new SolidColorBrush(c), rim, p, d / 2, d / 2);
            }
        }
    }
}
