/*
 * Holds the application's fixed identity: a version string and the web addresses for licence
 * purchase and recovery, the fixture library, support, version information, newsletter sign-up and
 * usage reporting. These are compile-time constants only.
 */
namespace DorviVex.App;

/// <summary>
/// Identité de l'application — constantes seules.
/// </summary>
public static class AppInfo
{
    /// <summary>
    /// Being const, this value is copied into any referencing assembly when that assembly is
    /// compiled.
    /// </summary>
    public const string Version = "2026.296";

    public const string BuyUrl         = "https://shop.example/dorvivex/licence.php";
    public const string LicenseRecoveryUrl = "https://shop.example/dorvivex/licence.php?retrouver=1";
    public const string FixtureLibraryUrl = "https://shop.example/dorvivex/fixtures/";
    public const string SupportUrl     = "https://shop.example/dorvivex/support.php";
    public const string VersionUrl     = "https://shop.example/dorvivex/version.json";
    public const string NewsletterUrl  = "https://shop.example/dorvivex/inscription.php";
    public const string UsageUrl       = "https://shop.example/dorvivex/stats.php?app=1";
}
