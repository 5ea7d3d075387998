/*
 * Decides whether a tape drive's installed firmware matches a JSON registry of drives, and
 * downloads the matching firmware file with a SHA-256 check. CheckDriveAsync goes through
 * EnsureLoadedAsync, which fills the shared static _manifest once, under a one-slot semaphore. It
 * uses the first source that yields a parsed registry: a disk copy younger than seven days, then a
 * network copy whose Ed25519 signature verifies, then the disk copy at any age, then an embedded
 * resource. The chosen registry stays in memory until InvalidateCache clears it. Versions are
 * compared with FirmwareVersion, which ranks each of four characters 0-9 then A-Z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;

namespace RalviTix.Services;

// ---------------------------------------------------------------------------
// Models — decode the JSON firmware registry.
// snake_case on disk; C# properties are PascalCase with [JsonPropertyName].
// ---------------------------------------------------------------------------

public sealed class FirmwareManifest
{
    [JsonPropertyName("manifest_version")] public string ManifestVersion { get; set; } = "";
    /// <summary>
    /// A registry that omits these keys leaves the defaults, so a missing "drives" key gives an
    /// empty list and every lookup reports DriveNotInManifest.
    /// </summary>
    [JsonPropertyName("drives")]           public List<FirmwareDriveEntry> Drives { get; set; } = new();
}

/// <summary>
/// One drive family; CheckDriveAsync selects it when any string in ProductIds equals the looked-up
/// product id, ignoring case.
/// </summary>
public sealed class FirmwareDriveEntry
{
    [JsonPropertyName("display_name")]     public string DisplayName { get; set; } = "";
    [JsonPropertyName("lto_generation")]   public int LtoGeneration { get; set; }
    [JsonPropertyName("product_ids")]      public List<string> ProductIds { get; set; } = new();
    /// <summary>
    /// Parsed as a FirmwareVersion; a value that isn't exactly four characters of 0-9 or A-Z after
    /// trimming and upper-casing makes the check report UnknownVersion.
    /// </summary>
    [JsonPropertyName("latest_version")]   public string LatestVersion { get; set; } = "";
    [JsonPropertyName("firmware")]         public FirmwareFile Firmware { get; set; } = new();
    [JsonPropertyName("release_notes_url")] public string? ReleaseNotesUrl { get; set; }
}

public sealed class FirmwareFile
{
    /// <summary>
    /// DownloadFirmwareAsync names the cached file after the last segment of this URL's path, and
    /// it builds the Uri before its try block, so a relative or malformed URL reaches the caller as
    /// an exception instead of a null return.
    /// </summary>
    [JsonPropertyName("url")]          public string Url { get; set; } = "";
    /// <summary>
    /// Hex digest, compared without regard to case against the hash of the cached or downloaded
    /// bytes.
    /// </summary>
    [JsonPropertyName("sha256")]       public string Sha256 { get; set; } = "";
    /// <summary>
    /// Used only in the progress message, where integer division gives whole megabytes: 419430400
    /// shows as 400 MB, and anything under 1 MiB shows as 0.
    /// </summary>
    [JsonPropertyName("size_bytes")]   public long SizeBytes { get; set; }
    [JsonPropertyName("release_date")] public string ReleaseDate { get; set; } = "";
}

// ---------------------------------------------------------------------------
// FirmwareVersion — 4-character alphanumeric, 0-9 then A-Z (36 symbols).
// digit<letter mapping, 0-9=0-9, A-Z=10-35.
// ---------------------------------------------------------------------------

public readonly struct FirmwareVersion : IComparable<FirmwareVersion>, IEquatable<FirmwareVersion>
{
    /// <summary>
    /// Trimmed and upper-cased at construction, so " 00ab" and "00AB" hold the same Raw.
    /// </summary>
    public readonly string Raw;

    /// <summary>
    /// A null argument becomes the empty string, which fails the length check and so is never
    /// valid.
    /// </summary>
    public FirmwareVersion(string raw)
    {
        Raw = raw?.Trim().ToUpperInvariant() ?? "";
    }

    public bool IsValid
    {
        get { return TryParse(Raw, out _); }
    }

    /// <summary>
    /// Requires exactly four characters and maps each to an ordinal, 0-9 to 0-9 and A-Z to 10-35;
    /// for example "A3Z1" gives [10, 3, 35, 1]. Lower-case input passes because the constructor has
    /// already upper-cased it.
    /// </summary>
    private static bool TryParse(string s, out int[] ordinals)
    {
        ordinals = new int[4];
        if (s.Length != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            char c = s[i];
            if (c >= '0' && c <= '9')
                ordinals[i] = c - '0';
            else if (c >= 'A' && c <= 'Z')
                ordinals[i] = 10 + (c - 'A');
            else
                return false;
        }
        return true;
    }

    /// <summary>
    /// The first differing position decides: "A100" is greater than "9ZZZ" because 10 &gt; 9 in the
    /// first place. If either side is invalid, it falls back to ordinal string order, which agrees
    /// with the ordinals for valid strings because '0'-'9' sort below 'A'-'Z'.
    /// </summary>
    public int CompareTo(FirmwareVersion other)
    {
        if (!TryParse(Raw, out var a) || !TryParse(other.Raw, out var b))
            return string.Compare(Raw, other.Raw, StringComparison.Ordinal);
        for (int i = 0; i < 4; i++)
        {
            if (a[i] != b[i])
                return a[i].CompareTo(b[i]);
        }
        return 0;
    }

    /// <summary>
    /// Both Raw values are already upper-case, so for valid versions this agrees with CompareTo
    /// returning 0.
    /// </summary>
    public bool Equals(FirmwareVersion other) =>
        string.Equals(Raw, other.Raw, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj) => obj is FirmwareVersion v && Equals(v);

    public override int GetHashCode() => Raw.GetHashCode(StringComparison.OrdinalIgnoreCase);

    public override string ToString() => Raw;

    public static bool operator <(FirmwareVersion a, FirmwareVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(FirmwareVersion a, FirmwareVersion b) => a.CompareTo(b) > 0;
    public static bool operator ==(FirmwareVersion a, FirmwareVersion b) => a.Equals(b);
    public static bool operator !=(FirmwareVersion a, FirmwareVersion b) => !a.Equals(b);
}

// ---------------------------------------------------------------------------
// FirmwareManifestService — fetch, Ed25519-verify, cache, compare.
// ---------------------------------------------------------------------------

public sealed class FirmwareCheckResult
{
    public FirmwareCheckStatus Status { get; init; }
    public string InstalledVersion { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    /// <summary>
    /// Set only when a registry entry matched, so a caller can pass it on to DownloadFirmwareAsync;
    /// null for ManifestUnavailable and DriveNotInManifest.
    /// </summary>
    public FirmwareDriveEntry? Entry { get; init; }

    /// <summary>
    /// LatestVersion is empty in ManifestUnavailable and DriveNotInManifest results, which is why
    /// those texts leave it out.
    /// </summary>
    public string StatusSummary => Status switch
    {
        FirmwareCheckStatus.UpToDate          => "Up to date (" + InstalledVersion + ")",
        FirmwareCheckStatus.UpdateAvailable    => "Update available: " + InstalledVersion + " → " + LatestVersion,
        FirmwareCheckStatus.AheadOfManifest    => $"Ahead of manifest ({InstalledVersion}, manifest: {LatestVersion})",
        FirmwareCheckStatus.DriveNotInManifest => "Drive not in firmware manifest",
        FirmwareCheckStatus.ManifestUnavailable => "Firmware manifest unavailable",
        FirmwareCheckStatus.UnknownVersion     => "Unrecognised firmware version string",
        _                                      => "",
    };
}

public static class FirmwareManifestService
{
    public const string ManifestUrl = "https://updates.example/firmware/lto_firmware.json";
    private const string SigUrl = "https://updates.example/firmware/lto_firmware.json.sig";
    /// <summary>
    /// Age is measured from the disk copy's last write time; an older copy is still used, but only
    /// after the network fetch has failed.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);

    /// <summary>
    /// One file, rewritten after every verified network fetch and deleted by InvalidateCache.
    /// </summary>
    private static readonly string CachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RalviTix", "symplylto_firmware_manifest.json");

    /// <summary>
    /// If an embedded resource name isn't present, GetManifestResourceStream returns null, and the
    /// lookup quietly skips that source.
    /// </summary>
    private const string BundledJsonName = "RalviTix.Resources.symplylto_firmware.json";
    private const string BundledPubKeyName = "RalviTix.Resources.manifest_signing.pub";

    // IETF RFC 8032 Ed25519 public key in X.509 SubjectPublicKeyInfo format.
    // The raw 32-byte key is the last 32 bytes of the 44-byte SPKI blob.
    // This must match manifest_signing.pub's PEM payload (base64-decoded whole,
    // then strip the 12-byte X.509 header).
    private const string PublicKeySpkiBase64 = "MCowBQYDK2VwAyEAMxH4PWwwaoOY0zajftBbtWhfV0ZSyeMXYQbP1qTzryQ=";

    /// <summary>
    /// Serialises loading so concurrent first callers cause one fetch; _manifest is also read
    /// outside it as a fast path.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static FirmwareManifest? _manifest;
    private static string? _lastFetchedJson;

    // -------------------------------------------------------------------
    // CheckDrive — first matching entry for a single drive.
    // Linear scan of _manifest.Drives once loaded.
    // -------------------------------------------------------------------

    public static async Task<FirmwareCheckResult> CheckDriveAsync(
        string productId, string installedVersion, CancellationToken cancellationToken = default)
    {
        // Loads the registry on first use; later calls reuse the in-memory copy without touching
        // disk or network.
        var manifest = await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null)
        {
            return new FirmwareCheckResult
            {
                Status = FirmwareCheckStatus.ManifestUnavailable,
                InstalledVersion = installedVersion,
            };
        }

        // Takes the first entry that lists the id, so if two entries share an id the earlier one
        // wins. Only the argument is trimmed, so registry ids must be stored without surrounding
        // spaces.
        var entry = manifest.Drives.Find(d =>
            d.ProductIds.Exists(p =>
                string.Equals(p, productId.Trim(), StringComparison.OrdinalIgnoreCase)));

        if (entry is null)
        {
            return new FirmwareCheckResult
            {
                Status = FirmwareCheckStatus.DriveNotInManifest,
                InstalledVersion = installedVersion,
            };
        }

        var installed = new FirmwareVersion(installedVersion);
        var manifestVer = new FirmwareVersion(entry.LatestVersion);

        // Both strings must parse before comparing; otherwise the operators would use plain string
        // order. The result carries the entry either way.
        if (!installed.IsValid || !manifestVer.IsValid)
        {
            return new FirmwareCheckResult
            {
                Status = FirmwareCheckStatus.UnknownVersion,
                InstalledVersion = installedVersion,
                LatestVersion = entry.LatestVersion,
                Entry = entry,
            };
        }

        // Example: installed "0A12" is [0,10,1,2] and latest "0B01" is [0,11,0,1]; they first
        // differ at the second character, 10 < 11, so the status is UpdateAvailable.
        FirmwareCheckStatus status = installed == manifestVer ? FirmwareCheckStatus.UpToDate
                                   : installed < manifestVer  ? FirmwareCheckStatus.UpdateAvailable
                                   : FirmwareCheckStatus.AheadOfManifest;

        return new FirmwareCheckResult
        {
            Status = status,
            InstalledVersion = installedVersion,
            LatestVersion = entry.LatestVersion,
            Entry = entry,
        };
    }

    // -------------------------------------------------------------------
    // DownloadFirmware — SHA-256 verified.
    // Caches under LocalApplicationData/RalviTix/FirmwareCache/.
    // -------------------------------------------------------------------

    public static async Task<string?> DownloadFirmwareAsync(
        FirmwareDriveEntry entry,
        Action<string>? onProgress,
        CancellationToken cancellationToken = default)
    {
        // This directory is separate from the registry's cache file and survives InvalidateCache.
        var cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalviTix", "FirmwareCache");
        Directory.CreateDirectory(cacheDir);

        var fileName = Path.GetFileName(new Uri(entry.Firmware.Url).LocalPath);
        // A damaged or outdated file at this path fails the hash check below and is overwritten by
        // a fresh download.
        var destPath = Path.Combine(cacheDir, fileName);

        // Cache hit — re-verify SHA-256 before trusting.
        if (File.Exists(destPath) && VerifySha256(destPath, entry.Firmware.Sha256))
        {
            onProgress?.Invoke("[FWUPGRADE] Using cached firmware: " + fileName);
            return destPath;
        }

        onProgress?.Invoke($"[FWUPGRADE] Downloading {fileName} ({entry.Firmware.SizeBytes / 1024 / 1024} MB)…");
        try
        {
            // The whole file is held in memory, hashed, and written only after the hash matches,
            // so a failed check leaves any earlier file at destPath untouched.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            var bytes = await http.GetByteArrayAsync(entry.Firmware.Url, cancellationToken).ConfigureAwait(false);

            var actualSha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (!string.Equals(actualSha, entry.Firmware.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                onProgress?.Invoke("[FWUPGRADE] SHA-256 verification failed — download may be corrupt.");
                return null;
            }

            await File.WriteAllBytesAsync(destPath, bytes, cancellationToken).ConfigureAwait(false);
            onProgress?.Invoke("[FWUPGRADE] Download complete, SHA-256 verified.");
            return destPath;
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, cancellation and write errors all end here as a null
            // return plus a progress message.
            onProgress?.Invoke("[FWUPGRADE] Download failed: " + ex.Message);
            return null;
        }
    }

    // -------------------------------------------------------------------
    // Cache invalidation — memory and disk.
    // -------------------------------------------------------------------

    public static void InvalidateCache()
    {
        // After this, both disk tiers find no file, so the next check goes to the network and then
        // to the bundled registry.
        _manifest = null;
        try { if (File.Exists(CachePath)) File.Delete(CachePath); } catch { }
        Log("[FW-MANIFEST] Caches invalidated (memory + disk)");
    }

    // -------------------------------------------------------------------
    // One-time initialisation — on first CheckDrive call.
    // Tiers: 7-day disk cache → network→cache → stale disk → bundled.
    // -------------------------------------------------------------------

    private static void Log(string message) => LogManager.AppendLine(message);

    private static async Task<FirmwareManifest?> EnsureLoadedAsync(CancellationToken ct)
    {
        if (_manifest is not null) return _manifest;

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished loading while this one waited
            // for the lock.
            if (_manifest is not null) return _manifest;

            FirmwareManifest? loaded = null;

            if (IsCacheFresh())
            {
                loaded = LoadFromDisk();
                if (loaded != null) Log($"[FW-MANIFEST] Loaded from disk cache: {loaded.Drives.Count} entries");
            }

            if (loaded is null)
            {
                loaded = await FetchAndVerifyAsync(ct).ConfigureAwait(false);
                if (loaded != null) Log($"[FW-MANIFEST] Loaded from network: {loaded.Drives.Count} entries");
            }

            if (loaded is null)
            {
                // The same file as the first tier, now accepted at any age; reached when the
                // network fetch or its signature check fails.
                loaded = LoadFromDisk();
                if (loaded != null) Log($"[FW-MANIFEST] Loaded from stale disk cache: {loaded.Drives.Count} entries");
            }

            if (loaded is null)
            {
                loaded = LoadFromBundle();
                if (loaded != null) Log($"[FW-MANIFEST] Loaded from bundled fallback: {loaded.Drives.Count} entries");
            }

            if (loaded is null)
            {
                Log("[FW-MANIFEST] All tiers failed — no firmware manifest available");
            }

            // A null here leaves _manifest empty, so the next call retries every tier.
            _manifest = loaded;
            return _manifest;
        }
        finally
        {
            _lock.Release();
        }
    }

    private static bool IsCacheFresh()
    {
        if (!File.Exists(CachePath)) return false;
        // Example: a file written nine days ago exceeds the 7-day limit, so it is skipped here and
        // used only as the stale tier.
        return (DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath)) < CacheTtl;
    }

    private static FirmwareManifest? LoadFromDisk()
    {
        try
        {
            // Parse already returns null on bad JSON; this catch covers file read errors.
            return File.Exists(CachePath)
                ? Parse(File.ReadAllText(CachePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveToDisk(string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // A write failure is only logged; the verified registry is still returned from memory.
            File.WriteAllText(CachePath, json);
        }
        catch (Exception ex)
        {
            Log("[FW-MANIFEST] SaveToDisk failed: " + ex.Message);
        }
    }

    private static async Task<FirmwareManifest?> FetchAndVerifyAsync(CancellationToken ct)
    {
        try
        {
            // The 10-second timeout and the no-cache headers apply to both requests. Both must
            // succeed, because Task.WhenAll rethrows a failure into the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.CacheControl =
                new CacheControlHeaderValue { NoCache = true, NoStore = true };

            var jsonTask = http.GetByteArrayAsync(ManifestUrl, ct);
            var sigTask = http.GetByteArrayAsync(SigUrl, ct);
            await Task.WhenAll(jsonTask, sigTask).ConfigureAwait(false);

            Log($"[FW-MANIFEST] Network fetch: {jsonTask.Result.Length} bytes JSON, {sigTask.Result.Length} bytes sig");

            // The signature is checked over the raw bytes before decoding, so the bytes that are
            // verified are exactly those parsed and saved.
            if (!VerifyEd25519(jsonTask.Result, sigTask.Result))
            {
                Log("[FW-MANIFEST] Ed25519 signature verification FAILED — network manifest rejected");
                return null;
            }

            Log("[FW-MANIFEST] Ed25519 signature verification OK");
            var json = System.Text.Encoding.UTF8.GetString(jsonTask.Result);
            var m = Parse(json);
            if (m != null)
            {
                _lastFetchedJson = json;
                // Only verified JSON that parses is saved; later disk loads don't check the
                // signature again.
                SaveToDisk(json);
            }
            return m;
        }
        catch (Exception ex)
        {
            Log("[FW-MANIFEST] Network fetch failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    private static FirmwareManifest? LoadFromBundle()
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(BundledJsonName);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Case-insensitive matching works alongside the JsonPropertyName attributes. Malformed JSON
    /// gives null, and so does the literal null.
    /// </summary>
    private static FirmwareManifest? Parse(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<FirmwareManifest>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
        }
        catch
        {
            return null;
        }
    }

    // -------------------------------------------------------------------
    // Crypto helpers
    // -------------------------------------------------------------------

    private static bool VerifySha256(string filePath, string expectedHex)
    {
        try
        {
            using var fs = File.OpenRead(filePath);
            // Streams the file through SHA-256 instead of reading it whole; an unreadable file
            // counts as a mismatch.
            var actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
            return string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static bool VerifyEd25519(byte[] message, byte[] signature)
    {
        try
        {
            // Ed25519 signatures are always 64 bytes, so any other length is rejected before NSec
            // is called.
            if (signature.Length != 64) return false;
            var rawKey = ExtractRawPublicKey();
            if (rawKey == null || rawKey.Length != 32) return false;
            var algorithm = SignatureAlgorithm.Ed25519;
            var pubKey = PublicKey.Import(algorithm, rawKey, KeyBlobFormat.RawPublicKey);
            return algorithm.Verify(pubKey, message, signature);
        }
        catch (Exception ex)
        {
            Log("[FW-MANIFEST] Ed25519 verify exception: " + ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefers the embedded PEM resource and uses the built-in base64 constant only when that
    /// resource is missing or unreadable. PEM armour and line breaks are stripped, leaving base64
    /// of a 44-byte SubjectPublicKeyInfo. Bad base64 makes Convert.FromBase64String throw, and
    /// VerifyEd25519's catch turns that into a failed check.
    /// </summary>
    private static byte[]? ExtractRawPublicKey()
    {
        string? pemOrBase64 = null;
        try
        {
            using var stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(BundledPubKeyName);
            if (stream != null)
            {
                using var reader = new StreamReader(stream);
                pemOrBase64 = reader.ReadToEnd();
            }
        }
        catch { }

        var b64 = pemOrBase64 != null
            ? pemOrBase64
                .Replace("-----BEGIN PUBLIC KEY-----", "")
                .Replace("-----END PUBLIC KEY-----", "")
                .Replace("\n", "")
                .Replace("\r", "")
                .Trim()
            : PublicKeySpkiBase64;

        var der = Convert.FromBase64String(b64);
        if (der.Length != 44) return null;  // unexpected format

        var raw = new byte[32];
        // Bytes at indices 12 through 43 of the blob become raw[0] through raw[31].
        Array.Copy(der, 12, raw, 0, 32);
        return raw;
    }
}
