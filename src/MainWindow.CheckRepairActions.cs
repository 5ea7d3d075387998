/*
 * Handles the generation picker and the check-and-repair actions for a tape drive's LTFS volume in
 * the main window. Generation buttons toggle a shared one-slot selection, and the rollback handler
 * reads it later. The rollback, deep-recovery and full-recovery handlers each hide the picker
 * dialog and ask for confirmation in a new dialog. They then hand an LTFSService call to
 * RunCheckRepairAsync, along with localized progress, success and failure texts and a log-file
 * prefix. RunCheckRepairAction shows a progress dialog while an action runs off the UI thread,
 * logs the result and saves it to a text file under Documents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// selectedGen is a one-element array, so the value is shared with handlers that read it
        /// later, such as OnRollbackClick. Clicking the already selected generation clears it to
        /// -1; any other click selects that generation. With 3 selected, clicking 3 gives -1 and
        /// clicking 5 gives 5.
        /// </summary>
        private static void OnGenerationButtonClick(int capturedGen, int[] selectedGen, List<(Button Btn, Border Bar, int Gen)> genButtons)
        {
            selectedGen[0] = selectedGen[0] == capturedGen ? -1 : capturedGen;
            foreach (var entry in genButtons)
            {
                // Every bar is repainted on each click, so only the selected one keeps the faint
                // translucent blue tint and the rest have no background.
                entry.Bar.Background = entry.Gen == selectedGen[0]
                    ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(30, 0, 120, 212))
                    : null;
            }
        }

        /// <summary>
        /// Log lines go straight to AppendLog, and default is passed for the last argument.
        /// </summary>
        private Task<(int exitCode, string output)> VerifyGeneration(TapeDrive drive, int gen)
        {
            return LTFSService.VerifyGenerationAsync(drive, gen, line => AppendLog(line), default);
        }

        private async void OnRollbackClick(TapeDrive drive, ContentDialog dialog, int[] selectedGen, int newestGen)
        {
            // Nothing happens, and the picker stays open, if no generation is selected (-1 or 0)
            // or if the newest generation is selected.
            int gen = selectedGen[0];
            if (gen <= 0 || gen == newestGen) return;

            // Hiding the picker and yielding once lets it close before the next ContentDialog
            // opens, since WinUI allows only one open ContentDialog at a time.
            dialog.Hide();
            await Task.Delay(1);

            var confirmCheck = new CheckBox
            {
                Content = Loc.Get("EraseHistory"),
                IsChecked = false,
                Margin = new Thickness(0, 8, 0, 0),
            };

            var eraseWarning = new TextBlock
            {
                Text = Loc.Get("OlderRollbackPointsWillBePreserved"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                Margin = new Thickness(0, 4, 0, 0),
            };

            // The checkbox switches the note between the generation-specific erase warning in
            // orange and the neutral preservation note in the theme's secondary brush.
            confirmCheck.Checked += (_, _) =>
            {
                eraseWarning.Text = string.Format(Loc.Get("EraseHistoryWarningFormat"), gen);
                eraseWarning.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00));
            };
            confirmCheck.Unchecked += (_, _) =>
            {
                eraseWarning.Text = Loc.Get("OlderRollbackPointsWillBePreserved");
                eraseWarning.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
            };

            var confirmBody = new StackPanel { Spacing = 4 };
            confirmBody.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.Get("RollbackConfirmBodyFormat"), gen),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });
            confirmBody.Children.Add(confirmCheck);
            confirmBody.Children.Add(eraseWarning);

            // Close is the default button, so pressing Enter cancels instead of starting the
            // rollback.
            var rollbackConfirmDialog = new ContentDialog
            {
                Title = string.Format(Loc.Get("RollbackConfirmTitleFormat"), gen),
                Content = confirmBody,
                PrimaryButtonText = Loc.Get("Rollback"),
                CloseButtonText = Loc.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot,
            };

            if (await rollbackConfirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            // IsChecked is a nullable bool, and null counts as not erasing. The value is read once
            // after the dialog closes and captured for the action.
            bool eraseHistory = confirmCheck.IsChecked ?? false;
            await Task.Delay(1);
            // The log prefix carries the generation, so rolling back to generation 4 saves its log
            // as "rollback_gen4".
            await RunCheckRepairAsync(drive, () => LTFSService.RollbackToGenerationAsync(drive, gen, eraseHistory, line => AppendLog(line), default),
                string.Format(Loc.Get("RollingBackToGenerationFormat"), gen),
                string.Format(Loc.Get("RollbackSuccessFormat"), gen),
                string.Format(Loc.Get("RollbackFailedFormat"), gen),
                $"rollback_gen{gen}");
        }

        /// <summary>
        /// Same flow as rollback: close the picker, ask for confirmation, then run through
        /// RunCheckRepairAsync with a progress dialog and a saved log prefixed "deep_recovery".
        /// </summary>
        private async void OnDeepRecoveryClick(TapeDrive drive, ContentDialog dialog)
        {
            dialog.Hide();
            await Task.Delay(1);

            var confirmDialog = new ContentDialog
            {
                Title = Loc.Get("DeepRecovery2"),
                Content = Loc.Get("DeepRecoveryExplanationB"),
                PrimaryButtonText = Loc.Get("Recover"),
                CloseButtonText = Loc.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            await Task.Delay(1);
            await RunCheckRepairAsync(drive,
                () => LTFSService.DeepRecoveryAsync(drive, line => AppendLog(line), default),
                Loc.Get("RunningDeepRecovery"),
                Loc.Get("DeepRecoverySuccessMsg"),
                Loc.Get("DeepRecoveryFailureMsg"),
                "deep_recovery");
        }

        /// <summary>
        /// Follows the same hide, confirm and run flow as deep recovery, using the full-recovery
        /// texts and the "full_recovery" log prefix.
        /// </summary>
        private async void OnFullRecoveryClick(TapeDrive drive, ContentDialog dialog)
        {
            dialog.Hide();
            await Task.Delay(1);

            var confirmDialog = new ContentDialog
            {
                Title = Loc.Get("FullRecovery2"),
                Content = Loc.Get("FullRecoveryExplanationB"),
                PrimaryButtonText = Loc.Get("Recover"),
                CloseButtonText = Loc.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };

            if (await confirmDialog.ShowAsync() != ContentDialogResult.Primary) return;

            await Task.Delay(1);
            await RunCheckRepairAsync(drive,
                () => LTFSService.FullRecoveryAsync(drive, line => AppendLog(line), default),
                Loc.Get("RunningFullRecovery"),
                Loc.Get("FullRecoverySuccessMsg"),
                Loc.Get("FullRecoveryFailureMsg"),
                "full_recovery");
        }

        /// <summary>
        /// Runs an action while a progress dialog is shown, then writes the exit code, the output
        /// and a success or failure line to the log. It also saves the result to a file. An exit
        /// code of 0 counts as success, and any other value counts as failure.
        /// </summary>
        private async Task RunCheckRepairAction(
            TapeDrive drive, string title,
            Func<Task<(int exitCode, string output)>> action,
            string successMessage, string failureMessage, string artifactPrefix)
        {
            int exitCode = 0;
            string output = "";
            bool actionDone = false;
            ContentDialog? progressDialog = null;
            AppendLog($"--- {title} ---");

            // The action runs on the thread pool. Its result goes into locals captured by the
            // closure, and they are read only after actionTask has been awaited.
            var actionTask = Task.Run(async () =>
            {
                var result = await action();
                exitCode = result.exitCode;
                output = result.output;
            });
            // The continuation runs whether the action succeeds or throws. It moves to the UI
            // thread to set actionDone and close the dialog, which makes ShowAsync below return.
            // Hide is guarded because the dialog may not be open yet.
            _ = actionTask.ContinueWith(_ =>
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    actionDone = true;
                    try { progressDialog?.Hide(); } catch { }
                });
            }, TaskScheduler.Default);

            progressDialog = new ContentDialog
            {
                Title = Loc.Get("Working"),
                Content = title,
                CloseButtonText = Loc.Get("Cancel"),
                XamlRoot = Content.XamlRoot
            };
            // If the action already completed before this dialog appeared, hide it immediately.
            progressDialog.Opened += (_, _) =>
            {
                if (actionDone)
                {
                    try { progressDialog.Hide(); } catch { }
                }
            };
            // This returns when the action finishes or the user presses Cancel. Cancel only closes
            // the dialog and does not stop the action, so the action is awaited before its result
            // is read; an action that throws counts as failed, with its error as the output.
            await progressDialog.ShowAsync();
            try { await actionTask; }
            catch (Exception ex) { exitCode = -1; output = ex.Message; }

            // Button states are refreshed before logging, because the action may have changed the
            // drive's state.
            RefreshButtonStates(drive);
            AppendLog($"Exit code: {exitCode}");
            // Output that is empty or only whitespace is left out of the log, but it is still
            // written to the saved file.
            if (!string.IsNullOrWhiteSpace(output)) AppendLog(output);
            AppendLog(exitCode == 0 ? successMessage : failureMessage);

            // Any character that is not a letter or digit becomes an underscore, so "AB-12 3"
            // becomes "AB_12_3". The drive's own serial is used when there is no medium serial.
            var safeName = string.Concat((drive.MamData?.MediumSerial ?? drive.SerialNumber).Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            // Any failure while saving the log file is ignored, so it cannot change the result
            // that has already been logged.
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "RensaraATOM5", "RensaraATOM_LTFS", "logs");
                // CreateDirectory does nothing if the folder already exists, so it is safe to call
                // on every run.
                Directory.CreateDirectory(logDir);
                // The name combines the prefix, the serial and the local time to the second, for
                // example deep_recovery_AB_12_3_ followed by the timestamp and .txt.
                var logPath = Path.Combine(logDir,
                    $"{artifactPrefix}_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.WriteAllText(logPath, $"=== {title} ===\nExit code: {exitCode}\n\nOutput:\n{output}");
            }
            catch { }
        }

        private void RefreshRecoveryButtonVisibility(TapeDrive drive)
        {
            // This may be called from any thread; off the UI thread it posts itself back to the
            // dispatcher and returns. A null drive or a missing DispatcherQueue skips the hop.
            if (drive != null && DispatcherQueue != null && !DispatcherQueue.HasThreadAccess)
            {
                DispatcherQueue.TryEnqueue(() => RefreshRecoveryButtonVisibility(drive));
                return;
            }
            if (drive == null) return;
            // Logs the drive fields that decide visibility, so the chosen state can be traced in
            // the log.
            AppendLog($"DEBUG RefreshRecoveryButtonVisibility: IsLtfsFormatted={drive.IsLtfsFormatted}, LtfsStatus={drive.LtfsStatus}, LtfsDriveLetter={drive.MountedDriveLetter}");
            if (CheckRepairButton != null)
                CheckRepairButton.Visibility = drive.LtfsStatus == "LTFS_ERROR" ? Visibility.Visible : Visibility.Collapsed;
            if (CheckRepairButton != null)
                CheckRepairButton.Visibility = (drive.IsLtfsFormatted || drive.HasWrittenData) ? Visibility.Visible : Visibility.Collapsed;
            if (CheckRepairButton != null)
                CheckRepairButton.Visibility = drive.LtfsStatus == "LTFS_ERROR" ? Visibility.Visible : Visibility.Collapsed;
            if (CheckRepairButton != null)
                CheckRepairButton.Visibility = drive.LtfsStatus == "LTFS_ERROR" ? Visibility.Visible : Visibility.Collapsed;
            if (CheckRepairButton != null)
                CheckRepairButton.Visibility = (drive.IsLtfsFormatted || drive.HasWrittenData) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
