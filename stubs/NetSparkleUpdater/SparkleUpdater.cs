// Stand-in for the NetSparkleUpdater package, which is not served here: the updater AppUpdater
// (src/Services/AppUpdater.cs) builds, with the members it and UpdateService call. It reads a
// Sparkle appcast over HTTP, offers the items newer than the running program, downloads an item
// and refuses it unless its Ed25519 signature checks out, and starts the installer.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;

namespace NetSparkleUpdater;

/// <summary>One appcast item: its version and the enclosure to download.</summary>
public class AppCastItem
{
    public string? Title { get; init; }
    public string Version { get; init; } = "";
    public string DownloadLink { get; init; } = "";
    public long UpdateSize { get; init; }
    public string? DownloadSignature { get; init; }
}

/// <summary>Result of a check: the status and the newer items, newest first.</summary>
public class UpdateInfo
{
    public UpdateStatus Status { get; init; }
    public List<AppCastItem> Updates { get; init; } = [];
}

public class SparkleUpdater
{
    private static readonly XNamespace SparkleNs = "http://www.andymatuschak.org/xml-namespaces/sparkle";
    private static readonly HttpClient Http = new();

    private readonly string _appcastUrl;
    private readonly ISignatureVerifier _verifier;

    public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
    {
        _appcastUrl = appcastUrl;
        _verifier = signatureVerifier;
    }

    public ILogger? LogWriter { get; set; }
    public IUIFactory? UIFactory { get; set; }
    public UserInteractionMode UserInteractionMode { get; set; }
    /// <summary>Arguments the installer is started with.</summary>
    public string? CustomInstallerArguments { get; set; }
    /// <summary>Starts the program again once the installer has finished.</summary>
    public bool RelaunchAfterUpdate { get; set; }

    /// <summary>
    /// Fetches the appcast and returns the items newer than the running program (the entry
    /// assembly's version). The stand-in keeps no list of skipped versions, so
    /// <paramref name="ignoreSkippedVersions"/> changes nothing. Fetch and parse errors are thrown.
    /// </summary>
    public async Task<UpdateInfo> CheckForUpdatesAtUserRequest(bool ignoreSkippedVersions)
    {
        var installed = Normalize(Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));
        Log("Checking {0} (installed {1})", _appcastUrl, installed);
        var appcast = XDocument.Parse(await Http.GetStringAsync(_appcastUrl));

        var updates = new List<(Version v, AppCastItem item)>();
        foreach (var item in appcast.Descendants("item"))
        {
            var enclosure = item.Element("enclosure");
            var url = (string?)enclosure?.Attribute("url");
            var version = (string?)enclosure?.Attribute(SparkleNs + "version") ?? (string?)item.Element(SparkleNs + "version");
            if (url == null || !Version.TryParse(version, out var v) || Normalize(v) <= installed)
                continue;
            updates.Add((Normalize(v), new AppCastItem
            {
                Title = (string?)item.Element("title"),
                Version = version!,
                DownloadLink = url,
                UpdateSize = long.TryParse((string?)enclosure!.Attribute("length"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var len) ? len : 0,
                DownloadSignature = (string?)enclosure.Attribute(SparkleNs + "signature"),
            }));
        }

        var info = new UpdateInfo
        {
            Status = updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable,
            Updates = updates.OrderByDescending(u => u.v).Select(u => u.item).ToList(),
        };
        Log("{0}: {1} newer item(s)", info.Status, info.Updates.Count);
        return info;
    }

    /// <summary>
    /// Downloads the item's enclosure to the temp folder and returns its path. A file whose
    /// length differs from the appcast's, or whose Ed25519 signature does not verify, is deleted
    /// and refused with an exception.
    /// </summary>
    public async Task<string> DownloadUpdateAsync(AppCastItem item, CancellationToken cancellationToken = default)
    {
        var name = Path.GetFileName(new Uri(item.DownloadLink).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(name) ? $"update-{item.Version}.exe" : name);
        Log("Downloading {0} to {1}", item.DownloadLink, path);
        using (var response = await Http.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file, cancellationToken);
        }

        string? refusal = null;
        if (item.UpdateSize > 0 && new FileInfo(path).Length != item.UpdateSize)
            refusal = $"Download is {new FileInfo(path).Length} bytes; the appcast says {item.UpdateSize}.";
        else if (!_verifier.VerifySignatureOfFile(item.DownloadSignature, path))
            refusal = "Download signature does not match; the update was refused.";
        if (refusal != null)
        {
            File.Delete(path);
            Log(refusal);
            throw new InvalidDataException(refusal);
        }
        Log("Signature verified for {0}", path);
        return path;
    }

    /// <summary>
    /// Starts the downloaded installer with <see cref="CustomInstallerArguments"/> (when
    /// <see cref="RelaunchAfterUpdate"/> is set, through a shell that waits for it and then starts
    /// this program again), then asks the UI to shut the program down.
    /// </summary>
    public void InstallUpdate(AppCastItem item, string installerPath)
    {
        var args = CustomInstallerArguments ?? "";
        var psi = RelaunchAfterUpdate && Environment.ProcessPath is { } self
            ? new ProcessStartInfo("cmd.exe", $"/c \"\"{installerPath}\" {args} & start \"\" \"{self}\"\"") { UseShellExecute = false, CreateNoWindow = true }
            : new ProcessStartInfo(installerPath, args) { UseShellExecute = true };
        Log("Starting installer for {0}: {1} {2}", item.Version, psi.FileName, psi.Arguments);
        Process.Start(psi);
        UIFactory?.Shutdown();
    }

    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private void Log(string message, params object[] arguments) => LogWriter?.PrintMessage(message, arguments);
}
