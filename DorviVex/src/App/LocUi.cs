using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DorviVex.Core;
namespace DorviVex.App;
/// <summary>Traduit l'interface XAML (ecrite en francais) vers la langue courante.
/// Le texte natif sert de cle de traduction.</summary>
public static class LocUi
{
    /// <summary>Abonnement unique pour toutes les fenetres : au chargement de chacune,
    /// son titre et son contenu sont traduits.</summary>
    public static void InstallGlobalHook()
    {
        if (Loc.Current == "fr") return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is not Window w) return;
                w.Title = Loc.T(w.Title ?? "");
                Apply(w);
            }));
    }

    /// <summary>Parcourt l'arbre visuel et remplace les textes connus.</summary>
    public static void Apply(DependencyObject root)
    {
        if (root is null || Loc.Current == "fr") return;
        try { Walk(root); }
        catch (Exception ex) { AppLog.Warn("langue", "Parcours interrompu : " + ex.Message); }
    }

    /// <summary>Raccourci pour une fenetre : le titre tout de suite, le contenu
    /// des que la fenetre est chargee.</summary>
    public static void Localize(this Window w)
    {
        if (Loc.Current == "fr") return;
        w.Title = Loc.T(w.Title ?? "");
        if (w.IsLoaded) Apply(w);
        else w.Loaded += (_, _) => Apply(w);
    }

    private static void Walk(DependencyObject node)
    {
        // Du texte direct (boutons, etiquettes...).
        if (node is TextBlock tb)
        {
            // Texte issu d'un ContentPresenter ou lie par binding : contenu dynamique, on n'y touche pas.
            if (tb.TemplatedParent is not ContentPresenter
                && !System.Windows.Data.BindingOperations.IsDataBound(tb, TextBlock.TextProperty))
            {
                // Libelle compose de plusieurs runs : chaque run est traduit separement.
                if (tb.Inlines.Count <= 1)
                {
                    string k = tb.Text ?? "";
                    if (Loc.T(k) != k) tb.Text = Loc.T(k);
                }
                else
                    foreach (Run r in tb.Inlines.OfType<Run>())
                    {
                        string k = r.Text ?? "";
                        string t = Loc.T(k);
                        if (k != t) r.Text = t;
                    }
            }
        }
        // Entetes d'onglet / libelles de groupes.
        if (node is HeaderedItemsControl hic && hic.Header is string s)
            hic.Header = Loc.T(s);
        if (node is HeaderedContentControl hcc && hcc.Header is string s2)
            hcc.Header = Loc.T(s2);
        // Boutons a libelle texte.
        if (node is ContentControl cc && cc.Content is string s3)
            if (!(cc.Tag is string ctag && ctag == "noloc") && Loc.T(s3) != s3) cc.Content = Loc.T(s3);
        // Info-bulles.
        if (node is FrameworkElement fe && fe.ToolTip is string tip)
            fe.ToolTip = Loc.T(tip);

        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
        {
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
                Walk(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
        // On explore aussi les Items et les enfants logiques absents de l'arbre visuel.
        if (node is ItemsControl ic)
            foreach (object? it in ic.Items)
                if (it is DependencyObject d) Walk(d);
        foreach (object child in System.Windows.LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject dobj && !IsVisualChild(node, dobj)) Walk(dobj);
    }

    private static bool IsVisualChild(DependencyObject parent, DependencyObject child)
    {
        if (parent is not System.Windows.Media.Visual && parent is not System.Windows.Media.Media3D.Visual3D) return false;
        if (child is not System.Windows.Media.Visual && child is not System.Windows.Media.Media3D.Visual3D) return false;
        int visCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < visCount; i++)
            if (System.Windows.Media.VisualTreeHelper.GetChild(parent, i) == child) return true;
        return false;
    }
}
