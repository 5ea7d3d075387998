/*
 * Fills the tape metric cards (remaining capacity, loads, motion, lifetime throughput, health)
 * from the selected drive's drive-log data (HealthData) and MAM data (MamData), falling back from
 * one source to the other per value. It also runs the expandable detail strip for the clicked
 * card. The head fault (HOK) remediation is driven from here in four steps through dialogs and a
 * shared HokRemediationWorkflow. _exec is reset before each step, and each step may get a delegate
 * that sends built SCSI commands through it. A cycle either ends with a success dialog or loops
 * back to the fault dialog for another round.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using RalviTix.Services;
using RalviTix.Models;
using RalviTix.Views;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Windows.System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    // ── Detach-aware tape metric panel update ──────────────────────────

    private void UpdateTapeMetricPanel(TapeDrive? drive)
    {
        // A null drive gives null hd and mam and hasTape false, so every card shows "–", the
        // health badge is hidden and the fill bar width is 0.
        var hd = drive?.HealthData;
        var mam = drive?.MamData;
        bool hasTape = drive?.TapeLoaded == true;

        // Remaining %
        double? remainingFrac = null;
        string remainingDisplay = "–";
        if (hasTape)
        {
            // Drive-log capacities win when both are present, total is non-zero and used does not
            // exceed total; otherwise the MAM remaining percent is used.
            if (hd?.TotalNativeCapacityMB is ulong tot && hd?.UsedNativeCapacityMB is ulong used
                && tot > 0 && used <= tot)
            {
                ulong rem = tot - used;
                // Integer division truncates: tot=1,000,000 and used=250,000 give rem=750,000,
                // pct=75 and frac 0.75; used=1 of tot=3 gives 66%, while the bar keeps the exact
                // fraction.
                int pct = (int)(rem * 100 / tot);
                remainingDisplay = $"{pct}%";
                remainingFrac = (double)rem / tot;
            }
            else if (mam?.RemainingPercent is int pct)
            {
                remainingDisplay = $"{pct}%";
                remainingFrac = pct / 100.0;
            }
        }
        TapeMetricRemainingValue.Text = remainingDisplay;
        // The fill width is a share of the background bar's laid-out width, e.g. 200 px × 0.75 =
        // 150 px; before layout ActualWidth is 0, so the fill is 0.
        double remainW = remainingFrac.HasValue
            ? TapeMetricRemainingBarBg.ActualWidth * remainingFrac.Value : 0;
        TapeMetricRemainingBarFill.Width = Math.Max(0, remainW);

        // Loads – unscaled
        TapeMetricLoadsValue.Text = !hasTape ? "–"
            : mam?.LoadCount is ulong mlc ? $"{mlc:N0}"
            : hd?.LoadCount is uint hlc ? $"{hlc:N0}"
            : "–";

        // Tape motion
        TapeMetricMotionValue.Text = !hasTape ? "–"
            : mam?.TapeMotionKmDisplay ?? "–";

        // Throughput (MiB lifetime, MAM → drive log)
        {
            // Lifetime MiB written prefers the MAM value and falls back to the drive log only when
            // MAM has none.
            string throughputDisplay = "–";
            if (hasTape)
            {
                var lifetime = mam?.LifetimeMBWritten ?? hd?.LifetimeMBWritten;
                if (lifetime is ulong lm)
                    throughputDisplay = MamAttributes.FormatMiB(lm);
            }
            TapeMetricThroughputValue.Text = throughputDisplay;
        }

        // Health badge – multi-tier (red > amber > green)
        if (!hasTape)
        {
            // With no tape the badge is collapsed rather than shown as healthy.
            TapeMetricHealthBadge.Visibility = Visibility.Collapsed;
        }
        else
        {
            // MAM EOD validity: 0=Unknown, 1=Valid, 2=Caution
            bool mamEodFoul = mam?.EodValidity is ulong eod && eod != 1 && eod != 0;
            // Hard errors — tape flags or lifetime unrecovered media errors
            bool hasErrors = hd?.HasAlerts == true
                || hd?.LifetimeUnrecoveredWriteErrors > 0
                || hd?.LifetimeUnrecoveredReadErrors > 0
                || (hd?.ReadServoPerms ?? 0) != 0;
            // Advisory — lifetime recovered Write/Read retries only
            bool hasAdvisory = HealthRecoveredSymbol(hd?.LifetimeWriteRetries ?? 0) == "⚠"
                || HealthRecoveredSymbol(hd?.LifetimeReadRetries ?? 0) == "⚠";

            // Red wins over amber: a drive alert, any lifetime unrecovered write or read error, a
            // non-zero read servo perm count, or MAM EOD validity other than 0 or 1 gives red. A
            // null lifetime counter compares as not greater than 0. Amber needs
            // HealthRecoveredSymbol to return "⚠" for lifetime write or read retries.
            if (hasErrors || mamEodFoul)
                SetTapeHealthBadge("Attention", "#C80000", "#1AC80000");
            else if (hasAdvisory)
                SetTapeHealthBadge("Attention", "#C17F24", "#1AC17F24");
            else
            {
                // Green is shown only when a tape is loaded and neither tier applies, even if hd
                // is null.
                SetTapeHealthBadge("Healthy", "#107C10", "#1A107C10");
            }
        }

        // Error bar — red when hard errors present
        bool hasHardErrors = hd?.HasAlerts == true
            || (hd?.WriteErrorsUncorrected ?? 0) > 0
            || (hd?.ReadErrorsUncorrected ?? 0) != 0;
        // Unlike the badge, the bar looks at alerts and the session uncorrected counters, so the
        // badge can be red from lifetime errors while the bar is not.
        SetMetricBarOnly(TapeMetricHealthBar, hasHardErrors);

        // Refresh detail strip if this card is active
        if (_activeTapeMetric != null && drive != null)
            ShowTapeMetricDetail(_activeTapeMetric, drive);
    }

    /// <summary>
    /// The background string carries the foreground colour behind a 1A leading byte, tinting the
    /// badge in its text colour.
    /// </summary>
    private void SetTapeHealthBadge(string text, string fgHex, string bgHex)
    {
        TapeMetricHealthBadge.Visibility = Visibility.Visible;
        TapeMetricHealthBadgeText.Text       = text;
        TapeMetricHealthBadge.Background     = HexBrush(bgHex);
        TapeMetricHealthBadgeText.Foreground = HexBrush(fgHex);
    }

    // ── Tape metric card click / detail popup ──────────────────────────

    private void TapeMetricCard_Click(object sender, RoutedEventArgs e)
    {
        // Cards are identified by their Tag string, which must match the keys switched on in
        // ShowTapeMetricDetail and SetActiveTapeCardBorder; a button without a Tag does nothing.
        if (sender is not Button btn) return;
        var tag = btn.Tag?.ToString();
        if (tag == null) return;

        var drive = SelectedDrive();
        // Clicking the already active card toggles it off: the strip collapses and all card
        // highlights are cleared.
        if (_activeTapeMetric == tag)
        {
            _activeTapeMetric = null;
            TapeMetricDetailStrip.Visibility = Visibility.Collapsed;
            SetActiveTapeCardBorder(null);
            return;
        }

        _activeTapeMetric = tag;
        TapeMetricDetailStrip.Visibility = Visibility.Visible;
        // Without a selected drive the strip is made visible but its children are left as they
        // were.
        if (drive != null)
            ShowTapeMetricDetail(tag, drive);

        SetActiveTapeCardBorder(tag);
    }

    private void SetActiveTapeCardBorder(string? metric)
    {
        // Every call allocates fresh brushes; the active card gets a faint blue tint and all
        // others are set transparent.
        var activeBg       = HexBrush("#0F0078D4");
        var transparentBg  = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        foreach (var (key, border) in new[] {
            ("remaining",  TapeMetricRemainingCardBg),
            ("loads",      TapeMetricLoadsCardBg),
            ("motion",     TapeMetricMotionCardBg),
            ("throughput", TapeMetricThroughputCardBg),
            ("health",     TapeMetricHealthCardBg),
        })
            border.Background = key == metric ? activeBg : transparentBg;

        // The remaining card's accent goes on TapeMetricRemainingBarBg, the same element whose
        // width sizes the remaining fill.
        foreach (var (key, bar, accentHex) in new[] {
            ("remaining",  TapeMetricRemainingBarBg,  "#FF107C10"),
            ("loads",      TapeMetricLoadsBar,         "#FF0078D4"),
            ("motion",     TapeMetricMotionBar,        "#FFFF9500"),
            ("throughput", TapeMetricThroughputBar,    "#FF0078D4"),
            ("health",     TapeMetricHealthBar,        "#FF107C10"),
        })
        {
            // Inactive bars go back to the separator brush only when they still show one of the
            // three accent colours (blue, orange, green). Any other colour, such as one set
            // through SetMetricBarOnly, is left untouched.
            if (key == metric)
                bar.Background = HexBrush(accentHex);
            else if (bar.Background is SolidColorBrush scb &&
                     scb.Color is { R: 0, G: 120, B: 212 } or { R: 255, G: 149, B: 0 } or { R: 16, G: 124, B: 16 })
                bar.Background = DefaultSeparatorBrush();
        }
    }

    /// <summary>
    /// Rebuilds the strip's content from scratch for one metric key. Rows are built as label/value
    /// pairs, and a colour callback decides each value's brush. UpdateTapeMetricPanel calls it too,
    /// so the strip follows each drive refresh.
    /// </summary>
    private void ShowTapeMetricDetail(string metric, TapeDrive drive)
    {
        var hd  = drive.HealthData;
        var mam = drive.MamData;
        // Clearing first keeps repeated refreshes from stacking grids; an unknown key leaves the
        // strip empty.
        TapeMetricDetailContent.Children.Clear();

        var items = new List<(string, string)>();
        var noneText = Services.Loc.Get("ValueNone");

        switch (metric)
        {
            case "remaining":
            {
                string remaining = "–", maximum = "–";
                // These are the same capacity rules as the card. Otherwise each MAM raw value is
                // formatted on its own, so one of remaining and maximum can show while the other
                // stays "–".
                if (hd?.TotalNativeCapacityMB is ulong tot && hd?.UsedNativeCapacityMB is ulong used
                    && tot > 0 && used <= tot)
                {
                    remaining = DriveHealthData.FormatNativeMBStatic(tot - used);
                    maximum   = DriveHealthData.FormatNativeMBStatic(tot);
                }
                else
                {
                    if (mam?.RemainingCapacityRaw is ulong remRaw)
                        remaining = MamAttributes.FormatMiB(remRaw);
                    if (mam?.MaximumCapacityRaw is ulong maxRaw)
                        maximum = MamAttributes.FormatMiB(maxRaw);
                }
                items.Add((Services.Loc.Get("TapeMetricRemaining"), remaining));
                items.Add((Services.Loc.Get("TapeMetricMaximum"),   maximum));
                if (mam?.FormattedDensityDisplay is { } formatted)
                    items.Add((Services.Loc.Get("TapeMetricFormatted"), formatted));
                if (mam?.InitCount is ulong ic)
                    items.Add((Services.Loc.Get("TapeMetricInitCount"), $"{ic:N0}"));
                if (mam?.MediumOptimizationVersion is ulong tdsVer)
                    items.Add((Services.Loc.Get("TapeMetricTdsVer"), $"{tdsVer}"));
                break;
            }

            case "loads":
            {
                // The MAM load count takes precedence over the drive-log count, matching the card
                // value.
                string loads = mam?.LoadCount is ulong mlc ? $"{mlc:N0}"
                             : hd?.LoadCount is uint hlc   ? $"{hlc:N0}"
                             : "–";
                items.Add((Services.Loc.Get("LoadCountPlain"), loads));
                if (mam?.LastLoadDriveSerialDisplay is { } drv)
                    items.Add((Services.Loc.Get("TapeMetricLastDrive"), drv));
                items.Add((Services.Loc.Get("TapeMetricMediumType"), mam?.MediumTypeDisplay ?? "–"));
                if (mam?.InitCount is ulong loadInit)
                    items.Add((Services.Loc.Get("TapeMetricInitCount"), $"{loadInit:N0}"));
                // The volume change reference is shown as eight upper-case hex digits, e.g. 255 →
                // "0x000000FF".
                if (mam?.VolumeChangeRef is ulong cartRef)
                    items.Add((Services.Loc.Get("TapeMetricVolRef"), $"0x{cartRef:X8}"));
                break;
            }

            case "motion":
            {
                items.Add((Services.Loc.Get("TapeMotionPlain"), mam?.TapeMotionKmDisplay ?? "–"));
                items.Add((Services.Loc.Get("TapeMetricCartSerial"),  mam?.MediumSerialDisplay  ?? "–"));
                items.Add((Services.Loc.Get("TapeMetricManufacturer"),mam?.ManufacturerDisplay ?? "–"));
                items.Add((Services.Loc.Get("TapeMetricMfrDate"),     mam?.ManufactureDateDisplay ?? "–"));
                if (mam?.MediumDensityDisplayFull is { } densFull)
                    items.Add((Services.Loc.Get("TapeMetricDensity"), densFull));
                break;
            }

            case "throughput":
            {
                // Each of the four counters falls back separately, so a row can mix MAM and
                // drive-log sources.
                ulong? wrLife = mam?.LifetimeMBWritten ?? hd?.LifetimeMBWritten;
                ulong? rdLife = mam?.LifetimeMBRead    ?? hd?.LifetimeMBRead;
                ulong? wrSess = mam?.SessionMBWritten  ?? hd?.SessionMBWritten;
                ulong? rdSess = mam?.SessionMBRead     ?? hd?.SessionMBRead;

                items.Add((Services.Loc.Get("TapeMetricWrittenLife"),    wrLife.HasValue ? MamAttributes.FormatMiB(wrLife.Value) : "–"));
                items.Add((Services.Loc.Get("TapeMetricReadLife"),       rdLife.HasValue ? MamAttributes.FormatMiB(rdLife.Value) : "–"));
                items.Add((Services.Loc.Get("TapeMetricWrittenSession"), wrSess.HasValue ? MamAttributes.FormatMiB(wrSess.Value) : "–"));
                items.Add((Services.Loc.Get("TapeMetricReadSession"),    rdSess.HasValue ? MamAttributes.FormatMiB(rdSess.Value) : "–"));

                // Session error counters default to 0, so these four rows always appear; non-zero
                // values get " ⚠" and are coloured amber by the callback below.
                ulong wrEccS = hd?.WriteErrorsCorrected   ?? 0;
                ulong wrUncS = hd?.WriteErrorsUncorrected ?? 0;
                ulong rdEccS = hd?.ReadErrorsCorrected    ?? 0;
                ulong rdUncS = hd?.ReadErrorsUncorrected  ?? 0;

                items.Add((Services.Loc.Get("TapeMetricWrEccSession"),
                    wrEccS > 0 ? $"{wrEccS} ⚠" : "0"));
                items.Add((Services.Loc.Get("TapeMetricWrUncorrSession"),
                    wrUncS > 0 ? $"{wrUncS} ⚠" : "0"));
                items.Add((Services.Loc.Get("TapeMetricRdEccSession"),
                    rdEccS > 0 ? $"{rdEccS} ⚠" : "0"));
                items.Add((Services.Loc.Get("TapeMetricRdUncorrSession"),
                    rdUncS > 0 ? $"{rdUncS} ⚠" : "0"));
                // Servo rows appear only when the drive log reports them. Write servo errors are
                // marked " ℹ", which the callback leaves uncoloured, while perms get " ⚠".
                if (hd?.VolumeWriteServoErrors is ulong wrSrvLife)
                    items.Add((Services.Loc.Get("TapeMetricWrServoLifetime"),
                        wrSrvLife > 0 ? $"{wrSrvLife} ℹ" : "0"));
                if (hd?.VolumeWriteServoPerms is ulong wrSrvPerm)
                    items.Add((Services.Loc.Get("TapeMetricWrServoPermLifetime"),
                        wrSrvPerm > 0 ? $"{wrSrvPerm} ⚠" : "0"));
                break;
            }

            case "health":
            {
                // With no tape, the same ten labels are listed with "–" values, so the grid keeps
                // its rows.
                if (!drive.TapeLoaded)
                {
                    foreach (var k in new[]
                    {
                        Services.Loc.Get("TapeMetricEodValidity"),
                        Services.Loc.Get("TapeMetricTapeAlertLabel"),
                        Services.Loc.Get("TapeMetricWrRecovLifetime"),
                        Services.Loc.Get("TapeMetricWrPermLifetime"),
                        Services.Loc.Get("TapeMetricRdRecovLifetime"),
                        Services.Loc.Get("TapeMetricRdPermLifetime"),
                        Services.Loc.Get("TapeMetricServoRdPermSession"),
                        Services.Loc.Get("MetricTemperatureCaps"),
                        Services.Loc.Get("TapeMetricMediumType"),
                        Services.Loc.Get("TapeMetricApp"),
                    })
                        items.Add((k, "–"));
                }
                else
                {
                    items.Add((Services.Loc.Get("TapeMetricEodValidity"),
                        mam?.EodValidityDisplay ?? "–"));
                    {
                        // A null hd shows "–" and no alerts shows the localized none text.
                        // Otherwise the count picks the singular format for exactly 1 and the
                        // plural format for any other number.
                        int alertCount = hd?.TapeAlertCodes?.Count ?? 0;
                        items.Add((Services.Loc.Get("TapeMetricTapeAlertLabel"),
                            hd == null ? "–"
                                : hd.HasAlerts
                                    ? string.Format(alertCount == 1
                                        ? Services.Loc.Get("FlagCountSingularFormat")
                                        : Services.Loc.Get("FlagCountPluralFormat"), alertCount)
                                    : noneText));
                    }
                    {
                        ulong wr = hd?.LifetimeWriteRetries ?? 0;
                        ulong wu = hd?.LifetimeUnrecoveredWriteErrors ?? 0;
                        ulong rr = hd?.LifetimeReadRetries ?? 0;
                        ulong ru = hd?.LifetimeUnrecoveredReadErrors ?? 0;
                        items.Add((Services.Loc.Get("TapeMetricWrRecovLifetime"),  HealthRecoveredDisplay(wr)));
                        items.Add((Services.Loc.Get("TapeMetricWrPermLifetime"),   HealthPermDisplay(wu)));
                        items.Add((Services.Loc.Get("TapeMetricRdRecovLifetime"),  HealthRecoveredDisplay(rr)));
                        items.Add((Services.Loc.Get("TapeMetricRdPermLifetime"),   HealthPermDisplay(ru)));
                        // Read servo perms here also feed the red health badge in
                        // UpdateTapeMetricPanel whenever they are non-zero.
                        ulong rdSrv = hd?.ReadServoPerms ?? 0;
                        items.Add((Services.Loc.Get("TapeMetricServoRdPermSession"),
                            rdSrv > 0 ? $"{rdSrv} ⚠" : "0"));
                    }
                    items.Add((Services.Loc.Get("MetricTemperatureCaps"), hd?.TempDisplay ?? "–"));
                    items.Add((Services.Loc.Get("TapeMetricMediumType"),  mam?.MediumTypeDisplay  ?? "–"));
                    items.Add((Services.Loc.Get("TapeMetricApp"),         mam?.AppNameVersionDisplay ?? "–"));
                }
                break;
            }
        }

        // The callback's checks run in order: "–", the none text and "No" are never red, and red
        // beats amber. "3 FAILED ⚠" is red, "2 ⚠" is amber, "5 ℹ" returns null. The red keywords
        // are matched case-insensitively via ToUpperInvariant.
        TapeMetricDetailContent.Children.Add(BuildDetailGrid(items, (lbl, val) =>
        {
            var vUp = val.ToUpperInvariant();
            bool isGood = val == "–" || val == noneText || val == "No";
            if (!isGood && (vUp.Contains("FAULT") || vUp.Contains("ACTIVE")
                || vUp.Contains("FAILED") || vUp.Contains("ERROR") || val == "Yes"))
                return HexBrush("#C80000");
            if (val.EndsWith(" ⚠"))
                return HexBrush("#C07000");
            return null;
        }));
    }

    // ── Operation failure dialog ───────────────────────────────────────

    private async Task ShowOperationFailureAsync(string title, string message)
    {
        // Without a FrameworkElement as window content there is nowhere to host the dialog, so the
        // failure is not shown.
        if (Content is not FrameworkElement root) return;
        await Views.FancyDialog.ShowAsync(this.DispatcherQueue, root,
            title, message, Services.Loc.Get("ErrCloseButton"));
    }

    // ── Head fault alert (HOK) ─────────────────────────────────────────

    private async Task ShowHeadFaultAlertAsync(TapeDrive drive)
    {
        // Assets are resolved from the application's base directory.
        var dlg = new Views.DriveFaultDialog(drive)
        {
            AssetsBase = AppContext.BaseDirectory
        };
        dlg.XamlRoot = this.Content.XamlRoot;
        // TapeIsPartitioned is read from the dialog after it closes and is passed on to the step 3
        // compare. Any result other than Primary or Secondary starts nothing.
        var choice = await dlg.ShowAsync();
        if (choice == ContentDialogResult.Primary) await RunHeadFaultSequenceAsync(drive, dlg.TapeIsPartitioned);
        else if (choice == ContentDialogResult.Secondary) await DoHeadFaultSequenceAsync(drive, dlg.TapeIsPartitioned);
    }

    // ── HOK remediation state machine ──────────────────────────────────

    // The folder the drive tool lives in (DiagProcess's Tools folder); the built sends run it from there.
    private static string _exeDir => Path.GetDirectoryName(DiagProcess.RensaraTapediagPath)!;
    /// <summary>
    /// One executor is shared by all steps and is reset before each step.
    /// </summary>
    private readonly ScsiSendExecutor _exec = new();
    /// <summary>
    /// The counter is static, so every MainWindow shares it. Static initialization finishes before
    /// instance initializers run, which lets _hokWorkflow receive it.
    /// </summary>
    private static readonly HeadFaultHitCounter _headFaultHits = new();
    private readonly HokRemediationWorkflow _hokWorkflow = new(_headFaultHits);

    /// <summary>
    /// Runs one remediation cycle and awaits the user between steps. Step 1 unloads the tape and
    /// loads the cleaning tape, step 2 waits on a progress dialog, step 3 verifies a loaded tape
    /// against thresholds, and step 4 resets the hit counter. A cycle that needs another round
    /// re-enters ShowHeadFaultAlertAsync, which can call this method again. Each further round
    /// therefore nests inside the awaited call of the previous one.
    /// </summary>
    private async Task RunHeadFaultSequenceAsync(TapeDrive drive, bool tapeIsPartitioned)
    {
        if (Content is not FrameworkElement root) return;

        // ── Step 1: Unload tape and load cleaning tape ──
        var step1Proceed = await Views.FancyDialog.ShowOkCancelAsync(
            DispatcherQueue, root,
            Loc.Get("HokTitleWait"),
            Loc.Get("HokStep1Body"),
            Loc.Get("HokStep1Proceed"),
            Loc.Get("ErrCancelUpdate"));

        // Cancelling step 1 leaves the status text unchanged and sends nothing.
        if (!step1Proceed) return;

        _exec.Reset();
        SummaryStatus.Text = Loc.Get("StatusUnloading");
        HokRemediationWorkflow.SciriusExec? step1Exec = null;
        // A send delegate is built only when the drive reports IsScirius or has a port. It builds
        // each command with the drive's serial ("" when null), port and assert mask, then runs it
        // with the given timeout.
        if (drive.IsScirius || drive.Port.HasValue)
        {
            step1Exec = async (cmd, to) =>
                await _exec.RunScsiAsync(
                    SCSICommands.BuiltSend(cmd, _exeDir, drive.DTESerialNumber ?? "", drive.Port, drive.DTEAssertMask), to).ConfigureAwait(false);
        }

        HokRemediationWorkflow.Step1Result step1Result;
        try
        {
            // Only an InvalidOperationException from step 1 is turned into a failure dialog; other
            // exception types propagate to the caller.
            step1Result = await _hokWorkflow.RunStep1Async(drive, step1Exec);
        }
        catch (InvalidOperationException ex)
        {
            SummaryStatus.Text = Loc.Get("StatusReady");
            await ShowOperationFailureAsync(Loc.Get("HokFailTitle"), ex.Message);
            return;
        }

        // An error returned in the result ends the sequence the same way a thrown one does: status
        // back to ready, then the failure dialog.
        if (step1Result.Error != null)
        {
            SummaryStatus.Text = Loc.Get("StatusReady");
            await ShowOperationFailureAsync(Loc.Get("HokFailTitle"), step1Result.Error);
            return;
        }

        // ── Step 2: Wait for cleaning pass ──
        var attemptNum = _hokWorkflow.CurrentAttempt;
        // The attempt number is read after step 1 so the wait message shows the attempt just
        // started. The progress dialog runs for the duration step 1 returned.
        SummaryStatus.Text = Loc.Get("StatusCleaning");
        var ok = await Views.FancyDialog.ShowModelessProgressAsync(
            DispatcherQueue, root,
            Loc.Get("HokWaitTitle"),
            string.Format(Loc.Get("HokWaitMessage"), attemptNum),
            step1Result.DurationSeconds,
            Loc.Get("ErrCancelUpdate"),
            Loc.Get("BelowProgressResume"));

        if (!ok) return;

        _exec.Reset();
        // ── Step 3: Load verification tape and compare ──
        SummaryStatus.Text = Loc.Get("StatusVerifying");
        // The drive is refreshed before the check below, so TapeLoaded reflects whether the
        // verification tape is now in.
        await RunTurThenRefreshAsync(drive, CancellationToken.None);

        // With no tape after the refresh, a one-second pause comes before the failure dialog and
        // step 3 is not run.
        if (!drive.TapeLoaded)
        {
            SummaryStatus.Text = Loc.Get("StatusReady");
            await Task.Delay(1000);
            await ShowOperationFailureAsync(Loc.Get("HokFailTitle"), Loc.Get("HokStep3Body"));
            return;
        }

        // This delegate is built the same way as step 1's and is used through the executor that
        // was just reset.
        HokRemediationWorkflow.SciriusExec? step3Exec = null;
        if (drive.IsScirius || drive.Port.HasValue)
        {
            step3Exec = async (cmd, to) =>
                await _exec.RunScsiAsync(
                    SCSICommands.BuiltSend(cmd, _exeDir, drive.DTESerialNumber ?? "", drive.Port, drive.DTEAssertMask), to).ConfigureAwait(false);
        }

        // Step 3 gets the partition flag chosen in the fault dialog; an exception from it is not
        // caught here.
        var step3Result = await _hokWorkflow.RunStep3Async(drive, step3Exec, tapeIsPartitioned);

        if (step3Result.Error != null)
        {
            SummaryStatus.Text = Loc.Get("StatusReady");
            await ShowOperationFailureAsync(Loc.Get("HokFailTitle"), step3Result.Error);
            return;
        }

        // Exceeded thresholds restart the whole cycle. Sense keys are accumulated and a reset is
        // requested before ShowHeadFaultAlertAsync re-prompts, and this method then returns
        // without running step 4.
        if (step3Result.ThresholdsExceeded)
        {
            // Another round is needed
            if (step3Result.SenseKeys != null)
                HokRemediationWorkflow.AccumulateSenseKeys(drive, step3Result.SenseKeys);

            SummaryStatus.Text = Loc.Get("StatusReady");
            // Auto-reset before re-prompting cleaning
            HokRemediationWorkflow.RequestReset(drive);
            // The drive is refreshed after the reset request and before the re-prompt, so the new
            // dialog is built from current drive state.
            await RunTurThenRefreshAsync(drive, CancellationToken.None);

            // This await returns only after any further cycle the user starts has finished.
            await ShowHeadFaultAlertAsync(drive);
            return;
        }

        // ── Step 4: Reset head fault hit counter ──
        _exec.Reset();
        HokRemediationWorkflow.SciriusExec? step4Exec = null;
        if (drive.IsScirius || drive.Port.HasValue)
        {
            step4Exec = async (cmd, to) =>
                await _exec.RunScsiAsync(
                    SCSICommands.BuiltSend(cmd, _exeDir, drive.DTESerialNumber ?? "", drive.Port, drive.DTEAssertMask), to).ConfigureAwait(false);
        }

        // Step 4's result is not inspected; completion is judged from the shared hit counter
        // below.
        await _hokWorkflow.RunStep4Async(drive, step4Exec);

        // ── Hit counter: respect mid-sequence hit count re-reads ──
        var totalToSee = _headFaultHits.TotalHitsToSee;
        // Both totals are read after step 4, so hits found by log reads during the cycle count
        // too. For example, 3 to see with 2 seen means another round.
        var totalSeen = _headFaultHits.TotalHitsSeen;

        // Only once every hit is seen is the counter confirmed and reset, and the accumulated
        // sense keys are recorded before the success dialog.
        if (totalSeen >= totalToSee)
        {
            // Remediation complete — all hits acknowledged
            await _headFaultHits.ConfirmAndResetAsync();
            HokRemediationWorkflow.AccumulateSenseKeys(drive,
                _hokWorkflow.GetAccumulatedSenseKeys(drive));

            SummaryStatus.Text = Loc.Get("StatusReady");
            await RunTurThenRefreshAsync(drive, CancellationToken.None);

            await Views.FancyDialog.ShowAsync(
                DispatcherQueue, root,
                Loc.Get("HokSuccessTitle"), Loc.Get("HokSuccessBody"),
                Loc.Get("HokDismiss"));
        }
        else
        {
            // A mid-sequence log read revealed more hits to clear
            var newCount = _hokWorkflow.GetHeadFaultReadCount(drive);
            // Unlike the threshold branch, this branch refreshes before requesting the reset, then
            // re-prompts through the fault dialog.
            SummaryStatus.Text = Loc.Get("StatusReady");
            await RunTurThenRefreshAsync(drive, CancellationToken.None);

            // Auto-reset counter before requesting next cleaning
            HokRemediationWorkflow.RequestReset(drive);

            await ShowHeadFaultAlertAsync(drive);
        }
    }
}
