/*
 * Keeps the project's venue files in step with the running show session: it builds the venue menu,
 * switches the loaded venue, and creates, renames, duplicates or deletes venue files, always going
 * through the session the host supplies. The host passes callbacks to read the current session,
 * adopt a rebuilt one, signal a change, supply fallback DMX routes and report a message. At most
 * one venue editor and one fixture library window are open at a time, and asking again brings the
 * existing one to the front. Saves from the editor go through ApplyVenue, which may rebuild the
 * session and hand the new one to the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using DorviVex.Core;
using DorviVex.Core.Files;

namespace DorviVex.Mac
{
    /// <summary>Salles nommées d'un projet : menu de la barre, changement (avec garde des modifs) et le menu
    /// Salle — nouvelle, renommer, dupliquer, supprimer. Fenêtres et menu natifs, parité avec l'opérateur.</summary>
    public sealed class VenueManager
    {
        private readonly Window owner;
        /// <summary>
        /// Called again at each use instead of being kept, because switching or rebuilding replaces
        /// the session.
        /// </summary>
        private readonly Func<ShowSession> session;
        /// <summary>
        /// Receives a rebuilt or switched session so the host uses it from then on.
        /// </summary>
        private readonly Action<ShowSession> adopt;
        private readonly Action changed;
        private readonly Func<int, List<UniverseRoute>> fallbackRoutes;
        private readonly Action<string> report;

        private VenueEditorWindow editor;     // l'éditeur ouvert (même bouton = l'amène au premier plan)
        private FixtureLibraryWindow library;
        /// <summary>
        /// Null until VenueSubmenu runs, and RefreshVenueMenu does nothing before then.
        /// </summary>
        private NativeMenu venueMenu;

        public VenueEditorWindow Editor => editor;
        public FixtureLibraryWindow Library => library;

        public VenueManager(Window owner, Func<ShowSession> session, Action<ShowSession> adopt,
                            Action changed, Func<int, List<UniverseRoute>> fallbackRoutes, Action<string> report)
        {
            this.owner = owner; this.session = session; this.adopt = adopt;
            this.changed = changed; this.fallbackRoutes = fallbackRoutes; this.report = report;
        }

        /// <summary>
        /// Null or empty paths compare as empty, so two missing paths are equal; other paths are
        /// made absolute and compared ignoring case, so a relative path and the full path to the
        /// same file match.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(string.IsNullOrEmpty(a) ? "" : Path.GetFullPath(a),
                          string.IsNullOrEmpty(b) ? "" : Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null after telling the user to open a show, and every caller stops on null.
        /// </summary>
        private ShowSession Need()
        {
            var s = session();
            if (s == null) { report(Loc.T("Ouvrez d'abord un show.")); }
            return s;
        }

        /// <summary>Menu Salle de la barre d'info : salles du projet (cocher = chargée) puis « Nouvelle salle… ».</summary>
        public NativeMenu VenueSubmenu()
        {
            // Each call builds a new menu and replaces the kept one, so only the latest menu is
            // refreshed afterwards.
            venueMenu = new NativeMenu();
            // Rebuilt when opened or asked to update, so the list and its check mark follow the
            // files on disk and the loaded venue.
            venueMenu.Opening += (_, _) => RefreshVenueMenu();
            venueMenu.NeedsUpdate += (_, _) => RefreshVenueMenu();
            RefreshVenueMenu();
            return venueMenu;
        }

        public void RefreshVenueMenu()
        {
            if (venueMenu == null) { return; }
            venueMenu.Items.Clear();
            var s = session();
            if (s != null)
            {
                foreach (var (path, name) in ShowSession.VenueFiles(s.DataDir))
                {
                    var wanted = path;
                    var mi = new NativeMenuItem(name)
                    {
                        ToggleType = NativeMenuItemToggleType.CheckBox,
                        IsChecked = SamePath(wanted, s.VenuePath),
                        ToolTip = Path.GetFileName(wanted)
                    };
                    // Switch handles the unsaved-changes prompt, so clicking a venue never drops
                    // edits silently.
                    mi.Click += async (_, _) => await Switch(wanted);
                    venueMenu.Items.Add(mi);
                }
            }
            // The separator and "new venue" entry are added even without a session; choosing it
            // then only reports that a show must be opened.
            venueMenu.Items.Add(new NativeMenuItemSeparator());
            var newItem = new NativeMenuItem(Loc.T("Nouvelle salle…"));
            newItem.Click += async (_, _) => await NewVenue();
            venueMenu.Items.Add(newItem);
        }

        // Éditeur de salle
        // -------------------------------------------------------------------------------------
        public void OpenEditor()
        {
            var s = Need();
            if (s == null) { return; }
            // An editor is already open, so it is brought forward instead of opening a second one.
            if (editor != null) { editor.Activate(); return; }
            // La salle éditée est ancrée à l'OUVERTURE : un enregistrement ne vise que cette salle.
            string editedPath = s.VenuePath;
            // Référence pour la garde d'écrasement : on prévient si la salle a bougé depuis l'ouverture.
            string openedStamp = s.VenueStamp();
            // Declared first so the save callbacks can use the window as the owner of their
            // dialogs.
            VenueEditorWindow w = null;
            w = new VenueEditorWindow(s.Patch.Venue, s.VenueDir, s.Patch.FullLibrary(), Array.Empty<string>(),
                onApply: async edited =>
                {
                    var cur = session();
                    if (cur == null) { return false; }
                    // The loaded venue is no longer the one this editor was opened on, so nothing
                    // is written.
                    if (!SamePath(editedPath, cur.VenuePath))
                    {
                        await MacDialogs.Info(w,
                            Loc.T("Cet éditeur concerne la salle « {0} », qui n'est plus la salle chargée : ses modifications n'ont pas été enregistrées, pour ne pas écraser la salle actuelle. Rechargez « {0} » (Salle → Changer de salle), puis rouvrez l'éditeur.", edited.Name), "DorviVex", MacIcon.Warning);
                        return false;
                    }
                    // A changed stamp means the venue was modified elsewhere since the editor
                    // opened; saving then needs the user's consent to overwrite.
                    if (cur.VenueStamp() != openedStamp
                        && !await MacDialogs.Confirm(w,
                            Loc.T("La salle a été modifiée depuis l'ouverture de l'éditeur (calibration, groupes, connexions ou contrôles manuels). Enregistrer le contenu de l'éditeur remplacera ces modifications.\n\nEnregistrer quand même ?"), "DorviVex", MacIcon.Warning))
                    {
                        return false;
                    }
                    // May return the same session or a rebuilt one that has already been adopted.
                    var ns = await ApplyVenue(cur, edited, w);
                    openedStamp = ns.VenueStamp();   // le contenu de l'éditeur est désormais celui en place
                    return true;
                },
                routesFor: v => ShowSession.RoutesOf(v, fallbackRoutes),
                definitionsChanged: DefinitionsChanged)
                { EditedPath = editedPath };
            // Enregistrement sans dialogue : ne touche rien si la salle active a changé ou a bougé
            // depuis l'ouverture.
            w.BackgroundSave = edited =>
            {
                var cur = session();
                if (cur == null || !SamePath(editedPath, cur.VenuePath) || cur.VenueStamp() != openedStamp)
                {
                    return false;
                }
                // The task is not awaited: an exception thrown before its first await leaves it
                // faulted at once and is logged here, while a save that is waiting on the DMX
                // error dialog still counts as done.
                var t = ApplyVenue(cur, edited, w);
                if (t.IsFaulted)
                {
                    AppLog.Warn("salle", t.Exception.GetBaseException().Message);
                    return false;
                }
                // Reads the stamp from the current session, which may be the rebuilt one adopted
                // during the apply, and uses cur if no session is left.
                openedStamp = (session() ?? cur).VenueStamp(); return true;
            };
            // Clearing the field lets the next OpenEditor build a fresh window.
            w.Closed += (_, _) => editor = null;
            editor = w;
            w.Show(owner);
        }

        public void SaveEditorForBackground()
        {
            editor?.SaveForBackground();
        }

        /// <summary>Applique une salle à la session ; si elle est reconstruite, la nouvelle session est adoptée
        /// et reprend au pas courant.</summary>
        private async Task<ShowSession> ApplyVenue(ShowSession s, Venue edited, Window dialogOwner)
        {
            // The current step is recorded before applying, so a rebuilt session can resume there;
            // a negative step is not restored.
            int pos = s.Engine.Snapshot().CurrentStep;
            // False means the session absorbed the venue in place; true means it must be rebuilt.
            if (!s.ApplyVenue(edited))
            {
                changed();
                report(Loc.T("Salle enregistrée"));
                return s;
            }
            var ns = s.Rebuild(fallbackRoutes);
            adopt(ns);
            if (pos >= 0) { ns.Engine.JumpTo(pos); }
            report(Loc.T("Salle enregistrée"));
            // Failed DMX interfaces are shown in a dialog owned by the editor, or by the main
            // window when no owner is given.
            if (ns.Output.Errors.Count > 0)
            {
                await MacDialogs.Info(dialogOwner ?? owner, string.Join("\n", ns.Output.Errors),
                    Loc.T("Connexions DMX — interfaces en échec"), MacIcon.Warning);
            }
            return ns;
        }

        /// <summary>Les définitions de la bibliothèque ont changé : session et fenêtre rechargées.</summary>
        private void DefinitionsChanged()
        {
            // Works with no session open: the library window still rescans and the host is still
            // told.
            session()?.ReloadDefinitions();
            library?.Rescan();
            changed();
        }

        // Bibliothèque
        // -------------------------------------------------------------------------------------
        public void OpenLibrary()
        {
            var s = Need();
            if (s == null) { return; }
            if (library != null) { library.Activate(); return; }
            // The library window gets the same handler, so definition changes made there also
            // reload the session and refresh the host.
            library = new FixtureLibraryWindow(s.LibraryDir, DefinitionsChanged);
            library.Closed += (_, _) => library = null;
            library.Show(owner);
        }
        public async Task<bool> Switch(string path, bool askVenueSave = true)
        {
            var s = Need();
            if (s == null) { return false; }
            // The venue is already loaded, so this counts as success without asking anything.
            if (SamePath(path, s.VenuePath)) { return true; }
            if (askVenueSave && s.VenueDirty)
            {
                var ans = await MacDialogs.Ask3(owner,
                    Loc.T("Modifications de la salle non enregistrées. Enregistrer ?"),
                    Loc.T("DorviVex — Salle"), MacIcon.Question);
                // Null means the user cancelled; false means continue without saving and drop the
                // changes.
                if (ans == null) { return false; }
                if (ans == true)
                {
                    s.SaveVenueNow();
                    if (s.VenueDirty) { return false; }   // échec de stockage : le changement est abandonné, rien perdu
                }
            }
            ShowSession ns;
            // If the switch throws, the error is shown and the current session stays in use.
            try { ns = s.SwitchVenue(path, fallbackRoutes); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Changement de salle"), MacIcon.Error); return false; }
            adopt(ns);
            RefreshVenueMenu();                  // coche la salle chargée
            // Interface errors after a switch go to a one-line report instead of a dialog.
            if (ns.Output.Errors.Count > 0) { report(string.Join(" ; ", ns.Output.Errors)); }
            return true;
        }
        public async Task NewVenue()
        {
            var s = Need();
            if (s == null) { return; }
            var dir = s.DataDir;
            var name = await MacDialogs.Prompt(owner, Loc.T("Nouvelle salle"), Loc.T("Nom de la salle :"), "");
            if (string.IsNullOrWhiteSpace(name)) { return; }
            // Returns a message when the name is already used, otherwise null.
            var taken = ShowSession.VenueNameTaken(dir, name, null);
            if (taken != null) { await MacDialogs.Info(owner, taken, "DorviVex"); return; }
            var path = ShowSession.VenueSlugPath(dir, name);
            // Le fichier qu'on va créer existe peut-être sous ce slug alors que son nom diffère.
            if (File.Exists(path))
            {
                await MacDialogs.Info(owner, Loc.T("Le fichier {0} existe déjà.", Path.GetFileName(path)), Loc.T("Nouvelle salle")); return;
            }
            // The file is created before switching; if the user then cancels the switch, the new
            // file stays on disk without being loaded.
            try { ShowSession.NewVenueFile(path, name); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Nouvelle salle"), MacIcon.Error); return; }
            await Switch(path);
        }

        public async Task RenameVenue()
        {
            var s = Need();
            if (s == null) { return; }
            var old = s.Patch.Venue.Name;
            var name = await MacDialogs.Prompt(owner, Loc.T("Renommer la salle"), Loc.T("Nouveau nom (actuel : {0}) :", old), "");
            // A blank name, or the current name after trimming, leaves everything as it is.
            if (string.IsNullOrWhiteSpace(name) || name.Trim().Equals(old, StringComparison.Ordinal)) { return; }
            // The current venue's path is passed so its own file does not count as a clash.
            var taken = ShowSession.VenueNameTaken(s.DataDir, name, s.VenuePath);
            if (taken != null) { await MacDialogs.Info(owner, taken, "DorviVex"); return; }
            try { s.RenameVenue(name); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Renommer la salle"), MacIcon.Error); return; }
            changed();
            RefreshVenueMenu();
            report(Loc.T("Salle enregistrée"));
        }

        public async Task DuplicateVenue()
        {
            var s = Need();
            if (s == null) { return; }
            var dir = s.DataDir;
            var name = await MacDialogs.Prompt(owner, Loc.T("Dupliquer la salle"),
                Loc.T("Nom de la copie de « {0} » :", s.Patch.Venue.Name), "");
            if (string.IsNullOrWhiteSpace(name)) { return; }
            var taken = ShowSession.VenueNameTaken(dir, name, null);
            if (taken != null) { await MacDialogs.Info(owner, taken, "DorviVex"); return; }
            var path = ShowSession.VenueSlugPath(dir, name);
            if (File.Exists(path))
            {
                await MacDialogs.Info(owner, Loc.T("Le fichier {0} existe déjà.", Path.GetFileName(path)), Loc.T("Dupliquer la salle")); return;
            }
            // The copy is written from the session's loaded venue, then loaded through Switch,
            // which first offers to save pending edits.
            try { s.DuplicateVenueTo(path, name); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Dupliquer la salle"), MacIcon.Error); return; }
            await Switch(path);
        }

        public async Task DeleteVenue()
        {
            var s = Need();
            if (s == null) { return; }
            // Another venue must exist, because the loaded one is switched away from before its
            // file is deleted.
            var others = ShowSession.VenueFiles(s.DataDir).Where(f => !SamePath(f.Path, s.VenuePath)).ToList();
            if (others.Count == 0)
            {
                await MacDialogs.Info(owner, Loc.T("Impossible de supprimer la dernière salle du projet."), Loc.T("Supprimer la salle")); return;
            }
            if (!await MacDialogs.Confirm(owner,
                Loc.T("Supprimer définitivement la salle « {0} »\n", s.Patch.Venue.Name) +
                Loc.T("({0}) ?\n\nLes shows qui la référencent le signaleront à l'ouverture.", Path.GetFileName(s.VenuePath)), Loc.T("Supprimer la salle"), MacIcon.Warning)) { return; }
            // Path and name are kept because the switch below replaces the session they come from.
            var doomed = s.VenuePath;
            var doomedName = s.Patch.Venue.Name;
            // If the switch fails, nothing is deleted.
            if (!await Switch(others[0].Path, false)) { return; }   // sans proposer d'enregistrer la salle supprimée
            // Deletion happens only once another venue is loaded; if it fails, that venue stays
            // loaded and the file stays on disk.
            try { File.Delete(doomed); }
            catch (Exception ex) { await MacDialogs.Info(owner, ex.Message, Loc.T("Supprimer la salle"), MacIcon.Error); return; }
            // Refreshed so the deleted venue disappears from the menu.
            RefreshVenueMenu();
            AppLog.Info("salle", Loc.T("Salle supprimée : « {0} » ({1})", doomedName, Path.GetFileName(doomed)));
        }
    }
}
