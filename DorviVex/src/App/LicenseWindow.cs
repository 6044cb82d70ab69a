/*
 * Builds the licence dialog entirely in code: the edition and status of the current licence, a box
 * for pasting licence text, and buttons to activate, load a file, remove, buy or recover.
 * Licensing.Current is read once in the constructor, so the lines and buttons shown reflect the
 * state at opening. Text from the Activate button, a chosen file and a dropped file or dropped
 * text all go through Activate. Activate hands the text to LicenseStore.Install and, on success,
 * reports the refreshed state. LicenseChanged tells the owner, after closing, whether a licence
 * was installed or removed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Core;
using MessageBox = System.Windows.MessageBox;

namespace DorviVex.App
{
    /// <summary>
    /// Licence : ce qui est en vigueur, où la coller ou l'activer, et comment l'obtenir.
    /// </summary>
    public sealed class LicenseWindow : Window
    {
        private readonly TextBox input;

        /// <summary>
        /// Set only after Install succeeds, even when the saved licence is not in force, or after
        /// removal, so the owner knows to re-read the licensing state.
        /// </summary>
        public bool LicenseChanged { get; private set; }

        public LicenseWindow(Window owner)
        {
            Owner = owner;
            Title = Loc.T("Licence DorviVex");
            Width = 620;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(27, 27, 36));
            Foreground = Ink;
            AllowDrop = true;

            var panel = new StackPanel { Margin = new Thickness(16) };

            // This snapshot decides below whether the remove button or the purchase link is added;
            // neither changes while the window stays open.
            LicenseState now = Licensing.Current;
            panel.Children.Add(Line(Licensing.EditionName(now.Level), 20, Ink, FontWeights.SemiBold, 2));
            foreach (string line in StatusLines(now))
                panel.Children.Add(Line(line, 12, Quiet, null, 2));
            if (now.Problem != null)
                panel.Children.Add(Line(now.Problem, 12, Warn, null, 6));

            panel.Children.Add(Line(
                Loc.T("Collez ici la licence reçue par e-mail, ou déposez le fichier sur cette fenêtre :"),
                12, Ink, margin: 14));
            input = new TextBox
            {
                Height = 70,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                Margin = new Thickness(0, 6, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(20, 20, 28)),
                Foreground = Ink,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(input);

            var actions = Row();
            // The lambda reads input.Text at click time, not at construction.
            actions.Children.Add(Btn(Loc.T("Activer"), (_, _) => Activate(input.Text)));
            actions.Children.Add(Btn(Loc.T("Charger un fichier…"), (_, _) => LoadFile()));
            if (now.Paid)
                actions.Children.Add(Btn(Loc.T("Retirer la licence de ce PC"), (_, _) => RemoveLicense()));
            panel.Children.Add(actions);

            var links = Row();
            if (!now.Paid)
                links.Children.Add(Btn(Loc.T("Acheter une licence"), (_, _) =>
                    Open("https://vendor.example/dorvivex/licence.php")));
            // The recovery link is added whatever the licence state.
            links.Children.Add(Btn(Loc.T("Licence perdue ? La recevoir à nouveau"), (_, _) =>
                Open("https://vendor.example/dorvivex/licence.php?retrouver=1")));
            var close = Btn(Loc.T("Fermer"), (_, _) => Close());
            // IsCancel lets Escape close the window through this button.
            close.IsCancel = true;
            links.Children.Add(close);
            panel.Children.Add(links);

            Content = panel;
            // Offers a copy for files or text and refuses anything else; marking the event handled
            // keeps these effects.
            DragOver += (_, e) =>
            {
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.Text)
                    ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (_, e) =>
            {
                // A file list takes precedence over text, and only the first dropped file is read.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
                    ActivateFile(files[0]);
                else if (e.Data.GetData(DataFormats.Text) is string text)
                    Activate(text);
            };
        }

        /// <summary>
        /// Picks one of three blocks: paid with licence data, trial, or free. A paid state whose
        /// Data is null falls through to the trial or free text, depending on Level. Counts of zero
        /// or less read as unlimited, so Universes 4 shows "4" and Universes 0 shows the unlimited
        /// wording.
        /// </summary>
        private static IEnumerable<string> StatusLines(LicenseState state)
        {
            if (state.Paid && state.Data is { } d)
            {
                yield return Loc.T("Licence n° {0}, au nom de {1}", d.Id, d.Holder);
                yield return Loc.T("Mises à jour incluses jusqu'au {0:d}", d.UpdatesUntil);
                yield return Loc.T("Univers DMX : {0} · Players autonomes : {1}",
                    d.Universes > 0 ? d.Universes.ToString() : Loc.T("illimités"),
                    d.Players > 0 ? d.Players.ToString() : Loc.T("illimités"));
                // StageDevices false marks an older paid edition that lacks stage devices.
                if (!state.StageDevices)
                    yield return Loc.T("Tablettes, afficheurs, players IP, robots et masques : non inclus dans cette ancienne édition.");
            }
            else if (state.Level == LicenseLevel.Trial)
            {
                yield return Loc.T("Toutes les fonctions sont ouvertes pendant encore {0} jour(s).", state.TrialDaysLeft);
                yield return Loc.T("Ensuite, la version gratuite garde tout en simulation et pilote un univers DMX.");
            }
            else
            {
                yield return Loc.T("Conception, simulation 2D/3D, show par IA et conduite : sans limite.");
                yield return Loc.T("Sortie DMX réelle : un univers (512 canaux), gratuitement.");
                yield return Loc.T("Plusieurs univers, players vidéo IP, player autonome, tablettes, afficheurs, robots, masques, assistant IA : licence DorviVex à 99 €, payée une fois.");
            }
        }

        /// <summary>
        /// Blank or whitespace text only refocuses the box. A failed Install shows its error and
        /// leaves the window open for another try. On success the state is read again because
        /// Install refreshes it, and the message depends on whether the stored licence is paid.
        /// Either way the window then closes.
        /// </summary>
        private void Activate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { input.Focus(); return; }
            if (!LicenseStore.Install(text, out string problem))
            {
                MessageBox.Show(this, problem, Loc.T("Licence DorviVex"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LicenseState now = Licensing.Current;
            LicenseChanged = true;
            MessageBox.Show(this,
                now.Paid
                    ? Loc.T("Licence {0} activée. Merci !", Licensing.EditionName(now.Level))
                    : Loc.T("Licence enregistrée, mais pas en vigueur :") + "\n" + now.Problem,
                Loc.T("Licence DorviVex"), MessageBoxButton.OK,
                now.Paid ? MessageBoxImage.Information : MessageBoxImage.Warning);
            Close();
        }

        private void ActivateFile(string path)
        {
            // Read errors are shown as a plain message; errors from Install are reported inside
            // Activate itself.
            try { Activate(File.ReadAllText(path)); }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, Loc.T("Licence DorviVex"));
            }
        }

        private void LoadFile()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.T("Fichier de licence"),
                Filter = Loc.T("Licence DorviVex|*.txt;*.dslicence|Tous les fichiers|*.*")
            };
            // ShowDialog returns a nullable bool, so a cancel or a closed dialog fails this test
            // and nothing is read.
            if (dialog.ShowDialog(this) == true) ActivateFile(dialog.FileName);
        }

        private void RemoveLicense()
        {
            // Any answer other than Yes leaves the licence in place.
            if (MessageBox.Show(this,
                    Loc.T("Retirer la licence de ce PC ? Gardez l'e-mail qui la contient pour l'installer sur un autre ordinateur."),
                    Loc.T("Licence DorviVex"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Remove deletes the file and refreshes the licensing state before LicenseChanged is
            // set for the owner.
            LicenseStore.Remove();
            LicenseChanged = true;
            Close();
        }

        private void Open(string url)
        {
            // UseShellExecute hands the URL to the system so the default browser opens it; a
            // failure is shown rather than thrown.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception exception) { MessageBox.Show(this, exception.Message, Loc.T("Licence DorviVex")); }
        }

        private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(232, 232, 238));
        private static readonly Brush Quiet = new SolidColorBrush(Color.FromRgb(154, 154, 165));
        private static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(240, 176, 80));

        /// <summary>
        /// margin sets only the top gap, and a null weight means normal weight.
        /// </summary>
        private static TextBlock Line(string text, double size, Brush brush,
            FontWeight? weight = null, double margin = 2) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = brush,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, margin, 0, 0)
        };

        private static StackPanel Row() => new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0)
        };

        /// <summary>
        /// The 8-unit right margin spaces buttons within a row, and the click handler is attached
        /// before the button is returned.
        /// </summary>
        private static Button Btn(string text, RoutedEventHandler click)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            button.Click += click;
            return button;
        }
    }
}
