/*
 * Builds and shows two modal dialogs for a tape drive: the result of a consistency check, and a
 * drive information panel. The check dialog saves the ltfsck output to a log file, then lists
 * whichever volume fields are present. It adds a consistent or inconsistent banner and buttons
 * that hide it before opening the log viewer, the rollback listing or a recovery run. The log
 * viewer swaps DialogRef to itself while open and then reopens the check dialog. The info dialog
 * hands its group layout and expanded flags to a DriveInfoRenderState and renders once before
 * showing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using RalviTix.Models;
using RalviTix.Services;
using WinRT.Interop;

namespace RalviTix;

/// <summary>
/// Drive operation handlers and action logic - partial of MainWindow
/// </summary>
public sealed partial class MainWindow
{
    // == Consistency check & repair logs ==

    /// <summary>
    /// Writes one check/repair step's ltfsck output to Logs\CheckRepair\&lt;operation&gt;_&lt;serial&gt;_&lt;time&gt;.log,
    /// the bucket LogManager prunes. A failed write is only logged.
    /// </summary>
    private void SaveCheckRepairLog(string serial, string operation, string output)
    {
        try
        {
            var dir = Path.Combine(LogManager.LogDirectory, "CheckRepair");
            Directory.CreateDirectory(dir);
            // Each character that is not a letter or digit becomes an underscore, so the serial
            // cannot add path separators or characters that are invalid in a file name; for
            // example "HU1:23/A" becomes "HU1_23_A".
            var safeSerial = string.Concat(serial.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            // The time stamp has one-second resolution, so two saves of the same operation for the
            // same serial within one second write to the same file name and the second overwrites
            // the first.
            var path = Path.Combine(dir, $"{operation}_{safeSerial}_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            // A null output still produces a file, written as an empty log.
            File.WriteAllText(path, output ?? "");
            AppendLog($"[CHECK] Log saved: {path}");
        }
        catch (Exception ex) { AppendLog($"[CHECK] Could not save the {operation} log: {ex.Message}"); }
    }

    /// <summary>
    /// Shows one consistency check result and saves its output once when called. The log viewer
    /// reopens the same dialog object instead of calling this method again, so that reopening does
    /// not save a second time.
    /// </summary>
    private async Task ShowConsistencyCheckDialogAsync(TapeDrive drive, LTFSService.ConsistencyCheckResult checkResult)
    {
        SaveCheckRepairLog(drive.SerialNumber, "consistency_check", checkResult.Output);

        var panel = new StackPanel { Spacing = 12, MaxWidth = 580 };

        var vol = checkResult.VolumeInfo;
        if (vol != null)
        {
            var volPanel = new StackPanel { Spacing = 4 };
            // Drive name and serial are shown only when VolumeInfo exists, because the whole group
            // box sits inside this null check.
            volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelDrive"), drive.DisplayName));
            volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSN"), drive.SerialNumber));
            if (!string.IsNullOrEmpty(drive.VolumeLabel))
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelBarcode"), drive.VolumeLabel));
            // The barcode from the check gets its own row only when it differs from the drive's
            // label, so matching values are not shown twice; when they differ, two rows carry the
            // same Barcode caption.
            if (vol.Barcode != null && vol.Barcode != drive.VolumeLabel)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelBarcode"), vol.Barcode));
            if (vol.MediumLabel != null)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelLabel"), vol.MediumLabel));
            if (vol.VolumeUUID != null)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelUUID"), vol.VolumeUUID));
            if (vol.FormatTime != null)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelFormatDate"), vol.FormatTime));
            if (vol.BlockSize.HasValue)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelBlockSize"), vol.BlockSize.Value.ToString()));
            if (vol.CompressionEnabled.HasValue)
                volPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelCompression"), vol.CompressionEnabled.Value ? Loc.Get("Enabled") : Loc.Get("Disabled")));

            panel.Children.Add(MakeGroupBox(Loc.Get("GroupVolumeInformation"), volPanel));
        }

        // IsConsistent alone picks the banner; the later recovery buttons depend on the same flag,
        // so an inconsistent result shows both the warning and the recovery actions.
        if (checkResult.IsConsistent)
            panel.Children.Add(MakeInfoBanner(Loc.Get("VolumeIsConsistentTitle"), Loc.Get("VolumeIsConsistentBody")));
        else
            panel.Children.Add(MakeWarningBanner(Loc.Get("BannerTapeInconsistentTitle"), Loc.Get("BannerTapeInconsistentBody"), false));

        // The inline log section is left out when the output is null or empty; the "view log"
        // button is still added below and falls back to a not-found message.
        if (!string.IsNullOrEmpty(checkResult.Output))
        {
            var expander = new Expander { Header = Loc.Get("ConsistencyCheckLog"), HorizontalAlignment = HorizontalAlignment.Stretch };
            expander.Content = new ScrollViewer
            {
                MaxHeight = 160,
                Content = new TextBlock
                {
                    Text = checkResult.Output,
                    FontSize = 11,
                    FontFamily = new FontFamily("Consolas"),
                    TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true,
                    Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                }
            };
            panel.Children.Add(expander);
        }

        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };

        var viewLogBtn = new Button { Content = Loc.Get("ConsistencyCheckLog") };
        var rollbackPointsBtn = new Button { Content = Loc.Get("ListRollbackPoints") };

        actionsPanel.Children.Add(viewLogBtn);
        actionsPanel.Children.Add(rollbackPointsBtn);

        // The button handlers capture these variables rather than their values. Both are set
        // before ShowAsync, so no button can be clicked while they are still null.
        ContentDialog? consistencyDialog = null;
        ContentDialog? dialog = null;

        // Recovery actions are offered only for an inconsistent volume; Deep Recovery is drawn in
        // red and Full Recovery in orange.
        if (!checkResult.IsConsistent)
        {
            var deepRecoveryBtn = new Button
            {
                Content = Loc.Get("DeepRecovery"),
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 220, 50, 50)),
            };
            var fullRecoveryBtn = new Button
            {
                Content = Loc.Get("FullRecovery"),
                Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 140, 0)),
            };

            deepRecoveryBtn.Click += async (_, _) =>
            {
                // The check dialog is hidden and not reopened here, so after a recovery run the
                // user returns to the main window rather than to these results.
                dialog?.Hide();
                // Awaiting a short delay yields before the next dialog opens, giving the Hide a
                // chance to finish so two ContentDialogs are not open at once.
                await Task.Delay(1);
                await RunDeepRecoveryAsync(drive);
            };
            fullRecoveryBtn.Click += async (_, _) =>
            {
                dialog?.Hide();
                await Task.Delay(1);
                await RunFullRecoveryAsync(drive);
            };

            actionsPanel.Children.Add(deepRecoveryBtn);
            actionsPanel.Children.Add(fullRecoveryBtn);
        }

        panel.Children.Add(actionsPanel);

        rollbackPointsBtn.Click += async (_, _) =>
        {
            // Only one ContentDialog can be open: this one closes before the listing shows its own.
            dialog?.Hide();
            await Task.Delay(1);
            await CheckDriveAsync(drive);
        };

        viewLogBtn.Click += async (_, _) =>
        {
            // Save
            SaveCheckRepairLog(drive.SerialNumber, "consistency_check", checkResult.Output);

            // Whitespace-only output counts as absent and shows the LogFileNotFound text instead.
            string logContent = checkResult.Output;

            // Scrollable display
            ContentDialog readDialog = new()
            {
                Title = $"{drive.DisplayName} - {Loc.Get("ConsistencyCheckLog")}",
                Content = new ScrollViewer
                {
                    MaxHeight = 500,
                    MaxWidth = 700,
                    Content = new TextBox
                    {
                        Text = !string.IsNullOrWhiteSpace(logContent) ? logContent : Loc.Get("LogFileNotFound"),
                        IsReadOnly = true,
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        Width = 660,
                        MinHeight = 200,
                        FontFamily = new FontFamily("Consolas"),
                        FontSize = 12,
                    }
                },
                CloseButtonText = Loc.Get("Close"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            // Point DialogRef at the log dialog while it is open, then restore it to the
            // consistency dialog once it closes. consistencyDialog is assigned before ShowAsync,
            // so by the time this button can be clicked it is no longer null.
            // Only one ContentDialog can be open: the consistency dialog closes while the log
            // shows, and opens again after it.
            dialog?.Hide();
            await Task.Delay(1);
            DialogRef = readDialog;
            await readDialog.ShowAsync();
            DialogRef = consistencyDialog;
            if (consistencyDialog != null) await consistencyDialog.ShowAsync();
        };

        // The title uses DriveLabel, while the log viewer's title uses DisplayName.
        dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("CheckRepairTitleFormat"), drive.DriveLabel),
            Content = new ScrollViewer { Content = panel, MaxHeight = 500 },
            CloseButtonText = Loc.Get("Close"),
            XamlRoot = Content.XamlRoot,
        };
        // Kept separately from dialog so the log viewer handler can show this same instance again
        // after its own dialog closes.
        consistencyDialog = dialog;
        await dialog.ShowAsync();
    }

    // == Drive info dialog ==

    private async Task ShowDriveInfoAsync(TapeDrive drive)
    {
        // The health data is taken once here and passed into the render state, so every re-render
        // while the dialog is open uses this same snapshot.
        var health = drive.HealthData;
        // Open flags by group index: identity, usage, cleaning, errors, connectivity, throughput.
        // Only the first two start expanded.
        var open = new bool[] { true, true, false, false, false, false };

        // Wider ScrollViewer with vertical scrollbar
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 560,
            MaxWidth = 500,
        };

        var rootPanel = new StackPanel { Spacing = 8 };
        scrollViewer.Content = rootPanel;

        // Captured in closures for re-render
        string diYesText = Loc.Get("ValueYes"), diNoText = Loc.Get("ValueNo"), diNoneText = Loc.Get("ValueNone");

        // Rebuilds every group from scratch; each group's toggle calls it again after changing its
        // flag in open.
        var renderState = new DriveInfoRenderState
        {
            rootPanel = rootPanel, drive = drive, health = health, open = open,
            diYesText = diYesText, diNoText = diNoText, diNoneText = diNoneText,
        };

        // The dialog's content is the scroll viewer that already holds rootPanel, so rendering
        // into rootPanel fills the dialog without assigning Content again.
        var infoDialog = new ContentDialog
        {
            Title = drive.DisplayName,
            Content = scrollViewer,
            CloseButtonText = Loc.Get("Done"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            MinWidth = 460
        };
        // Render must run before ShowAsync, otherwise the dialog would open with an empty panel
        // until the first group toggle.
        renderState.Render();
        await infoDialog.ShowAsync();
    }
}
