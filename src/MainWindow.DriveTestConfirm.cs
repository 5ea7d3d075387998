/*
 * Shows a confirmation dialog before a tape test that erases the tape and returns whether the user
 * confirmed and whether the tape should be treated as partitioned. If a tape is loaded but not
 * LTFS-mounted, the barcode and application name are read from the drive first, then logged. The
 * dialog shows drive details, an erasure warning and the estimated duration. LTO-9 drives get an
 * extra characterisation question. An LTFS checkbox is preset from auto-detection, and a
 * confirmation checkbox gates the Start button. Local variables captured by the control event
 * handlers carry the user's choices until the dialog closes. When an auto-detected LTFS tape stays
 * marked as partitioned, a second dialog must also be accepted.
 */
using System;
using System.Management;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using RalviTix.Models;
using RalviTix.Services;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Any cancel, in either dialog, returns (false, false). On success, userPartitioned is the
    /// final state of the LTFS checkbox, which the user can change from what was detected.
    /// </summary>
    private async Task<(bool confirmed, bool userPartitioned)> ShowConfirmDialogAsync(TapeDrive drive, TestMode mode)
    {
        // Any mode other than RunTest or HostValidation falls through to the FullWrite label.
        // Likewise, only FullWrite gets a duration computed from the drive generation; the other
        // two modes use fixed ranges.
        var tag = mode == TestMode.RunTest ? Loc.Get("TestModeRunTest") : mode == TestMode.HostValidation ? Loc.Get("TestModeHostValidation") : Loc.Get("TestModeFullWrite");
        var duration = mode == TestMode.RunTest ? "20–25 minutes" : mode == TestMode.HostValidation ? "30–40 minutes" : FullWriteDuration(drive.GenerationLabel);

        // Pre-read barcode and application indicator if tape is loaded but not yet LTFS-mounted
        if (drive.TapeLoaded && drive.LtfsStatus != "LTFS_MEDIA" && drive.LtfsStatus != "LTFS_WRITE_PROTECTED")
        {
            // The two reads are awaited one after the other, each with its own fresh cancellation
            // token. They overwrite the drive's VolumeLabel and AppName before the log line below,
            // so the log shows the refreshed values.
            drive.VolumeLabel = await DiagProcess.ReadBarcodeAsync(drive, drive.NewCancellationToken());
            drive.AppName     = await DiagProcess.ReadAppNameAsync(drive, drive.NewCancellationToken());
        }

        AppendLog($"[{tag}] MAM diag — VolumeLabel:\"{drive.VolumeLabel}\" AppName:\"{drive.AppName}\" " +
                  $"LtfsStatus:{drive.LtfsStatus} TapeLoaded:{drive.TapeLoaded} → IsLtfsFormatted:{drive.IsLtfsFormatted}");

        // Seeded from auto-detection, then changed only by the LTFS checkbox handlers. Its value
        // when the dialogs close is what gets returned.
        bool tapeIsPartitioned = drive.IsLtfsFormatted;
        // 1 = ready, 2 = characterisation in progress, 3 = not sure
        int charState          = drive.IsLto9 ? 3 : 0;
        CheckBox? confirmCheck = null;
        // Declared before any handler exists so the confirmation checkbox lambdas further down can
        // capture it and toggle its Start button.
        ContentDialog? dialog  = null;

        var panel = new StackPanel { Spacing = 14, MaxWidth = 500 };

        // Drive info
        var driveInfo = new StackPanel { Spacing = 4 };
        driveInfo.Children.Add(MakeInfoRow(Loc.Get("InfoLabelModel"),  drive.DisplayName));
        driveInfo.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSN"), drive.SerialNumber));
        driveInfo.Children.Add(MakeInfoRow(Loc.Get("InfoLabelFW"), drive.FirmwareStatusDisplay));
        driveInfo.Children.Add(MakeInfoRow(Loc.Get("InfoLabelStatus"), drive.StatusText));
        panel.Children.Add(MakeGroupBox(Loc.Get("GroupDrive"), driveInfo));

        // Critical warning — data erasure banner
        panel.Children.Add(MakeWarningBanner(
            "\uE783",
            Loc.Get("ALL DATA ON THIS TAPE WILL BE PERMANENTLY ERASED"),
            Loc.Get("RunTestWarningBannerBodyB"),
            BannerColor.Red));

        // Duration info row
        var accentBrushColor = mode == TestMode.FullWrite ? BannerColor.Blue : BannerColor.Green;
        // The duration chosen above is inserted into the localized label. The accent is blue for
        // FullWrite and green for the other two modes.
        panel.Children.Add(MakeIconInfoRow("\uE916", string.Format(Loc.Get("TestDurationLabelFormat"), duration), Loc.Get("DoNotEjectWhileTestRunning"), accentBrushColor));

        // LTO-9 characterisation question
        RadioButton? charInProgressRadio = null;
        // The characterisation group is built only for LTO-9. For other drives charInProgressRadio
        // stays null and charState stays 0.
        if (drive.IsLto9)
        {
            var charPanel = new StackPanel { Spacing = 8 };
            charPanel.Children.Add(MakeIconInfoRow(
                "\uE946",
                Loc.Get("Lto9TapeCharacterisationTitle"),
                Loc.Get("Lto9TapeCharacterisationBody"),
                BannerColor.Blue));

            charPanel.Children.Add(new TextBlock { Text = Loc.Get("WhatDoesTheDriveSDisplay"), FontSize = 12, FontWeight = FontWeights.Medium });
            var readyStack = new StackPanel { Spacing = 2 };
            readyStack.Children.Add(new TextBlock { Text = Loc.Get("ReadyNotShowingC"), FontSize = 13 });
            readyStack.Children.Add(new TextBlock
            {
                Text = Loc.Get("TheDriveIsReadyForTesting"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 128, 128, 128)),
            });
            // IsChecked is set in the initializer before any Checked handler is attached, so no
            // handler runs here. With charState starting at 3 on LTO-9, only "not sure" starts
            // checked.
            var readyRadio    = new RadioButton { Content = readyStack, GroupName = "char", IsChecked = charState == 1 };
            charInProgressRadio     = new RadioButton { Content = Loc.Get("ShowingCCharacterisationInProgress"), GroupName = "char", IsChecked = charState == 2 };
            var notSureRadio        = new RadioButton { Content = Loc.Get("IMNotSure"), GroupName = "char", IsChecked = charState == 3 };

            var charInProgressWarning = MakeWarningBanner(
                "\uE7BA",
                Loc.Get("BannerCharacterisationInProgressTitle"),
                Loc.Get("BannerCharacterisationInProgressBody"),
                BannerColor.Orange);
            // Initial visibility is derived from charState by hand, because the handlers have not
            // fired. With the starting value 3, this banner is collapsed and the "check drive
            // display" banner below is visible.
            charInProgressWarning.Visibility = charState == 2 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            var charUnknownWarning = MakeWarningBanner(
                "\uE7BA",
                Loc.Get("BannerCheckDriveDisplayTitle"),
                Loc.Get("BannerCheckDriveDisplayBody"),
                BannerColor.Orange);
            charUnknownWarning.Visibility = charState == 3 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

            // The shared GroupName "char" makes the three radios mutually exclusive. Each handler
            // records its state (1, 2 or 3) and shows at most one of the two banners.
            readyRadio.Checked           += (_, _) =>
            {
                charState = 1;
                charInProgressWarning.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                charUnknownWarning.Visibility    = Microsoft.UI.Xaml.Visibility.Collapsed;
            };
            charInProgressRadio.Checked  += (_, _) =>
            {
                charState = 2;
                charInProgressWarning.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                charUnknownWarning.Visibility    = Microsoft.UI.Xaml.Visibility.Collapsed;
            };
            notSureRadio.Checked         += (_, _) =>
            {
                charState = 3;
                charInProgressWarning.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                charUnknownWarning.Visibility    = Microsoft.UI.Xaml.Visibility.Visible;
            };

            var charRadioRow = new StackPanel { Spacing = 4 };
            charRadioRow.Children.Add(readyRadio);
            charRadioRow.Children.Add(charInProgressRadio);
            charRadioRow.Children.Add(notSureRadio);
            charPanel.Children.Add(charRadioRow);
            charPanel.Children.Add(charInProgressWarning);
            charPanel.Children.Add(charUnknownWarning);
            panel.Children.Add(MakeGroupBox(Loc.Get("GroupLto9Characterisation"), charPanel));
        }

        // LTFS formatted/partitioned row
        var ltfsContent = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        ltfsContent.Children.Add(new TextBlock { Text = Loc.Get("ThisTapeIsLtfsFormattedPartitioned"), FontSize = 13, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center });
        // The badge appears only when detection reported LTFS. The checkbox below can still be
        // toggled either way regardless of the badge.
        if (drive.IsLtfsFormatted)
            ltfsContent.Children.Add(new Microsoft.UI.Xaml.Controls.Border
            {
                Background   = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(38, 255, 165, 0)),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(10),
                Padding      = new Microsoft.UI.Xaml.Thickness(6, 2, 6, 2),
                Child        = new TextBlock
                {
                    Text       = Loc.Get("AutoDetected"),
                    FontSize   = 10,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 192, 112, 0)),
                }
            });
        // The initial IsChecked comes from detection and is set before the handlers are attached.
        // The override note therefore stays collapsed until the user actually unchecks the box.
        var ltfsCheck = new CheckBox { Content = ltfsContent, IsChecked = tapeIsPartitioned };
        var overrideWarning = new TextBlock
        {
            Text         = Loc.Get("AutoDetectionLtfsNote"),
            TextWrapping = TextWrapping.Wrap,
            FontSize     = 11,
            Foreground   = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 128, 128, 128)),
            Margin       = new Microsoft.UI.Xaml.Thickness(28, 0, 0, 0), Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        ltfsCheck.Checked   += (_, _) =>
        {
            tapeIsPartitioned          = true;
            overrideWarning.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        };
        // Unchecking always shows the note, even on a tape that was not detected as LTFS and that
        // the user checked and then unchecked again.
        ltfsCheck.Unchecked += (_, _) =>
        {
            tapeIsPartitioned          = false;
            overrideWarning.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        };
        panel.Children.Add(ltfsCheck);
        panel.Children.Add(overrideWarning);

        // User confirmation checkbox — must be checked before Start is enabled
        confirmCheck = new CheckBox
        {
            Content  = Loc.Get("IUnderstandThatAllDataOn"),
            FontSize = 13,
        };
        panel.Children.Add(confirmCheck);

        // Wrap in ScrollViewer so inner controls remain usable on small dialogs
        var dialogScroll = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 520,
            MaxWidth = 500,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // ContentDialog in WinUI needs a XamlRoot to know where to display. It is taken from this
        // window's content.
        dialog = new ContentDialog
        {
            Title = string.Format(Loc.Get("TagDriveTitleFormat"), tag, drive.DriveLabel),
            Content = dialogScroll,
            PrimaryButtonText = string.Format(Loc.Get("StartTagFormat"), tag),
            CloseButtonText = Loc.Get("Cancel"),
            XamlRoot = Content.XamlRoot
        };

        // The handlers are attached before Start is disabled. Start stays disabled until the user
        // ticks the confirmation box, and unticking disables it again.
        confirmCheck.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = true;
        confirmCheck.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = false;
        dialog.IsPrimaryButtonEnabled = false;

        // Any result other than the primary button, such as Cancel or dismissing with Escape, ends
        // here with (false, false).
        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return (false, false);

        // Extra warning if wiping LTFS partition on LTFS-formatted tape
        if (tapeIsPartitioned && drive.IsLtfsFormatted)
        {
            // This second prompt appears only when the box is still checked and detection also
            // found LTFS. A tape the user marked as partitioned by hand, without detection, skips
            // it.
            var wipeDialog = new ContentDialog
            {
                Title = Loc.Get("WipeLtfsDataAndRunTest"),
                Content = new TextBlock { Text = string.Format(Loc.Get("LtfsPartitionRemovedBeforeTestFormat"), drive.DriveLabel, drive.DisplayName, tag), TextWrapping = TextWrapping.Wrap, MaxWidth = 500 },
                PrimaryButtonText = Loc.Get("WipeAndStart"),
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };
            var wipeResult = await wipeDialog.ShowAsync();
            // Cancelling this prompt discards the first confirmation entirely, including the
            // partition choice.
            if (wipeResult != ContentDialogResult.Primary) return (false, false);
        }

        // Reached only after every prompt shown was accepted with its primary button.
        return (true, tapeIsPartitioned);
    }
}
