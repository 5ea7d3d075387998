/*
 * Runs the firmware flash, Reset TDS, log retrieval and drive-test flows from their buttons, and
 * keeps the busy visuals and opacity of the toolbar and card buttons in step with the selected
 * drive. Each flow first checks HbtlUnresolved, and the flash, reset and retrieve flows then set
 * busy state and run their service call on the thread pool through Task.Run. The flash and reset
 * flows record a drive report through BackupFirmwareIfChangedAsync before changing the drive. They
 * then store the outcome with CaptureExportLogAsync so that the result dialog's Export Log button
 * can write it out through ExportActivityLogAsync. Result dialogs are drawn from Markdown by
 * MarkdownReport, and their banners, boxes and rows come from the static builders at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using WinRT.Interop;
using static RalviTix.Services.Win32;

namespace RalviTix;

public sealed partial class MainWindow : Window
{

    // Applies a tinted action-face + animated busy glyph to the matching
    // toolbar/card buttons.
    private void UpdateButtonSpinners(TapeDrive? drive)
    {
        // With no drive, or a drive that is not busy, op is None, so every flag below is false:
        // each face loses its tint and each busy glyph is hidden.
        var op = (drive?.IsBusy == true) ? drive!.ActiveOperation : ActiveOperation.None;
        // Face tints use alpha 0x1A, about 10 % opacity; bg is the same blue as BannerColor.Blue
        // banners, and bgAmb is the amber used for the Format, Check, Full Write and Reset faces.
        var bg    = new SolidColorBrush(ColorHelper.FromArgb(0x1A, 0,   120, 212));
        var bgAmb = new SolidColorBrush(ColorHelper.FromArgb(0x1A, 255, 140, 0));
        var bgGrn = new SolidColorBrush(ColorHelper.FromArgb(0x26, 34,  197, 94));

        // Several operations share one button: Load and Unload light the load button, Mount and
        // MountEject the mount button, and FirmwareUpgrade and FirmwareDownload the firmware
        // button.
        bool load  = op is ActiveOperation.Load or ActiveOperation.Unload;
        bool mount = op is ActiveOperation.Mount or ActiveOperation.MountEject;
        bool eject = op is ActiveOperation.Eject;
        bool fmt   = op is ActiveOperation.Format;
        bool check = op is ActiveOperation.CheckRepair;
        bool test  = op is ActiveOperation.RunTest;
        bool host  = op is ActiveOperation.HostValidation;
        bool write = op is ActiveOperation.FullWrite;
        bool log   = op is ActiveOperation.RetrieveLog;
        bool fwup  = op is ActiveOperation.FirmwareUpgrade or ActiveOperation.FirmwareDownload;
        // Reset is applied below only to the home Reset TDS card, not to any toolbar button.
        bool reset = op is ActiveOperation.ResetTds;

        // Toolbar buttons
        ApplyBtnStyle(load,  TbLoadBg,      bg,    TbLoadIcon,      TbLoadSpinner);
        ApplyBtnStyle(mount, TbMountBg,     bg,    TbMountIcon,     TbMountSpinner);
        ApplyBtnStyle(eject, TbEjectBg,     bg,    TbEjectIcon,     TbEjectSpinner);
        ApplyBtnStyle(fmt,   TbFormatBg,    bgAmb, TbFormatIcon,    TbFormatSpinner);
        ApplyBtnStyle(check, TbCheckBg,     bgAmb, TbCheckIcon,     TbCheckSpinner);
        ApplyBtnStyle(test,  TbTestBg,      bg,    TbTestIcon,      TbTestSpinner);
        ApplyBtnStyle(host,  TbValidateBg,  bg,    TbValidateIcon,  TbValidateSpinner);
        ApplyBtnStyle(write, TbWriteBg,     bgAmb, TbWriteIcon,     TbWriteSpinner);
        ApplyBtnStyle(log,   TbLogBg,       bg,    TbLogIcon,       TbLogSpinner);
        ApplyBtnStyle(fwup,  TbFirmwareBg,  bg,    TbFirmwareIcon,  TbFirmwareSpinner);

        // Home action cards
        ApplyBtnStyle(load,  LoadCardBg,      bg,    LoadCardIcon,      LoadCardSpinner);
        ApplyBtnStyle(mount, MountCardBg,     bg,    MountCardIcon,     MountCardSpinner);
        ApplyBtnStyle(test,  RunTestCardBg,   bg,    RunTestCardIcon,   RunTestCardSpinner);
        ApplyBtnStyle(host,  HostValCardBg,   bg,    HostValCardIcon,   HostValCardSpinner);
        ApplyBtnStyle(write, FullWriteCardBg,  bgAmb, FullWriteCardIcon,  FullWriteCardSpinner);
        ApplyBtnStyle(log,   LogCardBg,        bg,    LogCardIcon,       LogCardSpinner);
        ApplyBtnStyle(fwup,  FirmwareCardBg,   bg,    FirmwareCardIcon,  FirmwareCardSpinner);
        ApplyBtnStyle(reset, ResetTdsCardBg,   bgAmb, ResetTdsCardIcon,  ResetTdsCardSpinner);

        // Tape tab operation cards
        ApplyBtnStyle(load,  TapeLoadCardBg,   bg,    TapeLoadCardIcon,   TapeLoadCardSpinner);
        ApplyBtnStyle(mount, TapeMountCardBg,  bg,    TapeMountCardIcon,  TapeMountCardSpinner);
        ApplyBtnStyle(eject, EjectCardBg,      bg,    EjectCardIcon,      EjectCardSpinner);
        ApplyBtnStyle(fmt,   FormatCardBg,     bgAmb, FormatCardIcon,     FormatCardSpinner);
        ApplyBtnStyle(check, CheckCardBg,      bgAmb, CheckCardIcon,      CheckCardSpinner);
        // The explicit return ends the method before the local function's declaration; the calls
        // above can still use the function.
        return;

        // Inline helper — local function to set one button's busy visuals
        void ApplyBtnStyle(bool isActive, Border face, SolidColorBrush faceBg,
            UIElement? iconElem, UIElement? busyIcon)
        {
            // A null Background clears the tint, so an inactive face has no tint of its own.
            face.Background = isActive ? faceBg : null;
            // The icon swap runs only when a busy glyph exists; a button without one gets only the
            // tint, and its icon is left as it is.
            if (busyIcon != null)
            {
                // NOTE: Do not call VisualStateManager here. WinUI's VSM does a
                // cross-namespace static type-name lookup when the lookup target is an
                // instance object; that crashes on Galaxy Book4 / DCH with E_FAIL
                // 0x80004005. Plain Visibility assignment is equivalent for
                // the two-state busy glyph ↔ icon swap.
                busyIcon.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
                if (iconElem != null)
                {
                    iconElem.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
    }

    /// <summary>
    /// Copies enabled state from the tab buttons to their toolbar twins, swaps the load/unload and
    /// mount/eject labels and icons, then dims the disabled toolbar buttons. Labels come from
    /// canUnload and mounted, and enabled state comes from the tab buttons' IsEnabled, so this must
    /// run after those are set.
    /// </summary>
    private void SyncToolbarButtons(
        TapeDrive? drive,
        bool canLoad,
        bool canUnload,
        bool canMount,
        bool mounted,
        bool rensara,
        bool free,
        bool ltfs,
        bool itdt)
    {
        // Mirror the master tab buttons one-to-one into the toolbar.
        TbLoadUnloadButton.IsEnabled = ItdtLoadUnloadButton.IsEnabled;
        // canUnload sets the label and the icon together, so the toolbar shows Unload exactly when
        // canUnload is true.
        TbLoadLabel.Text = canUnload ? Loc.Get("ToolbarUnload") : Loc.Get("ToolbarLoad");
        TbLoadIcon.UriSource = new Uri(canUnload
            ? "ms-appx:///Assets/Toolbar/unload.png"
            : "ms-appx:///Assets/Toolbar/load.png");

        // Toolbar "Mount" mirrors the Device Data "Mount" button.
        TbMountButton.IsEnabled = MountButton.IsEnabled;
        // With LTFS mounted the toolbar mount button reads Eject, but its enabled state still
        // comes from MountButton.
        if (mounted)
        {
            TbMountLabel.Text = Loc.Get("Eject");
            TbMountIcon.UriSource = new Uri("ms-appx:///Assets/Toolbar/eject.png");
        }
        else
        {
            TbMountLabel.Text = Loc.Get("Mount");
            TbMountIcon.UriSource = new Uri("ms-appx:///Assets/Toolbar/mount.png");
        }

        TbEjectButton.IsEnabled = EjectButton.IsEnabled;
        TbFormatButton.IsEnabled = FormatButton.IsEnabled;
        TbCheckRepairButton.IsEnabled = CheckRepairButton.IsEnabled;
        TbRunTestButton.IsEnabled = RunTestButton.IsEnabled;
        TbHostValidationButton.IsEnabled = HostValidationButton.IsEnabled;
        TbFullWriteButton.IsEnabled = FullWriteButton.IsEnabled;
        TbRetrieveLogButton.IsEnabled = RetrieveLogButton.IsEnabled;
        TbFirmwareUpgradeButton.IsEnabled = FirmwareUpgradeButton.IsEnabled;
        // VisualState flips are unreliable here; flip Opacity directly per button.
        foreach (var (button, forceOpaque) in new[]
        {
            (TbLoadUnloadButton, false),
            (TbMountButton, false),
            (TbEjectButton, false),
            (TbFormatButton, false),
            (TbCheckRepairButton, false),
            (TbRunTestButton, false),
            (TbHostValidationButton, false),
            (TbFullWriteButton, false),
            (TbRetrieveLogButton, false),
            (TbFirmwareUpgradeButton, false),
        })
        {
            // A disabled toolbar button drops to 0.35 opacity unless forceOpaque is set; each
            // entry above passes false, so opacity follows IsEnabled alone.
            button.Opacity = forceOpaque || button.IsEnabled ? 1.0 : 0.35;
        }
    }

    // Directly enforce 22 % opacity on every disabled action button. VisualState
    // flips are not reliable in this Window, so we set the property here too.
    private void SetActionCardOpacity()
    {
        // Tab and card buttons dim further than the toolbar buttons do: 0.22 here against 0.35
        // there.
        foreach (var btn in new[]
        {
            ItdtLoadUnloadButton,
            TapeTabLoadUnloadButton,
            MountButton,
            TapeTabMountButton,
            EjectButton,
            FormatButton,
            RunTestButton,
            HostValidationButton,
            FullWriteButton,
            RetrieveLogButton,
            FirmwareUpgradeButton,
        })
        {
            btn.Opacity = btn.IsEnabled ? 1.0 : 0.22;
        }
    }

    /// <summary>
    /// Busy state here only touches ScanButton; a null status writes nothing to the log, so
    /// SetBusy(false) leaves no line.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        // NOTE: Do not call VisualStateManager.GoToState here — WinUI VSM crashes with
        // a cross-namespace static type-name lookup on this Window (E_FAIL 0x80004005,
        // Galaxy Book4 / DCH).
        ScanButton.IsEnabled = !busy;

        if (status is not null)
        {
            // Status lines share the "[STATUS]" prefix with SetActionStatus.
            AppendLog($"[STATUS] {status}");
        }
    }

    // ── What the firmware, Reset TDS and retrieve-log flows share ───────────────────────────────
    private readonly FirmwareService _firmwareService = new();
    private readonly RetrieveLogService _retrieveLogService = new();
    // The running firmware flash or log retrieval; those flows set and clear it.
    private CancellationTokenSource? OpCts { get; set; }
    // Notes an HBTL retry in the next result log, which then clears it; nothing retries yet.
    private bool hbtlRetried;
    // Category SupportButton_Click preselects; the "submit to support" buttons set it.
    private string? _supportPreselectCategory;
    // The last operation's outcome and output, written out by the result dialogs' "Export Log".
    private (string Serial, string Text)? _exportLog;
    // Firmware revision last recorded per drive serial (BackupFirmwareIfChangedAsync).
    private readonly Dictionary<string, string> _firmwareRecorded = new();

    // The busy-status form the other SetBusy callers use, ending in "...".
    private static string ToDisplayStatus(string status) =>
        status.EndsWith("...", StringComparison.Ordinal) ? status : status + "...";

    // The action's outcome line: logged, and shown as the status in the drive summary bar.
    private void SetActionStatus(string status)
    {
        AppendLog($"[STATUS] {status}");
        // The summary bar shows the text as given, without the trailing "..." that ToDisplayStatus
        // adds.
        SummaryStatus.Text = status;
    }

    /// <summary>
    /// Before firmware work, records the drive as it stands (a drive report under Logs\DriveReports)
    /// when its firmware revision is not the one last recorded this session. Null when nothing
    /// changed; otherwise whether the record was written, and where.
    /// </summary>
    private async Task<(bool Ok, string DestPath)?> BackupFirmwareIfChangedAsync(TapeDrive drive, string operation)
    {
        // The map starts empty, so the first call for each serial in a session writes a report.
        // Later calls skip it until the revision string differs. Example: serial S recorded at R1,
        // drive now reports R1 → null; drive reports R2 → a new report.
        if (_firmwareRecorded.TryGetValue(drive.SerialNumber, out var recorded) && recorded == drive.Revision)
        {
            return null;
        }
        AppendLog($"[FIRMWARE] Recording {drive.DisplayName} (firmware {drive.Revision}) before {operation}.");
        // Report generation runs on the thread pool; a null path is taken as failure.
        var path = await Task.Run(() => DriveReportGenerator.GenerateReport(drive, ReportTrigger.FirmwareUpgrade));
        if (path == null)
        {
            // On failure the revision is not recorded, so the next firmware operation on this
            // drive tries the report again.
            return (false, "");
        }
        _firmwareRecorded[drive.SerialNumber] = drive.Revision;
        return (true, path);
    }

    // Keeps the operation's outcome and output for "Export Log".
    private Task CaptureExportLogAsync(TapeDrive drive, string summary, string logText, string rawLog, string? resultsDir, string? note)
    {
        // Layout: an identity line, the summary, optional Results and note lines, a blank line and
        // the log. rawLog follows after another blank line only when it differs from logText. The
        // flash and reset flows pass the same string for both, so their log appears once.
        var text = new System.Text.StringBuilder()
            .AppendLine($"{drive.DisplayName}  S/N:{drive.SerialNumber}  FW:{drive.Revision}")
            .AppendLine(summary);
        if (resultsDir != null) text.AppendLine("Results: " + resultsDir);
        if (note != null) text.AppendLine(note);
        text.AppendLine().AppendLine(logText);
        if (rawLog != logText) text.AppendLine().AppendLine(rawLog);
        // Only the latest operation is kept, since each capture replaces the last. The serial is
        // trimmed because it becomes the export file name.
        _exportLog = (drive.SerialNumber.Trim(), text.ToString());
        // The work is synchronous; returning a Task lets callers await it like their other steps.
        return Task.CompletedTask;
    }

    // Writes the kept log to Logs\Exports and shows it in Explorer.
    private async Task ExportActivityLogAsync()
    {
        // Until something has been captured, export does nothing and shows nothing.
        if (_exportLog is not { } log)
        {
            return;
        }
        // The name is the trimmed serial plus the local time to the second, under an Exports
        // folder in LogManager.LogDirectory. A second export within the same second rewrites the
        // same file.
        var path = Path.Combine(LogManager.LogDirectory, "Exports", $"{log.Serial}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
        try
        {
            // CreateDirectory does nothing when the folder exists, so only the first export
            // creates it.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, log.Text);
            AppendLog($"[EXPORT] Log saved to {path}");
            // explorer.exe with /select opens the containing folder with the new file highlighted.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{path}\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any file or process failure is only logged; no dialog appears.
            AppendLog($"[EXPORT] WARN: Could not export log: {ex.Message}");
        }
    }

    // A dialog body of plain text: wrapped and selectable.
    private static TextBlock EnrichText(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };

    /// <summary>
    /// Each call to DialogContent builds new elements from the stored Markdown.
    /// </summary>
    private static MarkdownReport MakeMarkdownReport(string markdown) => new(markdown);

    /// <summary>
    /// The Markdown the result dialogs build, drawn as XAML: blocks split on blank lines, each line
    /// on its own line; "### " headings; **bold**, *italic* and `code` spans; "> [!NOTE]" and
    /// "> [!IMPORTANT]" callouts as blue and amber banners.
    /// </summary>
    private sealed class MarkdownReport(string markdown)
    {
        public UIElement DialogContent()
        {
            var panel = new StackPanel { Spacing = 10 };
            // CRLF is normalized first so that text joined with Environment.NewLine splits on
            // blank lines, and RemoveEmptyEntries drops the empties left by longer runs. Example:
            // "a\r\n\r\n\r\n\r\nb" becomes "a\n\n\n\nb", which splits into "a", "" and "b", and ""
            // is dropped.
            foreach (var block in markdown.Replace("\r\n", "\n").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
            {
                var lines = block.Split('\n');
                // A block whose first line opens with "> [!" is a callout. Its remaining lines
                // have leading '>' and spaces stripped and are joined by single spaces. Example:
                // "> [!IMPORTANT]\n> Backup saved" gives an orange banner reading "Backup saved".
                if (lines[0].StartsWith("> [!", StringComparison.Ordinal))
                {
                    var body = string.Join(" ", lines.Skip(1).Select(l => l.TrimStart('>', ' ')));
                    // Only IMPORTANT picks orange; NOTE and any other tag give blue. The text goes
                    // in as the banner heading with an empty body, so it draws as one semibold
                    // accent-coloured line.
                    panel.Children.Add(lines[0].Contains("IMPORTANT", StringComparison.Ordinal)
                        ? MakeWarningBanner("\uE7BA", body, "", BannerColor.Orange)
                        : MakeWarningBanner("\uE946", body, "", BannerColor.Blue));
                    continue;
                }
                // Every other block becomes a single TextBlock, with its lines separated by
                // LineBreaks.
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].TrimEnd();
                    // A "### " line sets size and weight on the whole TextBlock, so every line of
                    // that block is styled as a heading; only the prefix is cut from that line.
                    if (line.StartsWith("### ", StringComparison.Ordinal))
                    {
                        text.FontSize = 16;
                        text.FontWeight = FontWeights.SemiBold;
                        line = line[4..];
                    }
                    // No break goes before the first line, so a block never opens with an empty
                    // line.
                    if (i > 0) text.Inlines.Add(new Microsoft.UI.Xaml.Documents.LineBreak());
                    // At each position the alternatives are tried left to right: bold, italic,
                    // code, a run with no * or `, then a lone * or `, so an unpaired marker shows
                    // as a literal character. Example: "a **b** `c` 2*3" gives the runs "a ", "b"
                    // (SemiBold), " ", "c" (monospace), " 2", "*" and "3".
                    foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line, @"\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`|[^*`]+|[*`]"))
                    {
                        // Each run starts as the raw match; a successful group replaces it with
                        // the text between the markers.
                        var run = new Microsoft.UI.Xaml.Documents.Run { Text = m.Value };
                        if (m.Groups[1].Success) { run.Text = m.Groups[1].Value; run.FontWeight = FontWeights.SemiBold; }
                        else if (m.Groups[2].Success) { run.Text = m.Groups[2].Value; run.FontStyle = Windows.UI.Text.FontStyle.Italic; }
                        else if (m.Groups[3].Success) { run.Text = m.Groups[3].Value; run.FontFamily = new FontFamily("Consolas"); }
                        text.Inlines.Add(run);
                    }
                }
                panel.Children.Add(text);
            }
            return panel;
        }
    }

    /// <summary>
    /// Without a selected drive the click does nothing; otherwise the whole upgrade flow runs under
    /// this async void handler.
    /// </summary>
    private async void FirmwareUpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null)
        {
            return;
        }
        await FirmwareUpgradeFlow(drive);
    }

    /// <summary>
    /// Asks for a file and then flashes it; a null or empty path from the picker is treated as a
    /// cancel and is only logged.
    /// </summary>
    private async Task FirmwareUpgradeFlow(TapeDrive drive)
    {
        // Pick a file via the native Win32 dialog. WinUI 3 desktop FilePicker
        // resolves to the non-existent UWP namespace (E_NOINTERFACE on every
        // constructor; only the Initialize(nint) overload exists). COMDLG32
        // GetOpenFileNameW is sync, single native call, and works on Galaxy Book4.
        var picked = ShowOpenFirmwareDialog();
        if (string.IsNullOrEmpty(picked))
        {
            AppendLog($"[FIRMWARE] Upgrade cancelled for {drive.DisplayName}.");
            return;
        }

        AppendLog($"[FIRMWARE] File selected: {picked}");
        await FlashFirmwareFile(drive, picked);
    }

    // Async helper: dispatches the firmware flash operation off-thread.
    private async Task FlashFirmwareFile(TapeDrive drive, string firmwarePath)
    {
        // An unresolved HBTL stops the flash before the file check and before busy state is set.
        if (HbtlUnresolved(drive, "FIRMWAREFLASH"))
        {
            return;
        }
        // A file built for another drive model is refused before anything is flashed.
        var mismatch = FirmwareFileInfo.Parse(firmwarePath)?.MismatchReason(drive.Product);
        // Only a non-null reason blocks the flash, with a dialog; a null from Parse or from
        // MismatchReason lets it continue.
        if (mismatch != null)
        {
            AppendLog("[FIRMWARE] BLOCKED — " + mismatch);
            await new ContentDialog { Title = Loc.Get("BannerIncompatibleFirmwareTitle"), Content = EnrichText(mismatch), CloseButtonText = Loc.Get("OK"), XamlRoot = RootGrid.XamlRoot }.ShowAsync();
            return;
        }
        // Busy is set before the try, so the finally undoes it on every path out, including the
        // early return for an oversized file.
        SetBusy(true, ToDisplayStatus($"Flashing firmware on {drive.DisplayName}"));
        try
        {
            ActivityLogService.LogOperationStart("FirmwareUpgrade", drive.ClassInstanceId);
            // The drive report is taken before the flash, while the old firmware is still on the
            // drive; its outcome later decides the amber notice.
            var preBackup = await BackupFirmwareIfChangedAsync(drive, "Firmware Upgrade");
            ActivityLogService.LogOperationStart("FirmwareUpgrade", drive.ClassInstanceId);

            drive.LastActionResult = "FirmwareUpgrade: Running...";
            SetActionStatus(Loc.Format("FlashingFirmware", Path.GetFileName(firmwarePath), drive.DisplayName));
            // Buttons are refreshed while LastActionResult already reads Running.
            RefreshButtonStates(SelectedDrive());

            // OpCts holds this source for the length of the flash; the finally disposes and clears
            // it.
            var cts = new CancellationTokenSource();
            OpCts = cts;

            TestResult result;
            try
            {
                result = await Task.Run(() => _firmwareService.FlashFirmwareAsync(drive, firmwarePath, cts.Token));
            }
            catch (OutOfMemoryException)
            {
                // An OutOfMemoryException from the flash is reported as a file too large to be
                // firmware, through status, log and dialog. The flow then returns with no result
                // dialog and no export capture, so Export Log keeps the previous capture.
                var tooBig = new ContentDialog
                {
                    Title = "File too large",
                    Content = "The selected file is too large to process. Please select a valid Tape Drive Firmware file.",
                    PrimaryButtonText = "OK",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = RootGrid.XamlRoot
                };
                drive.LastActionResult = "FirmwareUpgrade: File too large — must be a valid Tape Drive Firmware file.";
                SetActionStatus(drive.LastActionResult);
                AppendLog($"[FIRMWARE] ERROR: Out of memory reading '{Path.GetFileName(firmwarePath)}'. File is too large to be a valid firmware image.");
                await tooBig.ShowAsync();
                return;
            }

            if (hbtlRetried)
            {
                result.LogText = $"[HBTL] Retried once via TapeDriveDllSearch after initial 0xD4.{Environment.NewLine}{result.LogText}";
                hbtlRetried = false;
            }

            // Exit code and summary are stored on the drive before the finally refreshes the right
            // panel and the buttons.
            drive.LastExitCode = result.ExitCode;
            drive.LastActionResult = $"FirmwareUpgrade: {result.Summary}";
            SetActionStatus(result.Summary);
            ActivityLogService.LogOperationComplete("FirmwareUpgrade", drive.ClassInstanceId, result.Succeeded);

            await CaptureExportLogAsync(drive, result.Summary, result.LogText, result.LogText, null, null);

            var dialogTitle = result.Succeeded ? "Firmware Upgrade Complete" : "Firmware Upgrade Failed";
            // The dialog body is built from the drive's name, volume label and load state; the
            // flash log is not passed in and reaches the user only through Export Log.
            var displayMarkdown = Loc.BuildDisplayLogMarkdown("FirmwareUpgrade", drive.DisplayName, drive.VolumeLabel, drive.TapeLoaded ? "Loaded" : "Unloaded");
            // A non-null preBackup means a report was attempted this time. The notice is appended
            // as an IMPORTANT callout whose two lines share one block, so MarkdownReport draws it
            // as an orange banner.
            if (preBackup is not null)
            {
                var notice = preBackup.Value.Ok ? Loc.Get("amberFWBackupOk") : Loc.Get("amberFWBackupFailed");
                displayMarkdown += Environment.NewLine + Environment.NewLine + $"> [!IMPORTANT]{Environment.NewLine}> {notice}";
            }

            var dialog = new ContentDialog
            {
                Title = dialogTitle,
                Content = new ScrollViewer
                {
                    MaxHeight = 380,
                    Content = MakeMarkdownReport(displayMarkdown).DialogContent(),
                },
                PrimaryButtonText = Loc.Get("OK"),
                SecondaryButtonText = "Export Log",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = RootGrid.XamlRoot,
            };

            var choice = await dialog.ShowAsync();
            // Export Log is the secondary button; OK and closing do nothing more.
            if (choice == ContentDialogResult.Secondary)
            {
                await ExportActivityLogAsync();
            }
        }
        finally
        {
            // The finally runs on every exit path, so OpCts, busy state, the panel and the buttons
            // are restored even when the flash throws.
            OpCts?.Dispose();
            OpCts = null;
            SetBusy(false, "Ready");
            UpdateRightPanel(SelectedDrive());
            RefreshButtonStates(SelectedDrive());
        }
    }

    private async void ResetTdsButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();

        // No drive selected → friendly "select a drive" dialog.
        if (drive is null)
        {
            var picked = SelectedDrive()?.SerialNumber.Trim();
            if (string.IsNullOrEmpty(picked) || picked == Loc.Get("SelectDrivePrompt"))
            {
                await new ContentDialog
                {
                    Title = Loc.Get("SelectDriveDialogTitle"),
                    Content = Loc.Get("SelectDriveDialogContent"),
                    PrimaryButtonText = Loc.Get("OKButton"),
                    XamlRoot = Content.XamlRoot,
                    DefaultButton = ContentDialogButton.Primary,
                }.ShowAsync();
            }
            return;
        }

        AppendLog($"[RESETTDS] Requested reset for {drive.DisplayName} (tracking ID {drive.ClassInstanceId ?? "—"}).");

        if (HbtlUnresolved(drive, "ResetTds"))
        {
            return;
        }

        // The reset utility re-flashes firmware from a Windows VSC and erases
        // every MAM/LTFS variable. There is no undo. Require an explicit
        // confirmation before we let the operation proceed.
        var warning = new StackPanel { Spacing = 8 };
        warning.Children.Add(new TextBlock
        {
            Text = Loc.Get("ResetTdsConfirmHeading"),
            FontWeight = FontWeights.SemiBold,
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap,
        });
        warning.Children.Add(new TextBlock
        {
            Text = Loc.Format("ResetTdsConfirmBody", drive.DisplayName),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.85,
        });

        // Close is the default button, so pressing Enter cancels instead of starting the reset.
        var confirm = new ContentDialog
        {
            Title = Loc.Get("ResetTdsTitle"),
            Content = warning,
            PrimaryButtonText = Loc.Get("ConfirmReset"),
            CloseButtonText = Loc.Get("CancelButton"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };
        // The amber primary style is used only when the app resources hold it as a Style;
        // otherwise the button keeps the default look.
        if (Application.Current.Resources.TryGetValue("AmberContentDialogStyle", out var amberObj) &&
            amberObj is Microsoft.UI.Xaml.Style amberStyle)
        {
            confirm.PrimaryButtonStyle = amberStyle;
        }

        AppendLog($"[RESETTDS] Confirmation dialog shown for {drive.DisplayName}.");
        var confirmResult = await confirm.ShowAsync();
        // Anything but the primary button, Escape included, counts as a cancel and is recorded on
        // the drive and in the status.
        if (confirmResult != ContentDialogResult.Primary)
        {
            AppendLog("[RESETTDS] Reset cancelled — user chose No.");
            drive.LastActionResult = "Cancelled — user did not confirm reset";
            SetActionStatus(drive.LastActionResult);
            return;
        }

        // Busy is set only after confirmation and before the try, so a cancel never touches it and
        // the finally clears it.
        SetBusy(true, $"Resetting {drive.DisplayName}...");
        try
        {
            ActivityLogService.LogOperationStart("ResetTds", drive.ClassInstanceId);
            // As with the flash, the drive is recorded before the reset changes it.
            var preBackup = await BackupFirmwareIfChangedAsync(drive, "Reset TDS");
            ActivityLogService.LogOperationStart("ResetTds", drive.ClassInstanceId);

            drive.LastActionResult = Loc.Get("ResetTdsRunningResult");
            RefreshButtonStates(SelectedDrive());

            // The reset runs with CancellationToken.None, and OpCts stays null throughout.
            var result = await Task.Run(() => _firmwareService.ResetTdsAsync(drive, CancellationToken.None));
            // Exit code 0 is the only success test for the activity log, status, dialog title and
            // backup notice.
            var ltfsDidReset = result.ExitCode == 0;

            if (hbtlRetried)
            {
                result.LogText = $"[HBTL] Retried once via TapeDriveDllSearch after initial 0xD4.{Environment.NewLine}{result.LogText}";
                hbtlRetried = false;
            }

            drive.LastExitCode = result.ExitCode;
            drive.LastActionResult = $"ResetTds: {result.Summary}";
            ActivityLogService.LogOperationComplete("ResetTds", drive.ClassInstanceId, ltfsDidReset);

            // The status mentions the backup only when the reset succeeded and a report was
            // written this time; the report path goes to the log.
            if (ltfsDidReset && preBackup is not null && preBackup.Value.Ok)
            {
                SetActionStatus($"ResetTds: {result.Summary} — {Loc.Get("FirmwareBackupChanged")}");
                AppendLog($"[FIRMWARE] Reset TDS complete — pre-reset backup saved to {preBackup.Value.DestPath}");
            }
            else
            {
                SetActionStatus($"ResetTds: {result.Summary}");
            }

            await CaptureExportLogAsync(drive, result.Summary, result.LogText, result.LogText, null, null);

            var dialog = new ContentDialog
            {
                Title = ltfsDidReset ? Loc.Get("ResetTdsTitle") : Loc.Get("ResetTdsFailedTitle"),
                PrimaryButtonText = Loc.Get("OK"),
                SecondaryButtonText = "Export Log",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot
            };

            // A nonzero exit still counts as a completed TDS reset when the log contains the
            // localized ResetTdsComplete text, compared case-insensitively; a null log counts as
            // not complete.
            bool tdsResetComplete = ltfsDidReset || (result.LogText?.Contains(Loc.Get("ResetTdsComplete"), StringComparison.OrdinalIgnoreCase) ?? false);
            var displayMarkdown = Loc.BuildDisplayLogMarkdown("ResetTds", drive.DisplayName, drive.VolumeLabel, drive.TapeLoaded ? "Loaded" : "Unloaded");
            // The backup notice is added only on success; after a failed reset the backup outcome
            // does not appear in the dialog.
            if (ltfsDidReset && preBackup is not null)
            {
                var notice = preBackup.Value.Ok ? Loc.Get("amberFWBackupOk") : Loc.Get("amberFWBackupFailed");
                displayMarkdown = displayMarkdown + Environment.NewLine + Environment.NewLine + $"> [!IMPORTANT]{Environment.NewLine}> {notice}";
            }

            // Cases: exit 0 gives the Markdown report under the reset title. A nonzero exit with
            // the completion text gives a plain message with the exit code, and a nonzero exit
            // without it gives the Markdown report; both of these use the failed title.
            if (!ltfsDidReset && tdsResetComplete)
            {
                dialog.Content = EnrichText(Loc.Format("ResetTdsCompleteWithLtfsFail", drive.DisplayName, result.ExitCode));
            }
            else
            {
                dialog.Content = new ScrollViewer
                {
                    MaxHeight = 380,
                    Content = MakeMarkdownReport(displayMarkdown).DialogContent()
                };
            }

            var choice = await dialog.ShowAsync();
            if (choice == ContentDialogResult.Secondary)
            {
                await ExportActivityLogAsync();
            }
        }
        finally
        {
            // SetBusy(false) without a status writes no log line here, unlike the flash flow's
            // "Ready".
            SetBusy(false);
            UpdateRightPanel(SelectedDrive());
            RefreshButtonStates(SelectedDrive());
        }
    }

    // ============================================================================
    // RETRIEVE LOG — 3-button dialog (OK / Open Folder or Copy / Close). Markdown body.
    // ============================================================================
    private async void RetrieveLogButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null)
        {
            return;
        }
        await RetrieveLogFlow(drive);
    }

    private async Task RetrieveLogFlow(TapeDrive drive)
    {
        if (HbtlUnresolved(drive, "RetrieveLog"))
        {
            return;
        }
        // Busy is set before the retrieval and cleared only after the result dialog closes.
        SetBusy(true, $"Retrieving log from {drive.DisplayName}...");
        var cts = new CancellationTokenSource();
        OpCts = cts;

        LogRetrievalResult result;
        // Any exception from the service becomes a failed result built from its message, so the
        // flow still reaches the dialog.
        try
        {
            result = await Task.Run(() => _retrieveLogService.RetrieveAsync(drive, cts.Token));
        }
        catch (Exception ex)
        {
            AppendLog($"[LOGRETRIEVAL] ERROR: Unhandled exception: {ex.Message}");
            result = new LogRetrievalResult(false, $"Exception: {ex.Message}", "");
        }
        finally
        {
            // The token source lives only for the retrieval and is released before the dialog
            // opens.
            OpCts?.Dispose();
            OpCts = null;
        }

        // The retrieval gives no exit code, so success maps to 0 and failure to -1.
        drive.LastExitCode = result.Succeeded ? 0 : -1;
        drive.LastActionResult = result.Summary;

        var bundlePath = result.BundlePath;
        // The bundle counts as ready only if its path is non-empty and the directory exists now; a
        // successful result without that directory is shown as failed.
        bool bundleOk = !string.IsNullOrEmpty(bundlePath) && System.IO.Directory.Exists(bundlePath);

        var lines = new List<string>();
        // The lines are Markdown for MarkdownReport: a bold status and an italic drive name. On
        // success they add the bundle name as code, the localized body and a NOTE callout; on
        // failure, the summary in italics.
        lines.Add($"**{(bundleOk ? Loc.Get("LogReady") : Loc.Get("LogFailed"))}**  *{drive.DisplayName?.Trim()}*");
        lines.Add("");
        if (bundleOk)
        {
            lines.Add($"`{Path.GetFileName(bundlePath ?? "?")}`");
            lines.Add("");
            lines.Add(Loc.Format("LogReadyBody", Path.GetFileName(bundlePath ?? "?")));
            lines.Add("");
            lines.Add("> [!NOTE]");
            lines.Add($"> {Loc.Get("LogReadyNote")}");
        }
        else
        {
            lines.Add("*" + result.Summary + "*");
        }

        // Open Folder is used only when the bundle is ready; otherwise the secondary button is
        // Copy.
        var buttons = new List<string> { Loc.Get("InfoOk"), Loc.Get("InfoOpenFolder"), Loc.Get("InfoCancel") };
        var dialog = new ContentDialog
        {
            Title = bundleOk ? Loc.Get("LogReady") : Loc.Get("LogFailed"),
            Content = new ScrollViewer
            {
                MaxHeight = 380,
                Content = MakeMarkdownReport(string.Join(Environment.NewLine + Environment.NewLine, lines)).DialogContent(),
            },
            PrimaryButtonText = buttons[0],
            SecondaryButtonText = bundleOk ? buttons[1] : Loc.Get("InfoCopy"),
            CloseButtonText = buttons[2],
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        // Content is the ScrollViewer here, so the pattern always matches and the width is fixed
        // at 560.
        if (dialog.Content is FrameworkElement c) c.Width = 560;

        var choice = await dialog.ShowAsync();
        SetBusy(false, null);
        // The panel and buttons are refreshed before the chosen action, since opening the folder
        // returns early.
        UpdateRightPanel(SelectedDrive());
        RefreshButtonStates(SelectedDrive());
        if (choice == ContentDialogResult.Secondary)
        {
            if (bundleOk && bundlePath != null)
            {
                // The zip is looked for beside the bundle folder: any trailing separator is
                // trimmed and ".zip" appended, so "X\Bundle\" becomes "X\Bundle.zip".
                var zipPath = bundlePath.TrimEnd(System.IO.Path.DirectorySeparatorChar) + ".zip";
                if (File.Exists(zipPath))
                {
                    // When the zip exists it is selected in Explorer and the flow ends; if
                    // starting Explorer throws, the folder is opened instead.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{zipPath}\"", UseShellExecute = true }); return; }
                    catch { /* fall through to folder open */ }
                }
                // Starting a directory path with UseShellExecute opens it in the shell; a failure
                // is only logged.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = bundlePath, UseShellExecute = true }); }
                catch (Exception fx) { AppendLog($"[LOGRETRIEVAL] WARN: Could not open logs folder: {fx.Message}"); }
                return;
            }
            try
            {
                // In the failure case the secondary button copies the same Markdown text the
                // dialog was built from, markers included.
                var pkg = new DataPackage();
                pkg.RequestedOperation = DataPackageOperation.Copy;
                pkg.SetText(string.Join(Environment.NewLine + Environment.NewLine, lines));
                Clipboard.SetContent(pkg);
                AppendLog($"[INFO] Error copied to clipboard.");
            }
            catch (Exception ex)
            {
                AppendLog($"[INFO] Clipboard copy failed: {ex.Message}");
            }
        }
        else if (choice == ContentDialogResult.None && bundleOk && bundlePath != null)
        {
            // Close or X with a ready bundle only logs where the bundle is; OK logs nothing.
            AppendLog($"[LOGRETRIEVAL] Dialog dismissed (Close/X); log bundle at: {bundlePath}");
        }
    }

    // ============================================================================
    // DRIVE TESTS — Wipe + Test combined in one RunDiagAsync.
    // ============================================================================
    private async void FullWriteButton_Click(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive is null)
        {
            return;
        }
        await DriveTestFlow(drive);
    }

    // Run Test and Host Validation take the same path as Full Write, with their own mode and log tag.
    private async void RunTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDrive() is { } drive) await DriveTestFlow(drive, TestMode.RunTest, "RUNTEST");
    }

    private async void HostValidationButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDrive() is { } drive) await DriveTestFlow(drive, TestMode.HostValidation, "HOSTVAL");
    }

    /// <summary>
    /// Each check can stop the test, in this order: HBTL, mounted LTFS (logged only, no dialog),
    /// missing tape (prompt to load), then the preflight confirmation. Full Write comes from the
    /// defaults.
    /// </summary>
    private async Task DriveTestFlow(TapeDrive drive, TestMode mode = TestMode.FullWrite, string tag = "FULLWRITE")
    {
        if (HbtlUnresolved(drive, tag))
        {
            return;
        }
        if (drive.IsMounted)
        {
            AppendLog($"[{tag}] Cannot run: LTFS is mounted at {drive.MountedDriveLetter}: — eject first.");
            return;
        }
        // The user is prompted only when the tape is neither present nor loaded; a present but
        // unloaded tape goes on to the preflight.
        if (!drive.TapePresent && !drive.TapeLoaded)
        {
            var loaded = await PromptForTapeAsync(drive, tag);
            if (!loaded)
            {
                return;
            }
        }

        // Pre-flight probe: read MAM / Host Interface / barcode and show details.
        var preflight = await ShowConfirmDialogAsync(drive, mode);
        // Declining the preflight ends the flow, with nothing logged here.
        if (!preflight.confirmed)
        {
            return;
        }
        // The preflight's LTFS-partitioned choice decides whether the tape is wiped before the test.
        bool tapeIsPartitioned = preflight.userPartitioned;
        await RunDiagAsync(drive, mode, tapeIsPartitioned);
    }

    // ============================================================================
    // NATIVE FIRMWARE FILE PICKER — Win32 GetOpenFileNameW via COMDLG32.
    // ============================================================================
    private string? ShowOpenFirmwareDialog()
    {
        // The window's handle owns the dialog, so the dialog stays modal over this window.
        nint ownerHwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);

        // lpstrFilter is LPWSTR — a DOUBLE-null-terminated string list of pairs.
        string filter = Loc.Get("FirmwareFileFilter").Replace('|', '\0') + '\0';

        // lpstrFile must point to a buffer at least nMaxFile chars wide.
        string pszFile = new string('\0', 512);

        // The localized filter uses '|' between display names and patterns; each '|' becomes '\0'
        // and one more '\0' is added, so "A|*.x" becomes "A\0*.x\0". The buffer is 512 NULs with
        // nMaxFile set to match, so the chosen path must fit in 512 characters. lpstrDefExt adds
        // .fmrz to a typed name that has no extension.
        var ofn = new OPENFILENAME {
            lStructSize = Marshal.SizeOf<OPENFILENAME>(),
            hwndOwner   = ownerHwnd,
            lpstrFilter = filter,
            nFilterIndex = 1,
            lpstrFile    = pszFile,
            nMaxFile     = pszFile.Length,
            lpstrTitle   = Loc.Get("SelectFirmwareFileDialogTitle"),
            lpstrDefExt  = "fmrz",
            Flags        = 0x00000004 /* OFN_HIDEREADONLY  */ |
                           0x00000008 /* OFN_NOCHANGEDIR   */ |
                           0x00000800 /* OFN_PATHMUSTEXIST */ |
                           0x00001000, /* OFN_FILEMUSTEXIST */
        };

        // A false return covers both a cancel and an error; the caller treats null as a cancel.
        if (!GetOpenFileName(ref ofn))
        {
            return null;   // user cancelled or OS error
        }

        // lpstrFile comes back as the path followed by NULs, and cutting at the first NUL leaves
        // the bare path: "D:\x\a.fmrz\0\0…" becomes "D:\x\a.fmrz".
        string selected = ofn.lpstrFile;
        int nul = selected.IndexOf('\0');
        return nul >= 0 ? selected.Substring(0, nul) : selected;
    }

    /// <summary>
    /// Puts a small grey title above the content in a thin, rounded frame; border alpha 64 is about
    /// 25 %.
    /// </summary>
    private static Border MakeBorderedBox(StackPanel content, string title)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 11, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128)) });
        panel.Children.Add(content);
        return new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(64, 128, 128, 128)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 10),
            Child = panel
        };
    }

    /// <summary>
    /// A fixed 130 px label column and a star column for the value keep values aligned across
    /// stacked rows and let long values wrap.
    /// </summary>
    private static UIElement MakeInfoRow(string label, string value)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var labelText = new TextBlock { Text = label, FontSize = 12, Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128)) };
        var valueText = new TextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(labelText);
        grid.Children.Add(valueText);
        return grid;
    }

    /// <summary>
    /// A blue banner with the title as its heading and the body as grey text.
    /// </summary>
    private static Border MakeInfoBanner(string title, string body) =>
        MakeWarningBanner("\uE946", title, body, BannerColor.Blue);

    /// <summary>
    /// MakeWarningBanner treats Warning as Orange and Green and Error as Red; MakeIconInfoRow gives
    /// Green its own colour and draws Warning and Error in blue.
    /// </summary>
    private enum BannerColor { Red, Orange, Blue, Green, Warning, Error }

    /// <summary>
    /// Builds a tinted heading+body banner with a leading icon cell. Icon is a
    /// Segoe MDL2 Assets glyph (16px, accent colour) so no raster assets are
    /// needed in the project. Heading + body are stacked vertically in the
    /// remaining cell.
    /// </summary>
    private static Border MakeWarningBanner(string glyph, string heading, string body, BannerColor tint = BannerColor.Red)
    {
        // Any value other than Orange, Warning or Blue falls to the red branch. Background alpha 0x1A is
        // about 10 %, and border alpha 0x4D (77) is about 30 %.
        var (accentColor, bgColor, borderColor) = tint switch
        {
            BannerColor.Orange or BannerColor.Warning => (
                ColorHelper.FromArgb(255, 192, 112, 0),
                ColorHelper.FromArgb(0x1A, 255, 165, 0),
                ColorHelper.FromArgb(0x4D, 255, 165, 0)),
            BannerColor.Blue => (
                ColorHelper.FromArgb(255, 0, 120, 212),
                ColorHelper.FromArgb(0x1A, 0, 120, 212),
                ColorHelper.FromArgb(0x4D, 0, 120, 212)),
            _ => (
                ColorHelper.FromArgb(255, 200, 0, 0),
                ColorHelper.FromArgb(0x1A, 255, 0, 0),
                ColorHelper.FromArgb(0x4D, 255, 0, 0)),
        };

        // One brush colours both the icon and the heading.
        var headingBrush = new SolidColorBrush(accentColor);

        var icon = new FontIcon {
            Glyph            = glyph,
            FontSize         = 16,
            Foreground       = headingBrush,
            VerticalAlignment = VerticalAlignment.Top,
            Margin           = new Thickness(0, 1, 0, 0),
        };

        var textStack = new StackPanel { Spacing = 4 };
        textStack.Children.Add(new TextBlock
        {
            Text       = heading,
            FontSize   = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = headingBrush,
            TextWrapping = TextWrapping.Wrap,
        });
        // A null or empty body adds no second TextBlock, so the banner shows the heading only.
        if (!string.IsNullOrEmpty(body))
        {
            textStack.Children.Add(new TextBlock
            {
                Text         = body,
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground   = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128)),
            });
        }

        // The Auto column fits the 16 px icon, and the star column gives the text the remaining
        // width to wrap in.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(icon);
        grid.Children.Add(textStack);

        return new Border
        {
            Background      = new SolidColorBrush(bgColor),
            BorderBrush     = new SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(12, 10, 12, 10),
            Child           = grid
        };
    }

    // Legacy 2-string overload kept for backward compatibility; maps to red/error or orange/info.
    private static Border MakeWarningBanner(string heading, string body, bool isError)
        => MakeWarningBanner(isError ? "\uE783" : "\uE7BA", heading, body,
                             isError ? BannerColor.Red : BannerColor.Orange);

    /// <summary>
    /// The same frame as MakeBorderedBox, with corner radius 6 and a Medium-weight label.
    /// </summary>
    private static Border MakeGroupBox(string label, StackPanel content)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text       = label,
            FontSize   = 11,
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128))
        });
        panel.Children.Add(content);
        return new Border
        {
            BorderThickness = new Thickness(1),
            BorderBrush     = new SolidColorBrush(ColorHelper.FromArgb(64, 128, 128, 128)),
            CornerRadius    = new CornerRadius(6),
            Padding         = new Thickness(10, 8, 10, 10),
            Child           = panel
        };
    }

    private static UIElement MakeIconInfoRow(
        string glyph, string label, string body,
        BannerColor tint = BannerColor.Blue)
    {
        // Blue, Warning and Error all take the blue default here.
        var accent = tint switch
        {
            BannerColor.Red    => ColorHelper.FromArgb(255, 200,   0,   0),
            BannerColor.Orange => ColorHelper.FromArgb(255, 192, 112,   0),
            BannerColor.Green  => ColorHelper.FromArgb(255,  16, 124,  16),
            _                  => ColorHelper.FromArgb(255,   0, 120, 212),
        };

        var icon = new FontIcon
        {
            Glyph             = glyph,
            FontSize          = 13,
            Foreground        = new SolidColorBrush(accent),
            VerticalAlignment = VerticalAlignment.Top,
            Margin            = new Thickness(0, 2, 0, 0),
        };

        var text = new StackPanel { Spacing = 3 };
        // With the Blue tint the label is near-black; with any other tint it takes the accent
        // colour, so Warning and Error labels come out blue.
        text.Children.Add(new TextBlock
        {
            Text       = label,
            FontSize   = 12,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(tint == BannerColor.Blue
                ? ColorHelper.FromArgb(255, 26, 26, 26)
                : accent),
        });
        if (!string.IsNullOrEmpty(body))
        {
            text.Children.Add(new TextBlock
            {
                Text         = body,
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground   = new SolidColorBrush(ColorHelper.FromArgb(255, 128, 128, 128)),
            });
        }

        // The same two-column layout as the banner, without the frame, so that rows can be stacked
        // inside a box.
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(icon, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        return grid;
    }
}
