using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using RalviTix.Models;
using RalviTix.Services;
using System.Threading.Tasks;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// async void because this is an event handler.
        /// </summary>
        private async void CheckRepairButton_Click(object sender, RoutedEventArgs e)
        {
            var drive = SelectedDrive();
            if (drive == null)
            {
                return;
            }

            // A mounted tape cannot be checked; tell the user instead
            if (drive.IsMounted)
            {
                await ShowMessageDialogAsync(Loc.Get("TapeIsMountedTitle"), Loc.Get("TapeIsMountedBody"));
                return;
            }

            // No mounted filesystem — dialog with spinner.
            var checkDialog = new ContentDialog
            {
                Title = string.Format(Loc.Get("CheckRepairTitleFormat"), drive.DriveLabel),
                Content = new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        new ProgressRing { IsActive = true, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = Loc.Get("CheckingTapeConsistency"), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 14 },
                        new TextBlock
                        {
                            Text = Loc.Get("RunningLtfsckToVerifyTheLtfs"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            TextAlignment = TextAlignment.Center,
                            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                        }
                    }
                },
                CloseButtonText = Loc.Get("Cancel")
            };
            // The dialog needs a XamlRoot before ShowAsync can display it in this window.
            checkDialog.XamlRoot = this.Content.XamlRoot;

            // Start the consistency check on a background thread
            LTFSService.ConsistencyCheckResult checkResult = null;
            using var checkCancel = new System.Threading.CancellationTokenSource();

            var checkTask = Task.Run(async () =>
            {
                // checkResult stays null if the check returns null, so the null test below shows
                // the failure message for that case.
                checkResult = await LTFSService.CheckConsistencyAsync(drive,
                    progress => { }, checkCancel.Token);
            });
            var checkDone = false;

            // If the check finished before the dialog opened, close it right away
            checkDialog.Opened += (s, args) =>
            {
                // Covers the race where the check ends before the dialog is shown; a Hide queued
                // earlier would then find nothing open.
                if (checkDone)
                {
                    checkDialog.Hide();
                }
            };

            // Close the dialog once the check has finished
            checkTask.ContinueWith(t =>
            {
                // Set before the Hide is queued, so the Opened handler can see it if the dialog
                // opens only after the check has ended.
                checkDone = true;
                // Runs on a pool thread, so the Hide call is marshalled back to the UI thread
                // through the dispatcher queue.
                return DispatcherQueue.TryEnqueue(() => checkDialog.Hide());
            }, TaskScheduler.Default);

            // Show the progress dialog while the check runs
            await checkDialog.ShowAsync();

            // The dialog closed before the check ended: the user pressed Cancel, which stops the
            // check and shows no result.
            if (!checkDone) checkCancel.Cancel();

            // Wait for the check to complete
            await checkTask;
            if (checkCancel.IsCancellationRequested) return;

            // If the check failed or result is unclear, show a simple message.
            if (checkResult == null)
            {
                await ShowMessageDialogAsync(Loc.Get("ConsistencyCheckFailedTitle"), Loc.Get("ConsistencyCheckFailedBody"));
                return;
            }

            // Show consistency result window with actual issues
            await ShowConsistencyCheckDialogAsync(drive, checkResult);
        }
    }
}
