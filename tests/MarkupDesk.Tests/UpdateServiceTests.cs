/*
 * Tests the update check and download against a local HTTP server that serves a JSON feed and a
 * small installer. The test first saves settings with a blank feed address, then with the server's
 * address. Because the settings are saved to one file and each later step depends on them, the
 * steps must run in this order.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MarkupDesk.Services;

namespace MarkupDesk.Tests;

/// <summary>
/// The update settings are one shared file, so all cases run in sequence in one test.
/// </summary>
public class UpdateServiceTests
{
    [Fact]
    public async Task CheckFindsNewerVersionDownloadsRelativeUrlAndNeedsFeedAddress()
    {
        UpdateService.SaveSettings(new UpdateSettings { FeedUrl = " " });
        await Assert.ThrowsAsync<UpdateNotConfiguredException>(UpdateService.CheckAsync);

        // Binding to port 0 lets the system pick a free port. The probe is then stopped so that
        // HttpListener can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var version = "1.2.0";
        byte[] installer = [77, 90, 1, 2, 3];
        // Serves each request from a background loop. It reads the current value of version on
        // every request, so changing version later changes the feed.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/feed/update.json" => Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","releaseNotes":"Faster preview","downloadUrl":"files/Setup.exe"}"""),
                    "/feed/files/Setup.exe" => installer,
                    _ => null
                };
                if (body == null) context.Response.StatusCode = 404;
                else await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var feed = $"http://127.0.0.1:{port}/feed/update.json";
        UpdateService.SaveSettings(new UpdateSettings { FeedUrl = feed });

        var update = await UpdateService.CheckAsync();
        Assert.NotNull(update);
        Assert.Equal(("1.2.0", "Faster preview"), (update.Version, update.ReleaseNotes));
        var path = await UpdateService.DownloadAsync(update);
        Assert.Equal("Setup.exe", Path.GetFileName(path));
        Assert.Equal(installer, File.ReadAllBytes(path));
        // The URL becomes /feed/update.json/missing.exe. The server answers it with 404, so the
        // download throws.
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.DownloadAsync(update with { DownloadUrl = new Uri(feed + "/missing.exe") }));

        // The same feed, now listing 1.0.0 instead of 1.2.0, must count as no update.
        version = "1.0.0";
        Assert.Null(await UpdateService.CheckAsync());
    }
}
