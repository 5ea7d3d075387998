using RalviTix.Models;
using NSec.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace RalviTix.Services
{
    /// <summary>
    /// Authorises Rensara drives by part number against the signed manifest
    /// hosted at <see cref="ManifestUrl"/>.
    ///
    /// Resolution order (each tier is independent — a missing source must never
    /// produce a false negative):
    ///   1. In-memory cache (cleared by <see cref="InvalidateCache"/>).
    ///   2. Disk cache at % LocalAppData %\RalviTix\rensara_drives_manifest.json,
    ///      if its mtime is under <see cref="CacheTtl"/>.
    ///   3. Network fetch from <see cref="ManifestUrl"/> with Ed25519 signature
    ///      verification, written through to disk on success.
    ///   4. Stale disk cache (no TTL check — better a slightly stale list than a
    ///      false negative when the server is unreachable).
    ///   5. Bundled snapshot from embedded resource
    ///      "RalviTix.Resources.rensara_drives.json".
    ///
    /// If all five tiers fail, the service returns null and the caller must
    /// treat the result as "unknown", not "not authorised".
    ///
    /// Thread-safety: lookups are guarded so concurrent callers won't race the
    /// network fetch (one wins the lock and loads the cache; the others observe
    /// the loaded result).
    /// </summary>
    public static class RensaraManifestService
    {
        /// <summary>
        /// URL of the manifest.
        /// </summary>
        public const string ManifestUrl =
            "https://downloads.example/content/drives.json";

        /// <summary>
        /// Detached signature over the exact bytes served at ManifestUrl. Both files are fetched
        /// together and must match.
        /// </summary>
        private const string SigUrl =
            "https://downloads.example/content/drives.json.sig";

        private const string BundledJsonName = "RalviTix.Resources.rensara_drives.json";
        private const string BundledPubKeyName = "RalviTix.Resources.manifest_signing.pub";

        /// <summary>
        /// X.509 / SubjectPublicKeyInfo (SPKI) DER encoding of the Ed25519 public key,
        /// base64. PEM-decoded, SPKI = 12-byte header
        /// (30 2a 30 05 06 03 2b 65 70 03 21 00) + 32-byte raw key.
        /// </summary>
        private const string PublicKeySpkiBase64 = "MCowBQYDK2VwAyEAMxH4PWwwaoOY0zajftBbtWhfV0ZSyeMXYQbP1qTzryQ=";

        /// <summary>
        /// 7-day soft TTL on the disk cache.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);

        /// <summary>
        /// Per-user disk cache. Its last-write time decides freshness against CacheTtl.
        /// </summary>
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalviTix",
            "rensara_drives_manifest.json");

        /// <summary>
        /// A single-entry gate, so only one caller at a time runs the tiered load.
        /// </summary>
        private static readonly SemaphoreSlim _lock = new(1, 1);

        // ── Loaded part number → description map ───────────────────────────────
        private static Dictionary<string, string>? _approvedPns;
        // Raised by InvalidateCache; a load that began before the raise does not store its map.
        private static int _cacheGeneration;

        // ── Manifest metadata (from JSON header) ────────────────────────────────
        private static string? _loadedManifestVersion;
        private static string? _loadedManifestDate;

        /// <summary>
        /// Checks whether the given part number is authorised.
        /// Returns <see cref="DriveAuthorisation.Unknown"/> when the manifest is
        /// unavailable — callers must NOT cache that value (because a future
        /// attempt might succeed once the server is reachable).
        /// </summary>
        public static async Task<DriveAuthorisation> CheckPartNumberAsync(
            string? partNumber, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(partNumber))
                return DriveAuthorisation.Unknown;

            var map = await EnsureLoadedAsync(cancellationToken);
            if (map is null)
                return DriveAuthorisation.Unknown;

            // Keys are stored trimmed and upper-cased, so the lookup normalises the same way. For
            // example, " ab-1 " matches "AB-1".
            return map.ContainsKey(partNumber.Trim().ToUpperInvariant())
                ? DriveAuthorisation.Rensara
                : DriveAuthorisation.NonRensara;
        }

        /// <summary>
        /// Returns the canonical description for a part number from the loaded manifest,
        /// or null if the part number is unknown / manifest unavailable.
        /// </summary>
        public static async Task<string?> GetDescriptionAsync(
            string? partNumber, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(partNumber)) return null;
            var map = await EnsureLoadedAsync(cancellationToken);
            if (map is null) return null;
            map.TryGetValue(partNumber.Trim().ToUpperInvariant(), out var desc);
            // An entry with a blank description returns null, the same as an unknown part number.
            return string.IsNullOrWhiteSpace(desc) ? null : desc;
        }

        /// <summary>
        /// Drop the in-memory cache AND the disk cache, together with the loaded
        /// manifest metadata. The next lookup reloads through the tiers.
        /// </summary>
        public static void InvalidateCache()
        {
            // The map is cleared without taking the lock; a load already in progress sees the new
            // generation and does not store its result.
            Interlocked.Increment(ref _cacheGeneration);
            _approvedPns = null;

            _loadedManifestVersion = null;
            _loadedManifestDate = null;
            // Deleting the disk file makes the next load skip both disk tiers unless the network
            // tier writes a new copy.
            try { if (File.Exists(CachePath)) File.Delete(CachePath); } catch { }
            Log("[MANIFEST] Caches invalidated (memory + disk)");
        }

        /// <summary>
        /// Force a fresh fetch from the network, bypassing both the disk
        /// cache and the in-memory cache. Used by the background refresh
        /// timer when a new PN may have been added to the manifest.
        ///
        /// Returns true if the refreshed manifest contains part numbers that
        /// were not loaded before. Returns false if no new entries were found
        /// or the network was unreachable — in the latter case the existing
        /// in-memory or disk cache remains authoritative.
        /// </summary>
        public static async Task<bool> RefreshFromNetworkAsync(
            CancellationToken cancellationToken = default)
        {
            // _approvedPns is null when the manifest hasn't been loaded yet
            // (e.g. background timer fires early), so guard against it.
            _ = _approvedPns?.Count;
            // Snapshot of the keys loaded before the refresh. When nothing is loaded yet, the set
            // is empty and any fetched part number counts as new.
            var previousKeys = _approvedPns != null
                ? new HashSet<string>(_approvedPns.Keys, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // empty if not loaded yet

            // The fetch happens outside the lock. On failure the current in-memory map is kept
            // unchanged.
            var fresh = await FetchAndVerifyFromNetworkAsync(cancellationToken);
            if (fresh is null)
            {
                Log("[MANIFEST] Network refresh failed — keeping current manifest.");
                return false;
            }

            // Check for newly added PNs (not previously seen)
            bool newPnsAdded = false;
            foreach (var pn in fresh.Keys)
            {
                // Only additions are detected. A manifest that only removes part numbers reports
                // false even though the map changes.
                if (!previousKeys.Contains(pn))
                {
                    newPnsAdded = true;
                    break;
                }
            }

            // The fresh map replaces the old one wholesale, so removed part numbers stop being
            // authorised straight away.
            _approvedPns = fresh;
            Log($"[MANIFEST] Network refresh: {fresh.Count} PNs, {VersionTag()}" +
                (newPnsAdded ? " — new PNs found, re-checking drives" : " — no new PNs"));

            return newPnsAdded;
        }

        /// <summary>
        /// Return a formatted version tag like "v2.0 (2026-04-30)" for log entries.
        /// Falls back to "v?" if metadata wasn't loaded — no blank spaces in logs.
        /// </summary>
        private static string VersionTag()
        {
            // Reads metadata last set by ParseManifest. This may describe the most recent parse
            // rather than the map in use, such as a failed fetch after a good load.
            return $"v{_loadedManifestVersion ?? "?"} ({_loadedManifestDate ?? "?"})";
        }

        /// <summary>
        /// Writes a message to the file log via the static LogManager.
        /// </summary>
        private static void Log(string message)
        {
            LogManager.AppendLine(message);
        }

        // ── Internal: load tiered ────────────────────────────────────────────────

        private static async Task<Dictionary<string, string>?> EnsureLoadedAsync(CancellationToken cancellationToken)
        {
            // Fast path without the lock, for when the map is already loaded.
            if (_approvedPns is not null)
                return _approvedPns;

            await _lock.WaitAsync(cancellationToken);
            try
            {
                // Checked again under the lock, because another caller may have finished loading
                // while this one waited.
                if (_approvedPns is not null)
                    return _approvedPns; // another caller won the lock and finished loading

                Dictionary<string, string>? result = null;
                int generation = Volatile.Read(ref _cacheGeneration);

                // Tier 2: disk cache, if fresh.
                if (IsCacheFresh())
                {
                    result = LoadFromDisk();
                    if (result is not null)
                        Log($"[MANIFEST] Loaded from disk cache: {result.Count} PNs, {VersionTag()}");
                }

                // Tier 3: network.
                if (result is null)
                {
                    result = await FetchAndVerifyFromNetworkAsync(cancellationToken);
                    if (result is not null)
                        Log($"[MANIFEST] Loaded from network: {result.Count} PNs, {VersionTag()}");
                }

                // Tier 4: stale disk cache.
                if (result is null)
                {
                    // The stale-cache tier reuses LoadFromDisk without the age check. It is only
                    // reached after the network tier fails.
                    result = LoadFromDisk();
                    if (result is not null)
                        Log($"[MANIFEST] Loaded from stale disk cache: {result.Count} PNs, {VersionTag()}");
                }

                // Tier 5: bundled fallback.
                if (result is null)
                {
                    result = LoadFromBundledResource();
                    if (result is not null)
                        Log($"[MANIFEST] Loaded from bundled fallback: {result.Count} PNs, {VersionTag()}");
                }

                // Tier 6 (return null): caller must treat as Unknown.
                if (result is null)
                    Log("[MANIFEST] All tiers failed — no manifest available");

                // A null result is also stored, so the next call retries every tier instead of
                // staying at Unknown. A load overtaken by InvalidateCache hands its map to this
                // caller only.
                if (generation == Volatile.Read(ref _cacheGeneration))
                    _approvedPns = result;
                return result;
            }
            finally
            {
                _lock.Release();
            }
        }

        private static bool IsCacheFresh()
        {
            if (!File.Exists(CachePath)) return false;
            var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(CachePath);
            // The age comes from the file's modified time, not from any date inside the manifest.
            // Rewriting the file resets it.
            return age < CacheTtl;
        }

        private static Dictionary<string, string>? LoadFromDisk()
        {
            try
            {
                if (!File.Exists(CachePath)) return null;
                var json = File.ReadAllText(CachePath);
                return ParseManifest(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Saving is best effort. A failure is only logged, and the manifest already loaded is
        /// still returned.
        /// </summary>
        private static void SaveToDisk(string json)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, json);
            }
            catch (Exception ex)
            {
                Log($"[MANIFEST] SaveToDisk failed: {ex.Message}");
            }
        }

        private static async Task<Dictionary<string, string>?> FetchAndVerifyFromNetworkAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                // The 10-second timeout covers both requests. Cache headers ask intermediaries for
                // a fresh copy, so a replaced manifest and signature are not mixed with cached
                // ones.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
                {
                    NoCache = true,
                    NoStore = true
                };

                // Fetch JSON and detached signature in parallel. All-or-nothing:
                // if either fails, the manifest is rejected (fail-closed).
                var jsonTask = http.GetByteArrayAsync(ManifestUrl, cancellationToken);
                var sigTask  = http.GetByteArrayAsync(SigUrl, cancellationToken);

                // If either download throws, WhenAll rethrows, and the outer catch returns null.
                // Both results are complete by the time they are read below.
                await Task.WhenAll(jsonTask, sigTask);

                var jsonBytes = jsonTask.Result;
                var sigBytes  = sigTask.Result;
                Log($"[MANIFEST] Network fetch: {jsonBytes.Length} bytes JSON, {sigBytes.Length} bytes sig");

                // ── Step 1: Verify Ed25519 signature (fail closed) ──
                if (!VerifyEd25519Signature(jsonBytes, sigBytes))
                {
                    Log("[MANIFEST] Ed25519 signature verification FAILED — network manifest rejected");
                    return null;
                }
                Log("[MANIFEST] Ed25519 signature verification OK");

                // Only the verified bytes are decoded, parsed and cached, so the disk cache holds
                // exactly the signed content.
                var json = Encoding.UTF8.GetString(jsonBytes);
                var map = ParseManifest(json);

                if (map is not null)
                    SaveToDisk(json);

                return map;
            }
            catch (Exception ex)
            {
                Log($"[MANIFEST] Network fetch failed: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Verifies an Ed25519 detached signature against a message using NSec (libsodium).
        /// Reads the raw 32-byte public key from the X.509 SPKI embedded in the binary.
        /// </summary>
        private static bool VerifyEd25519Signature(byte[] message, byte[] signature)
        {
            try
            {
                // Ed25519 signatures are always 64 bytes, so any other length is rejected before
                // key handling.
                if (signature.Length != 64) return false;

                var rawPubKey = ExtractEd25519RawPublicKey();
                if (rawPubKey is null || rawPubKey.Length != 32) return false;

                var algorithm = SignatureAlgorithm.Ed25519;

                // Import the public key — NSec validates it's a valid Ed25519 point at import time.
                var pubKey = PublicKey.Import(algorithm, rawPubKey, KeyBlobFormat.RawPublicKey);

                // Verify — returns false when the signature does not match.
                return algorithm.Verify(pubKey, message, signature);
            }
            catch (Exception ex)
            {
                // Any exception = unexpected error — fail closed.
                Log($"[MANIFEST] Ed25519 verify exception: {ex.GetType().Name}: {ex.Message}");
                // Verification errors count as a failed signature, so a manifest is never accepted
                // after an exception.
                return false;
            }
        }

        /// <summary>
        /// Extracts the raw 32-byte Ed25519 public key from the embedded X.509 SPKI resource.
        /// X.509/SPKI DER for Ed25519: 12-byte header + 32-byte raw key = 44 bytes total.
        /// The header is invariant: 30 2A 30 05 06 03 2B 65 70 03 21 00.
        /// </summary>
        private static byte[]? ExtractEd25519RawPublicKey()
        {
            // An embedded PEM resource takes priority over the constant. The PEM armour and line
            // breaks are stripped before base64 decoding.
            string? spkiB64 = null;
            try
            {
                using var stream = typeof(RensaraManifestService).Assembly
                    .GetManifestResourceStream(BundledPubKeyName);
                if (stream is not null)
                {
                    using var reader = new System.IO.StreamReader(stream);
                    spkiB64 = reader.ReadToEnd();
                }
            }
            catch { }

            // Fallback: embedded constant
            var spkiBytes = spkiB64 is not null
                ? Convert.FromBase64String(spkiB64.Replace("-----BEGIN PUBLIC KEY-----", "")
                    .Replace("-----END PUBLIC KEY-----", "")
                    .Replace("\n", "").Replace("\r", "").Trim())
                : Convert.FromBase64String(PublicKeySpkiBase64);

            // X.509/SPKI for Ed25519: 12-byte header (30 2A 30 05 06 03 2B 65 70 03 21 00) + 32-byte raw key.
            if (spkiBytes.Length != 12 + 32) return null;

            // Extract raw 32-byte key after the 12-byte SPKI header
            var raw = new byte[32];
            // Takes the last 32 bytes. The 12 header bytes are not compared, only the total length
            // of 44.
            Array.Copy(spkiBytes, 12, raw, 0, 32);
            return raw;
        }
        
        private static Dictionary<string, string>? LoadFromBundledResource()
        {
            try
            {
                using var stream = typeof(RensaraManifestService).Assembly
                    .GetManifestResourceStream(BundledJsonName);
                if (stream is null) return null;
                using var reader = new StreamReader(stream);
                var json = reader.ReadToEnd();
                return ParseManifest(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for an empty list or when every entry is blank, so a manifest with no
        /// usable part numbers counts as a failed tier and the next tier is tried.
        /// </summary>
        private static Dictionary<string, string>? ParseManifest(string json)
        {
            try
            {
                var manifest = JsonSerializer.Deserialize<Manifest>(
                    json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (manifest?.RensaraPartNumbers is null || manifest.RensaraPartNumbers.Count == 0)
                    return null;

                // Metadata is recorded before the entries are filtered, so it can be set even when
                // this parse ends up returning null.
                _loadedManifestVersion = manifest.ManifestVersion;
                _loadedManifestDate = manifest.LastUpdated;

                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in manifest.RensaraPartNumbers)
                {
                    if (string.IsNullOrWhiteSpace(entry.PartNumber)) continue;
                    // Duplicate part numbers after normalisation keep the last entry's
                    // description.
                    dict[entry.PartNumber.Trim().ToUpperInvariant()] = (entry.Description ?? "").Trim();
                }
                return dict.Count > 0 ? dict : null;
            }
            catch
            {
                return null;
            }
        }

        // ── Nested DTOs ─────────────────────────────────────────────────────────

        /// <summary>
        /// Wire shape of the manifest. Kept private — only the part number →
        /// description map is exposed through the lookup methods.
        /// </summary>
        private sealed class Manifest
        {
            [JsonPropertyName("manifest_version")]
            public string? ManifestVersion { get; set; }

            [JsonPropertyName("last_updated")]
            public string? LastUpdated { get; set; }

            /// <summary>
            /// These snake_case names must match the served JSON. The JsonPropertyName attributes
            /// take priority over the case-insensitive option.
            /// </summary>
            [JsonPropertyName("rensara_part_numbers")]
            public List<PartEntry> RensaraPartNumbers { get; set; } = [];
        }

        private sealed class PartEntry
        {
            [JsonPropertyName("part_number")]
            public string PartNumber { get; set; } = "";

            [JsonPropertyName("description")]
            public string? Description { get; set; } = "";
        }
    }
}
