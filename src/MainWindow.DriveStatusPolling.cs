using System.Management;
using System.Text.Json;
using RalviTix.Models;
using RalviTix.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RalviTix;

public sealed partial class MainWindow
{
    /// <summary>
    /// Runs <c>LtfsCmdDrives.exe</c> (no arguments) and stamps each drive's
    /// <see cref="TapeDrive.LtfsStatus"/> properties, including the semantic <c>TapeLoaded</c>
    /// flag which also reflects whether an unformatted tape is loaded in the drive — a key
    /// distinction from the simpler Assigned-letter-based <c>TapeLoaded</c> assignment.
    /// Called after both LTFS-first and TUR-first scan paths.
    /// </summary>
    private async Task RefreshLtfsStatusAsync(
        List<TapeDrive> drives, CancellationToken cancellationToken = default)
    {
        // Without LTFS installed, drive state is left exactly as the TUR path set it.
        if (!LTFSService.IsInstalled)
        {
            return;
        }

        AppendLog("[SCAN] Querying LTFS service status…");
        try
        {
            // Passing null (no line callback) lists all drives. The raw output is logged so that
            // mismatches can be diagnosed.
            var (ltfsDrives, rawJson) = await LTFSService.GetDrivesAsync(null, cancellationToken);
            if (!string.IsNullOrWhiteSpace(rawJson))
            {
                AppendLog("[SCAN] LtfsCmdDrives raw:\n" + rawJson.TrimEnd());
            }

            foreach (var drive in drives)
            {
                // Serials are matched after trimming and ignoring case, since LTFS may pad or case
                // them differently. When several LTFS entries share a serial, only the first is
                // used.
                var ltfs = ltfsDrives.FirstOrDefault(d =>
                    d.Serial.Trim().Equals(drive.SerialNumber.Trim(), StringComparison.OrdinalIgnoreCase));
                if (ltfs is null)
                {
                    drive.MountedDriveLetter = null;
                    drive.TapeLoaded         = drive.TurReady;
                    // The status text gives ready tapes priority over merely present ones.
                    // TapeLoaded mirrors TurReady here because LTFS has nothing to report for this
                    // drive.
                    drive.StatusText         = drive.TurReady ? Loc.Get("StatusTapePresentNotMounted") : drive.TapePresent ? Loc.Get("StatusTapePresentLtfsNotTracking") : Loc.Get("StatusNoTapeInDrive");
                    drive.StatusTextEnglish  = drive.TurReady ? Loc.GetEnglish("StatusTapePresentNotMounted") : drive.TapePresent ? Loc.GetEnglish("StatusTapePresentLtfsNotTracking") : Loc.GetEnglish("StatusNoTapeInDrive");
                    AppendLog($"[SCAN] S/N:{drive.SerialNumber} — not found in LtfsCmdDrives output " +
                        $"(TapePresent={drive.TapePresent}, TurReady={drive.TurReady}, TapeLoaded={drive.TapeLoaded})");
                    continue;
                }

                // Cross-check the LTFS address against our HBTL-derived address.
                if (drive.LtfsDottedAddress is { } hbtl &&
                    !string.IsNullOrEmpty(ltfs.Address) &&
                    !hbtl.Equals(ltfs.Address.Trim(), StringComparison.Ordinal))
                {
                    AppendLog($"[SCAN] WARNING: S/N:{drive.SerialNumber} LTFS address mismatch — " +
                        $"HBTL-derived: {hbtl}, LtfsCmdDrives: {ltfs.Address.Trim()}. " +
                        $"Using HBTL-derived address.");
                }

                // An unknown status string is shown as-is instead of a localized text.
                drive.StatusText = ltfs.Status switch
                {
                    "LTFS_MEDIA"           => Loc.Get("StatusLtfsMounted")    + (string.IsNullOrWhiteSpace(ltfs.Assigned) ? "" : $" ({ltfs.Assigned}:)"),
                    "LTFS_WRITE_PROTECTED" => Loc.Get("StatusLtfsMountedWriteProtected") + (string.IsNullOrWhiteSpace(ltfs.Assigned) ? "" : $" ({ltfs.Assigned}:)"),
                    "NO_MEDIA"             => Loc.Get("StatusNoTapeInDrive"),
                    "RESET"                => Loc.Get("StatusTapePresentNotMounted"),
                    "LTFS_UNFORMATTED"     => Loc.Get("StatusTapeNotLtfsFormatted"),
                    "LTFS_ERROR"           => Loc.Get("StatusLtfsError"),
                    _                      => ltfs.Status,
                };
                drive.StatusTextEnglish = ltfs.Status switch
                {
                    "LTFS_MEDIA"           => Loc.GetEnglish("StatusLtfsMounted")    + (string.IsNullOrWhiteSpace(ltfs.Assigned) ? "" : $" ({ltfs.Assigned}:)"),
                    "LTFS_WRITE_PROTECTED" => Loc.GetEnglish("StatusLtfsMountedWriteProtected") + (string.IsNullOrWhiteSpace(ltfs.Assigned) ? "" : $" ({ltfs.Assigned}:)"),
                    "NO_MEDIA"             => Loc.GetEnglish("StatusNoTapeInDrive"),
                    "RESET"                => Loc.GetEnglish("StatusTapePresentNotMounted"),
                    "LTFS_UNFORMATTED"     => Loc.GetEnglish("StatusTapeNotLtfsFormatted"),
                    "LTFS_ERROR"           => Loc.GetEnglish("StatusLtfsError"),
                    _                      => ltfs.Status,
                };

                // Only stamp a letter for actual mounted media statuses.
                // LTFS caches the assigned letter even after the tape is removed, which
                // would cause the post-unmount state to still show as M: in the UI.
                if ((ltfs.Status == "LTFS_MEDIA" || ltfs.Status == "LTFS_WRITE_PROTECTED") &&
                    !string.IsNullOrWhiteSpace(ltfs.Assigned))
                {
                    // The assigned letter is trimmed before it is stored, and the ":" suffix is
                    // added only for display.
                    drive.MountedDriveLetter = ltfs.Assigned.Trim();
                }
                else
                {
                    drive.MountedDriveLetter = null;
                }

                // LTFS only reports LTFS_MEDIA when it has completed formatting-verify,
                // which means it has characterised and stamped the tape — effectively Rensara-approved.
                // LTFS_WRITE_PROTECTED is the same condition when the WP tab is set.
                // LTFS_UNFORMATTED means a tape is physically present but needs ltfsck/ITDT.
                // RESET counts as loaded only when TUR confirmed the tape is present,
                // so the user can still attempt ITDT LOAD.
                drive.TapeLoaded = ltfs.Status == "LTFS_MEDIA"
                                || ltfs.Status == "LTFS_WRITE_PROTECTED"
                                || ltfs.Status == "LTFS_UNFORMATTED"
                                || (ltfs.Status == "RESET" && drive.TurReady);

                // LTFS only knows about "loaded" media — its NO_MEDIA can miss a tape that is
                // physically present but unloaded after a plug event.  Only override TapePresent
                // to true when LTFS is definitive (LTFS_MEDIA or LTFS_WRITE_PROTECTED); never let a
                // missing LTFS result at a stale path clear a confirmed TapePresent=true.
                if (ltfs.Status == "LTFS_MEDIA" || ltfs.Status == "LTFS_WRITE_PROTECTED")
                    drive.TapePresent = true;
                else if (ltfs.Status == "NO_MEDIA" && !drive.TapePresent)
                    drive.TapePresent = false;

                // The raw LTFS status is stored after all the derived fields have been set.
                drive.LtfsStatus = ltfs.Status;

                // Mount success is the gate for Rensara approval — set volume label so
                // IsRensaraApproved is true, which unlocks MAM and Read Barcode on the drive card.
                // A LTFS_MEDIA/LTFS_WRITE_PROTECTED status is the authoritative approval signal.
                if (ltfs.Status == "LTFS_MEDIA" || ltfs.Status == "LTFS_WRITE_PROTECTED")
                {
                    // Placeholder only — LTFS does not return a reliable semantic volume label.
                    if (string.IsNullOrEmpty(drive.VolumeLabel))
                        drive.VolumeLabel = "(LTFS)";
                }
                else if (ltfs.Status == "NO_MEDIA")
                    drive.VolumeLabel = null;

                AppendLog($"[SCAN] S/N:{drive.SerialNumber} → LTFS status: {ltfs.Status}" +
                    (string.IsNullOrWhiteSpace(ltfs.Assigned) ? "" : $" (assigned: {ltfs.Assigned}:)"));
            }

            // Refresh UI for the currently selected drive.
            var sel = SelectedDrive();
            // Only the selected drive's controls are refreshed. Other drives update through their
            // own bindings.
            if (sel is not null)
            {
                UpdateMountButton(sel);
                UpdateItdtLoadButton(sel);
                RefreshButtonStates(sel);
                UpdateStatusBanner(sel);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged and swallowed, so the drive keeps its
            // partially updated state.
            AppendLog($"[SCAN] LTFS status query failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs TUR on one drive and updates its status without mounting LTFS.
    /// Used by the TUR-before-LTFS scan path for physically-plugged drives already on lun:0.
    /// </summary>
    private async Task RunTurOnlyAsync(TapeDrive drive, CancellationToken cancellationToken)
    {
        var (turCode, turOut) = await DiagProcess.TurAsync(
            drive, assessMedia: true, onLine: null, cancellationToken);
        // A cancelled run leaves the drive flags exactly as they were before the TUR.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Exit code 0 means GOOD status. Output containing 0x3A means no medium. Output containing
        // DeviceIoControl means the device is held elsewhere, and the flags are left untouched.
        // Anything else is read as a seated tape that is not ready.
        if (turCode == 0)
        {
            drive.TapePresent = true;
            drive.TurReady    = true;
            drive.TapeLoaded  = true;
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → GOOD (tape present and ready)");
        }
        else if (turOut.Contains("0x3A", StringComparison.OrdinalIgnoreCase))
        {
            drive.TapePresent = false;
            drive.TurReady    = false;
            drive.TapeLoaded  = false;
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → ASC=3A (no tape)");
        }
        else if (turOut.Contains("DeviceIoControl", StringComparison.OrdinalIgnoreCase))
        {
            // Device is open (another process). Cannot determine physical tape presence.
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → DeviceIoControl error (LTFS holds device)");
        }
        else
        {
            drive.TapePresent = true;
            drive.TurReady    = false;
            drive.TapeLoaded  = false;
            // The first line mentioning sense, ASC or NOT READY is preferred as the detail.
            // Otherwise the last output line is used, and "no output" only when that line is also
            // missing.
            var turDetail = turOut.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(l => l.Contains("Sense") || l.Contains("ASC") || l.Contains("NOT READY"))
                ?? turOut.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "no output";
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → not ready ({turDetail.Trim()}) — tape seated");
        }
    }

    // -------------------------------------------------------------------------
    // Background drive poller
    // -------------------------------------------------------------------------

    /// <summary>
    /// Starts the background TUR poller that detects tape insertion/removal
    /// without user interaction. Called after the initial scan completes.
    /// </summary>
    private void StartBackgroundPolling()
    {
        // The guard keeps the method idempotent: calling it a second time neither adds a second
        // Tick handler nor starts a second set of WMI watchers.
        if (_backgroundPollTimer is not null)
        {
            return;
        }

        _backgroundPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10),
        };
        _backgroundPollTimer.Tick += BackgroundPollTick;
        _backgroundPollTimer.Start();
        StartDriveHotPlugDetection();
    }

    /// <summary>
    /// Starts a WMI watcher for <c>Win32_TapeDrive</c> instance creation/deletion events.
    /// When a drive is plugged or unplugged the watcher fires <see cref="OnDriveHotPlug"/>,
    /// which triggers an immediate rescan. The background TUR poller then keeps per-drive
    /// state fresh between user-initiated actions.
    /// Failures are logged — polling degrades gracefully without WMI.
    /// </summary>
    private void StartDriveHotPlugDetection()
    {
        if (_wmiDriveArrival is not null)
        {
            return; // already running
        }

        try
        {
            // WITHIN 3 asks WMI to poll for instances every 3 seconds. Both queries share the
            // OnDriveHotPlug handler, which treats arrival and removal alike.
            _wmiDriveArrival = new ManagementEventWatcher(new WqlEventQuery(
                "SELECT * FROM __InstanceCreationEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_TapeDrive'"));
            _wmiDriveArrival.EventArrived += OnDriveHotPlug;
            _wmiDriveArrival.Start();

            _wmiDriveRemoval = new ManagementEventWatcher(new WqlEventQuery(
                "SELECT * FROM __InstanceDeletionEvent WITHIN 3 WHERE TargetInstance ISA 'Win32_TapeDrive'"));
            _wmiDriveRemoval.EventArrived += OnDriveHotPlug;
            _wmiDriveRemoval.Start();

            AppendLog("[WMI] Drive hot-plug detection active.");
        }
        catch (Exception ex)
        {
            // If the first watcher started but the second one threw, _wmiDriveArrival stays set,
            // so the guard above prevents a retry.
            AppendLog($"[WMI] Hot-plug detection unavailable: {ex.Message}");
        }
    }

    /// <summary>Handles Win32_TapeDrive arrival/removal WMI events; triggers a rescan.</summary>
    private void OnDriveHotPlug(object sender, EventArrivedEventArgs e)
    {
        // Must marshal to the UI thread before touching UI controls or calling ScanButton_Click.
        DispatcherQueue.TryEnqueue(async () =>
        {
            // ScanButton being disabled is used as the "scan running" signal throughout this file.
            if (!ScanButton.IsEnabled) return; // scan already in progress — ignore

            // Debounce: cancel any prior debounce and wait for the bus to settle.
            // Multiple WMI events fire in rapid succession when a drive is plugged
            // (creation → removal → creation across different device stacks), and the
            // SAS HBA needs 2–3 s after the last event before its topology is queryable.
            _wmiDebounceCts.Cancel();
            // The old source is disposed only after Cancel, so a Delay awaiting its token from an
            // earlier event returns through the cancellation catch and never reaches the probe
            // below.
            _wmiDebounceCts.Dispose();
            _wmiDebounceCts = new CancellationTokenSource();
            var debToken = _wmiDebounceCts.Token;

            try
            {
                await Task.Delay(2000, debToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // Probe drive count before triggering a full rescan so we can log a useful
            // disconnect message and skip the expensive rescan when no drives are present.
            // Re-check ScanButton after debounce window in case a manual scan started.
            if (!ScanButton.IsEnabled) return;

            try
            {
                // CancellationToken.None is used deliberately: this probe is not tied to the
                // debounce token, so a newer event cannot abort it halfway through.
                var (probeDrives, _) = await DiagProcess.ScanAsync(null, CancellationToken.None);

                // Compare by serial number set, not just count — a swap-out plug event
                // produces the same count but different hardware.
                var currentSerials = new HashSet<string>(
                    DriveListView.Items
                        .OfType<TapeDrive>()
                        .Select(d => d.SerialNumber),
                    StringComparer.OrdinalIgnoreCase);
                var probeSerials = new HashSet<string>(
                    probeDrives.Select(d => d.SerialNumber),
                    StringComparer.OrdinalIgnoreCase);

                // Serials are compared as sets, case-insensitively, so a swap that keeps the drive
                // count unchanged still counts as a change. An unchanged set ends the handler
                // without a rescan.
                if (currentSerials.SetEquals(probeSerials))
                {
                    return; // genuinely nothing changed
                }

                if (probeDrives.Count == 0)
                {
                    // All drives gone — tear down existing cards and show disconnected state.
                    foreach (var existing in DriveListView.Items.OfType<TapeDrive>().ToList())
                        existing.Dispose();
                    DriveListView.Items.Clear();
                    UpdateDriveListVisibility(0);

                    // Update preflight state before showing banners.
                    _attoHbaDetected = await DiagProcess.IsAttoHbaPresent(CancellationToken.None);
                    ShowPreflightBanners();
                    AppendLog("[WMI] All drives disconnected — check connections.");

                    // Reset the metric panel — no drive is selected after this rescan.
                    var selDisconnected = SelectedDrive();
                    RefreshButtonStates(selDisconnected);
                    UpdateMetricPanel(selDisconnected);
                    UpdateTapeMetricPanel(selDisconnected);
                }
                else
                {
                    AppendLog($"[WMI] Drive topology changed ({currentSerials.Count}→{probeDrives.Count}) — rescanning…");
                    ScanButton_Click(this, new RoutedEventArgs());
                }
            }
            catch
            {
                AppendLog($"[WMI] Drive topology change detected — rescanning…");
                ScanButton_Click(this, new RoutedEventArgs());
            }
        });
    }

    /// <summary>Stops WMI hot-plug watchers. Called on window close.</summary>
    private void StopDriveHotPlugDetection()
    {
        try
        {
            // The debounce source is cancelled before the watchers are stopped, so any pending
            // delayed rescan exits instead of firing after close.
            _wmiDebounceCts.Cancel();
            _wmiDebounceCts.Dispose();

            _wmiDriveArrival?.Stop();
            _wmiDriveArrival?.Dispose();
            _wmiDriveRemoval?.Stop();
            _wmiDriveRemoval?.Dispose();
        }
        catch
        {
            // Best-effort cleanup only.
        }

        // The fields are nulled even when cleanup throws, so StartDriveHotPlugDetection can create
        // fresh watchers later.
        _wmiDriveArrival = null;
        _wmiDriveRemoval = null;
    }

    private async void BackgroundPollTick(object? sender, object e)
    {
        // The timer keeps ticking while an awaited poll is still running. This flag stops
        // overlapping passes from issuing concurrent TURs to the same drives.
        if (_pollInProgress)
        {
            return;
        }

        // Skip the poll if any scan operation is currently running.
        if (!ScanButton.IsEnabled)
        {
            return;
        }

        // The flag is reset in finally, so a thrown exception cannot leave polling permanently
        // blocked.
        _pollInProgress = true;
        try
        {
            var drives = DriveListView.Items.OfType<TapeDrive>().ToList();
            if (drives.Count == 0)
            {
                return;
            }

            foreach (var drive in drives)
            {
                // Skip drives that are busy (LTFS mount, unmount, scan in progress).
                if (drive.IsBusy || drive.IsMounted)
                {
                    continue;
                }

                bool wasTapePresent = drive.TapePresent;
                bool wasTapeLoaded  = drive.TapeLoaded;
                bool wasTurReady    = drive.TurReady;

                var (turCode, turOut) = await DiagProcess.TurAsync(
                    drive, assessMedia: true, onLine: null, drive.NewCancellationToken());

                if (turCode == 0)
                {
                    drive.TapePresent = true;
                    drive.TurReady    = true;

                    // Drive is ready — clear the characterising indicator if it was set,
                    // then fall through to LTFS refresh + full reconcile.
                    if (drive.IsCharacterising)
                    {
                        drive.IsCharacterising = false;
                        drive.StatusText = Loc.Get("StatusTapePresentNotMounted");
                        drive.StatusTextEnglish = Loc.GetEnglish("StatusTapePresentNotMounted");
                        AppendLog($"[POLL] S/N:{drive.SerialNumber} — characterisation complete, drive ready.");
            // The banner refresh is queued rather than called directly, so it runs on the
            // dispatcher after this step.
            _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));
                        // The completion notice is awaited inside the poll loop, so the remaining
                        // drives wait until it returns.
                        await ShowOperationFailureAsync(
                            Loc.Get("OpCharacterisationCompleteTitle"),
                            string.Format(Loc.Get("OpCharacterisationCompleteBodyFormat"), drive.DriveLabel));
                    }
                }
                else if (turOut.Contains("0x3A", StringComparison.OrdinalIgnoreCase))
                {
                    // No tape in drive. Clear stale media metadata from any prior session.
                    drive.TapePresent = false;
                    drive.TapeLoaded  = false;
                    drive.TurReady    = false;
                    // Media metadata is cleared only on a present-to-absent transition, so
                    // repeated empty-drive polls do no redundant work.
                    if (wasTapePresent)
                    {
                        drive.VolumeLabel        = null;
                        drive.MountedDriveLetter = null;
                        drive.MamData            = null;
                        drive.HealthData         = null;
                    }
                }
                else if (turOut.Contains("DeviceIoControl", StringComparison.OrdinalIgnoreCase))
                {
                    //  Device is open (LTFS or characterisation running); skip this cycle.
                    continue;
                }
                else
                {
                    // "Not ready" — two distinct cases.
                    drive.TapePresent = true;

                    if (!drive.IsCharacterising)
                    {
                        // Check LP 11h for active characterisation.
                        var actByte = await DiagProcess.QueryDeviceActivityAsync(
                            drive, drive.NewCancellationToken());
                        // Either activity value marks the drive as characterising. The flag then
                        // suppresses this query on later cycles until a GOOD TUR clears it.
                        if (actByte is 0x0B or 0x0A)
                        {
                            drive.IsCharacterising = true;
                            drive.StatusText = Loc.Get("StatusCharacterisingTape");
                            drive.StatusTextEnglish = Loc.GetEnglish("StatusCharacterisingTape");
                            AppendLog($"[POLL] S/N:{drive.SerialNumber} → LP 11h activity=0x{actByte:X2} — characterisation detected");
            _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));
                        }
                    }
                    // Tape present but not ready — handled after the state-change check below.
                }

                // Skip full reconcile if nothing changed this cycle.
                if (drive.TapePresent == wasTapePresent &&
                    drive.TapeLoaded  == wasTapeLoaded &&
                    drive.TurReady    == wasTurReady)
                {
                    continue;
                }

                AppendLog($"[POLL] S/N:{drive.SerialNumber} — state changed: " +
                    $"present={wasTapePresent}→{drive.TapePresent}, " +
                    $"loaded={wasTapeLoaded}→{drive.TapeLoaded}, " +
                    $"ready={wasTurReady}→{drive.TurReady}");

                // State changed — pull the full LTFS picture then auto-fetch health.
                await RefreshLtfsStatusAsync([drive]);
            _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));

                // Health, MAM and barcode reads run only for a ready, approved tape. Approval
                // depends on VolumeLabel, which RefreshLtfsStatusAsync has just stamped for
                // mounted statuses.
                if (drive.TapePresent && drive.TurReady && drive.IsRensaraApproved)
                {
                    try
                    {
                        // Read the barcode (0x0806) and application name when no label is known yet.
                        if (string.IsNullOrEmpty(drive.VolumeLabel))
                        {
                            var barcode = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
                            if (!string.IsNullOrEmpty(barcode))
                            {
                                drive.VolumeLabel = barcode;
                                drive.AppName = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
                                AppendLog($"[POLL] S/N:{drive.SerialNumber} barcode (0x0806): \"{barcode}\"");
                            }
                        }

                        AppendLog($"[POLL] S/N:{drive.SerialNumber} — fetching health & MAM data…");
            _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));

                        // Health and MAM reads run one after the other on fresh tokens from the
                        // drive.
                        var health = await DiagProcess.FetchHealthAsync(drive, drive.NewCancellationToken());
                        var mam    = await DiagProcess.FetchMamAttributesAsync(drive, drive.NewCancellationToken());
                        ApplyHealthFetchResult(drive, health, mam);

                        _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));

                        if (health is not null)
                        {
                            AppendLog($"[POLL] S/N:{drive.SerialNumber} — {health.TempDisplay} / POH:{health.PohDisplay} / Loads:{health.LoadCountDisplay}");
                        }
                        if (mam is not null && !string.IsNullOrEmpty(mam.Barcode))
                        {
                            AppendLog($"[POLL] S/N:{drive.SerialNumber} — MFR:{mam.ManufacturerDisplay} CSN:{mam.MediumSerialDisplay} BCR:{mam.Barcode}");
                        }

                        // Report a head fault at most once per drive serial.
                        if ((health?.HasHeadElementFault ?? false)
                            && _headFaultAlertedSerials.Add(drive.SerialNumber))
                        {
                            AppendLog($"[POLL] S/N:{drive.SerialNumber} — ⚠ Head element fault detected.");
                            ShowHeadFaultAlertDelayed(drive);
                            _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));
                        }
                    }
                    catch (Exception ex)
                    {
                        _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));
                        AppendLog($"[POLL] S/N:{drive.SerialNumber} — health fetch error: {ex.Message}");
                    }
                }
                else if (!drive.TapePresent)
                {
                    _ = DispatcherQueue.TryEnqueue(() => UpdateStatusBanner(SelectedDrive()));
                }
            }
        }
        catch
        {
            // Never let an unhandled exception kill the timer thread.
        }
        finally
        {
            _pollInProgress = false;
        }
    }

    /// <summary>
    /// Runs TUR on one drive then calls RefreshLtfsStatusAsync for the full
    /// picture — showing the correct state for a tape in ANY condition
    /// (ready, LTFS unformatted, error) without requiring a full scan.
    /// </summary>
    private async Task RunTurThenRefreshAsync(
        TapeDrive drive, CancellationToken cancellationToken)
    {
        var (turCode, turOut) = await DiagProcess.TurAsync(
            drive, assessMedia: true, onLine: null, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Unlike RunTurOnlyAsync, this method leaves TapeLoaded alone, because
        // RefreshLtfsStatusAsync decides it next.
        if (turCode == 0)
        {
            drive.TapePresent = true;
            drive.TurReady    = true;
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → GOOD (tape present and ready)");
        }
        else if (turOut.Contains("0x3A", StringComparison.OrdinalIgnoreCase))
        {
            drive.TapePresent = false;
            drive.TurReady    = false;
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → ASC=3A (no tape)");
        }
        else if (turOut.Contains("DeviceIoControl", StringComparison.OrdinalIgnoreCase))
        {
            AppendLog($"[TUR] S/N:{drive.SerialNumber} → DeviceIoControl error (LTFS holds device)");
        }
        else
        {
            // Only presence is asserted for a not-ready tape; TapeLoaded is left to
            // RefreshLtfsStatusAsync, which reads TurReady.
            drive.TapePresent = true;
            drive.TurReady    = false;
        }

        // RefreshLtfsStatusAsync sets the definitive status for every drive:
        //   LTFS_MEDIA           → mounted and approved
        //   LTFS_WRITE_PROTECTED → mounted, write-protected
        //   LTFS_UNFORMATTED     → tape present, not yet mounted (ready for ITDT LOAD)
        //   NO_MEDIA             → no tape loaded
        //   Not in list          → tape loaded but not mounted, or error
        await RefreshLtfsStatusAsync([drive], cancellationToken);

        // The button updates are queued only when the operation was not cancelled, so a cancelled
        // refresh does not redraw controls for a drive that may be gone.
        if (!cancellationToken.IsCancellationRequested)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                RefreshButtonStates(drive);
                UpdateMountButton(drive);
                UpdateItdtLoadButton(drive);
            });
        }
    }

    private async void TurButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null)
        {
            return;
        }

        // IsBusy makes the background poller skip this drive while the manual TUR runs.
        drive.IsBusy = true;
        drive.ActiveOperation = ActiveOperation.Tur;
        DispatcherQueue.TryEnqueue(() => RefreshButtonStates(drive));
        drive.StatusText = Loc.Get("StatusTur");
        drive.StatusTextEnglish = Loc.GetEnglish("StatusTur");
        AppendLog($"[TUR] tape{drive.TapeIndex} → rensara-tapediag.exe -v tur {drive.DeviceArg}");

        try
        {
            var (code, _) = await DiagProcess.TurAsync(drive, assessMedia: true, onLine: line => AppendLog(line), drive.NewCancellationToken());
            // These status strings are literals rather than localized texts, so both fields hold
            // the same value.
            drive.StatusText = code == 0 ? "Ready" : "Not Ready";
            drive.StatusTextEnglish = code == 0 ? "Ready" : "Not Ready";
            AppendLog($"[TUR] exit {code} → {drive.StatusTextEnglish}");
        }
        catch (Exception ex)
        {
            drive.StatusText = Loc.Get("StatusError");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
            AppendLog($"[TUR ERROR] {ex.Message}");
        }
        finally
        {
            // IsBusy is cleared in finally, so a failed TUR cannot leave the drive excluded from
            // polling.
            drive.IsBusy = false;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
        }
    }

    private async void DevInfoButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null)
        {
            return;
        }

        drive.IsBusy = true;
        drive.ActiveOperation = ActiveOperation.DevInfo;
        DispatcherQueue.TryEnqueue(() => RefreshButtonStates(drive));
        drive.StatusText = Loc.Get("StatusDevInfo");
        drive.StatusTextEnglish = Loc.GetEnglish("StatusDevInfo");
        AppendLog($"[DEVINFO] tape{drive.TapeIndex} → rensara-tapediag.exe devinfo {drive.DeviceArg}");

        try
        {
            var (code, _) = await DiagProcess.DevInfoAsync(drive, line => AppendLog(line), drive.NewCancellationToken());
            drive.StatusText = code == 0 ? "Ready" : "Error";
            drive.StatusTextEnglish = code == 0 ? "Ready" : "Error";
        }
        catch (Exception ex)
        {
            drive.StatusText = Loc.Get("StatusError");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
            AppendLog($"[DEVINFO ERROR] {ex.Message}");
        }
        finally
        {
            // The refresh targets whichever drive is selected at the end, which may differ from
            // the drive that ran devinfo.
            drive.IsBusy = false;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
        }
    }

    /// <summary>The itdt twin of <see cref="DevInfoButton_Click"/>: a SCSI INQUIRY through itdt.exe.</summary>
    private async void ItdtDevInfoButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null || HbtlUnresolved(drive, "ITDT DEVINFO"))
        {
            return;
        }

        drive.IsBusy = true;
        drive.ActiveOperation = ActiveOperation.ItdtDevInfo;
        DispatcherQueue.TryEnqueue(() => RefreshButtonStates(drive));
        drive.StatusText = Loc.Get("StatusDevInfo");
        drive.StatusTextEnglish = Loc.GetEnglish("StatusDevInfo");
        AppendLog($"[ITDT DEVINFO] {drive.ItdtDeviceArg} → itdt.exe -f {drive.ItdtDeviceArg} inquiry");

        try
        {
            var (code, _) = await DiagProcess.RunAsync(DiagProcess.ItdtPath, $"-f {drive.ItdtDeviceArg} inquiry", line => AppendLog(line), drive.NewCancellationToken());
            drive.StatusText = code == 0 ? "Ready" : "Error";
            drive.StatusTextEnglish = code == 0 ? "Ready" : "Error";
        }
        catch (Exception ex)
        {
            drive.StatusText = Loc.Get("StatusError");
            drive.StatusTextEnglish = Loc.GetEnglish("StatusError");
            AppendLog($"[ITDT DEVINFO ERROR] {ex.Message}");
        }
        finally
        {
            drive.IsBusy = false;
            DispatcherQueue.TryEnqueue(() => RefreshButtonStates(SelectedDrive()));
        }
    }
}
