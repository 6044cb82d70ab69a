/*
 * Window-level event handlers and small predicates that wire the venue editor's controls to the
 * venue data and the selected fixture. EditorClosure holds the owning window plus a few controls
 * and lookup arrays, and each handler either writes a value straight into owner.venue or hands an
 * apply method to owner.Edit, which works on owner.cur. Handlers then refresh whatever depends on
 * the change: Redraw for the plan, RefreshListItem for the list entry, and the aim or lumen hints.
 * Most fixture handlers test owner.loading, so the window can fill its controls without those
 * writes being treated as user edits.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

public sealed partial class VenueEditorWindow : Window
{
    private sealed partial class PickerClosure
    {
        /// <summary>
        /// Closes the picker only when gof returns a non-null value, which is first stored in
        /// result; a tap that yields null leaves the window open and result unchanged.
        /// </summary>
        internal void OnItemTapped(object a, TappedEventArgs b)
        {
            string c = gof();
            if (c != null)
            {
                result = c;
                win.Close();
            }
        }

        internal void OnOpened(object a, EventArgs b)
        {
            // Puts keyboard focus in the search box as soon as the picker opens, so typing goes
            // there without a click first.
            search.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        }
    }

    private sealed class PassFilterClosure
    {
        public bool pass;

        /// <summary>
        /// Stores the MatchesPass delegate so it can be reused instead of being created again for
        /// each query.
        /// </summary>
        public Func<(PatchedFixture, double, double, double, bool, bool, Color), bool> cachedPredicate;

        public PassFilterClosure()
        {
        }

        internal bool MatchesPass((PatchedFixture, double, double, double, bool, bool, Color) x)
        {
            // Compares only Item5, the first of the two bools in the tuple; the fixture, doubles,
            // other bool and colour do not affect the match.
            return x.Item5 == pass;
        }
    }

    private sealed class IdMatchClosure
    {
        public string[] parts;

        public IdMatchClosure()
        {
        }

        internal bool MatchesId(PatchedFixture x)
        {
            // Needs parts to hold at least two elements, otherwise indexing parts[1] throws; the
            // Id comparison ignores case, so "ab" matches "AB".
            return x.Id.Equals(parts[1], StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class EditorClosure
    {
        /// <summary>
        /// Window whose venue, selection and controls every handler below reads and writes.
        /// </summary>
        public VenueEditorWindow owner;

        public TextBox univ;

        public ComboBox gridBox;

        /// <summary>
        /// Grid step values in the same order as the items in gridBox, so a selected index maps
        /// directly to a step.
        /// </summary>
        public double[] steps;

        public CheckBox snapBox;

        /// <summary>
        /// nameEdit, modeEdit, universeEdit, addressEdit and holdEdit each hold a delegate created
        /// on first use, so later keystrokes pass the same Action instance to Edit.
        /// </summary>
        public Action nameEdit;

        public Action modeEdit;

        public Action universeEdit;

        public Action addressEdit;

        public Action cachedAction1;

        public Action cachedAction2;

        public Action cachedAction3;

        public Action cachedAction4;

        public Action cachedAction5;

        public Action cachedAction6;

        public Action holdEdit;

        public EventHandler<TextChangingEventArgs> cachedTextChanging;

        public Action cachedAction7;

        public EditorClosure()
        {
        }

        internal void SetRoomWidth(double v)
        {
            // RoomSize is indexed width 0, depth 1, height 2; width, depth and the stage's
            // footprint trigger Redraw, while heights and coordinates are only stored.
            owner.venue.RoomSize[0] = v;
            owner.Redraw();
        }

        internal void SetRoomDepth(double v)
        {
            owner.venue.RoomSize[1] = v;
            owner.Redraw();
        }

        internal void SetRoomHeight(double v)
        {
            owner.venue.RoomSize[2] = v;
        }

        internal void SetStageDepth(double v)
        {
            owner.venue.StageDepth = v;
            owner.Redraw();
        }

        internal void SetStageWidth(double v)
        {
            owner.venue.StageWidth = v;
            owner.Redraw();
        }

        internal void SetStageX(double v)
        {
            owner.venue.StageX = v;
            owner.Redraw();
        }

        internal void SetStageHeight(double v)
        {
            owner.venue.StageHeight = v;
        }

        internal void SetLatitude(double v)
        {
            owner.venue.Latitude = v;
        }

        internal void SetLongitude(double v)
        {
            owner.venue.Longitude = v;
        }

        internal void OnUniversesChanging(object a, TextChangingEventArgs b)
        {
            // Reads the box on each keystroke and accepts only positive integers; "0", "-2" or
            // partial text leave venue.Universes at its previous value.
            if (int.TryParse(univ.Text, out var value) && value > 0)
            {
                owner.venue.Universes = value;
                owner.Touch();
            }
        }

        internal void OnCatChanged(object a, EventArgs b)
        {
            owner.BuildCatPanel();
        }

        internal async void OnPickPlanClick(object a, RoutedEventArgs b)
        {
            await owner.PickPlan();
        }

        internal void OnClearPlanClick(object a, RoutedEventArgs b)
        {
            owner.venue.PlanImage = null;
            owner.planLabel.Text = "";
            owner.Touch();
            owner.Redraw();
        }

        internal void OnGridChanged(object a, SelectionChangedEventArgs b)
        {
            // SelectedIndex is -1 when nothing is chosen; the static gridStep is then kept, but
            // the plan is redrawn either way.
            if (gridBox.SelectedIndex >= 0)
            {
                VenueEditorWindow.gridStep = steps[gridBox.SelectedIndex];
            }
            owner.Redraw();
        }

        internal void OnSnapClick(object a, RoutedEventArgs b)
        {
            // gridSnap is static like gridStep, so the setting applies to every editor window, not
            // only this one.
            VenueEditorWindow.gridSnap = snapBox.IsChecked == true;
        }

        internal void OnUndoClick(object a, RoutedEventArgs b)
        {
            owner.Undo();
        }

        internal void OnRedoClick(object a, RoutedEventArgs b)
        {
            owner.Redo();
        }

        internal void OnPlanOpacityChanged(object a, AvaloniaPropertyChangedEventArgs e)
        {
            // PropertyChanged fires for every slider property, so only ValueProperty is handled,
            // and not while the window is loading; the value is rounded to two places, for example
            // 0.456 becomes 0.46.
            if (e.Property == RangeBase.ValueProperty && !owner.loading)
            {
                owner.venue.PlanOpacity = Math.Round(owner.planOpacity.Value, 2);
                owner.Touch();
                owner.Redraw();
            }
        }

        internal void OnCloseClick(object a, RoutedEventArgs b)
        {
            owner.Close();
        }

        internal async void OnSaveClick(object a, RoutedEventArgs b)
        {
            await owner.Save();
        }

        internal async void OnConnectionsClick(object a, RoutedEventArgs b)
        {
            await owner.EditConnections();
        }

        internal async void OnAddClick(object a, RoutedEventArgs b)
        {
            await owner.AddFixture(null);
        }

        internal async void OnDuplicateClick(object a, RoutedEventArgs b)
        {
            if (owner.cur != null)
            {
                await owner.DuplicateSeries(owner.cur);
            }
        }

        internal async void OnDeleteClick(object a, RoutedEventArgs b)
        {
            await owner.DeleteCurrent();
        }

        internal async void OnImportClick(object a, RoutedEventArgs b)
        {
            await owner.ImportFxt();
        }

        internal async void OnAiLayoutClick(object a, RoutedEventArgs b)
        {
            await owner.AiLayout();
        }

        internal void OnSortClick(object a, RoutedEventArgs b)
        {
            // The selection is saved before the sort because RebuildList replaces the list items,
            // and SelectInList then finds the same fixture again.
            PatchedFixture cur = owner.cur;
            // LINQ orderby is stable, so fixtures sharing universe and address keep their order;
            // for example (1,10),(0,200),(0,5) becomes (0,5),(0,200),(1,10).
            owner.venue.Fixtures = (from f in owner.venue.Fixtures
                                    orderby f.Universe, f.Address
                                    select f).ToList();
            owner.Touch();
            owner.RebuildList();
            if (cur != null)
            {
                owner.SelectInList(cur);
            }
        }

        internal void OnListSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (owner.loading)
            {
                return;
            }
            // multi is rebuilt from scratch on each change; a null SelectedItems counts as empty,
            // and items without a PatchedFixture tag are skipped.
            owner.multi.Clear();
            foreach (object item in owner.list.SelectedItems ?? Array.Empty<object>())
            {
                if (item is ListBoxItem { Tag: PatchedFixture tag })
                {
                    owner.multi.Add(tag);
                }
            }
            // The primary selected item goes through Select; when nothing is selected the plan is
            // only redrawn so the old highlight is cleared.
            if (owner.list.SelectedItem is ListBoxItem selected)
            {
                owner.Select(selected.Tag as PatchedFixture);
            }
            else
            {
                owner.Redraw();
            }
        }

        internal void OnIdChanging(object a, TextChangingEventArgs b)
        {
            owner.OnIdChanged();
        }

        internal void OnNameChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(nameEdit ?? (nameEdit = new Action(ApplyName)));
        }

        internal void ApplyName()
        {
            owner.cur.Name = owner.nameBox.Text ?? "";
        }

        internal void OnDefChanged(object a, SelectionChangedEventArgs b)
        {
            owner.OnDefChanged();
        }

        internal void OnModeChanged(object a, SelectionChangedEventArgs b)
        {
            owner.Edit(modeEdit ?? (modeEdit = new Action(ApplyMode)));
        }

        internal void ApplyMode()
        {
            owner.cur.Mode = owner.modeBox.SelectedItem as string ?? "";
        }

        internal void OnUniverseChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(universeEdit ?? (universeEdit = new Action(ApplyUniverse)));
        }

        internal void ApplyUniverse()
        {
            // The box is 1-based and the stored universe 0-based: typing 3 stores 2, and if the
            // venue has 2 universes the count grows to 3 and the total box is updated; the count
            // never shrinks here.
            if (int.TryParse(owner.univBox.Text, out var value) && value >= 1)
            {
                int num = value - 1;
                owner.cur.Universe = num;
                if (num + 1 > owner.venue.Universes)
                {
                    owner.venue.Universes = num + 1;
                    if (owner.univTotalBox != null)
                    {
                        owner.univTotalBox.Text = owner.venue.Universes.ToString();
                    }
                }
            }
        }

        internal void OnAddressChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(addressEdit ?? (addressEdit = new Action(ApplyAddress)));
        }

        internal void ApplyAddress()
        {
            // Only 1 to 512, the DMX channel range, is accepted; other or non-numeric text keeps
            // the previous address.
            if (int.TryParse(owner.addrBox.Text, out var value) && value >= 1 && value <= 512)
            {
                owner.cur.Address = value;
            }
        }

        internal void OnXChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyX);
        }

        internal void ApplyX()
        {
            owner.SetPos(0, owner.xBox.Text);
        }

        internal void OnYChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyY);
        }

        internal void ApplyY()
        {
            owner.SetPos(1, owner.yBox.Text);
        }

        internal void OnZChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyZ);
        }

        internal void ApplyZ()
        {
            owner.SetPos(2, owner.zBox.Text);
        }

        internal void OnYawChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyYaw);
        }

        internal void ApplyYaw()
        {
            // Yaw is set while the fixture's current pitch is kept; EnsureExplicitAim runs first
            // so SetOrientation acts on an explicit aim, and the boxes and hint are refilled
            // afterwards.
            if (VenueEditorWindow.TryNum(owner.yawBox.Text, out var value))
            {
                owner.EnsureExplicitAim(owner.cur);
                FixtureAim.SetOrientation(owner.cur, value, FixtureAim.PitchOf(owner.cur));
                owner.FillAimBoxes(owner.cur);
                owner.UpdateAimHint();
            }
        }

        internal void OnPitchChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyPitch);
        }

        internal void ApplyPitch()
        {
            if (VenueEditorWindow.TryNum(owner.pitchBox.Text, out var value))
            {
                owner.EnsureExplicitAim(owner.cur);
                // Mirror of ApplyYaw: the current yaw is kept and only the pitch changes.
                FixtureAim.SetOrientation(owner.cur, FixtureAim.YawOf(owner.cur), value);
                owner.FillAimBoxes(owner.cur);
                owner.UpdateAimHint();
            }
        }

        internal void OnClearAimClick(object a, RoutedEventArgs b)
        {
            owner.Edit(ClearAim);
        }

        internal void ClearAim()
        {
            // Removes the explicit orientation, then refills the yaw and pitch boxes and the hint
            // from the fixture.
            FixtureAim.ClearOrientation(owner.cur);
            owner.FillAimBoxes(owner.cur);
            owner.UpdateAimHint();
        }

        internal void OnHoldChanged(object a, SelectionChangedEventArgs b)
        {
            owner.Edit(holdEdit ?? (holdEdit = new Action(ApplyHold)));
        }

        internal void ApplyHold()
        {
            // Index 1 means "hold"; any other index, including -1 for no selection, stores "zero".
            owner.cur.OnUnmentioned = owner.holdBox.SelectedIndex == 1 ? "hold" : "zero";
        }

        internal void OnBrokenClick(object a, RoutedEventArgs b)
        {
            if (!owner.loading && owner.cur != null)
            {
                // The checkbox state is read once and captured, so the delegate passed to Edit
                // stores that value rather than reading the box later.
                bool v = owner.brokenBox.IsChecked == true;
                owner.Edit((Action)delegate
                {
                    owner.cur.OutOfOrder = v;
                });
                // The list entry is refreshed because the out-of-order flag changes how the
                // fixture appears there; the upright flag below only triggers a redraw.
                owner.RefreshListItem(owner.cur);
                owner.Redraw();
            }
        }

        internal void OnUprightClick(object a, RoutedEventArgs b)
        {
            if (!owner.loading && owner.cur != null)
            {
                bool v = owner.uprightBox.IsChecked == true;
                owner.Edit((Action)delegate
                {
                    owner.cur.Upright = v;
                });
                owner.Redraw();
            }
        }

        /// <summary>
        /// Shared by the checkbox handler; besides the list entry and plan, the aim hint is
        /// refreshed because this flag affects it.
        /// </summary>
        internal void SetNoDirection(bool v)
        {
            if (!owner.loading && owner.cur != null)
            {
                owner.Edit((Action)delegate
                {
                    owner.cur.NoDirection = v;
                });
                owner.RefreshListItem(owner.cur);
                owner.UpdateAimHint();
                owner.Redraw();
            }
        }

        internal void SetInvisible(bool v)
        {
            if (!owner.loading && owner.cur != null)
            {
                owner.Edit((Action)delegate
                {
                    owner.cur.Invisible = v;
                });
                owner.RefreshListItem(owner.cur);
                owner.UpdateAimHint();
                owner.Redraw();
            }
        }

        internal void OnNoDirClick(object a, RoutedEventArgs b)
        {
            SetNoDirection(owner.noDirBox.IsChecked == true);
        }

        internal void OnInvisibleClick(object a, RoutedEventArgs b)
        {
            SetInvisible(owner.invisibleBox.IsChecked == true);
        }

        internal void OnPhotoChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(owner.ApplyPhoto);
        }

        internal void OnLumensChanging(object a, TextChangingEventArgs b)
        {
            owner.Edit(ApplyLumens);
        }

        internal void ApplyLumens()
        {
            PatchedFixture fixture = owner.cur;
            // Ordinary, no-break and narrow no-break spaces are removed first, so "12 000" parses
            // as 12000; empty, non-numeric, zero or negative input stores null and clears the
            // lumen value.
            double? lumens = ((!VenueEditorWindow.TryNum((owner.lumBox.Text ?? "").Replace(" ", "").Replace("\u202F", "").Replace("\u00A0", ""), out var value) || !(value > 0.0)) ? ((double?)null) : new double?(value));
            fixture.Lumens = lumens;
            owner.UpdateLumHint();
        }
    }
}
