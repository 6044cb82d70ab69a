/*
 * The scene assistant window: a conversation with SceneAssistant (Anthropic Messages API) about
 * the scene selected in the main window. Each request goes with the selected step's final scene;
 * the assistant's tools write into that scene, and when it reports a change the show is recompiled
 * (ShowSession.Changed) and the host refreshes through the applied callback. The API key lives in
 * MacSecrets and is asked for when missing. The conversation is bound to one scene: asking about
 * another scene, or another show, starts a new one. AssistantException messages are shown in the
 * conversation as they come.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DorviVex.Core;
using DorviVex.Core.Assistant;
using DorviVex.Core.Files;
using DorviVex.Core.Render;

namespace DorviVex.Mac;

/// <summary>
/// Assistant IA de la scène : l'opérateur décrit la lumière voulue, l'assistant règle la scène
/// sélectionnée et dit ce qu'il a fait.
/// </summary>
public sealed class AssistantWindow : Window
{
    static readonly IBrush Bad = new SolidColorBrush(Color.FromRgb(255, 107, 107));

    readonly Func<ShowSession?> session;
    readonly Func<int> step;
    readonly Action applied;
    readonly TextBlock sceneLabel = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel log = new() { Margin = new Thickness(12) };
    readonly ScrollViewer scroll;
    readonly TextBox input = new() { Height = 54, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
    readonly Button send = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Stretch };
    /// <summary>L'assistant, créé à la première demande pour la salle et la clé de ce moment.</summary>
    SceneAssistant? assistant;
    PatchRuntime? assistantPatch;
    string? assistantKey;
    /// <summary>La scène de la conversation en cours : une autre scène en commence une nouvelle.</summary>
    (ShowSession Session, SceneState Scene)? talkingAbout;

    public AssistantWindow(Func<ShowSession?> session, Func<int> step, Action applied)
    {
        this.session = session;
        this.step = step;
        this.applied = applied;
        AccueilUi.Dress(this, Loc.T("Assistant IA"));
        Width = 620; Height = 640;
        MinHeight = 360;

        var top = new DockPanel { Margin = new Thickness(12, 10, 12, 0) };
        var key = new Button { Content = Loc.T("Clé API…"), Padding = new Thickness(10, 2), Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(key, Loc.T("La clé de l'API d'Anthropic, gardée dans le trousseau du système"));
        key.Click += async (_, _) => await AskKey();
        var fresh = new Button { Content = Loc.T("Nouvelle conversation"), Padding = new Thickness(10, 2), Margin = new Thickness(6, 0, 0, 0) };
        fresh.Click += (_, _) => { assistant?.Reset(); talkingAbout = null; log.Children.Clear(); Greet(); };
        DockPanel.SetDock(key, Dock.Right);
        DockPanel.SetDock(fresh, Dock.Right);
        top.Children.Add(key);
        top.Children.Add(fresh);
        top.Children.Add(sceneLabel);

        send.Content = Loc.T("Envoyer");
        send.Click += async (_, _) => await Ask();
        input.KeyDown += async (_, e) =>
        {
            // Entrée envoie ; Maj+Entrée passe à la ligne.
            if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { e.Handled = true; await Ask(); }
        };
        scroll = new ScrollViewer { Content = log };
        var bottom = new DockPanel { Margin = new Thickness(12, 0, 12, 12) };
        DockPanel.SetDock(send, Dock.Right);
        bottom.Children.Add(send);
        bottom.Children.Add(input);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        root.Children.Add(scroll);
        Content = root;
        UpdateSceneLabel();
        Greet();
        Opened += (_, _) => input.Focus();
    }

    void Greet() => Bubble(Loc.T("Décrivez la lumière voulue pour la scène sélectionnée, par exemple : « plein feu bleu nuit sur la moitié cour » ou « les lyres sur le chanteur, serrées »."), false);

    /// <summary>Le titre suit la scène sélectionnée dans la fenêtre principale.</summary>
    public void UpdateSceneLabel()
    {
        var s = session();
        int i = step();
        sceneLabel.Text = s is null || i < 0 || i >= s.Show.Steps.Count
            ? Loc.T("Aucune scène sélectionnée")
            : Loc.T("Scène : {0}", $"{i + 1}. {s.StepLabel(i)}");
    }

    /// <summary>Bulle de la conversation : l'opérateur à droite en bleu, l'assistant à gauche.</summary>
    SelectableTextBlock Bubble(string text, bool mine)
    {
        var t = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        log.Children.Add(new Border
        {
            Child = t, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7),
            Margin = new Thickness(mine ? 60 : 0, 0, mine ? 0 : 60, 8),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = new SolidColorBrush(mine ? Color.FromRgb(44, 74, 158) : Color.FromRgb(42, 42, 54)),
        });
        scroll.ScrollToEnd();
        return t;
    }

    void Separator(string text) => log.Children.Add(new TextBlock
    {
        Text = "— " + text + " —", Foreground = MacDialogs.Muted, FontSize = 11,
        HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 8),
    });

    /// <summary>Demande la clé API ; vide = effacée. Faux si l'opérateur a annulé.</summary>
    async Task<bool> AskKey()
    {
        var k = await MacDialogs.Prompt(this, Loc.T("Clé API"),
            Loc.T("Collez votre clé de l'API d'Anthropic (elle commence par sk-ant-). Elle est gardée dans le trousseau du système ; laissez vide pour l'effacer."));
        if (k is null) return false;
        MacSecrets.AssistantKey = k;
        // Une nouvelle clé : le prochain envoi recrée le client.
        assistant = null;
        return true;
    }

    async Task Ask()
    {
        var text = (input.Text ?? "").Trim();
        if (text.Length == 0 || !send.IsEnabled) return;
        var s = session();
        int i = step();
        if (s is null || i < 0 || i >= s.Show.Steps.Count)
        {
            Bubble(Loc.T("Sélectionnez d'abord une scène dans la liste."), false);
            return;
        }
        var key = MacSecrets.AssistantKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            if (!await AskKey()) return;
            key = MacSecrets.AssistantKey;
            if (string.IsNullOrWhiteSpace(key)) return;
        }
        // L'effet en cours d'édition est la scène que le panneau règle ; sinon l'état final de la scène.
        var scene = s.EditingEffect?.Scene ?? s.Show.Steps[i].Final;
        if (assistant is null || assistantPatch != s.Patch || assistantKey != key)
        {
            assistant = new SceneAssistant(key, s.Patch, Loc.Current == "fr");
            assistantPatch = s.Patch;
            assistantKey = key;
            talkingAbout = null;
        }
        if (talkingAbout is not { } about || about.Session != s || about.Scene != scene)
        {
            // Une conversation par scène.
            if (talkingAbout is not null) Separator(Loc.T("Scène : {0}", $"{i + 1}. {s.StepLabel(i)}"));
            assistant.Reset();
            talkingAbout = (s, scene);
        }

        input.Text = "";
        Bubble(text, true);
        var pending = Bubble("…", false);
        send.IsEnabled = false;
        try
        {
            var reply = await assistant.AskAsync(text, scene);
            pending.Text = reply.Text.Length > 0 ? reply.Text : Loc.T("(pas de réponse)");
            if (reply.Done.Count > 0) pending.Text += "\n\n• " + string.Join("\n• ", reply.Done);
            ToolTip.SetTip(pending, Loc.T("{0} jetons envoyés ({1} en cache), {2} reçus", reply.InputTokens, reply.CachedTokens, reply.OutputTokens));
            if (reply.Changed)
            {
                // La scène a été modifiée en place : recompilation, show marqué modifié, panneaux rafraîchis.
                if (session() == s && i < s.Show.Steps.Count) s.Changed(i);
                applied();
            }
        }
        catch (AssistantException ex)
        {
            pending.Text = ex.Message;
            pending.Foreground = Bad;
        }
        catch (Exception ex)
        {
            AppLog.Warn("assistant", ex.Message);
            pending.Text = Loc.T("Erreur de l'assistant : {0}", ex.Message);
            pending.Foreground = Bad;
        }
        send.IsEnabled = true;
        scroll.ScrollToEnd();
        input.Focus();
    }
}
