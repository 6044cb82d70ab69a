using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DorviVex.Core;
using Microsoft.Win32;

namespace DorviVex.App
{
    /// <summary>
    /// Où vit la licence sur cette machine, et l'état qui en découle au démarrage.
    /// Contrôle hors-ligne : rien n'est vérifié sur internet. Le seul point sensible est le
    /// début de l'essai, gardé à deux endroits (fichier et registre) : effacer l'un ne suffit
    /// pas à repartir de zéro.
    /// </summary>
    public static class LicenseStore
    {
        private const string RegKey = @"Software\Vallenix\DorviVex";

        private static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorviVex");

        /// <summary>C'est ici que la licence est enregistrée : le dossier s'affiche dans la fenêtre.</summary>
        public static string LicensePath => Path.Combine(Dir, "licence.txt");
        private static string TrialPath => Path.Combine(Dir, "trial.txt");

        /// <summary>
        /// Date de fabrication, lue dans les métadonnées « BuildDate » de l'assembly
        /// (DateTime.MinValue si absente ou illisible).
        /// </summary>
        public static DateTime BuildDate
        {
            get
            {
                string value = typeof(LicenseStore).Assembly
                    .GetCustomAttributes<AssemblyMetadataAttribute>()
                    .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
                if (value == null || !DateTime.TryParse(value, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime date))
                    return DateTime.MinValue;
                return date;
            }
        }

        public static void Refresh()
        {
            string text = null;
            try { if (File.Exists(LicensePath)) text = File.ReadAllText(LicensePath); }
            catch { /* licence illisible : gratuit, pas de message au démarrage */ }
            LicenseState state = Licensing.Evaluate(text, BuildDate, TrialStart(), DateTime.Now);
            Licensing.Set(state);
            AppLog.Info("licence", Loc.T("DorviVex est gratuit : toutes les fonctions sont ouvertes."));
        }

        public static bool Install(string text, out string error)
        {
            if (!Licensing.TryParse(text, out _, out error)) return false;
            try
            {
                Directory.CreateDirectory(Dir);
                // On garde le texte reçu sans ses espaces ni retours à la ligne.
                File.WriteAllText(LicensePath, new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            }
            catch (Exception exception) { error = exception.Message; return false; }
            Refresh();
            return true;
        }

        public static void Remove()
        {
            try { if (File.Exists(LicensePath)) File.Delete(LicensePath); }
            catch { /* déjà absent */ }
            Refresh();
        }

        /// <summary>
        /// Début de l'essai. La plus ancienne des deux traces (fichier et registre), pour que
        /// n'en effacer qu'une ne suffise pas à repartir de zéro.
        /// </summary>
        private static DateTime TrialStart()
        {
            var traces = new List<DateTime>();

            try
            {
                if (File.Exists(TrialPath)
                    && DateTime.TryParse(File.ReadAllText(TrialPath).Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out DateTime fromFile))
                    traces.Add(fromFile);
            }
            catch { /* ignoré */ }

            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegKey);
                if (key?.GetValue("TrialStart") is string s
                    && DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out DateTime fromReg))
                    traces.Add(fromReg);
            }
            catch { /* ignoré */ }

            // Le début le plus ancien connu fait foi. Aucune trace nulle part : maintenant.
            DateTime start = traces.Count > 0 ? traces.Min() : DateTime.Now;
            string iso = start.ToString("o");

            try
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(TrialPath, iso);
            }
            catch { /* retenté au prochain passage */ }

            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey);
                key?.SetValue("TrialStart", iso);
            }
            catch { /* retenté au prochain passage */ }

            return start;
        }
    }
}
