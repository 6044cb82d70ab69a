/*
 * Hides or shows advanced controls as the interface mode changes, and persists the choice in the
 * start-screen settings. Controls register through MarkAdvanced, and toggle buttons and menu items
 * are created from the current mode. Every change goes through Set. Set saves the choice,
 * re-applies visibility to all registered controls, resyncs the toggle buttons and raises Changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System.Runtime.CompilerServices;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Mode d'interface : "simple" cache ce qui est avancé (menus Importer / Présenter / Régie, actions
/// réseau ou de supervision, panneaux d'options, onglets du panneau latéral), pour un accueil qui
/// montre l'essentiel ; "full" tout montrer (ancienne interface). Le choix est un réglage (accueil.json,
/// ui_mode) et un interrupteur dans l'accueil et la barre d'outils des onglets. Cacher n'enlève rien :
/// le show est le même dans les deux modes.
/// </summary>
public static class MacUiMode
{
    public static bool Simple { get; private set; }

    /// <summary>Changement de mode, depuis l'accueil, la barre d'outils ou le menu Affichage.</summary>
    public static event Action? Changed;

    public static void Init(bool freshInstall)
    {
        // A missing or unknown stored value falls back to simple mode only for a fresh install.
        Simple = AccueilSettings.Current.UiMode switch
        {
            "simple" => true,
            "full" => false,
            _ => freshInstall, // mode simple par défaut pour les nouvelles installations
        };
    }

    /// <summary>Marque des contrôles comme appartenant au mode avancé : ils se masquent en simple.</summary>
    public static void MarkAdvanced(params Control[] controls)
    {
        foreach (var c in controls)
        {
            // Weak references let the controls of closed windows be collected, and Apply prunes
            // the dead entries.
            advanced.Add(new WeakReference<Control>(c));
            // Only controls visible now are hidden and recorded. Leaving simple mode therefore
            // restores just those, and controls hidden by other code stay hidden.
            if (Simple && c.IsVisible)
            {
                c.IsVisible = false;
                hiddenByMode.AddOrUpdate(c, true);
            }
        }
    }

    public static void Set(bool simple)
    {
        // An unchanged mode writes nothing and raises no Changed event. It still resets any toggle
        // that shows the other state.
        if (simple == Simple) { SyncToggles(); return; }
        Simple = simple;
        AccueilSettings.Current.UiMode = simple ? "simple" : "full";
        AccueilSettings.Current.Save();
        Apply();
        Changed?.Invoke();
    }

    private static void Apply()
    {
        advanced.RemoveAll(w => !w.TryGetTarget(out _));
        foreach (var w in advanced)
        {
            if (!w.TryGetTarget(out var c)) continue;
            if (Simple) { if (c.IsVisible) { c.IsVisible = false; hiddenByMode.AddOrUpdate(c, true); } }
            else if (hiddenByMode.Remove(c)) c.IsVisible = true;
        }
        SyncToggles();
    }

    /// <summary>Un interrupteur « Mode simple » de la barre d'outils du projet (onglets-fenêtres).</summary>
    public static ToggleButton MakeToggle()
    {
        var t = new ToggleButton { Content = Loc.T("Mode simple"), IsChecked = Simple, Margin = new Thickness(4, 6) };
        ToolTip.SetTip(t, Loc.T("Allumé : l'écran se réduit à l'essentiel pour débuter (scènes, salle, timeline, réglages) ; les menus et outils avancés sont masqués. Éteint : toutes les fonctions. Rien n'est supprimé : le show est le même dans les deux modes."));
        t.IsCheckedChanged += (_, _) =>
        {
            // SyncToggles sets this flag while it writes IsChecked, so its own updates don't loop
            // back into Set.
            if (applying) return;
            Set(t.IsChecked == true);
        };
        toggles.Add(new WeakReference<ToggleButton>(t));
        return t;
    }

    /// <summary>Entrée cochable du menu Affichage de la fenêtre d'accueil.</summary>
    public static MenuItem MakeMenuItem()
    {
        var mi = new MenuItem { Header = Loc.T("Mode simple"), ToggleType = MenuItemToggleType.CheckBox, IsChecked = Simple };
        mi.Click += (_, _) => Set(!Simple);
        // Menu items are not in the toggles list, so this handler is what keeps their check mark
        // in step.
        Action sync = () => mi.IsChecked = Simple;
        mi.AttachedToVisualTree += (_, _) => { sync(); Changed += sync; };
        mi.DetachedFromVisualTree += (_, _) => Changed -= sync;
        return mi;
    }

    private static void SyncToggles()
    {
        applying = true;
        toggles.RemoveAll(w => !w.TryGetTarget(out _));
        try { foreach (var w in toggles) if (w.TryGetTarget(out var t)) t.IsChecked = Simple; }
        finally { applying = false; }
    }

    private static readonly List<WeakReference<Control>> advanced = [];
    /// <summary>
    /// These are the controls this class hid itself, as opposed to ones already hidden when the
    /// mode changed.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> hiddenByMode = new();
    private static readonly List<WeakReference<ToggleButton>> toggles = [];
    private static bool applying;
}
