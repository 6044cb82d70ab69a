/*
 * Reports the host operating system for user-facing text and decides whether installation is
 * per-user. Name picks a label from OperatingSystem checks, and Fix swaps that label into text
 * written for macOS. LinuxDocuments reads the XDG user-dirs file to find Documents, falling back
 * to home/Documents.
 */
namespace DorviVex.Mac;

/// <summary>
/// Names the OS this package runs on, for text shown to the user.
/// </summary>
internal static class HostOs
{
    /// <summary>
    /// Desktop Linux only.<para/>
    ///
    /// Android reports IsLinux (it is Linux underneath) and reports IsAndroid, so
    /// it is excluded here.
    /// </summary>
    public static bool IsLinux => OperatingSystem.IsLinux() && !OperatingSystem.IsAndroid();

    /// <summary>
    /// Mac, Linux, Android and iOS take the same install path, and the test for it
    /// must not silently miss one of those names.
    /// </summary>
    public static bool IsUserInstall =>
        OperatingSystem.IsMacOS () ||
        IsLinux                    ||
        OperatingSystem.IsAndroid () ||
        OperatingSystem.IsIOS ();

    /// <summary>
    /// Android and iOS are tested before macOS and Linux, and any host matching none of them, not
    /// only Windows, is named Windows.
    /// </summary>
    public static string Name =>
        OperatingSystem.IsAndroid () ? "Android"
        : OperatingSystem.IsIOS ()   ? "iOS"
        : OperatingSystem.IsMacOS () ? "macOS"
        : IsLinux                    ? "Linux"
        :                              "Windows";

    /// <summary>Safe to call on any dialog's text — it only ever rewrites a named OS.</summary>
    public static string Fix (string text) => Name == "macOS" ? text : text.Replace ("macOS", Name);

    /// <summary>
    /// The user's Documents folder, honouring XDG_DOCUMENTS_DIR in user-dirs.dirs.<para/>
    ///
    /// A localized Linux may put Documents somewhere ~/Documents is not. The config
    /// directory is taken from XDG_CONFIG_HOME when set, otherwise ~/.config.
    /// </summary>
    public static string LinuxDocuments ()
    {
        // home is the default config root, the expansion of $HOME and the base of the fallback
        // path.
        string home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
        try {
            string config = Environment.GetEnvironmentVariable ("XDG_CONFIG_HOME");
            // A null or empty XDG_CONFIG_HOME counts as unset.
            string file = Path.Combine (config?.Length > 0 ? config : Path.Combine (home, ".config"),
                "user-dirs.dirs");
            if (File.Exists (file)) {
                foreach (string raw in File.ReadAllLines (file)) {
                    string line = raw.Trim ();
                    // The ordinal prefix match skips commented lines starting with #, and the
                    // value begins after the 18-character prefix.
                    if (!line.StartsWith ("XDG_DOCUMENTS_DIR=", StringComparison.Ordinal))
                        continue;
                    // A value is a double-quoted path that may reference $HOME; anything
                    // else is not a usable answer and the guess below is the fallback.
                    string p = line[18..].Trim ()
                        .Trim ('"')
                        .Replace ("$HOME", home);
                    // A value naming home itself is rejected, so "$HOME/" becomes /home/u/, trims
                    // to /home/u, equals home, and the scan goes on to later lines.
                    if (p.Length > 0  &&  Path.GetFullPath (p).TrimEnd ('/') != home.TrimEnd ('/'))
                        return p;
                }
            }
        }
        catch (Exception) { /* no config file, or not readable — the guess below is the answer */ }
        // Reached on a missing file, a read error, or no accepted line.
        return Path.Combine (home, "Documents");
    }
}
