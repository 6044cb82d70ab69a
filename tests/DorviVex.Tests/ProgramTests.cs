using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DorviVex.Mac;

[assembly: AvaloniaTestApplication(typeof(DorviVex.Tests.HeadlessApp))]
// Tests share the UI thread, the catalogue of texts and fixed UDP/TCP ports: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviVex.Tests;

/// <summary>The program's own App, on Avalonia's headless platform; the user's folders point at a fresh temporary home.</summary>
public static class HeadlessApp
{
    public static readonly string Home = Directory.CreateTempSubdirectory("dorvivex-home-").FullName;

    [ModuleInitializer]
    internal static void IsolateHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Directory.CreateDirectory(Path.Combine(Home, ".config"));         // as on a desktop that has been used
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        foreach (var v in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_CACHE_HOME", "XDG_DOCUMENTS_DIR" })
            Environment.SetEnvironmentVariable(v, null);
        Environment.SetEnvironmentVariable("DORVIVEX_NO_USAGE", "1");
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DorviVex.Mac.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Waits as <see cref="Waiting.Until"/> until <paramref name="found"/> gives a value, and gives it.</summary>
    public static T Until<T>(Func<T?> found, int seconds = 30) where T : class
    {
        T? v = null;
        Waiting.Until(() => (v = found()) is not null, seconds);
        return v!;
    }

    /// <summary>
    /// The main window as the program opens it, with the devices and sound off, on the user's copy
    /// of the demo show unless a show is given (not on the last show another test left).
    /// </summary>
    public static MainWindow OpenMain(params string[] extra)
    {
        string[] show = extra.Any(File.Exists) ? [] : [UserData.EnsureAndFindDemo()!];
        var w = new MainWindow(["--no-welcome", "--no-recovery", "--mute", "--no-devices", .. show, .. extra]);
        w.Show();
        return w;
    }

    /// <summary>The scene list: the list box whose items read "1 · …".</summary>
    public static ListBox SceneList(Window w) => Until(() => w.GetVisualDescendants().OfType<ListBox>()
        .FirstOrDefault(l => l.ItemsSource is IEnumerable<string> e && e.FirstOrDefault()?.StartsWith("1 · ") == true));
}

/// <summary>The program's start: the main window, the self-test, the stdio MCP bridge.</summary>
public class ProgramTests
{
    [AvaloniaFact]
    public void MainWindowOpensTheDemoShow()
    {
        var w = HeadlessApp.OpenMain("--assistant");
        var list = HeadlessApp.SceneList(w);
        Assert.True(((IEnumerable<string>)list.ItemsSource!).Count() >= 2);
        Assert.Contains(w.GetVisualDescendants().OfType<MenuItem>(), m => m.Header as string is "Fichier" or "File");
        HeadlessApp.Until(() => w.OwnedWindows.OfType<AssistantWindow>().FirstOrDefault());   // once the show has loaded
        w.Close();
    }

    private static Process Start(params string[] args)
    {
        var dll = typeof(DorviVex.Mac.App).Assembly.Location;
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = HeadlessApp.Home;
        return Process.Start(psi)!;
    }

    [Fact]
    public void SelftestWritesItsReport()
    {
        var report = Path.Combine(HeadlessApp.Home, "selftest.txt");
        using var p = Start("--selftest", report);
        Assert.True(p.WaitForExit(120_000));
        var text = File.ReadAllText(report);
        Assert.Contains("OK     Données livrées", text);
        Assert.Contains("OK     Show de démonstration", text);
        Assert.Contains("BILAN", text);
    }

    [Fact]
    public void McpStdioListsTheCoreToolsWithoutAWindow()
    {
        using var p = Start("--mcp-stdio", "--port", "1", "--token", "x");   // nothing listens on port 1: the offline answers
        p.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-03-26","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        p.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        p.StandardInput.Close();
        var init = p.StandardOutput.ReadLine();
        var tools = p.StandardOutput.ReadLine();
        Assert.True(p.WaitForExit(30_000));
        Assert.Contains("\"serverInfo\"", init);
        Assert.Contains("\"get_venue\"", tools);
        Assert.Contains("\"list_scenes\"", tools);
    }
}
