/*
 * Builds an editor with one row per universe route: a kind picker, an address box or serial-port
 * picker, and a network universe number. Each row's controls are kept in rows in the same order as
 * the incoming routes, so on OK row i maps back to routes[i].Index. For USB PRO the port picker
 * writes its choice into the hidden address box, and that box is the only address field Result
 * reads. Serial ports and USB interfaces are enumerated once, when the window is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Dialogue d'édition des connexions DMX par univers : type de sortie, adresse
/// (ou port série pour USB PRO) et univers sur le réseau.
/// </summary>
public sealed class ConnectionsWindow : Avalonia.Controls.Window
{
    /// <summary>Sur iOS/iPadOS, sACN (multidiffusion) est indisponible.</summary>
    static bool NoMulticast => OperatingSystem.IsIOS();

    /// <summary>
    /// True only for a parseable IPv4 address whose last octet is 255, such as 192.168.1.255. IPv6,
    /// empty or malformed text gives false, and null is treated as empty.
    /// </summary>
    static bool IsBroadcast(string address) =>
        IPAddress.TryParse((address ?? "").Trim(), out var ip) && ip.AddressFamily == AddressFamily.InterNetwork &&
        ip.GetAddressBytes()[3] == 255;

    // valeur de UniverseRoute.Kind, libellé affiché (localisé au moment de l'affichage)
    static readonly (string Kind, string Label)[] Kinds =
    [
        ("none", "Aucune sortie"),
        ("artnet", "Art-Net"),
        ("sacn", "sACN (E1.31)"),
        ("usb", "Enttec USB PRO"),
        ("udmx", "uDMX")
    ];

    /// <summary>
    /// Null until OK is pressed on an editable dialogue. It then holds one route per row, in the
    /// order of the incoming list.
    /// </summary>
    public List<UniverseRoute>? Result { get; private set; }

    readonly List<(Avalonia.Controls.ComboBox Kind, Avalonia.Controls.TextBox Address, Avalonia.Controls.NumericUpDown Remote)> rows = [];

    public ConnectionsWindow(IReadOnlyList<UniverseRoute> routes, bool fromVenue)
    {
        Title = Loc.T("Connexions DMX");
        Width = 640;
        SizeToContent = Avalonia.Controls.SizeToContent.Height;
        WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(30, 30, 36));

        string[] ports;
        // Port names containing Bluetooth are left out. If enumeration throws, the list is empty
        // and the detected-ports line is not shown.
        try { ports = System.IO.Ports.SerialPort.GetPortNames().Where(p => !p.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)).ToArray(); }
        catch { ports = []; }

        var panel = new Avalonia.Controls.StackPanel { Margin = new Thickness(16), Spacing = 8 };
        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = fromVenue
                ? Loc.T("Cette salle déclare ses propres connexions : elles sont utilisées telles quelles (modifiables dans l'éditeur de salle de la version Windows).")
                : UsbDmxHost.Detected != null
                    ? Loc.T("Choisissez où part chaque univers. Art-Net : adresse IP du nœud ; sACN : « multicast » ou une adresse IP ; USB PRO et uDMX : laissez vide pour la première interface branchée.")
                    : Loc.T("Choisissez où part chaque univers. Art-Net : adresse IP du nœud ; sACN : « multicast » ou une adresse IP ; USB PRO : le port série de l'interface.")
        });
        if (NoMulticast)
            panel.Children.Add(new Avalonia.Controls.TextBlock
            {
                Foreground = Brushes.Orange, TextWrapping = TextWrapping.Wrap,
                Text = Loc.T("Sur iPhone et iPad, seul l'Art-Net vers l'adresse IP du nœud fonctionne : ni sACN, ni adresse de diffusion.")
            });
        if (ports.Length > 0)
            panel.Children.Add(new Avalonia.Controls.TextBlock
            {
                Foreground = Brushes.Gray,
                Text = Loc.T("Ports série détectés : {0}", string.Join(", ", ports))
            });
        var detected = UsbDmxHost.Detected;
        if (detected != null)
        {
            IReadOnlyList<string> found;
            // The detector is a delegate that may throw. A failure is shown the same way as having
            // no interface plugged in.
            try { found = detected(); } catch { found = []; }
            panel.Children.Add(new Avalonia.Controls.TextBlock
            {
                Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap,
                Text = found.Count == 0 ? Loc.T("Aucune interface USB DMX branchée (Enttec USB PRO, uDMX).") : Loc.T("Interfaces USB détectées : {0}", string.Join(" ; ", found))
            });
        }

        foreach (var route in routes)
        {
            var kind = new Avalonia.Controls.ComboBox { Width = 170, ItemsSource = Kinds.Select(k => Loc.T(k.Label)).ToList(), IsEnabled = !fromVenue };
            // An unknown or empty stored kind makes FindIndex return -1, which falls back to index
            // 0, "none".
            kind.SelectedIndex = Math.Max(0, Array.FindIndex(Kinds, k => k.Kind.Equals(route.Kind, StringComparison.OrdinalIgnoreCase)));
            var address = new Avalonia.Controls.TextBox { Width = 230, Text = route.Address, IsEnabled = !fromVenue, Watermark = UsbDmxHost.AddressHint?.Invoke() ?? "192.168.1.50 / multicast / /dev/cu.usbserial-…" };
            var remote = new Avalonia.Controls.NumericUpDown { Width = 120, Minimum = 0, Maximum = 63999, Value = route.Remote, FormatString = "0", IsEnabled = !fromVenue };
            var row = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new Avalonia.Controls.TextBlock { Text = "U" + (route.Index + 1), Width = 36, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, FontWeight = Avalonia.Media.FontWeight.SemiBold });

            var portPicker = new Avalonia.Controls.ComboBox { Width = 230, IsEnabled = !fromVenue };
            // Entry 0 stands for an empty address, meaning the first interface plugged in.
            // Detected ports follow it.
            var ports2 = new List<string> { Loc.T("(première interface branchée)") };
            ports2.AddRange(ports);
            if (!string.IsNullOrWhiteSpace(route.Address) && !ports2.Contains(route.Address)) ports2.Add(route.Address);  // port enregistré absent maintenant
            portPicker.ItemsSource = ports2;
            // Because a saved port was appended just above, IndexOf finds it, and Math.Max only
            // guards the -1 case.
            portPicker.SelectedIndex = string.IsNullOrWhiteSpace(route.Address) ? 0 : Math.Max(0, ports2.IndexOf(route.Address));
            portPicker.SelectionChanged += (_, _) =>
            {
                // Copies the pick into the hidden address box only while the row's kind is usb.
                // Entry 0 clears the box to an empty string.
                if (Kinds[Math.Max(0, kind.SelectedIndex)].Kind != "usb") return;
                address.Text = portPicker.SelectedIndex > 0 ? portPicker.SelectedItem as string ?? "" : "";   // "(première interface)" = vide
            };
            // Shows either the port picker or the address box, never both. It also runs once at
            // creation so the initial kind is reflected before display.
            void sync()
            {
                var k = Kinds[Math.Max(0, kind.SelectedIndex)].Kind;
                portPicker.IsVisible = k == "usb";
                address.IsVisible = k != "usb";
            }
            kind.SelectionChanged += (_, _) => sync();
            sync();

            row.Children.Add(kind);
            row.Children.Add(address);
            row.Children.Add(portPicker);
            row.Children.Add(remote);
            panel.Children.Add(row);
            rows.Add((kind, address, remote));
        }

        panel.Children.Add(new Avalonia.Controls.TextBlock
        {
            Foreground = Brushes.Gray, FontSize = 12,
            Text = Loc.T("Dernière colonne : univers sur le réseau (Art-Net : port-address ; sACN : 1 à 63999).")
        });

        var ok = new Avalonia.Controls.Button { Content = "OK", IsDefault = true, Width = 90, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        var cancel = new Avalonia.Controls.Button { Content = Loc.T("Annuler"), IsCancel = true, Width = 90, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        ok.Click += (_, _) =>
        {
            // Kind falls back to none when nothing is selected. The address is trimmed, and an
            // empty Remote becomes 0.
            if (!fromVenue)
                Result = rows.Select((x, i) => new UniverseRoute
                {
                    Index = routes[i].Index,
                    Kind = Kinds[Math.Max(0, x.Kind.SelectedIndex)].Kind,
                    Address = (x.Address.Text ?? "").Trim(),
                    Remote = (int)(x.Remote.Value ?? 0)
                }).ToList();
            // Closes in both modes. With routes from the venue nothing is written, so the caller
            // sees null exactly as after Cancel.
            Close();
        };
        cancel.Click += (_, _) => Close();
        var buttons = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        Content = panel;
    }
}
