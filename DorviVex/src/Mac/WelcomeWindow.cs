/*
 * The welcome dialog shown at start-up (MacStarter.MaybeWelcome) and from the Help menu. It offers
 * three ways in, each a large button that closes the dialog with its Pick in Choice: play the
 * demonstration show, build a first show with the wizard, or describe the venue. The "show at
 * start-up" box writes AccueilSettings.Current.WelcomeAtStartup only when the user changes it, so
 * an untouched box keeps the default (shown on a fresh install only); the caller saves.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Fenêtre de bienvenue : voir DorviVex en action, créer un premier show ou décrire sa salle.
/// </summary>
public sealed class WelcomeWindow : Window
{
    /// <summary>Le choix fait dans la fenêtre ; None quand elle est fermée sans choisir.</summary>
    public enum Pick { None, Demo, FirstShow, Venue }

    public Pick Choice { get; private set; } = Pick.None;

    public WelcomeWindow(bool showAtStartup)
    {
        AccueilUi.Dress(this, Loc.T("Bienvenue dans DorviVex"));
        Width = 560;
        SizeToContent = SizeToContent.Height;
        CanResize = false;

        var root = new StackPanel { Margin = new Thickness(20, 16, 20, 14) };
        root.Children.Add(new TextBlock { Text = Loc.T("Bienvenue dans DorviVex"), FontSize = 22, FontWeight = FontWeight.Bold, Foreground = AccueilUi.Fg });
        root.Children.Add(AccueilUi.Wrap(Loc.T("La régie de spectacle : lumière, son, vidéo et machines, scène après scène, sur un seul GO. Par où commencer ?"),
            AccueilUi.Muted, 13, new Thickness(0, 4, 0, 14)));
        root.Children.Add(Choose(Pick.Demo, Loc.T("Voir DorviVex en action"),
            Loc.T("Ouvre le show d'exemple et le joue en 3D : regardez, puis essayez GO (barre d'espace).")));
        root.Children.Add(Choose(Pick.FirstShow, Loc.T("Créer mon premier show"),
            Loc.T("Un assistant pose quelques questions (salle, musique, ambiances) et prépare les scènes.")));
        root.Children.Add(Choose(Pick.Venue, Loc.T("Décrire ma salle"),
            Loc.T("Projecteurs, adresses DMX et dimensions du plateau, pas à pas.")));

        var startup = new CheckBox
        {
            Content = new TextBlock { Text = Loc.T("Afficher cette fenêtre au démarrage"), Foreground = AccueilUi.Fg },
            IsChecked = showAtStartup,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Le choix n'est enregistré que s'il est touché : sans lui, l'installation neuve décide.
        startup.IsCheckedChanged += (_, _) => AccueilSettings.Current.WelcomeAtStartup = startup.IsChecked == true;
        var close = new Button { Content = Loc.T("Fermer"), Padding = new Thickness(14, 3), IsCancel = true };
        close.Click += (_, _) => Close();
        var bottom = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        bottom.Children.Add(close);
        bottom.Children.Add(startup);
        root.Children.Add(bottom);
        Content = root;
    }

    /// <summary>Un grand bouton : titre et explication ; le clic retient le choix et ferme.</summary>
    Button Choose(Pick pick, string title, string text)
    {
        var b = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = AccueilUi.Panel,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = AccueilUi.Accent },
                    AccueilUi.Wrap(text, AccueilUi.Fg, 13, new Thickness(0, 2, 0, 0)),
                },
            },
        };
        b.Click += (_, _) => { Choice = pick; Close(); };
        return b;
    }
}
