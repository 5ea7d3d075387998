/*
 * Shows the main window's modal dialogs: a tape-insertion prompt that, once confirmed, marks the
 * drive busy and polls it until a tape answers or the wait runs out, plus two plain message
 * dialogs. Each dialog is attached to the window's Content.XamlRoot, so the window content must be
 * loaded first. The prompt's boolean tells the caller whether to go on with the drive. Status text
 * is set in both localized and English forms, and the busy flag is cleared on each return after
 * Continue.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalviTix.Models;
using RalviTix.Services;
namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {

        /// <summary>
        /// Asks the engineer to insert a tape, then polls the drive with TEST UNIT READY
        /// once a second for up to 120 seconds. Returns true once a tape is seated.
        /// </summary>
        private async Task<bool> PromptForTapeAsync(TapeDrive drive, string tag)
        {
            AppendLog($"[{tag}] No tape in drive — prompting user.");

            var body = new StackPanel { Spacing = 14, MaxWidth = 500 };
            body.Children.Add(MakeWarningBanner("\uE783",
                Services.Loc.Get("ALL DATA ON THIS TAPE WILL BE PERMANENTLY ERASED"),
                Services.Loc.Get("RunTestWarningBannerBodyA"),
                BannerColor.Red));
            body.Children.Add(new TextBlock
            {
                Text = string.Format(Services.Loc.Get("InsertTapeBodyFormat"), drive.DriveLabel, drive.DisplayName),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13
            });

            var dlg = new ContentDialog
            {
                Title = string.Format(Services.Loc.Get("InsertTapeTitleFormat"), drive.DriveLabel),
                Content = body,
                PrimaryButtonText = Services.Loc.Get("Continue"),
                CloseButtonText = Services.Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };

            // Cancel or dismissal returns false before the drive is marked busy, so status and
            // busy flag stay as they were.
            if (await dlg.ShowAsync() != ContentDialogResult.Primary)
                return false;

            drive.IsBusy = true;
            // The control refresh is queued on the dispatcher and may run after the lines below
            // have already updated the drive's status.
            DispatcherQueue.TryEnqueue(() => RefreshDriveControls(drive));
            drive.StatusText = Services.Loc.Get("StatusWaitingForTape");
            drive.StatusTextEnglish = Services.Loc.GetEnglish("StatusWaitingForTape");
            AppendLog($"[{tag}] Waiting for tape insertion (120s timeout)…");

            // The delay comes before each check, so the first poll runs about one second after
            // Continue and the last about 120 seconds in.
            for (int i = 0; i < 120; i++)
            {
                await Task.Delay(1000);
                var (rc, output) = await DiagProcess.TurAsync(drive, false, null, drive.NewCancellationToken());
                if (rc == 0)
                {
                    drive.TapePresent = true;
                    drive.IsBusy = false;
                    AppendLog($"[{tag}] Tape detected (TUR ready).");
                    return true;
                }
                // A non-zero result whose output lacks 0x3A is still treated as a seated tape;
                // only output containing 0x3A keeps the loop waiting.
                if (!output.Contains("0x3A", StringComparison.OrdinalIgnoreCase))
                {
                    drive.TapePresent = true;
                    drive.IsBusy = false;
                    AppendLog($"[{tag}] Tape detected (seated, not yet ready).");
                    return true;
                }
            }

            // After 120 failed polls the drive is released and its status shows no tape, so the
            // caller can stop.
            drive.IsBusy = false;
            drive.StatusText = Services.Loc.Get("StatusNoTapeInserted");
            drive.StatusTextEnglish = Services.Loc.GetEnglish("StatusNoTapeInserted");
            AppendLog($"[{tag}] Timed out waiting for tape insertion.");
            return false;
        }

        private async Task TryShowMessageDialogAsync(string title, string message)
        {
            var dlg = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = Services.Loc.Get("Ok"),
                XamlRoot = Content.XamlRoot
            };

            // Only COMException is caught and logged, so a failed dialog never interrupts the
            // caller; any other exception still propagates.
            try
            {
                await dlg.ShowAsync();
            }
            catch (COMException ex)
            {
                AppendLog($"[UI] Could not show failure dialog \"{title}\": {ex.Message}");
            }
        }

        private async Task ShowMessageDialogAsync(string title, string message)
        {
            var dlg = new ContentDialog
            {
                Title = title,
                Content = message,
                CloseButtonText = Services.Loc.Get("Ok"),
                XamlRoot = Content.XamlRoot
            };

            // Unlike TryShowMessageDialogAsync, any exception from showing the dialog reaches the
            // caller.
            await dlg.ShowAsync();
        }
    }
}
