/*
 * Builds a dark window that shows the tablet address, one bordered row per known tablet and a
 * message box whose text goes to p.Broadcast. Rebuild recreates every row and checkbox whenever p
 * raises ClientsChanged. A 400 ms timer calls Tick, which refreshes only the status and detail
 * texts held in the ui map. Checkbox clicks go straight to p.SetActive and p.SetLyre, so the
 * window keeps no assignment state of its own. Closing the window unsubscribes Rebuild and stops
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace DorviVex.Mac;

// Pilotage des tablettes — Mac : même serveur que Windows, contrôle distant
// par cochage des lyres + Actif + messages.
public sealed class PoursuiteWindow : Window
{
    private readonly MacPoursuite p;
    private readonly StackPanel rows = new();
    /// <summary>
    /// Maps each tablet IP, ignoring case, to the two text blocks that Tick rewrites. Every Rebuild
    /// clears and refills it, so Tick never touches controls that were removed from the panel.
    /// </summary>
    private readonly Dictionary<string, (TextBlock Status, TextBlock Detail)> ui = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public PoursuiteWindow(MacPoursuite p)
    {
        this.p = p;
        Title = DorviVex.Core.Loc.T("Poursuite (tablettes)");
        Width = 540;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(38, 38, 44));

        var c = new StackPanel { Margin = new Thickness(14), Spacing = 8 };
        c.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = DorviVex.Core.Loc.T(
                "Ouvrez cette adresse dans le navigateur de la tablette\n(même réseau WiFi que ce PC) :").Replace(" PC", " Mac"),
        });
        c.Children.Add(new TextBox { Text = MacPoursuite.Url, IsReadOnly = true, FontSize = 16, FontWeight = FontWeight.Bold });
        c.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = DorviVex.Core.Loc.T(
                "Tablettes connectées — cochez les lyres et « Actif » pour donner la main :"),
        });
        c.Children.Add(rows);
        var send = new TextBox();
        var sendBtn = new Button { Content = DorviVex.Core.Loc.T("Envoyer message tablette"), Margin = new Thickness(6, 0, 0, 0) };
        // A null text is sent as an empty string, and the box is not cleared after sending.
        sendBtn.Click += (_, _) => p.Broadcast(send.Text ?? "");
        var sendRow = new DockPanel();
        DockPanel.SetDock(sendBtn, Dock.Right);
        sendRow.Children.Add(sendBtn);
        sendRow.Children.Add(send);
        c.Children.Add(sendRow);

        Content = new ScrollViewer { Content = c };
        p.ClientsChanged += Rebuild;
        // Without the unsubscribe, p would keep calling Rebuild on a closed window and keep that
        // window alive.
        Closed += (_, _) => { p.ClientsChanged -= Rebuild; timer.Stop(); };
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // Built once here so the list appears immediately, before any ClientsChanged event
        // arrives.
        Rebuild();
    }

    public void Rebuild()
    {
        rows.Children.Clear();
        ui.Clear();
        var connectedIps = p.Connected().Select(t => t.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<string> all;
        // p.Tablets is read under p.Gate, the same lock Tick takes for its lookups.
        lock (p.Gate)
        {
            all = connectedIps.Union(p.Tablets.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
        }
        if (all.Count == 0)
        {
            rows.Children.Add(new TextBlock
            {
                Text = DorviVex.Core.Loc.T("(aucune tablette connectée — ouvrez l'adresse ci-dessus sur une tablette)"),
                Foreground = Brushes.Gray,
            });
            return;
        }
        // The list of aimable fixtures is fetched once and reused for every tablet row.
        var lyres = p.AimableLyres();
        foreach (var ip in all)
        {
            // The initial checkbox states come from p.Ctl for this IP.
            var st = p.Ctl(ip);
            var box = new StackPanel { Spacing = 4 };
            var head = new DockPanel();
            var status = new TextBlock { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
            var active = new CheckBox
            {
                Content = DorviVex.Core.Loc.T("Actif"),
                IsChecked = st.Active,
            };
            // The handler reads the box state after the click, so a checked box grants control and
            // an unchecked one withdraws it.
            active.Click += (_, _) => p.SetActive(ip, active.IsChecked == true);
            DockPanel.SetDock(active, Dock.Right);
            head.Children.Add(active);
            head.Children.Add(status);
            box.Children.Add(head);

            if (lyres.Count == 0)
            {
                box.Children.Add(new TextBlock
                {
                    Text = DorviVex.Core.Loc.T("(aucune lyre orientable dans cette salle)"),
                    Foreground = Brushes.Gray,
                });
            }
            else
            {
                var wrap = new WrapPanel();
                foreach (var l in lyres)
                {
                    var cb = new CheckBox
                    {
                        Content = l.Id + (l.Calibration is { Ok: true } ? "" : DorviVex.Core.Loc.T(" (non cal.)")),
                        IsChecked = st.Lyres.Contains(l.Id),
                        Margin = new Thickness(0, 0, 12, 0),
                    };
                    // Copied into a local so each click handler keeps its own fixture id.
                    var id = l.Id;
                    cb.Click += (_, _) => p.SetLyre(ip, id, cb.IsChecked == true);
                    wrap.Children.Add(cb);
                }
                box.Children.Add(wrap);
            }
            var detail = new TextBlock { Foreground = Brushes.Gray, FontSize = 11 };
            box.Children.Add(detail);
            rows.Children.Add(new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(58, 58, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8),
                Margin = new Thickness(0, 4, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 34)),
                Child = box,
            });
            ui[ip] = (status, detail);
        }
        // Filled immediately so the new rows don't stay blank until the next timer tick.
        Tick();
    }

    /// <summary>
    /// Derives each row's status from three facts, checked in this order: whether the IP is
    /// connected, whether its stored entry is Active, and whether it has at least one fixture. A
    /// disconnected tablet therefore shows as disconnected even when it is active with fixtures
    /// assigned.
    /// </summary>
    private void Tick()
    {
        var connectedIps = p.Connected().Select(t => t.Ip).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var now = Environment.TickCount64;
        foreach (var (ip, (status, detail)) in ui)
        {
            MacPoursuite.TabletCtl? t;
            lock (p.Gate) { p.Tablets.TryGetValue(ip, out t); }
            bool live = connectedIps.Contains(ip);
            bool active = t?.Active == true;
            bool hasLyres = t?.Lyres is { Count: > 0 };
            // A tablet counts as aiming when LastAimMs is within 2000 ms of now. Example:
            // LastAimMs 10000 and now 11500 give 1500, so the aiming suffix is shown.
            bool aiming = t is not null && now - t.LastAimMs < 2000;
            string text;
            Color color;
            if (!live)
            {
                text = DorviVex.Core.Loc.T("déconnectée");
                color = Color.FromRgb(106, 106, 118);
            }
            else if (!active)
            {
                text = DorviVex.Core.Loc.T("connectée (inactif)");
                color = Color.FromRgb(154, 154, 165);
            }
            else if (!hasLyres)
            {
                text = DorviVex.Core.Loc.T("actif — aucune lyre assignée");
                color = Color.FromRgb(250, 199, 117);
            }
            else
            {
                text = DorviVex.Core.Loc.T("EN CONTRÔLE") + (aiming ? " · pilotage en cours" : "");
                color = Color.FromRgb(93, 202, 165);
            }
            status.Text = DorviVex.Core.Loc.T("{0} {1} — {2}", live ? "●" : "○", ip, text);
            status.Foreground = new SolidColorBrush(color);
            // With no stored entry the detail line is empty. Otherwise it shows the last u and v
            // to two decimals and Dim as a percentage, so Dim 0.42 prints 42 %.
            detail.Text = t is null ? ""
                : DorviVex.Core.Loc.T("dernière visée : u={0:0.00} v={1:0.00} · intensité {2:0} %", t.U, t.V, t.Dim * 100)
                    + (live ? "" : DorviVex.Core.Loc.T("  (lien fermé — assignation conservée pour la reconnexion)"));
        }
    }
}
