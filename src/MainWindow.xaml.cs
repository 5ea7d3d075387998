using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalviTix.Models;
using RalviTix.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WinRT.Interop;
using Windows.UI;
using Windows.Graphics;
using static RalviTix.Services.Win32;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        // Holds the active scan's CancellationTokenSource; replaced on every ScanButton_Click
        private CancellationTokenSource _scanCts = new();

        // Fire head-fault alert at most once per drive per session
        private readonly HashSet<string> _headFaultAlertedSerials = new(StringComparer.OrdinalIgnoreCase);

        // Debounce WMI events — a single cable event fires 8–16 rapid events;
        // we absorb them and run one rescan after events settle for ≥2 seconds.
        private CancellationTokenSource _wmiDebounceCts = new();

        // Track firmware alert keys the user has dismissed this session (in-memory only — alert re-appears on next app start)
        private readonly System.Collections.Generic.HashSet<string> _dismissedFirmwareKeys = new();

        // View state: drive table vs. conversion flow (persists across drive selection changes)
        private bool _showingDriveTab = true;

        // Log panel visibility — persisted in settings.json so the app remembers the user's preference
        private bool _logPanelOpen = LoadAppSetting("logPanelOpen", defaultValue: true);

        // Set in the first scan's finally block: later activations and the no-drives banners wait for it.
        private bool _firstScanComplete;
        // An ATTO HBA was found by a scan or hot-plug probe that found no drives (picks the no-drives banner).
        private bool _attoHbaDetected;
        // The launch scan runs on the first activation only.
        private bool _launchScanDone;

        // Background TUR poller and WMI hot-plug watchers, started once after the first scan.
        private DispatcherTimer? _backgroundPollTimer;
        private System.Management.ManagementEventWatcher? _wmiDriveArrival;
        private System.Management.ManagementEventWatcher? _wmiDriveRemoval;
        private bool _pollInProgress;

        // The dialog currently open over the window.
        private ContentDialog? DialogRef;

        internal static string AppSettingsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviTix", "settings.json");

        private static Dictionary<string, string> ReadAppSettings()
        {
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(AppSettingsPath))
                       ?? new Dictionary<string, string>();
            }
            catch { return new Dictionary<string, string>(); }
        }

        internal static string LoadAppSetting(string key, string defaultValue) =>
            ReadAppSettings().TryGetValue(key, out var v) ? v : defaultValue;

        internal static bool LoadAppSetting(string key, bool defaultValue) =>
            bool.TryParse(LoadAppSetting(key, ""), out var b) ? b : defaultValue;

        internal static void SaveAppSetting(string key, string value)
        {
            try
            {
                var settings = ReadAppSettings();
                settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(AppSettingsPath)!);
                File.WriteAllText(AppSettingsPath, System.Text.Json.JsonSerializer.Serialize(settings));
            }
            catch { }
        }

        // ── Constructor ───────────────────────────────────────────────────────

        public MainWindow()
        {
            InitializeComponent();
            Closed += (_, _) => StopDriveHotPlugDetection();

            // Select theme-correct brand banner
            UpdateBrandBanner(RootGrid.ActualTheme);
            RootGrid.ActualThemeChanged += (_, _) => UpdateBrandBanner(RootGrid.ActualTheme);

            // Matte Rensara Green for version badge
            var matteGreen    = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x66, 0xCC, 0x33));
            var matteGreenOver = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x7A, 0xD6, 0x52));
            var matteGreenPress = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x55, 0xAA, 0x22));
            VersionBadge.Resources["ButtonBackground"]            = matteGreen;
            VersionBadge.Resources["ButtonBackgroundPointerOver"] = matteGreenOver;
            VersionBadge.Resources["ButtonBackgroundPressed"]     = matteGreenPress;

            VersionBadgeText.Text = Loc.Get("Release");

            // Size window to 1200 × 920 logical px at the display's current DPI
            var displayInfo = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(AppWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest);
            // DPI is read from the window handle; for example, 144 DPI gives a scale of 1.5 and a
            // window of 1800 × 1380 physical pixels.
            int dpi = GetDpiForWindow(WinRT.Interop.WindowNative.GetWindowHandle(this));
            double scale = dpi / 96.0;
            AppWindow.Resize(new Windows.Graphics.SizeInt32((int)(1200 * scale), (int)(920 * scale)));

            string iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "RalviTix.ico");
            if (File.Exists(iconPath))
                this.AppWindow.SetIcon(iconPath);

            // The logger is initialised before the first AppendLog so that the startup lines reach
            // the log file.
            LogManager.Initialize();
            AppendLog("RalviTix — ready.");
            AppendLog($"rensara-tapediag: {DiagProcess.RensaraTapediagPath}");
            AppendLog($"itdt:            {DiagProcess.ItdtPath}");
            AppendLog($"IBM LTFS:        {(LTFSService.IsInstalled ? LTFSService.CmdDrives : "(not found — expected at C:\\Program Files\\ibm\\LTFS\\")}");
            AppendLog($"Log file:        {LogManager.CurrentLogFilePath ?? "(unavailable)"}");
            AppendLog("");

            // Subscribe to window activation to trigger background scan when focused
            this.Activated += MainWindow_Activated;
            this.Activated += MainWindow_ActivatedCheckForUpdates;
        }

        // ── Theme ──────────────────────────────────────────────────────────────

        private void UpdateBrandBanner(ElementTheme theme)
        {
            string baseDir = AppContext.BaseDirectory;
            string bannerPath = theme == ElementTheme.Dark
                ? Path.Combine(baseDir, "Assets", "banner-dark.png")
                : Path.Combine(baseDir, "Assets", "banner-light.png");
            if (File.Exists(bannerPath))
                BrandBanner.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(bannerPath));
        }

        // ── Event Handlers ───────────────────────────────────────────────────

        private async void MainWindow_ActivatedCheckForUpdates(object sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
            {
                // Activation is ignored until the first scan's finally block has set
                // _firstScanComplete, so update checks never run before the drive list exists.
                if (!_firstScanComplete)
                {
                    // Not set up yet, don't do anything or poll
                    return;
                }

                // Thorough check: This will launch Flyout for BETA tester AND poll LTFS status
                await CheckForUpdatesOnLaunchAsync();
            }
        }

        private async void VersionBadge_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (await UpdateService.CheckAsync() is { } info)
                    await ShowUpdateDialogAsync(info);
                else
                    AppendLog("[UPDATE] Up to date.");
            }
            catch (Exception ex)
            {
                AppendLog($"[UPDATE] Check failed: {ex.Message}");
            }
        }

        private async void ScanButton_Click(object sender, RoutedEventArgs e)
        {
            if (BetaConfig.IsExpired)
            {
                AppendLog($"[BETA] Build expired. Download the latest version at downloads.example.");
                return;
            }

            SetBusy(true, "Scanning…");
            AppendLog("[SCAN] Running rensara-tapediag.exe scan…");

            // Cancel previous scan's token (so polling state machine drains), then start a fresh one
            _scanCts.Cancel();
            // Disposing here is only reached after Cancel has signalled every token holder; the
            // previous scan then stops at its next token check instead of racing this one.
            _scanCts.Dispose();
            _scanCts = new CancellationTokenSource();
            var scanToken = _scanCts.Token;

            try
            {
                // The scan callback writes every output line to the log as it arrives, so progress
                // is visible before the drive list fills.
                var (drives, _) = await DiagProcess.ScanAsync(line => AppendLog(line), scanToken);

                // Clear the list, dispose old drives, and populate new ones
                foreach (var old in DriveListView.Items.OfType<TapeDrive>())
                    old.Dispose();
                // Old drives are disposed before the list is cleared; after Clear they could no
                // longer be reached through DriveListView.Items.
                DriveListView.Items.Clear();
                foreach (var d in drives)
                    DriveListView.Items.Add(d);

                AppendLog($"[SCAN] Found {drives.Count} drive(s).");

                var (attoDetected, tbtDetected) = await DiagProcess.DetectConnectionAsync(scanToken);
                bool attoHasSasPort = attoDetected;   // true if HBA <port> entry exists in itdt inquiry
                bool hasThunderboltAdapter = tbtDetected;

                // If scan found no drives, check whether an ATTO HBA was detected separately
                // (those count as SAS — the protocol detection below handles the distinction)
                if (drives.Count == 0)
                {
                    // The HBA flag is only kept when no drives were found, so an empty scan can
                    // point at cabling or power.
                    _attoHbaDetected = attoDetected;
                    if (_attoHbaDetected)
                        AppendLog("[SCAN] ATTO HBA detected but no tape drives found — check SAS cables and drive power.");
                    else
                        AppendLog("[SCAN] No ATTO HBA detected in system.");
                }
                else
                {
                    // ATTO HBA with no tape device is not SAS — don't let it affect the display
                    _attoHbaDetected = false;

                    // Protocol detection (confirmed drives found):
                    //   Thunderbolt→Port0  ;  ATTO found, no Port0  ;  nothing found
                    ConnectionProtocol detectedProtocol;
                    // A Thunderbolt adapter counts only together with an ATTO SAS port; ATTO alone
                    // means SAS, and any other case is labelled iSCSI by default.
                    if (hasThunderboltAdapter && attoHasSasPort)
                        detectedProtocol = ConnectionProtocol.Thunderbolt;
                    else if (attoHasSasPort)
                        detectedProtocol = ConnectionProtocol.SAS;
                    else
                        detectedProtocol = ConnectionProtocol.ISCSI;

                    foreach (var d in drives) d.Connection = detectedProtocol;
                    AppendLog($"[SCAN] Connection: {detectedProtocol} (TB:{hasThunderboltAdapter}, ATTO:{attoHasSasPort})");
                }

                // Subscribe to position rank changes BEFORE populating so any mid-scan
                // SetPositionPickerFromDisk calls can trigger re-sort.
                foreach (var d in drives)
                {
                    // Removing the handler before adding it keeps it to a single subscription,
                    // even when the same TapeDrive instance is handled again.
                    d.PropertyChanged -= Drive_PositionRankChanged;
                    d.PropertyChanged += Drive_PositionRankChanged;
                }

                // Visibility is driven by the fresh count, so an empty scan switches the view even
                // though the list was already cleared.
                UpdateDriveListVisibility(drives.Count);

                // Deferred — prevents setter blocking before initial render.
                // This must stay as-is so the list paints immediately after scan finishes.

                if (DriveListView.SelectedItem == null && drives.Count > 0)
                    DriveListView.SelectedIndex = 0;

                // Capture a snapshot reference to the drives list.
                // The deferred lambda runs at priority -10, which might fire AFTER
                // a fast-follow ScanButton_Click (which clears DriveListView.Items
                // and disposes old TapeDrives). If the lambda iterates DriveListView.Items
                // on those disposed drives, each drive.LoadPersistedSettings() throws
                // ObjectDisposedException silently (TryEnqueue swallows it), which means
                // position/chassis don't apply, and the user sees the wrong defaults even
                // after rapid red→green state transitions.
                // Capturing by value (local var) closes over the per-scan drives list, so the
                // lambda always operates on the correct scan's drives regardless of timing.
                var drivesSnapshot = drives.ToList();
                // The drive list has already painted by this point; persisted position and chassis
                // settings are applied later, at low priority, so the first render is not held up.
                DispatcherQueue.TryEnqueue(
                    Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                    () =>
                    {
                        // Apply position/chassis per drive BEFORE re-sorting.
                        // This ensures PositionRank >= 100 and stable ChassisBin values
                        // so the sort places each drive directly in its final bin on the
                        // first pass, preventing LV1↔LV2 thrash and the visible flash.
                        // LoadPersistedSettings runs on every drive before the single sort, so
                        // each drive is placed in its final position on the first pass.
                        foreach (var sd in drivesSnapshot)
                            sd.LoadPersistedSettings();
                        SortDriveList();
                    });

                if (drives.Count > 0)
                {
                    AppendLog($"[SCAN] Resolving HBTL addresses via itdt scan…");
                    // Drives that itdt does not return keep their earlier HbtlAddress; only a
                    // warning is logged for them.
                    var hbtlMap = await DiagProcess.ItdtScanAsync(null, scanToken);
                    foreach (var d in drives)
                    {
                        if (hbtlMap.TryGetValue(d.SerialNumber, out var hbtl))
                        {
                            d.HbtlAddress = hbtl;
                            AppendLog($"[SCAN] S/N:{d.SerialNumber} → HBTL:{hbtl} (itdt-confirmed)");
                        }
                        else
                        {
                            AppendLog($"[SCAN] S/N:{d.SerialNumber} — WARNING: itdt scan did not find this drive. HBTL unresolved. Tier-2 operations unavailable.");
                        }
                    }
                }

                // TUR: discrimination for each drive in turn
                foreach (var drive in drives)
                {
                    // Drives are probed one at a time, each TUR answering before the next starts.
                    var (turExit, turOut) = await DiagProcess.TurAsync(drive, cancellationToken: scanToken);

                    if (turExit == 0)
                    {
                        drive.TapePresent = true;
                        drive.TurReady = true;
                        drive.IsCharacterising = false;
                        AppendLog($"[TUR] S/N:{drive.SerialNumber} → GOOD (tape present and ready)");
                    }
                    else if (turOut.Contains("0x3A", StringComparison.OrdinalIgnoreCase))
                    {
                        drive.TapePresent = false;
                        AppendLog($"[TUR] S/N:{drive.SerialNumber} → ASC=3A (no tape)");
                    }
                    else if (turOut.Contains("DeviceIoControl", StringComparison.OrdinalIgnoreCase))
                    {
                        drive.TapePresent = false;
                        AppendLog($"[TUR] S/N:{drive.SerialNumber} → DeviceIoControl error (LTFS holds device)");
                    }
                    else
                    {
                        drive.TapePresent = true;
                        var actByte = await DiagProcess.QueryDeviceActivityAsync(drive, scanToken);
                        // Only the activity values 10 and 11 mark the drive as characterising; any
                        // other value is reported as a plain not-ready state.
                        if (actByte == 11 || actByte == 10)
                        {
                            drive.IsCharacterising = true;
                            drive.StatusText = Loc.Get("StatusCharacterisingTape");
                            drive.StatusTextEnglish = Loc.GetEnglish("StatusCharacterisingTape");
                            AppendLog($"[TUR] S/N:{drive.SerialNumber} → LP 11h activity=0x{actByte:X2} — media characterisation in progress");
                        }
                        else
                        {
                            drive.IsCharacterising = false;
                            // The reason is the first line mentioning Sense, ASC or NOT READY;
                            // failing that, the last line of the trimmed output; failing that, "no
                            // output".
                            var reason = turOut.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                               .FirstOrDefault(l => l.Contains("Sense") || l.Contains("ASC") || l.Contains("NOT READY"))
                                         ?? turOut.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "no output";
                            AppendLog($"[TUR] S/N:{drive.SerialNumber} → not ready ({reason.Trim()}) — tape seated");
                        }
                    }
                }

                // Refresh LTFS status for all drives so the UI can show the correct badge.
                // This is silent (no UI update in the log), but critical for state machine accuracy.
                if (drives.Count > 0)
                    await RefreshLtfsStatusAsync(drives, scanToken);

                // VPD 0x80: fetch serial and product part number for any drive where HL-Agent
                // INQUIRY didn't populate them. This is the LTO standard approach (Windows ntddstor.sys
                // parses VPD 0x80 into StorageDeviceSerialNumberProperty), giving more reliable data
                // than HL-Agent's undocumented INQUIRY extension. VPD 0x80 is always SPC-2 compliant
                // and requires no drive-specific knowledge. Fetch is skipped for drives already mounted
                // (LTFS mount can block the call or block the fetch). For unmounted drives, VPD 0x80
                // is invoked once per scan, logged for diagnostics, and no-ops if HL-Agent already
                // populated PartNumber.
                foreach (var drive in drives.Where(d => d.PartNumber == null && !d.IsMounted))
                {
                    var logMsg = await DiagProcess.FetchDriveIdentityAsync(drive, scanToken);
                    if (logMsg != null)
                        AppendLog($"[VPD] {logMsg}");
                    // No message from the fetch: log the identity the drive now reports, if any.
                    else if (!string.IsNullOrEmpty(drive.PartNumber))
                        AppendLog($"[VPD] S/N:{drive.SerialNumber} P/N:{drive.PartNumber}{(string.IsNullOrEmpty(drive.ManufactureDateDisplay) ? "" : " Mfg:" + drive.ManufactureDateDisplay)}");
                }

                // Query Rensara Manifest API for any drive where auth status is not yet determined
                foreach (var drive in drives.Where(d => !d.IsAuthKnown))
                {
                    // Checking is set first so the UI can show a pending state while the manifest
                    // lookup is awaited.
                    drive.Auth = DriveAuthorisation.Checking;
                    // CheckPartNumberAsync is given PartNumber even when it is null; drives whose
                    // identity fetch failed are still looked up.
                    var auth = await RensaraManifestService.CheckPartNumberAsync(drive.PartNumber, scanToken);
                    drive.Auth = auth;
                    if (auth == DriveAuthorisation.Rensara)
                        drive.RensaraDescription = await RensaraManifestService.GetDescriptionAsync(drive.PartNumber, scanToken);
                    AppendLog($"[AUTH] S/N:{drive.SerialNumber} P/N:{drive.PartNumber ?? "(unknown)"} → {auth}");
                }

                // NonRensara drives may be stale — the manifest on disk is fresh (24h TTL) but
                // may not include a recently-added part number. Force one network refresh per
                // scan, then re-check any NonRensara drives against the updated manifest.
                var nonRensaraDrives = drives.Where(d => d.Auth == DriveAuthorisation.NonRensara).ToList();
                if (nonRensaraDrives.Count > 0)
                {
                    AppendLog($"[AUTH] {nonRensaraDrives.Count} drive(s) marked NonRensara — refreshing manifest from network…");
                    // A failed refresh leaves every NonRensara result unchanged; the re-check
                    // only runs against a manifest that actually refreshed.
                    if (await RensaraManifestService.RefreshFromNetworkAsync(scanToken))
                    {
                        foreach (var drive in nonRensaraDrives)
                        {
                            var auth = await RensaraManifestService.CheckPartNumberAsync(drive.PartNumber, scanToken);
                            // Only changed results are written and logged, so drives that stay
                            // NonRensara add no extra log lines.
                            if (auth != drive.Auth)
                            {
                                drive.Auth = auth;
                                if (auth == DriveAuthorisation.Rensara)
                                    drive.RensaraDescription = await RensaraManifestService.GetDescriptionAsync(drive.PartNumber, scanToken);
                                AppendLog($"[AUTH] S/N:{drive.SerialNumber} P/N:{drive.PartNumber} → {auth} (updated after manifest refresh)");
                            }
                        }
                    }
                }

                // Re-check firmware for any approved drive with a known revision but no check result yet.
                // Skips drives already checked. Uses one network fetch per unique drive name
                // (manifest cached in memory by FirmwareManifestService).
                foreach (var drive in drives.Where(d =>
                    d.IsRensaraApproved &&
                    !string.IsNullOrEmpty(d.Revision) &&
                    d.FirmwareStatus == FirmwareCheckStatus.ManifestUnavailable))
                {
                    // Product is trimmed because the manifest is looked up by drive name, and
                    // INQUIRY product strings may be padded with spaces.
                    var fwResult = await FirmwareManifestService.CheckDriveAsync(drive.Product.Trim(), drive.Revision, scanToken);
                    drive.FirmwareStatus        = fwResult.Status;
                    drive.FirmwareLatestVersion = fwResult.LatestVersion;
                    AppendLog($"[FW] S/N:{drive.SerialNumber} {fwResult.StatusSummary}");
                }

                // Read the MAM barcode and application name once per scan for approved drives
                // in RESET state that have no volume label yet.
                foreach (var drive in drives)
                {
                    // Barcode and app name are read only for approved drives in RESET state with
                    // no label yet; once VolumeLabel is filled, later scans skip the drive.
                    if (drive.IsRensaraApproved && drive.LtfsStatus == "RESET" &&
                        string.IsNullOrEmpty(drive.VolumeLabel))
                    {
                        drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, scanToken);
                        drive.AppName = await DiagProcess.ReadAppNameAsync(drive, scanToken);
                        if (!string.IsNullOrEmpty(drive.VolumeLabel))
                            AppendLog($"[MAM] S/N:{drive.SerialNumber} barcode (0x0806): \"{drive.VolumeLabel}\" — LTFS-formatted (auto-detected).");
                    }
                }

                // Launch health + MAM fetches in background — does not block scan completion.
                // UI updates happen incrementally via DispatcherQueue as each drive's data arrives.
                if (drives.Count > 0)
                    _ = FetchAllHealthAsync(drives, scanToken);
            }
            catch (Exception ex)
            {
                AppendLog($"[SCAN ERROR] {ex.Message}");
            }
            finally
            {
                SetBusy(false);

                // Poll state must transition to Ready atomically
                DispatcherQueue.TryEnqueue(() =>
                {
                    _firstScanComplete = true;
                    RefreshButtonStates(SelectedDrive());
                    UpdateRightPanel(SelectedDrive());
                    ShowPreflightBanners();
                    ShowFirmwareBanners();
                    StartBackgroundPolling();
                });
            }
        }

        /// <summary>
        /// The label is upper-cased first, so "lto-8" and "LTO-8" both match; unknown generations
        /// fall back to the up-to-24-hour text.
        /// </summary>
        private static string FullWriteDuration(string generationLabel) => generationLabel.ToUpperInvariant() switch
        {
            "LTO-6"  => Loc.Get("FullWriteDuration6h"),
            "LTO-7"  => Loc.Get("FullWriteDuration8h"),
            "LTO-8"  => Loc.Get("FullWriteDuration12h"),
            "LTO-9"  => Loc.Get("FullWriteDuration18h"),
            "LTO-10" => Loc.Get("FullWriteDuration22h"),
            _        => Loc.Get("FullWriteDurationUpTo24h"),
        };

        private void ScanButton_ContextRequested(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs args)
        {
            var flyout = new MenuFlyout();
            var refreshItem = new MenuFlyoutItem
            {
                Text = Loc.Get("RefreshManifests"),
                Icon = new FontIcon { Glyph = "\uE72C" }
            };
            refreshItem.Click += async (_, _) =>
            {
                AppendLog("[SCAN] Refreshing manifests — clearing all caches…");
                RensaraManifestService.InvalidateCache();
                FirmwareManifestService.InvalidateCache();
                foreach (var d in DriveListView.Items.OfType<TapeDrive>())
                {
                    // Resetting Auth and FirmwareStatus makes the rescan treat every listed drive
                    // as unchecked; the auth loop filters on IsAuthKnown and the firmware loop on
                    // ManifestUnavailable.
                    d.Auth = DriveAuthorisation.Unknown;
                    d.FirmwareStatus = FirmwareCheckStatus.ManifestUnavailable;
                }
                AppendLog("[SCAN] Manifest caches cleared — rescanning…");
                // A null RoutedEventArgs is passed because ScanButton_Click never reads its
                // arguments.
                ScanButton_Click(sender, null);
            };
            flyout.Items.Add(refreshItem);
            flyout.ShowAt(sender as FrameworkElement);
        }

        // ── Drive position sorting ────────────────────────────────────────

        private void Drive_PositionRankChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only PositionRank changes trigger a re-sort; the sort is queued because
            // PropertyChanged can be raised off the UI thread.
            if (e.PropertyName == "PositionRank")
                DispatcherQueue.TryEnqueue(SortDriveList);
        }

        /// <summary>Reorders DriveListView.Items by PositionRank (asc), then ScanIndex (asc)
        /// so cross-machine drives placed in the same PositionRank bucket keep stable
        /// row order across scans. Without the ScanIndex tiebreak, drives sharing a
        /// rank swap rows between scans — the user sees the same drive flip between row 0
        /// and row 1 even though their chassis position was correctly preserved via S/N.</summary>
        private void SortDriveList()
        {
            var drives = DriveListView.Items.OfType<TapeDrive>().ToList();
            // With fewer than two drives there is nothing to reorder.
            if (drives.Count < 2) return;

            var sorted = drives.OrderBy(d => d.PositionRank)
                               .ThenBy(d => d.ScanIndex)
                               .ToList();

            bool changed = false;
            // When the order already matches, the method returns without clearing the list, so
            // selection and scroll position are left alone.
            for (int i = 0; i < sorted.Count; i++)
            {
                if (!ReferenceEquals(DriveListView.Items[i], sorted[i]))
                {
                    changed = true;
                    break;
                }
            }
            if (!changed) return;

            // Capture the current selection by reference before reordering.
            // Items.Clear can reset SelectedItem to null; we restore it explicitly
            // after re-adding so the drive the user is viewing stays selected.
            var selected = DriveListView.SelectedItem;

            DriveListView.Items.Clear();
            foreach (var d in sorted)
                DriveListView.Items.Add(d);

            if (selected != null)
                DriveListView.SelectedItem = selected;
        }

        private void ChassisDesktopButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggle per-drive chassis between Desktop and Rack. Persists via
            // TapeDrive.Chassis setter (bin-based: "chassisDesktopDev/Serial",
            // "chassisRackDev/Serial" in settings.json). No device-driven
            // default — operator records what they have.
            _ = e;
            if (sender is Button btn && btn.Tag is Models.TapeDrive drive)
            {
                drive.Chassis = Models.TapeDrive.ChassisType.Desktop;
            }
        }

        private void ChassisRackButton_Click(object sender, RoutedEventArgs e)
        {
            _ = e;
            if (sender is Button btn && btn.Tag is Models.TapeDrive drive)
            {
                drive.Chassis = Models.TapeDrive.ChassisType.Rack;
            }
        }

        private void PositionPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No-op: position changes from StackPanel cards are handled by
            // individual Tapped/Click handlers on each card's Border (LV1FrontCardTapped,
            // LV1RearCardTapped, LV2FrontCardTapped, LV2RearCardTapped). The old
            // ComboBox-based PositionPickerLv1/LV2 SelectionChanged path no longer fires
            // since those controls are hidden. Retained as a no-op stub because
            // the XAML SelectionChanged binding still exists on the position ComboBox
            // (kept hidden to preserve data-binding paths).
        }

        /// <summary>
        /// Fire-and-forget BiDi health poll per Rensara-approved drive.
        /// Any mounted drives are skipped in the background phase — they are characterised
        /// synchronously earlier in ScanButton_Click (IsCharacterising path).
        /// Results update the TapeDrive properties via DispatcherQueue so WinUI binding
        /// picks up property changes on the UI thread.
        /// </summary>
        private async Task FetchAllHealthAsync(List<TapeDrive> drives, CancellationToken cancellationToken)
        {
            foreach (var drive in drives)
            {
                // Cancellation is only checked between drives; an in-flight fetch stops through
                // the token passed to it.
                if (cancellationToken.IsCancellationRequested) return;

                // Mounted drive (LTFS running) — record state and skip; synchronous path handles it.
                if (drive.IsMounted)
                {
                    AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — skipped (LTFS mounted at {drive.MountedDriveLetter}:).");
                    continue;
                }

                if (!drive.IsRensaraApproved)
                {
                    AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — skipped (non-Rensara).");
                    continue;
                }

                // Status text is set through the dispatcher because this method continues on
                // whatever thread the awaited fetches resume on. The status the scan set comes back
                // once the fetch ends.
                var (statusBefore, statusBeforeEnglish) = (drive.StatusText, drive.StatusTextEnglish);
                DispatcherQueue.TryEnqueue(() =>
                {
                    drive.StatusText = Loc.Get("StatusConnectingToDrive");
                    // The English text is fixed here, while StatusText is localised.
                    drive.StatusTextEnglish = "Connecting to drive...";
                });
                AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — fetching health data…");
                try
                {
                    var health = await DiagProcess.FetchHealthAsync(drive, cancellationToken);
                    var mam = await DiagProcess.FetchMamAttributesAsync(drive, cancellationToken);

                    DispatcherQueue.TryEnqueue(() =>
                    {
                        drive.HealthData = health;
                        drive.IsMamStale = health?.MamStale ?? false;
                        // When MAM data is missing, the current mount state and drive letter are
                        // kept instead of being overwritten with null.
                        drive.MountedDriveLetter = mam?.MountedDriveLetter ?? drive.MountedDriveLetter;
                        drive.MamData = mam;
                    });

                    if (health != null)
                    {
                        AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — {health.TempDisplay} / POH:{health.PohDisplay} / Loads:{health.LoadCountDisplay}");
                    }
                    if (mam != null && !string.IsNullOrEmpty(mam.Barcode))
                    {
                        AppendLog($"[MAM]    S/N:{drive.SerialNumber} — MFR:{mam.ManufacturerDisplay} CSN:{mam.MediumSerialDisplay} BCR:{mam.Barcode}");
                    }

                    // Alert once per drive per session if a head element fault is detected.
                    if ((health?.HasHeadElementFault ?? false) && _headFaultAlertedSerials.Add(drive.SerialNumber))
                    {
                        AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — ⚠ Head element fault detected.");
                        DispatcherQueue.TryEnqueue(() => _ = ShowHeadFaultAlertAsync(drive));
                    }
                }
                catch (OperationCanceledException) // Suppress toaster
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        drive.IsHealthFetching = false;
                        drive.IsTransient = false;
                    });
                    // On cancellation the loop ends without writing any reports; other exceptions
                    // only skip the current drive.
                    return;
                }
                catch (Exception ex)
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        drive.IsHealthFetching = false;
                        drive.IsTransient = false;
                    });
                    AppendLog($"[HEALTH] S/N:{drive.SerialNumber} — fetch error: {ex.Message}");
                }
                finally
                {
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        (drive.StatusText, drive.StatusTextEnglish) = (statusBefore, statusBeforeEnglish);
                        RefreshMetricPanelsIfSelected(drive);
                    });
                }
            }

            // Write J/L MD reports for all processed drives (health fetch complete)
            // The stores above are queued on the dispatcher this method runs on; yielding lets the
            // last drive's run before the reports read it.
            await Task.Yield();
            foreach (var drive in drives)
            {
                var reportPath = DriveReportGenerator.GenerateReport(drive, ReportTrigger.Scan);
                if (reportPath != null) AppendLog($"[REPORT] {Path.GetFileName(reportPath)}");
            }
        }
    }
}
