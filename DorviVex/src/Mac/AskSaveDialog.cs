using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using Control = Avalonia.Controls.Control;

namespace DorviVex.Mac;

/// <summary>
/// Modal three-way prompt shown before a modified show is closed. Each button stores its choice and
/// then closes the window, so the caller reads Answer once the dialog has shut: true means save,
/// false means discard and null means cancel.
/// </summary>
public sealed class AskSaveDialog : Window
{
    /// <summary>
    /// Stays null when the window is closed from its title bar, so the caller must treat null as
    /// cancel.
    /// </summary>
    public bool? Answer { get; private set; }
    /// <summary>
    /// The show name fills the {0} placeholder of the translated question.
    /// </summary>
    public AskSaveDialog(string showName)
    {
        Title = "DorviVex"; SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(30, 30, 36));
        // IsDefault makes Enter choose Save, and IsCancel on the Cancel button makes Escape answer
        // null.
        var yes = new Button { Content = Loc.T("Enregistrer"), IsDefault = true, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        var no = new Button { Content = Loc.T("Ne pas enregistrer"), MinWidth = 140, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = Loc.T("Annuler"), IsCancel = true, MinWidth = 110, HorizontalContentAlignment = HorizontalAlignment.Center };
        yes.Click += (_, _) => { Answer = true; Close(); };
        no.Click += (_, _) => { Answer = false; Close(); };
        cancel.Click += (_, _) => { Answer = null; Close(); };
        // Convention macOS : Ne pas enregistrer | Annuler | Enregistrer (Entrée = Enregistrer).
        Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 16, MaxWidth = 460,
            Children =
            {
                new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15,
                    Text = Loc.T("Le show « {0} » a été modifié. Enregistrer les modifications ?", showName) },
                // Boutons à leur taille, alignés à droite, sans étirement.
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { no, cancel, yes } },
            },
        };
    }
}
