/*
 * Runs update checks and downloads against a local HTTP server that serves a generated appcast and
 * fixed installer bytes. The LoopbackFeed fixture picks a free port, starts a background loop that
 * answers each request, and points RALVITIX_UPDATE_FEED_URL at the appcast address. Each test
 * calls Publish to rewrite the shared Appcast text before calling UpdateService, so the feed
 * content is mutable state that every test in the class reuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using RalviTix.Services;
using Xunit;

namespace RalviTix.Tests;

/// <summary>Serves an appcast and an installer on 127.0.0.1; AppUpdater is pointed at it through RALVITIX_UPDATE_FEED_URL.</summary>
public sealed class LoopbackFeed : IDisposable
{
    private readonly HttpListener _listener = new();
    public string BaseUrl { get; }
    public string Appcast { get; set; } = "";
    public byte[] Installer { get; } = Encoding.ASCII.GetBytes("stand-in installer");

    public LoopbackFeed()
    {
        // Port 0 lets the operating system choose a free port, and the probe is stopped so that
        // HttpListener can register that same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                // Appcast is read per request, so a Publish made just before a check is what gets
                // served; paths ending in .xml get it as UTF-8, and every other path, old.exe and
                // setup.exe included, gets the installer bytes.
                var body = ctx.Request.Url!.AbsolutePath.EndsWith(".xml") ? Encoding.UTF8.GetBytes(Appcast) : Installer;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // AppUpdater builds its updater once, so every test shares this one feed address.
        Environment.SetEnvironmentVariable("RALVITIX_UPDATE_FEED_URL", BaseUrl + "appcast.xml");
    }

    public void Dispose() => _listener.Close();
}

[Collection("Environment")]
public class UpdateServiceTests(LoopbackFeed feed) : IClassFixture<LoopbackFeed>
{
    // The stand-in compares against the running program, here the test host.
    private static readonly Version Installed = Assembly.GetEntryAssembly()!.GetName().Version!;

    private void Publish(string version, string signature) => feed.Appcast = $"""
        <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle"><channel>
          <item><title>old</title><enclosure url="{feed.BaseUrl}old.exe" length="{feed.Installer.Length}" sparkle:version="{Installed.Major - 1}.0.0" sparkle:signature="{signature}" /></item>
          <item><title>candidate</title><sparkle:version>{version}</sparkle:version><enclosure url="{feed.BaseUrl}setup.exe" length="{feed.Installer.Length}" sparkle:signature="{signature}" /></item>
        </channel></rss>
        """;

    [Theory]
    [InlineData(1, true)]    // the next build is offered
    [InlineData(0, false)]   // the running build is not, nor is the older item
    public async Task FeedOffersOnlyABuildNewerThanTheRunningOne(int step, bool offered)
    {
        // For a host version of 8.0.1, step 1 publishes 8.0.2 and step 0 publishes 8.0.1; an unset
        // Build of -1 counts as 0.
        var version = $"{Installed.Major}.{Installed.Minor}.{Math.Max(Installed.Build, 0) + step}";
        Publish(version, "");
        var update = await UpdateService.CheckAsync();
        Assert.Equal(offered ? version : null, update?.Version);
    }

    [Fact]
    public async Task DownloadWhoseSignatureDoesNotMatchTheKeyIsRefused()
    {
        // A major version one above the host makes sure the item is offered, and 64 random bytes
        // serve as a signature that is not expected to verify against the key.
        Publish($"{Installed.Major + 1}.0.0", Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)));
        var update = await UpdateService.CheckAsync();
        Assert.NotNull(update);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(update));
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "setup.exe")));
    }
}
