/*
 * Runs the update path against a local HTTP listener and checks the rules for when an automatic
 * check should run. The listener answers three ways: a good manifest, a manifest missing fields,
 * and, for any other path, text that cannot match the manifest's installer hash. This lets
 * FetchManifestAsync, UpdatePolicy.IsUpgrade and DownloadAndLaunchAsync run without the network.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Sellaren.WinUI.Updates;
using Xunit;

namespace Sellaren.Tests.Services;

public class UpdateCheckTests
{
    [Fact]
    public async Task ManifestServedHereIsReadAndAnInstallerThatDoesNotMatchIsRefused()
    {
        // A free loopback port keeps the listener prefix from clashing with anything already
        // listening.
        int port = FreePort();
        string root = $"http://localhost:{port}/";
        using var server = new HttpListener { Prefixes = { root } };
        server.Start();
        // The serving loop runs in the background until Stop ends IsListening, and the task itself
        // is never awaited.
        var serving = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // The installer request falls to the default arm, whose bytes will not hash to the
                // manifest's "00".
                string body = context.Request.Url!.AbsolutePath switch
                {
                    "/manifest.json" => $$"""{ "version": "2.1.0", "notes": "Faster reels.", "installerUrl": "{{root}}setup.exe", "installerSha256": "00" }""",
                    "/broken.json" => """{ "version": "2.1.0" }""",
                    _ => "not the installer that was published",
                };
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });

        var manifest = await UpdateChecker.FetchManifestAsync(new Uri(root + "manifest.json"), CancellationToken.None);
        Assert.NotNull(manifest);
        Assert.Equal("Faster reels.", manifest.Notes);
        // A higher published version counts as an upgrade and an equal one does not. A current
        // version such as dev, which is not a version number, is not offered one.
        Assert.True(UpdatePolicy.IsUpgrade("2.0.9", manifest.Version));
        Assert.False(UpdatePolicy.IsUpgrade("2.1.0", manifest.Version));
        Assert.False(UpdatePolicy.IsUpgrade("dev", manifest.Version));
        // A manifest without the installer fields comes back as null instead of throwing.
        Assert.Null(await UpdateChecker.FetchManifestAsync(new Uri(root + "broken.json"), CancellationToken.None));

        var reported = new List<double>();
        // A hash mismatch is returned as a message string instead of an exception, and the
        // download is not left in the temp update folder.
        string? refused = await UpdateChecker.DownloadAndLaunchAsync(manifest, new Progress<double>(reported.Add), CancellationToken.None);
        Assert.Contains("did not match", refused);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SELLAREN-update", "setup.exe")));
        server.Stop();
    }

    [Fact]
    public void AutomaticChecksRunDailyOnlyForAnInstalledPublicReleaseOutsideKiosk()
    {
        var now = new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);
        // Each refused case below changes one argument of this passing call. No previous check, or
        // one a full day ago, allows a check; one three hours ago does not, and any of the three
        // flags set the other way or a null version stops it.
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, null));
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, now.AddDays(-1)));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, false, true, "1.0.0", now, now.AddHours(-3)));
        Assert.False(UpdatePolicy.ShouldAutoCheck(false, false, true, "1.0.0", now, null));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, true, true, "1.0.0", now, null));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, false, false, "1.0.0", now, null));
        Assert.False(UpdatePolicy.ShouldAutoCheck(true, false, true, null, now, null));
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose an unused port, which is read back and then
        // released.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
