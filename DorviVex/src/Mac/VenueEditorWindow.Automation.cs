/*
 * Runs test commands against the open venue editor, making the same moves an operator would:
 * select a fixture by id, type into a field, duplicate the current fixture, undo, redo, save, and
 * read back status or the current fixture's data. Each command returns a short text reply that
 * starts with "ok", "err" or "refused", so a caller can check the outcome.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Threading;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac
{
    public sealed partial class VenueEditorWindow : Window
    {
        /// <summary>Port d'automatisation (commande « ve ») : les commandes de test de <see cref="Drive"/>.</summary>
        public Task<string> Automate(string[] a) => Drive(a);

        /// <summary>Commandes de test : mêmes gestes que l'opérateur.</summary>
        private async Task<string> Drive(string[] a)
        {
            // The first argument picks the command, and any further arguments are read by
            // position; an empty array falls to the default branch, which lists the accepted
            // commands.
            switch (a.Length > 0 ? a[0] : "")
            {
                case "select":
                    // Ids match without regard to case, and if two fixtures share an id the first
                    // in the list is selected.
                    var f = venue.Fixtures.FirstOrDefault(x => x.Id.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                    if (f == null) { return "err unknown"; }
                    SelectInList(f);
                    return "ok " + cur?.Id;
                case "set":
                    // The value is written into the matching text box rather than onto the
                    // fixture, so it goes through the same path as the operator typing into that
                    // field.
                    TextBox tb = a[1] switch
                    {
                        "id" => idBox, "name" => nameBox, "x" => xBox, "y" => yBox, "z" => zBox,
                        "yaw" => yawBox, "pitch" => pitchBox, "lumens" => lumBox,
                        "univ" => univBox, "addr" => addrBox, _ => null
                    };
                    if (tb == null) { return "err field"; }
                    tb.Text = a[2];
                    return "ok";
                case "dup":
                    if (cur == null) { return "err none"; }
                    // The count and three numbers are parsed with the invariant culture, so
                    // decimals use a dot whatever the system locale, as in "dup 3 0.5 0 0"; the
                    // reply carries the new fixture count.
                    DoDuplicate(cur, int.Parse(a[1]), double.Parse(a[2], CultureInfo.InvariantCulture),
                        double.Parse(a[3], CultureInfo.InvariantCulture), double.Parse(a[4], CultureInfo.InvariantCulture), true, true);
                    return "ok " + venue.Fixtures.Count;
                case "undo": Undo(); return "ok " + venue.Fixtures.Count;
                case "redo": Redo(); return "ok " + venue.Fixtures.Count;
                case "save":
                    {
                        // Le bouton Enregistrer : problèmes signalés, sinon enregistrement.
                        var (probErr, probWarn) = Problems();
                        // Saving is refused even if there are only warnings; the reply shows at
                        // most three messages, errors first.
                        if (probErr.Count + probWarn.Count > 0)
                        {
                            return "err " + string.Join(" ; ", probErr.Concat(probWarn).Take(3));
                        }
                        return await Save() ? "ok" : "refused";
                    }
                case "status": return status.Text + (dirty ? " [dirty]" : "");
                // Shows the universe text from its box beside the value stored on the fixture, so
                // a box out of step with the data can be spotted.
                case "fx": return cur == null ? "err none" : $"ok shown={univBox.Text} stored={cur.Universe} line={ItemText(cur).Trim()}";
                default: return "err select|set|dup|undo|redo|save|status|fx";
            }
        }
    }
}
