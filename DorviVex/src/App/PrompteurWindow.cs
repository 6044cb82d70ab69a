/*
 * Edits and drives the prompter script the show holds (PrompterScript), which the window reads
 * through getShow each time it needs it. Every edit follows the same path: Edit applies the
 * change, Changed tells the owner, recomputes the pages and rebuilds the list, LoadFields can then
 * refill every control, and StartPreparing can make the voice clips the rehearsal needs. The
 * loading flag is raised while controls are written from code, so their change handlers do not
 * write back into the script. Moving through the text is asked of the CallboardServer, and
 * RefreshPosition reads back where it is. A one-second timer refreshes the connection and
 * listening status, and voice clips are made on a background task whose cancellation source is
 * held in prepCts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;
using Microsoft.Win32;

namespace DorviVex.App;

// Prompteur : un texte au format du répétiteur, découpé en écrans et envoyé à l'afficheur
// choisi ; un téléphone, les boutons, le clavier ou la voix le font avancer. « Suivre les
// scènes » cale une scène du texte (« # Acte II ») sur la scène du show du même nom. Le
// texte importé est enregistré avec le show.
public sealed class PrompteurWindow : Window
{
    /// <summary>
    /// The show, venue and server are read through these delegates at each use, so the window
    /// always works on what they return at that moment; getServer may return null, and every server
    /// call below is then skipped through ?..
    /// </summary>
    readonly Func<Show> getShow;
    readonly Func<Venue> getVenue;
    readonly Func<CallboardServer?> getServer;
    /// <summary>
    /// Called by Changed after each edit of the script and by the language combo, which writes to
    /// the show directly.
    /// </summary>
    readonly Action onChanged;

    // Voice follow: who listens, what was heard, the error and the microphone in use.
    public Func<(string who, string heard, string error, string mic)> VoiceState { get; init; } = null!;
    /// <summary>
    /// Invoked from the microphone combo only after FillMics has filled it, with the device name
    /// chosen.
    /// </summary>
    public Action<string?> SetMicrophone { get; init; } = null!;   // null = the Windows default input
    public Action LanguageChanged { get; init; } = null!;          // the spoken language changed

    // R7: the rehearsal — the cues speak themselves.
    public CueSpeaker Speaker { get; init; } = null!;
    /// <summary>
    /// When this returns true and the voice state has no error, UpdateVoiceStatus reports the
    /// microphone as muted instead of what was heard.
    /// </summary>
    public Func<bool> Saying { get; init; } = null!;

    static readonly Brush Fg = new SolidColorBrush(Color.FromRgb(232, 232, 238));
    static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(154, 154, 165));
    static readonly Brush PanelBg = new SolidColorBrush(Color.FromRgb(30, 30, 34));
    static readonly Brush Border1 = new SolidColorBrush(Color.FromRgb(58, 58, 68));
    static readonly Brush CurBg = new SolidColorBrush(Color.FromRgb(42, 51, 77));
    /// <summary>
    /// Used for any message that asks the user to act: server stopped, role missing, preparation
    /// stopped on an error.
    /// </summary>
    static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(255, 159, 69));

    /// <summary>
    /// Filled by LoadFields with the title and the counts of cues, characters and scenes.
    /// </summary>
    readonly TextBlock summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
    readonly ComboBox zoneBox = new ComboBox { MinWidth = 180 };
    /// <summary>
    /// Accepts only a non-negative integer; any other text leaves MaxChars as it was, and the
    /// rebuild puts that value back in the box.
    /// </summary>
    readonly TextBox maxBox = new TextBox { Width = 60 };
    readonly CheckBox namesBox = new CheckBox();
    readonly CheckBox followBox = new CheckBox();
    readonly CheckBox voiceBox = new CheckBox();
    readonly CheckBox nextBox = new CheckBox();
    readonly TextBlock voiceStatus = new TextBlock
        { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 2, 0, 0) };
    readonly TextBox urlBox = new TextBox { IsReadOnly = true };
    readonly TextBlock status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock posText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    readonly ListBox list = new ListBox();
    /// <summary>
    /// Its label switches between blanking and relighting in RefreshPosition, following the
    /// server's blank state.
    /// </summary>
    readonly Button blankBtn = new Button();

    /// <summary>
    /// One page per screen, from Prompter.Pages; BuildList adds one list item per page in the same
    /// order, so a list index is also a page index for double-click and highlighting.
    /// </summary>
    List<PrompterPage> pages = new List<PrompterPage>();
    /// <summary>
    /// Index of the highlighted list item, -1 when none; BuildList resets it because it recreates
    /// the items.
    /// </summary>
    int shownIndex = -1;
    /// <summary>
    /// True while LoadFields or FillLanguages write into controls; Edit and the language handler
    /// return early then, so selections made from code are not saved as edits.
    /// </summary>
    bool loading;
    readonly ComboBox micBox = new ComboBox { MinWidth = 260 };
    /// <summary>
    /// Stays false until FillMics first runs; the mic handler ignores selections before then, so
    /// filling the list does not call SetMicrophone.
    /// </summary>
    bool micFilled;
    readonly ComboBox langBox = new ComboBox { MinWidth = 260 };
    readonly CheckBox rehearseBox = new CheckBox();
    readonly CheckBox readAllBox = new CheckBox();
    /// <summary>
    /// Must hold an integer of at least 1; it is disabled when ReadAll is on.
    /// </summary>
    readonly TextBox readBeforeBox = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox roleBox = new ComboBox { MinWidth = 180 };
    readonly StackPanel rehearsePanel = new StackPanel { Margin = new Thickness(20, 2, 0, 0) };
    readonly StackPanel voicesPanel = new StackPanel();
    readonly TextBlock prepStatus = new TextBlock
        { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    readonly Button prepBtn = new Button();
    readonly Button againBtn = new Button();
    /// <summary>
    /// Non-null exactly while a preparation task runs; it is set and cleared on the UI thread, and
    /// the prepare button uses it to choose between stopping and starting.
    /// </summary>
    System.Threading.CancellationTokenSource? prepCts;
    bool prepAgain;   // a newer request came while preparing: start again when it ends
    /// <summary>
    /// Message of the last preparation that stopped on an error, "" otherwise; cleared before each
    /// new start so an old error is not shown during a new run.
    /// </summary>
    string prepFailed = "";
    /// <summary>
    /// Queried once, on the first BuildVoices, and reused on every rebuild of the voice rows.
    /// </summary>
    List<string>? windowsVoices;

    public PrompteurWindow(Func<Show> getShow, Func<Venue> getVenue, Func<CallboardServer?> getServer,
                           Action onChanged)
    {
        this.getShow = getShow;
        this.getVenue = getVenue;
        this.getServer = getServer;
        this.onChanged = onChanged;
        Title = Loc.T("DorviVex {0} — Prompteur", "2026.296");
        Width = 680;
        Height = 860;
        Background = new SolidColorBrush(Color.FromRgb(20, 20, 24));
        if (MainWindow.AppIcon is { } icon) Icon = icon;

        // An implicit style, so every TextBlock in the window gets the light foreground unless it
        // sets its own.
        Resources.Add(typeof(TextBlock), new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.ForegroundProperty, Fg) } });
        foreach (var tb in new[] { maxBox, urlBox })
        {
            tb.Background = PanelBg; tb.Foreground = Fg; tb.BorderBrush = Border1;
            tb.VerticalContentAlignment = VerticalAlignment.Center;
        }

        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        var fileRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        {
            var importBtn = new Button { Content = Loc.T("Importer un texte…"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(8, 0, 0, 0) };
            importBtn.Click += (_, _) => Import();
            var clearBtn = new Button { Content = Loc.T("Retirer"), Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(6, 0, 0, 0) };
            clearBtn.Click += (_, _) =>
            {
                // With no script there is nothing to remove, so no question is asked.
                if (getShow().Prompter == null) return;
                if (MessageBox.Show(this, Loc.T("Retirer le texte du prompteur de ce show ?"), "DorviVex — " + Loc.T("Prompteur"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // Clearing the script, then Changed empties the pages and list, and LoadFields
                // disables the controls that need a script.
                getShow().Prompter = null;
                Changed();
                LoadFields();
            };
            // The right-docked buttons are added before summary, so the DockPanel gives summary,
            // its last child, all the width left; clearBtn, added first, sits at the far right.
            DockPanel.SetDock(clearBtn, Dock.Right); DockPanel.SetDock(importBtn, Dock.Right);
            fileRow.Children.Add(clearBtn);
            fileRow.Children.Add(importBtn);
            fileRow.Children.Add(summary);
            top.Children.Add(fileRow);
        }
        top.Children.Add(new TextBlock
        {
            Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
            Text = Loc.T("Format du répétiteur : une réplique par « @NOM texte » (ou « NOM : texte » en début de ligne), ") +
                   Loc.T("une ligne « # titre » pour chaque scène. Fichier texte UTF-8 ou ANSI.")
        });
        top.Children.Add(Row(Loc.T("Afficheur"), zoneBox, new TextBlock
        {
            Text = Loc.T("(Salle → Afficheurs backstage…)"), Foreground = Muted, FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
        }));
        top.Children.Add(Row(Loc.T("Caractères max par écran"), maxBox, new TextBlock
        {
            Text = Loc.T("(0 = la réplique entière ; les longues répliques sont coupées en fin de phrase)"),
            Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 300
        }));
        namesBox.Content = Loc.T("Afficher le nom du personnage au-dessus du texte");
        followBox.Content = Loc.T("Suivre les scènes du show (une scène du texte « # Acte II » suit la scène DorviVex du même nom)");
        voiceBox.Content = Loc.T("Avancer à la voix : le micro des répliques suit le texte dit sur scène et passe à l'écran suivant");
        nextBox.Content = Loc.T("Montrer l'écran suivant en grisé sous l'écran en cours");
        // The checkboxes are added in this order, and the microphone and language rows go in just
        // after voiceBox so they appear under it.
        foreach (var cb in new[] { namesBox, followBox, voiceBox, nextBox })
        {
            cb.Foreground = Fg; cb.Margin = new Thickness(0, 4, 0, 0);
            top.Children.Add(cb);
            if (cb == voiceBox)
            {
                var micRow = Row(Loc.T("Micro des répliques"), micBox);
                micRow.Margin = new Thickness(20, 4, 0, 0);
                top.Children.Add(micRow);
                var langRow = Row(Loc.T("Langue parlée"), langBox);
                langRow.Margin = new Thickness(20, 4, 0, 0);
                top.Children.Add(langRow);
                top.Children.Add(voiceStatus);
            }
        }
        // A wrapping TextBlock as content, so the long label breaks over lines instead of widening
        // the window.
        rehearseBox.Content = new TextBlock { TextWrapping = TextWrapping.Wrap,
            Text = Loc.T("Répéter seul : DorviVex dit la réplique d'appel, l'écran montre l'appel et ma réplique, ça avance quand je l'ai dite") };
        rehearseBox.Foreground = Fg; rehearseBox.Margin = new Thickness(0, 10, 0, 0);
        top.Children.Add(rehearseBox);
        rehearsePanel.Children.Add(Row(Loc.T("Mon rôle"), roleBox));
        readBeforeBox.Background = PanelBg; readBeforeBox.Foreground = Fg; readBeforeBox.BorderBrush = Border1;
        rehearsePanel.Children.Add(Row(Loc.T("Répliques lues avant la mienne"), readBeforeBox, new TextBlock
        {
            Text = Loc.T("(1 = la réplique d'appel seulement ; une réplique plus loin de la mienne est sautée)"),
            Foreground = Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 300
        }));
        readAllBox.Content = Loc.T("Lire toutes les répliques des autres depuis ma dernière");
        readAllBox.Foreground = Fg; readAllBox.Margin = new Thickness(0, 4, 0, 0);
        rehearsePanel.Children.Add(readAllBox);
        rehearsePanel.Children.Add(new Expander
        {
            Header = new TextBlock { Text = Loc.T("Voix des personnages"), Foreground = Fg },
            Content = voicesPanel, Margin = new Thickness(0, 6, 0, 0), Foreground = Fg
        });
        {
            var prepRow = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            prepBtn.Content = Loc.T("Préparer les voix");
            prepBtn.Padding = new Thickness(10, 2, 10, 2);
            // While a run is going, the button stops it and clears prepAgain so the completion
            // does not start it again; otherwise it clears the last error and starts.
            prepBtn.Click += (_, _) =>
            {
                if (prepCts != null) { prepAgain = false; prepCts.Cancel(); }
                else { prepFailed = ""; StartPreparing(); }
            };
            DockPanel.SetDock(prepBtn, Dock.Left);
            prepStatus.Margin = new Thickness(8, 0, 0, 0);
            prepStatus.VerticalAlignment = VerticalAlignment.Center;
            prepRow.Children.Add(prepBtn);
            prepRow.Children.Add(prepStatus);
            rehearsePanel.Children.Add(prepRow);
        }
        rehearsePanel.Children.Add(new TextBlock { Foreground = Muted, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0), Text =
            Loc.T("Voix neuronales Microsoft (edge-tts) : chaque réplique est envoyée une fois au service de synthèse, puis gardée sur ce PC. ") +
            Loc.T("Clavier : → ou Espace = suivant, ← = précédent, R = redire l'appel.") });
        top.Children.Add(rehearsePanel);
        // The first tick creates the rehearsal settings; rebuild shows or hides the rehearsal
        // panel and the voice rows, prepare makes the clips the new state needs.
        rehearseBox.Click += (_, _) => Edit(p =>
        {
            (p.Rehearsal ??= new PrompterRehearsal()).On = rehearseBox.IsChecked == true;
            CueSpeaker.AssignVoices(p);
        }, rebuild: true, prepare: true);
        // LoadFields resets ItemsSource and SelectedItem, which raises this event, but Edit
        // ignores it while loading; the inner return for the same role only skips the voice
        // reassignment, the edit is still saved, rebuilt and prepared.
        roleBox.SelectionChanged += (_, _) => { if (roleBox.SelectedItem is string role) Edit(p =>
        {
            // A role picked before rehearsal was ever switched on creates the settings already
            // turned on.
            p.Rehearsal ??= new PrompterRehearsal { On = true };
            if (p.Rehearsal.Role == role) return;
            p.Rehearsal.Role = role;
            CueSpeaker.AssignVoices(p);
        }, rebuild: true, prepare: true); };
        // ReadAll is stored only once rehearsal settings exist; the rebuild then enables or
        // disables readBeforeBox to match.
        readAllBox.Click += (_, _) => Edit(p => { if (p.Rehearsal != null) p.Rehearsal.ReadAll = readAllBox.IsChecked == true; },
                                            rebuild: true, prepare: true);
        // Text that is not an integer of at least 1 leaves ReadBefore as it was, and the rebuild
        // writes the stored value back into the box; typing 0 thus shows the previous number
        // again.
        void ReadBeforeChanged() => Edit(p =>
        {
            if (p.Rehearsal != null && int.TryParse(readBeforeBox.Text.Trim(), out var n) && n >= 1)
                p.Rehearsal.ReadBefore = n;
        }, rebuild: true, prepare: true);
        // Both leaving the box and pressing Enter save, so a value is taken even if focus never
        // leaves.
        readBeforeBox.LostFocus += (_, _) => ReadBeforeChanged();
        readBeforeBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) ReadBeforeChanged(); };

        top.Children.Add(new TextBlock { Text = Loc.T("Adresse à ouvrir sur le téléphone qui fait avancer le texte :"), Foreground = Muted, FontSize = 11, Margin = new Thickness(0, 10, 0, 2) });
        {
            var urlRow = new DockPanel();
            var copyBtn = new Button { Content = Loc.T("Copier"), Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            // The clipboard can be held by another process and throw; the copy is then simply
            // dropped.
            copyBtn.Click += (_, _) => { try { Clipboard.SetText(urlBox.Text); } catch { } };
            DockPanel.SetDock(copyBtn, Dock.Right);
            urlRow.Children.Add(copyBtn); urlRow.Children.Add(urlBox);
            top.Children.Add(urlRow);
        }
        status.Margin = new Thickness(0, 4, 0, 8);
        top.Children.Add(status);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var nav = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var prevBtn = new Button { Content = Loc.T("◀ Précédent"), Padding = new Thickness(14, 6, 14, 6) };
        // The navigation controls do not move the window's own page; they ask the server, and the
        // highlight follows through RefreshPosition.
        prevBtn.Click += (_, _) => getServer()?.PrompterMove(-1);
        blankBtn.Padding = new Thickness(14, 6, 14, 6); blankBtn.Margin = new Thickness(6, 0, 0, 0);
        blankBtn.Click += (_, _) => getServer()?.PrompterBlank();
        var nextBtn = new Button { Content = Loc.T("Suivant ▶"), Padding = new Thickness(22, 6, 22, 6), Margin = new Thickness(6, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        nextBtn.Click += (_, _) => getServer()?.PrompterMove(1);
        againBtn.Content = Loc.T("Redire l'appel");
        againBtn.Padding = new Thickness(14, 6, 14, 6); againBtn.Margin = new Thickness(6, 0, 0, 0);
        againBtn.Click += (_, _) => getServer()?.PrompterSayAgain();
        nav.Children.Add(prevBtn); nav.Children.Add(blankBtn); nav.Children.Add(againBtn); nav.Children.Add(nextBtn); nav.Children.Add(posText);
        // Handled at window level in the preview pass, so the keys work whichever control has
        // focus.
        PreviewKeyDown += (_, e) =>
        {
            // Typing in a text box or choosing in an open drop-down keeps its keys: nothing is
            // moved then.
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox || (System.Windows.Input.Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true) return;
            switch (e.Key)
            {
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Space: case System.Windows.Input.Key.PageDown:
                    // Marking the key handled stops the focused control from also acting on it,
                    // such as Space clicking a focused button.
                    getServer()?.PrompterMove(1); e.Handled = true; break;
                case System.Windows.Input.Key.Left: case System.Windows.Input.Key.PageUp:
                    getServer()?.PrompterMove(-1); e.Handled = true; break;
                case System.Windows.Input.Key.R:
                    getServer()?.PrompterSayAgain(); e.Handled = true; break;
            }
        };
        DockPanel.SetDock(nav, Dock.Bottom);
        root.Children.Add(nav);

        list.Background = PanelBg; list.Foreground = Fg; list.BorderBrush = Border1;
        // Without a horizontal scroll bar the items get the list's width, so each page's TextBlock
        // wraps.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        list.ToolTip = Loc.T("Double-clic : afficher cet écran");
        // Works because BuildList adds exactly one item per page.
        list.MouseDoubleClick += (_, _) => { if (list.SelectedIndex >= 0) getServer()?.PrompterGoto(list.SelectedIndex); };
        root.Children.Add(list);
        Content = root;

        zoneBox.SelectionChanged += (_, _) => Edit(p => p.Zone = (zoneBox.SelectedItem as string) ?? "");
        // MaxChars changes how cues are cut into screens; Changed recomputes the pages and rebuild
        // writes the value back, so "abc" or -3 shows the old number again.
        maxBox.LostFocus += (_, _) => Edit(p => p.MaxChars = int.TryParse(maxBox.Text.Trim(), out var n) && n >= 0 ? n : p.MaxChars, rebuild: true);
        maxBox.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Edit(p => p.MaxChars = int.TryParse(maxBox.Text.Trim(), out var n) && n >= 0 ? n : p.MaxChars, rebuild: true); };
        namesBox.Click += (_, _) => Edit(p => p.ShowNames = namesBox.IsChecked == true);
        followBox.Click += (_, _) => Edit(p => p.FollowScenes = followBox.IsChecked == true);
        voiceBox.Click += (_, _) => Edit(p => p.VoiceFollow = voiceBox.IsChecked == true);
        nextBox.Click += (_, _) => Edit(p => p.ShowNext = nextBox.IsChecked == true);

        micBox.SelectionChanged += (_, _) =>
        {
            if (!micFilled || micBox.SelectedIndex < 0) return;
            // Entry 0 is the Windows default added first by FillMics, passed as null; any other
            // entry passes its text.
            SetMicrophone?.Invoke(micBox.SelectedIndex == 0 ? null : micBox.SelectedItem as string);
        };
        // The spoken language is stored on the show, not in the script, so it bypasses Edit: it is
        // skipped while loading and when the chosen code equals the one SpeechModels.Get resolves
        // for the current setting.
        langBox.SelectionChanged += (_, _) =>
        {
            if (loading || (langBox.SelectedItem as ComboBoxItem)?.Tag is not string code ||
                code == SpeechModels.Get(getShow().SpeechLanguage).Code) return;
            getShow().SpeechLanguage = code;
            onChanged();
            LanguageChanged?.Invoke();
        };
        // LoadFields fills every control first; the timer then refreshes the status lines every
        // second until the window closes.
        LoadFields();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => UpdateStatus();
        timer.Start();
        // On closing, prepAgain is cleared before cancelling so the completion callback does not
        // start a new run.
        Closed += (_, _) => { timer.Stop(); prepAgain = false; prepCts?.Cancel(); };
        // R7: reopening a rehearsal that was being prepared picks up where it stopped —
        // the clips already made are kept, nothing asks to be redone.
        if (getShow().Prompter is { } pr && Prompter.Rehearsing(pr)) StartPreparing();
    }

    // Make and keep, in the background, the voice of every cue the rehearsal needs that
    // has none yet.
    void StartPreparing()
    {
        // A request during a run cancels it and sets prepAgain; the completion then starts over
        // with the script as it is then, so several quick edits collapse into one restart.
        if (prepCts != null) { prepAgain = true; prepCts.Cancel(); return; }
        // Voices are made only while Prompter.Rehearsing holds for the script.
        if (getShow().Prompter is not { } p || !Prompter.Rehearsing(p)) return;
        // Only the cue clips the rehearsal needs and that CueSpeaker does not already have; a run
        // stopped earlier resumes with what is left.
        var needed = CueSpeaker.Needed(p).Where(x => !CueSpeaker.HasClip(x.voice, x.text)).ToList();
        // Nothing to make: no task starts and the button keeps its prepare label.
        if (needed.Count == 0) { UpdatePrepStatus(); return; }
        // The task keeps its own token in cts, so it checks its own cancellation whatever prepCts
        // holds later.
        var cts = prepCts = new System.Threading.CancellationTokenSource();
        prepBtn.Content = Loc.T("Arrêter");
        Task.Run(() =>
        {
            string err = ""; int failStreak = 0;
            // The task runs off the UI thread, so status updates are posted to the dispatcher
            // without waiting for them.
            void Progress() => Dispatcher.BeginInvoke(new Action(UpdatePrepStatus));
            try
            {
                foreach (var (voice, text) in needed)
                {
                    // Cancellation is checked before each cue, and MakeClip gets the token too.
                    cts.Token.ThrowIfCancellationRequested();
                    try
                    {
                        CueSpeaker.MakeClip(voice, text, cts.Token);
                        // A success resets the count, so fail, fail, success, fail counts one in a
                        // row and the list goes on.
                        failStreak = 0;
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        // Three failures in a row stop the list; a single cue that fails is
                        // skipped and left to a Windows voice.
                        if (++failStreak >= 3) throw;
                        AppLog.Info("prompteur", Loc.T("Voix non fabriquée pour « {0} » : {1}",
                            text.Length > 40 ? text.Substring(0, 40) + "…" : text, e.Message));
                    }
                    // Reported after every cue, skipped ones included, so the ready count stays
                    // current.
                    Progress();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { err = e.Message; }
            // The completion always runs on the UI thread; err stays "" after success or
            // cancellation, so only a third failure in a row is shown as stopped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                prepCts = null; prepFailed = err;
                prepBtn.Content = Loc.T("Préparer les voix");
                if (err.Length > 0) AppLog.Warn("prompteur", Loc.T("Préparation des voix interrompue : {0}", err));
                UpdatePrepStatus();
                // A request that came during the run starts a fresh one now, with the old error
                // cleared.
                if (prepAgain) { prepAgain = false; prepFailed = ""; StartPreparing(); }
            }));
        });
    }

    /// <summary>
    /// Shows how many voices are ready; when rehearsal is on but Prompter.Rehearsing does not hold,
    /// it asks for a role instead.
    /// </summary>
    void UpdatePrepStatus()
    {
        if (getShow().Prompter is not { } p || !Prompter.Rehearsing(p))
        {
            prepStatus.Text = getShow().Prompter?.Rehearsal?.On == true ? Loc.T("Choisissez votre rôle.") : "";
            prepStatus.Foreground = Warn; return;
        }
        // For example 12 of 40 clips made gives "Voix prêtes : 12 / 40", with the running or
        // stopped note after it.
        var (ready, total) = CueSpeaker.Readiness(p);
        var line = Loc.T("Voix prêtes : {0} / {1}", ready, total);
        if (prepCts != null) line += Loc.T(" — préparation…");
        else if (prepFailed.Length > 0) line += "  —  " + Loc.T("arrêtée : {0} (une voix Windows dira les répliques manquantes)", prepFailed);
        prepStatus.Text = line;
        // Warning colour only when stopped on an error and not running.
        prepStatus.Foreground = prepFailed.Length > 0 && prepCts == null ? Warn : Muted;
    }

    // One combo per character who speaks, but the own role: the neural voices first,
    // then the Windows voices installed.
    void BuildVoices(PrompterScript? p)
    {
        // The voice rows are rebuilt from scratch on each LoadFields; without rehearsal settings
        // the panel stays empty.
        voicesPanel.Children.Clear();
        var rr = p?.Rehearsal;
        if (rr == null) return;
        windowsVoices ??= CueSpeaker.WindowsVoices();
        // Pages of a copy with MaxChars 0, so each cue gives one page; they serve only to take
        // each speaker's colour from their first page.
        var pg = Prompter.Pages(new PrompterScript { Lines = p!.Lines, MaxChars = 0 });
        var colors = pg.GroupBy(x => Prompter.Key(x.Who)).ToDictionary(g => g.Key, g => g.First().Color);
        foreach (var who in Prompter.Speakers(p!))
        {
            var k = Prompter.Key(who);
            // Speakers are compared through Prompter.Key, so the own role is skipped however it is
            // spelled in the text.
            if (k == Prompter.Key(rr.Role)) continue;
            var box = new ComboBox { MinWidth = 260 };
            foreach (var v in CueSpeaker.Neural)
                box.Items.Add(new ComboBoxItem { Content = v.Label + (v.Female ? " ♀" : " ♂"), Tag = v.Name });
            foreach (var v in windowsVoices!)
                box.Items.Add(new ComboBoxItem { Content = Loc.T("Windows : {0}", v), Tag = v });
            var cur = CueSpeaker.VoiceOf(p, who);
            // Selects the entry whose Tag equals the voice VoiceOf returns; none is selected when
            // that voice is not in the list.
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == cur);
            // Subscribed after the first selection is set, so filling the combo does not count as
            // an edit.
            box.SelectionChanged += (_, _) =>
            {
                if ((box.SelectedItem as ComboBoxItem)?.Tag is not string v) return;
                // The choice is written after AssignVoices runs, so it is the value left in Voices
                // under this speaker's key.
                Edit(q => { if (q.Rehearsal == null) return; CueSpeaker.AssignVoices(q); q.Rehearsal.Voices[k] = v; }, prepare: true);
            };
            var play = new Button { Content = "▶", Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 0, 0),
                                    ToolTip = Loc.T("Écouter sa première réplique") };
            play.Click += (_, _) =>
            {
                // Plays the speaker's first cue in the voice they have now; a speaker with no cue
                // plays nothing.
                var first = p.Lines.FirstOrDefault(l => Prompter.Key(l.Who) == k);
                if (first != null) Speaker?.Play(new[] { (CueSpeaker.VoiceOf(p, who), first.Text) }, _ => { });
            };
            var nameText = new TextBlock { Text = who, Width = 150, VerticalAlignment = VerticalAlignment.Center,
                                           FontWeight = FontWeights.SemiBold };
            // Speakers with no page of their own keep the window's text colour.
            if (colors.TryGetValue(k, out var c))
                nameText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)!);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            row.Children.Add(nameText);
            row.Children.Add(box);
            row.Children.Add(play);
            voicesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// LastChildFill is off so the field keeps its own width; the fixed label width lines the
    /// fields up in a column.
    /// </summary>
    static DockPanel Row(string label, FrameworkElement field, FrameworkElement? after = null)
    {
        var p = new DockPanel { Margin = new Thickness(0, 4, 0, 0), LastChildFill = false };
        p.Children.Add(new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center });
        p.Children.Add(field);
        if (after != null) p.Children.Add(after);
        return p;
    }

    /// <summary>
    /// onChanged first, then pages from the current script, then the list, which resets the
    /// highlight, then the highlight again from the server.
    /// </summary>
    void Changed()
    {
        onChanged();
        pages = getShow().Prompter is { } p ? Prompter.Pages(p) : new List<PrompterPage>();
        BuildList();
        RefreshPosition();
    }

    // rebuild re-fills every field from the script; prepare makes the voices the change needs.
    void Edit(Action<PrompterScript> change, bool rebuild = false, bool prepare = false)
    {
        // Returns while controls are written from code, and when the show has no script, so no
        // control can create one.
        if (loading || getShow().Prompter is not { } p) return;
        change(p);
        Changed();
        if (rebuild) LoadFields();
        // The last error is cleared so the status does not show it while the new run goes.
        if (prepare) { prepFailed = ""; StartPreparing(); UpdatePrepStatus(); }
    }

    /// <summary>
    /// A file that cannot be read shows its error and changes nothing; a text with no cue only
    /// warns.
    /// </summary>
    void Import()
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("Texte du prompteur (format du répétiteur)"),
            Filter = Loc.T("Texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*")
        };
        if (dlg.ShowDialog(this) != true) return;
        List<PrompterLine> lines;
        try { lines = Prompter.Parse(Prompter.ReadText(dlg.FileName)); }
        catch (Exception e) { MessageBox.Show(this, e.Message, "DorviVex — " + Loc.T("Prompteur")); return; }
        if (lines.Count == 0)
        {
            MessageBox.Show(this, Loc.T("Aucune réplique trouvée. Chaque réplique doit commencer par « @NOM » ou par « NOM : » en début de ligne (nom en majuscules)."),
                            "DorviVex — " + Loc.T("Prompteur"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var show = getShow();
        var old = show.Prompter;
        // The new script keeps the display settings and rehearsal of the previous one; with none,
        // it takes the default display, 160 characters, names and scene follow on, voice follow
        // and next screen off.
        show.Prompter = new PrompterScript
        {
            Title = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName),
            Zone = old?.Zone ?? DefaultZone(),
            MaxChars = old?.MaxChars ?? 160,
            ShowNames = old?.ShowNames ?? true,
            FollowScenes = old?.FollowScenes ?? true,
            VoiceFollow = old?.VoiceFollow ?? false,
            ShowNext = old?.ShowNext ?? false,
            Rehearsal = old?.Rehearsal,
            Lines = lines,
        };
        Changed();
        LoadFields();
        // The server shows the first screen of the new text.
        getServer()?.PrompterGoto(0);
        AppLog.Info("prompteur", Loc.T("Texte importé : {0} ({1} répliques)", show.Prompter.Title, lines.Count));
    }

    // The afficheur that shows the text: the one calling itself PROMPT… or, failing that,
    // the only one declared.
    string DefaultZone()
    {
        var zones = getVenue()?.Monitors ?? new List<string>();
        // One declared display with no match is taken; two or more with no match leave the choice
        // empty.
        return zones.FirstOrDefault(z => Prompter.Key(z).Contains("PROMPT")) ?? (zones.Count == 1 ? zones[0] : "");
    }

    /// <summary>
    /// Writes every control from the script under the loading flag, so none of their handlers saves
    /// anything back.
    /// </summary>
    void LoadFields()
    {
        loading = true;
        var p = getShow().Prompter;
        var zones = (getVenue()?.Monitors ?? new List<string>()).ToList();
        // A display the venue no longer declares is still added to the list so the saved choice
        // remains visible and selected.
        if (p is { Zone.Length: > 0 } && !zones.Contains(p.Zone, StringComparer.OrdinalIgnoreCase)) zones.Add(p.Zone);
        zoneBox.ItemsSource = zones;
        zoneBox.SelectedItem = p == null ? null : zones.FirstOrDefault(z => z.Equals(p.Zone, StringComparison.OrdinalIgnoreCase));
        maxBox.Text = p?.MaxChars.ToString() ?? "";
        namesBox.IsChecked = p?.ShowNames ?? true;
        followBox.IsChecked = p?.FollowScenes ?? true;
        // Ticked during a rehearsal even when VoiceFollow is off, since rehearsal listens anyway.
        voiceBox.IsChecked = p != null && (p.VoiceFollow || Prompter.Rehearsing(p));
        nextBox.IsChecked = p?.ShowNext ?? false;
        rehearseBox.IsChecked = p?.Rehearsal?.On ?? false;
        readAllBox.IsChecked = p?.Rehearsal?.ReadAll ?? false;
        // With no rehearsal settings the box shows 5.
        readBeforeBox.Text = (p?.Rehearsal?.ReadBefore ?? 5).ToString();
        readBeforeBox.IsEnabled = !(p?.Rehearsal is { ReadAll: true });
        var chars = p == null ? new List<string>() : Prompter.Speakers(p);
        roleBox.ItemsSource = chars;
        // The saved role is matched through Prompter.Key, so it is selected as the speakers list
        // spells it.
        roleBox.SelectedItem = p?.Rehearsal is not { Role.Length: > 0 } rr ? null :
            chars.FirstOrDefault(s => Prompter.Key(s) == Prompter.Key(rr.Role));
        rehearsePanel.Visibility = p?.Rehearsal?.On == true ? Visibility.Visible : Visibility.Collapsed;
        againBtn.Visibility = p != null && Prompter.Rehearsing(p) ? Visibility.Visible : Visibility.Collapsed;
        BuildVoices(p);
        UpdatePrepStatus();
        FillLanguages();
        // Without a script these controls are disabled; roleBox and readAllBox sit in the
        // rehearsal panel, which is then hidden.
        foreach (var c in new Control[] { zoneBox, maxBox, namesBox, followBox, voiceBox, nextBox, langBox, rehearseBox })
            c.IsEnabled = p != null;
        // Pendant la répétition, ces deux réglages sont imposés.
        if (p != null && Prompter.Rehearsing(p)) voiceBox.IsEnabled = nextBox.IsEnabled = false;
        if (p == null)
        {
            summary.Text = Loc.T("Aucun texte dans ce show.");
        }
        else
        {
            // A scene is a cue carrying a scene title; found scenes are distinct title keys equal
            // to the key of a step's Name or Label, so "# Acte I" and "# Acte II" with a step
            // named "Acte II" give 2 scenes, 1 found.
            var scenes = p.Lines.Count(l => l.Scene != null);
            var steps = getShow().Steps;
            var matched = p.Lines.Where(l => l.Scene != null).Select(l => Prompter.Key(l.Scene))
                .Distinct().Count(k => steps.Any(s => Prompter.Key(s.Name) == k || (s.Label != null && Prompter.Key(s.Label) == k)));
            var casts = p.Lines.Select(l => Prompter.Key(l.Who)).Distinct().Count();
            summary.Text = Loc.T("« {0} » : {1} répliques, {2} personnages, {3} scènes du texte ({4} trouvées dans le show).",
                p.Title, p.Lines.Count, casts, scenes, matched);
        }
        // The address shown for the phone, from this machine's address and the fixed path.
        urlBox.Text = "http://" + CallboardServer.LocalIp() + ":8091/prompteur";
        // Loading is cleared before the pages and list are rebuilt, as the rest needs no guarding.
        loading = false;
        pages = p == null ? new List<PrompterPage>() : Prompter.Pages(p);
        BuildList();
        RefreshPosition();
        UpdateStatus();
    }

    /// <summary>
    /// One item per page: the scene title above when the page starts a scene, the speaker in their
    /// colour with " (suite)" on parts after the first, then the text.
    /// </summary>
    void BuildList()
    {
        list.Items.Clear();
        shownIndex = -1;
        foreach (var page in pages)
        {
            var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 3, 2, 3) };
            if (page.Scene != null) tb.Inlines.Add(new System.Windows.Documents.Run("# " + page.Scene + "\n")
                { Foreground = Muted, FontSize = 11 });
            if (page.Who.Length > 0) tb.Inlines.Add(new System.Windows.Documents.Run(page.Who + (page.Part > 1 ? Loc.T(" (suite)") : "") + "  ")
                { Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(page.Color)!), FontWeight = FontWeights.Bold });
            tb.Inlines.Add(new System.Windows.Documents.Run(page.Text));
            list.Items.Add(new ListBoxItem { Content = tb });
        }
    }

    // Where the server says the text is — called on every move of the prompter.
    public void RefreshPosition()
    {
        // With no server the position is page 0 of 0, not blanked.
        var (page, sent, blank) = getServer()?.PrompterState ?? (0, 0, false);
        blankBtn.Content = blank ? Loc.T("Rallumer le texte") : Loc.T("NOIR");
        // The page is clamped to the list: page 12 with 10 pages shows "Écran 10 / 10".
        posText.Text = pages.Count == 0 ? "" :
            Loc.T("Écran {0} / {1}", Math.Min(page, pages.Count - 1) + 1, pages.Count) + (blank ? Loc.T(" — noir") : "");
        // The previous highlight is cleared first, since the new one may be elsewhere or none.
        if (shownIndex >= 0 && shownIndex < list.Items.Count && list.Items[shownIndex] is ListBoxItem old)
            old.Background = Brushes.Transparent;
        // Highlight the screen shown, when the server holds the same pages as this list.
        shownIndex = sent == pages.Count && page < list.Items.Count ? page : -1;
        if (shownIndex >= 0 && list.Items[shownIndex] is ListBoxItem hit)
        {
            hit.Background = CurBg;
            list.ScrollIntoView(hit);
        }
    }

    /// <summary>
    /// Runs every second: phones connected, whether the chosen display is connected, then the
    /// listening line.
    /// </summary>
    void UpdateStatus()
    {
        var server = getServer();
        var show = getShow();
        if (server == null)
        {
            status.Text = Loc.T("Serveur des afficheurs arrêté : déclarez au moins un afficheur (Salle → Afficheurs backstage…) et importez un texte.");
            status.Foreground = Warn; return;
        }
        var parts = new List<string>();
        var n = server.PrompterControllers();
        parts.Add(n == 0 ? Loc.T("Aucun téléphone connecté.") : Loc.T("{0} téléphone(s) connecté(s).", n));
        if (show.Prompter is { } p)
        {
            // No display chosen asks for one; otherwise the name is checked against the server's
            // connected displays.
            if (p.Zone.Length == 0) parts.Add(Loc.T("Choisissez l'afficheur qui montre le texte."));
            else parts.Add(server.ConnectedZones().Contains(p.Zone, StringComparer.OrdinalIgnoreCase)
                ? Loc.T("Écran « {0} » connecté.", p.Zone) : Loc.T("Écran « {0} » non connecté.", p.Zone));
        }
        status.Text = string.Join("  ", parts);
        status.Foreground = Muted;
        UpdateVoiceStatus(show.Prompter);
    }

    /// <summary>
    /// Saves and restores the loading flag, so it can run inside LoadFields and from the timer
    /// without letting the language handler save.
    /// </summary>
    void FillLanguages()
    {
        var was = loading;
        loading = true;
        langBox.Items.Clear();
        foreach (var l in SpeechModels.All)
            langBox.Items.Add(new ComboBoxItem
            {
                Tag = l.Code,
                Content = SpeechModels.Find(l.Code) != null ? l.Name : Loc.T("{0} (à télécharger, {1} Mo)", l.Name, l.SizeMb)
            });
        // A language not found in SpeechModels.All selects the first entry instead of none.
        langBox.SelectedIndex = Math.Max(0, Array.FindIndex(SpeechModels.All,
            l => l.Code == SpeechModels.Get(getShow().SpeechLanguage).Code));
        loading = was;
    }

    /// <summary>
    /// Entry 0 is the Windows default; the wanted name is matched as a substring of a device name,
    /// and the +1 skips entry 0.
    /// </summary>
    void FillMics(string? wanted)
    {
        micBox.Items.Clear();
        micBox.Items.Add(Loc.T("Micro par défaut de Windows"));
        List<string> devices;
        try { devices = MicInput.Devices().Select(d => d.name).ToList(); }
        catch { devices = new List<string>(); }
        foreach (var d in devices) micBox.Items.Add(d);
        var idx = string.IsNullOrWhiteSpace(wanted) ? 0
            : devices.FindIndex(n => n.Contains(wanted, StringComparison.OrdinalIgnoreCase)) + 1;
        // With devices "Micro A" and "Micro B", wanted "B" gives 1 + 1 = 2; wanted "C" gives 0 and
        // is added at the end and selected, so the saved choice stays visible.
        if (idx <= 0 && !string.IsNullOrWhiteSpace(wanted)) { micBox.Items.Add(wanted); idx = micBox.Items.Count - 1; }
        micBox.SelectedIndex = idx;
        micFilled = true;
    }

    // Voice follow on, the showing states what the microphone hears and the layer that
    // last answered — so a machine that cannot listen says so on the spot.
    void UpdateVoiceStatus(PrompterScript? p)
    {
        // Listening is on with voice follow or during a rehearsal; the labelled rows, not only the
        // combos, are hidden otherwise.
        var on = p != null && (p.VoiceFollow || Prompter.Rehearsing(p));
        voiceStatus.Visibility = micBox.Visibility = langBox.Visibility =
            on ? Visibility.Visible : Visibility.Collapsed;
        if (micBox.Parent is FrameworkElement micRow) micRow.Visibility = micBox.Visibility;
        if (langBox.Parent is FrameworkElement langRow) langRow.Visibility = langBox.Visibility;
        // A language downloaded since the list was filled loses its « à télécharger » label.
        if (langBox.SelectedItem is ComboBoxItem { Tag: string lc0 } li0
            && li0.Content is string untagged && SpeechModels.Find(lc0) != null && untagged != SpeechModels.Get(lc0).Name)
            FillLanguages();
        // Nothing to show when listening is off or the owner set no voice state.
        if (!on || VoiceState == null) return;
        var (who, heard, error, mic) = VoiceState();
        // While the cue is being read aloud the microphone is off, so that is shown instead of
        // what was heard.
        if (error == null && who != null && (Saying?.Invoke() ?? false))
        {
            voiceStatus.Text = Loc.T("Écoute : {0}", who) + "  —  " + Loc.T("lecture de l'appel (micro coupé)");
            voiceStatus.Foreground = Muted;
            if (!micFilled) FillMics(mic);
            return;
        }
        if (!micFilled) FillMics(mic);
        if (error != null) { voiceStatus.Text = Loc.T("Écoute impossible : {0}", error); voiceStatus.Foreground = Warn; }
        else if (who == null) { voiceStatus.Text = getServer() == null ? Loc.T("En attente du serveur des afficheurs.") : Loc.T("Démarrage de l'écoute…"); voiceStatus.Foreground = Muted; }
        else
        {
            // Long text keeps its end: 120 characters heard show as "…" and the last 89.
            voiceStatus.Text = Loc.T("Écoute : {0}", who) +
                (string.IsNullOrEmpty(heard) ? "" :
                 "  —  « " + (heard.Length <= 90 ? heard : "…" + heard[^89..]) + " »");
            voiceStatus.Foreground = Muted;
        }
    }
}
