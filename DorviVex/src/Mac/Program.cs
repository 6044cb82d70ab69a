/*
 * Starts the desktop app unless a command-line flag selects the stdio server mode or the
 * self-test, both of which run without a window. Before the interface starts, it routes unhandled
 * exceptions to Crash.Write and, on macOS, blocks until the main display is awake.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace DorviVex.Mac;

/// <summary>Point d'entrée — mêmes garde-fous que Windows :
/// dernier recours sur les exceptions non capturées.</summary>
internal static class Program
{
    // Au démarrage de session de login (LaunchAgent sans UI), l'écran peut être
    // en veille : la fenêtre se crée sur un écran noir et Avalonia tombe, boucle
    // de crash. On attend le réveil de l'écran avant de démarrer.
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern uint CGMainDisplayID();
    /// <summary>
    /// A nonzero return means the display is asleep, which is how the wait loop in WaitForDisplay
    /// reads it.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern int CGDisplayIsAsleep(uint display);

    [STAThread]
    public static int Main(string[] args)
    {
        // Mode serveur MCP stdio : on sert sans démarrer l'UI.
        if (args.Any(a => a.Equals("--mcp-stdio", StringComparison.OrdinalIgnoreCase)))
            return DorviVex.App.McpStdioBridge.Run(args);
        // Autotest sans interface.
        if (args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase)))
            return SelfTest.Run(args);
        // Registered after the two headless modes have returned, so only the interface path is
        // covered.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Crash.Write(e.ExceptionObject as Exception, "fatal");
        WaitForDisplay();
        // A startup failure is written with the "start" tag and then rethrown, so the process
        // still ends with that exception.
        try { return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args); }
        catch (Exception ex) { Crash.Write(ex, "start"); throw; }
    }

    private static void WaitForDisplay()
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            bool waited = false;
            // Checks once per second with no time limit, printing the message only on the first
            // wait.
            while (CGDisplayIsAsleep(CGMainDisplayID()) != 0)
            {
                if (!waited) { waited = true; Console.Error.WriteLine("DorviVex : écran en veille, démarrage dès son réveil…"); }
                Thread.Sleep(1000);
            }
        }
        catch (Exception) { /* CoreGraphics indisponible → démarrage normal */ }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
