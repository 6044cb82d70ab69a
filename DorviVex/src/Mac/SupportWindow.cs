/*
 * A support chat window that posts each question as JSON to the help service URL and shows the
 * answer in a chat bubble. The constructor builds the layout, and either the Send button or Enter
 * calls Ask, which adds the user's bubble and a placeholder, then fills the placeholder with the
 * reply or an error text. The diagnostic delegate, typically fed by the static Diagnostic builder,
 * is called at most once per window: on the first message sent while the checkbox is ticked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace DorviVex.Mac;

/// <summary>Fenêtre d'assistance : conversation avec le service d'assistance + envoi du diagnostic.</summary>
public sealed class SupportWindow : Window
{
    /// <summary>
    /// Static, so all windows share one client. A request slower than 90 seconds throws, and Ask
    /// catches that like any other failure.
    /// </summary>
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };
    readonly Func<string> diagnostic;
    readonly string url;
    readonly Avalonia.Controls.StackPanel log = new() { Margin = new Thickness(12) };
    readonly TextBox input = new() { Height = 54, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    readonly CheckBox attach = new() { IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
    readonly Button send = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Stretch };
    readonly ScrollViewer scroll;
    /// <summary>
    /// 16 random bytes give 32 lowercase hex characters, fixed for this window's lifetime, so every
    /// message from it carries the same session id.
    /// </summary>
    readonly string session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    /// <summary>
    /// Never reset, so unticking and re-ticking the box does not send the diagnostic again.
    /// </summary>
    bool diagSent;

    public SupportWindow(Func<string> diagnostic, string url)
    {
        this.diagnostic = diagnostic;
        this.url = url;
        AccueilUi.Dress(this, Core.Loc.T("Assistance DorviVex"));
        Width = 620; Height = 640;
        attach.Content = new TextBlock { Text = Core.Loc.T("Joindre le diagnostic (version, licence, résumé de la salle, dernières lignes du journal)"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        send.Content = Core.Loc.T("Envoyer");
        send.Click += async (_, _) => await Ask();
        input.KeyDown += async (_, e) =>
        {
            // Marking the key handled stops Enter from inserting a newline. Shift+Enter is left
            // alone and inserts a line break, since the box accepts returns.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { e.Handled = true; await Ask(); }
        };
        scroll = new ScrollViewer { Content = log };
        var bottom = new DockPanel { Margin = new Thickness(12, 0, 12, 12) };
        // A DockPanel fills its remaining space with the last child added. Adding attach and send
        // first leaves the input box to fill the rest.
        DockPanel.SetDock(attach, Dock.Bottom); bottom.Children.Add(attach);
        DockPanel.SetDock(send, Dock.Right); bottom.Children.Add(send);
        bottom.Children.Add(input);
        var root = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        // Bottom is added before scroll, so the conversation area takes all the remaining height.
        root.Children.Add(bottom);
        root.Children.Add(scroll);
        Content = root;
        Bubble(Core.Loc.T("Bonjour ! Je suis l'assistant de DorviVex. Posez votre question : installation, licence, sortie DMX, vidéo, programmation…"), false);
        Opened += (_, _) => input.Focus();
    }

    /// <summary>
    /// The user's bubbles are blue, right-aligned and indented 60 on the left; the service's
    /// bubbles mirror that on the left. The text block is returned so a caller can replace its text
    /// later.
    /// </summary>
    SelectableTextBlock Bubble(string text, bool mine)
    {
        var t = new SelectableTextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 13 };
        log.Children.Add(new Border
        {
            Child = t, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7),
            Margin = new Thickness(mine ? 60 : 0, 0, mine ? 0 : 60, 8),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = new SolidColorBrush(mine ? Color.FromRgb(44, 74, 158) : Color.FromRgb(42, 42, 54)),
        });
        scroll.ScrollToEnd();
        return t;
    }

    public async Task<string> Ask(string? text = null)
    {
        // Text passed by a caller is used as given; only text taken from the box is trimmed. The
        // box is cleared in both cases.
        text ??= (input.Text ?? "").Trim();
        // Blank input adds no bubble, sends no request and returns "".
        if (text.Length == 0) return "";
        input.Text = "";
        Bubble(text, true);
        var pending = Bubble("…", false);
        send.IsEnabled = false;
        string reply;
        try
        {
            var payload = new Dictionary<string, string> { ["session"] = session, ["message"] = text, ["lang"] = Core.Loc.Current };
            // The checkbox is read at send time, and diagSent then stops any later message from
            // carrying the report.
            if (attach.IsChecked == true && !diagSent) { payload["diag"] = diagnostic.Invoke(); diagSent = true; }
            using var content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
            using var res = await Http.PostAsync(url + "?api=1", content);
            using var doc = System.Text.Json.JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // The status code is not checked, so any body is parsed. A missing "reply" shows the
            // unreadable-answer text, a null one shows "", and a non-JSON body throws and falls
            // into the catch.
            reply = doc.RootElement.TryGetProperty("reply", out var r) ? r.GetString() ?? "" : Core.Loc.T("Réponse illisible du service d'assistance.");
        }
        catch (Exception e)
        {
            // Covers network errors, timeouts and parse failures, showing the exception message
            // and the URL to open.
            reply = Core.Loc.T("Le service d'assistance est injoignable ({0}). Vérifiez la connexion Internet, ou ouvrez {1} dans un navigateur.", e.Message, url);
        }
        // Replaces the "…" placeholder added before the request.
        pending.Text = reply;
        send.IsEnabled = true;
        scroll.ScrollToEnd();
        input.Focus();
        return reply;
    }

    /// <summary>Diagnostic à joindre : version, licence, résumé
    /// de la salle, dernières lignes du journal.</summary>
    public static string Diagnostic(ShowSession? s)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine($"DorviVex {DorviVex.App.AppInfo.Version} · {HostOs.Name} {Environment.OSVersion.Version} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} · langue {Core.Loc.Current}");
        var st = Core.Licensing.Current;
        // The licence number and update date appear only when licence data exists, and the problem
        // text only when one is set.
        b.AppendLine("Licence : " + Core.Licensing.EditionName(st.Level) + (st.Data != null ? $" n° {st.Data.Id}, mises à jour jusqu'au {st.Data.UpdatesUntil:yyyy-MM-dd}" : "") + (st.Problem != null ? " · problème : " + st.Problem : ""));
        if (s != null)
        {
            var v = s.Patch.Venue;
            b.AppendLine($"Salle : {v.Fixtures.Count} projecteurs, {s.Patch.UniverseCount} univers, {v.Groups.Count} groupes, {v.Screens.Count} écrans, {v.Robots.Count} robots, {v.Masks.Count} masques");
            // Counts fixtures per definition and keeps the 12 largest groups, flagging any
            // definition missing from the patch.
            foreach (var g in v.Fixtures.GroupBy(f => f.Definition).OrderByDescending(g => g.Count()).Take(12))
                b.AppendLine($"  {g.Count()} × {g.Key}" + (s.Patch.Definitions.ContainsKey(g.Key) ? "" : " (DÉFINITION ABSENTE)"));
            b.AppendLine("Connexions : " + System.Text.Json.JsonSerializer.Serialize(s.Routes));
            var snap = s.Engine.Snapshot();
            b.AppendLine($"Show : {s.Show.Steps.Count} scènes · moteur {(snap.Paused ? "en pause" : "en lecture")}{(s.Warnings.Count > 0 ? " · sorties en échec : " + string.Join(" ; ", s.Warnings) : "")}");
        }
        else b.AppendLine("Show : 0 scènes · moteur arrêté");
        b.AppendLine("Journal (fin) :");
        // Only the last 40 recent log entries are included.
        foreach (var e in Core.AppLog.Recent().TakeLast(40)) b.AppendLine($"  {e.Time:HH:mm:ss} {e.Level} [{e.Source}] {e.Message}");
        return b.ToString();
    }
}
