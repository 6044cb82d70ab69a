/*
 * Holds the welcome and first-start settings (welcome at start-up, first steps ticked, interface
 * mode, update check, support and update addresses) and stores them as indented camelCase JSON in
 * accueil.json. Current loads the file once and is shared by every caller; each caller saves after
 * its change. Load returns defaults when the file is missing, unreadable or null, and Save logs any
 * failure instead of throwing. Dir is the per-user settings folder, which other per-user files
 * (recovery marker, inspector state) share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Réglages de l'accueil et du premier démarrage (accueil.json) : accueil au lancement, premiers
/// pas cochés, mode d'interface, vérification des mises à jour, adresses du support.
/// </summary>
public sealed class AccueilSettings
{
    /// <summary>
    /// Reading ignores the case of key names; camelCase only shapes what Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>Dossier des réglages de l'utilisateur : Library/Application Support/DorviVex sur macOS, sinon ApplicationData/DorviVex.</summary>
    public static string Dir => OperatingSystem.IsMacOS()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "Library", "Application Support", "DorviVex")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "DorviVex");

    private static string PathOf => Path.Combine(Dir, "accueil.json");

    private static AccueilSettings? current;
    /// <summary>Les réglages chargés au premier accès, partagés par toute l'application.</summary>
    public static AccueilSettings Current => current ??= Load();

    /// <summary>Accueil au lancement ; null = jamais choisi (alors : seulement à la première installation).</summary>
    public bool? WelcomeAtStartup { get; set; }
    /// <summary>Clés des étapes « Premiers pas » déjà faites.</summary>
    public List<string> FirstStepsDone { get; set; } = new();
    /// <summary>« simple » ou « full » ; null = jamais choisi.</summary>
    public string? UiMode { get; set; }
    public bool CheckUpdates { get; set; } = true;
    /// <summary>Date de la dernière vérification des mises à jour (format aller-retour « o »).</summary>
    public string? LastUpdateCheck { get; set; }
    /// <summary>Adresse du fichier de contrôle des mises à jour ; null = adresse par défaut.</summary>
    public string? VersionUrl { get; set; }
    /// <summary>Adresse du formulaire de support ; null = adresse par défaut.</summary>
    public string? SupportUrl { get; set; }

    public static AccueilSettings Load()
    {
        // A missing file, malformed JSON or a literal JSON null all give a default instance.
        try { return JsonSerializer.Deserialize<AccueilSettings>(File.ReadAllText(PathOf), Json) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            // Creates the folder for the first save, when it may not exist yet.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(PathOf, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) { AppLog.Warn("réglages", ex.Message); }
    }
}
