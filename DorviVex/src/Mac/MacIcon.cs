/*
 * The kinds of message box that MacDialogs can show. The kind only picks the symbol and its colour
 * at the left of the dialog's text; the buttons come from the dialog method that is called.
 */
namespace DorviVex.Mac;

/// <summary>Genre d'une boîte de message (symbole affiché à gauche du texte).</summary>
public enum MacIcon
{
    /// <summary>Information (ℹ).</summary>
    Info,
    /// <summary>Question posée à l'utilisateur (?).</summary>
    Question,
    /// <summary>Avertissement (⚠, orange).</summary>
    Warning,
    /// <summary>Erreur (⛔, rouge).</summary>
    Error,
}
