/*
 * Runs the update check, the usage upload and the support window against a Python script started
 * for each test instance on a free loopback port. The script writes the requests it receives to a
 * per-instance log file, which the tests then read to see what reached it. The constructor picks
 * the port, launches the script and polls until it accepts connections; Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using DorviVex.Mac;

namespace DorviVex.Tests;

/// <summary>Update check, usage statistics and support chat against the stand-in of stubs/services on 127.0.0.1.</summary>
public sealed class ServicesTests : IDisposable
{
    private readonly Process stub;
    private readonly int port;
    private readonly string log = Path.Combine(HeadlessApp.Home, $"services-{Guid.NewGuid():N}.log");
    private string Base => $"http://127.0.0.1:{port}";

    public ServicesTests()
    {
        // Binding to port 0 lets the system choose a free port; the listener is stopped at once so
        // the script can bind that same port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        // The script is found in stubs/services beside the data folder, one level above it.
        var script = Path.Combine(Path.GetDirectoryName(Core.Files.DataLocator.FindDataDir())!, "stubs", "services", "services.py");
        stub = Process.Start("python3", [script, "--port", port.ToString(), "--version", "9999.1", "--log", log])!;
        // Connections are tried for up to 10 seconds, 50 ms apart; if none succeeds the
        // constructor still returns and the tests fail on their own requests.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            try { using var c = new TcpClient("127.0.0.1", port); return; } catch (SocketException) { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// Kill can throw once the process has already exited; that is ignored.
    /// </summary>
    public void Dispose() { try { stub.Kill(); } catch { } }

    [Fact]
    public async Task UpdateCheckAnnouncesOnlyANewerVersion()
    {
        var info = await MacUpdates.Fetch(Base + "/version.json");
        Assert.Equal("9999.1", info?.Version);
        Assert.EndsWith(".deb", info!.Url);                  // the Linux entry of the control file
        Assert.False(MacUpdates.IsNewer("2026.9", "2026.10"));
        // A path the server does not serve gives null rather than an exception.
        Assert.Null(await MacUpdates.Fetch(Base + "/missing.json"));
    }

    [Fact]
    public void UsageStatsGoToTheServerUnlessTurnedOff()
    {
        var settings = MacSettings.Load();
        settings.UsageStats = true;
        // The upload address is taken from this environment variable, so the usage report goes to
        // the local script.
        Environment.SetEnvironmentVariable("DORVIVEX_USAGE_URL", Base + "/stats");
        try
        {
            Environment.SetEnvironmentVariable("DORVIVEX_NO_USAGE", null);
            new MacUsage(settings, () => 1).SaveOnExit();
            Assert.Contains("\"/stats\"", File.ReadAllText(log));
            // The log is deleted so the second run can show that nothing was sent at all.
            File.Delete(log);
            Environment.SetEnvironmentVariable("DORVIVEX_NO_USAGE", "1");
            new MacUsage(settings, () => 1).SaveOnExit();
            // With DORVIVEX_NO_USAGE set, no request reaches the script even though UsageStats is
            // still true.
            Assert.False(File.Exists(log));
        }
        finally
        {
            // The finally block sets the opt-out again and clears the address, so tests that
            // follow send no usage report.
            Environment.SetEnvironmentVariable("DORVIVEX_NO_USAGE", "1");
            Environment.SetEnvironmentVariable("DORVIVEX_USAGE_URL", null);
        }
    }

    [AvaloniaFact]
    public async Task SupportMessageReachesTheServiceAndItsReplyShows()
    {
        var w = new SupportWindow(() => "diagnostic", Base + "/support");
        w.Show();
        var reply = await w.Ask("La sortie DMX reste noire");
        // "La sortie DMX reste noire" is 25 characters long, the count the reply echoes.
        Assert.Contains("Message reçu (25 caractères", reply);
        Assert.Contains("La sortie DMX reste noire", File.ReadAllText(log));
        w.Close();
    }
}
