/*
 * Runs the window's tape check and repair actions: updating the index, listing index generations,
 * verifying one, rolling back to one, and offering deep or full recovery when the generation list
 * cannot be read. Each action resolves the selected drive and hands an LTFSService call to
 * RunCheckRepairAsync, together with localized progress, success and failure texts and a short
 * tag. The rollback path chains dialogs in a fixed order: a warning, a generation picker built in
 * code, then a final confirmation. That confirmation can also start a disk-usage helper process,
 * which a background loop ends once the rollback task completes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using RalviTix.Models;
using RalviTix.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    #region Ltfsck commands

    /// <summary>
    /// Does nothing when no drive is selected; otherwise the index update runs through the shared
    /// wrapper, and each output line is passed straight to AppendLog.
    /// </summary>
    private async void OnUpdateIndexClicked(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive == null) return;
        await RunCheckRepairAsync(drive, () => LTFSService.UpdateIndexAsync(drive, line => AppendLog(line)),
            Loc.Get("UpdatingIndex"),
            Loc.Get("IndexUpdateSuccessMsg"), Loc.Get("IndexUpdateFailureMsg"), "update_index");
    }

    /// <summary>
    /// Walks the user from a general warning to a listing of generations, and then to a picker
    /// whose buttons lead to OnVerifyGeneration or OnDoRollback.
    /// </summary>
    private async void OnRollbackClicked(object sender, RoutedEventArgs e)
    {
        var drive = SelectedDrive();
        if (drive == null) return;
        // Show warning dialog
        ContentDialog warningDialog = new()
        {
            Title = Loc.Get("ConfirmRollback"),
            Content = Loc.Get("RollbackWarningDesc"),
            PrimaryButtonText = Loc.Get("Confirm"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        // Any result other than the primary button, including dismissing the dialog, returns
        // before the listing runs.
        if (await warningDialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        // Run retrieval with streaming output
        var (exitCode, listResult, rawOutput) = await LTFSService.ListRollbackPointsAsync(drive, line =>
        {
            // Output lines are queued on the window's DispatcherQueue, so AppendLog runs on the UI
            // thread whatever thread raises the callback.
            DispatcherQueue.TryEnqueue(() => AppendLog(line));
        });

        // The list counts as unreadable only when a non-zero exit comes with no output at all; a
        // failure that printed anything falls through to the checks below.
        if (exitCode != 0 && string.IsNullOrEmpty(rawOutput))
        {
            AppendLog(Loc.Get("NoGenerationsFound"));

            // Offer recovery when the generations could not be read
            ContentDialog? errorDialog = null;

            // errorDialog is declared before the buttons so their handlers can close it, but it is
            // assigned only after the buttons and panel exist.
            var deepRecoveryBtn = new Button { Content = Loc.Get("DeepRecovery2") };
            deepRecoveryBtn.Click += async (s, args) =>
            {
                // Hiding the error dialog first and yielding briefly lets the next dialog open,
                // since WinUI allows only one ContentDialog open at a time.
                errorDialog?.Hide();
                await Task.Delay(1);

                // Recovery Explanation Dialog
                ContentDialog recoveryDialog = new()
                {
                    Title = Loc.Get("DeepRecovery2"),
                    Content = Loc.Get("DeepRecoveryExplanationA"),
                    PrimaryButtonText = Loc.Get("Recover"),
                    CloseButtonText = Loc.Get("Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                };
                if (await recoveryDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    await Task.Delay(1);
                    // Confirming runs deep recovery through the shared wrapper under the tag
                    // deep_recovery, with its output marshalled to the UI thread like the listing.
                    await RunCheckRepairAsync(drive, () => LTFSService.DeepRecoveryAsync(drive, line =>
                        {
                            DispatcherQueue.TryEnqueue(() => AppendLog(line));
                        }),
                        Loc.Get("RunningDeepRecovery"),
                        Loc.Get("DeepRecoverySuccessMsg"), Loc.Get("DeepRecoveryFailureMsg"), "deep_recovery");
                }
            };

            // Works the same way as the deep recovery button, but calls FullRecoveryAsync with its
            // own texts and the tag full_recovery.
            var fullRecoveryBtn = new Button { Content = Loc.Get("FullRecovery2") };
            fullRecoveryBtn.Click += async (s, args) =>
            {
                errorDialog?.Hide();
                await Task.Delay(1);

                // Recovery Explanation Dialog
                ContentDialog recoveryDialog = new()
                {
                    Title = Loc.Get("FullRecovery2"),
                    Content = Loc.Get("FullRecoveryExplanationA"),
                    PrimaryButtonText = Loc.Get("Recover"),
                    CloseButtonText = Loc.Get("Cancel"),
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = Content.XamlRoot
                };
                if (await recoveryDialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    await Task.Delay(1);
                    await RunCheckRepairAsync(drive, () => LTFSService.FullRecoveryAsync(drive, line =>
                        {
                            DispatcherQueue.TryEnqueue(() => AppendLog(line));
                        }),
                        Loc.Get("RunningFullRecovery"),
                        Loc.Get("FullRecoverySuccessMsg"), Loc.Get("FullRecoveryFailureMsg"), "full_recovery");
                }
            };

            var recoveryPanel = new StackPanel { Spacing = 12 };
            recoveryPanel.Children.Add(new TextBlock { Text = Loc.Get("NoGenerationsFound"), TextWrapping = TextWrapping.Wrap });
            recoveryPanel.Children.Add(deepRecoveryBtn);
            recoveryPanel.Children.Add(fullRecoveryBtn);

            // The dialog has no title and only a close button, so a recovery can be chosen only
            // through the two buttons in the panel.
            errorDialog = new ContentDialog
            {
                Content = recoveryPanel,
                CloseButtonText = Loc.Get("Cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            // ShowAsync returns as soon as either button hides the dialog, so this method can
            // return while a recovery started from a button handler is still running.
            await errorDialog.ShowAsync();
            return;
        }

        // The listing ran but found no generations. There is nothing to pick from, so only a log
        // line is written and no recovery is offered. A failed listing without a result lands here too.
        if (listResult == null || listResult.RollbackPoints.Count == 0)
        {
            AppendLog(Loc.Get("NoGenerationsFound"));
            return;
        }

        // Track selected generation
        int[] selectedGen = { 0 };
        // selectedGen is a one-element array, so the click lambdas and updateButtonStates share
        // one mutable slot, where 0 means nothing is picked. genButtons keeps each row's border so
        // that a click can restyle every row.
        var genButtons = new List<(Button btn, Border border, int gen)>();
        // The highest generation number counts as the current one; for points 3, 5 and 7 it is 7,
        // and that row is labelled current.
        var newestGen = listResult.RollbackPoints.Max(g => g.Generation);

        // Build list of generations with radio-style buttons
        var genPanel = new StackPanel { Spacing = 8 };
        // The newest generation is marked as the tape's current one.
        string genLabel(int g, int newest) => g == newest ? $"Gen {g} ({Loc.Get("InfoLabelCurrent")})" : $"Gen {g}";
        // Each row shows where the index sits: its backlink partition, own partition and position.
        foreach (var (gen, bank, partition, block, timestamp) in listResult.RollbackPoints
                     .Select(p => (p.Generation, p.BackPartition, p.SelfPartition, p.SelfPosition, p.DateTime))
                     .OrderByDescending(g => g.Generation))
        {
            // Rows are built newest first, because of the descending order above.
            var innerPanel = new StackPanel { Spacing = 2 };
            innerPanel.Children.Add(new TextBlock { Text = genLabel(gen, newestGen), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            innerPanel.Children.Add(new TextBlock { Text = timestamp, Opacity = 0.7, FontSize = 12 });
            // Each value appears twice, once plain and once after its letter. For example, bank 1,
            // partition 0 and block 4520 show as "1 B1 : 0 P0 : 4520 b4520" after the localized
            // label.
            innerPanel.Children.Add(new TextBlock { Text = $"{Loc.Get("BankDataPartBlock")} {bank} B{bank} : {partition} P{partition} : {block} b{block}", Opacity = 0.6, FontSize = 11 });

            // Each row's handler keeps the generation of that row.
            int capturedGen = gen;
            var innerBorder = new Border
            {
                Style = (Style)Application.Current.Resources["GenerationItemBorderStyle"],
                Child = innerPanel
            };

            var btn = new Button
            {
                Style = (Style)Application.Current.Resources["GenerationItemButtonStyle"],
                Content = innerBorder
            };
            // A click stores this row's generation and gives only its border the active style,
            // resetting all the others. A second handler attached later refreshes the action
            // buttons.
            btn.Click += (s, args) =>
            {
                selectedGen[0] = capturedGen;
                foreach (var (b, border, g) in genButtons)
                {
                    border.Style = (Style)Application.Current.Resources[g == capturedGen ? "GenerationItemActiveBorderStyle" : "GenerationItemBorderStyle"];
                }
            };

            genButtons.Add((btn, innerBorder, gen));
            genPanel.Children.Add(btn);
        }

        // MaxHeight keeps a long list of generations scrollable inside the dialog instead of
        // stretching it.
        var scrollViewer = new Microsoft.UI.Xaml.Controls.ScrollViewer
        {
            Content = genPanel,
            MaxHeight = 400
        };

        // Action buttons
        var hintText = new TextBlock
        {
            Text = Loc.Get("SelectGenerationHint"),
            Opacity = 0.7,
            Margin = new Thickness(0, 0, 0, 8)
        };

        // Both actions stay disabled until a row is picked.
        var verifyBtn = new Button { Content = Loc.Get("VerifyGeneration"), IsEnabled = false };
        var rollbackBtn = new Button { Content = Loc.Get("AttemptRollback"), IsEnabled = false };
        verifyBtn.Width = 300;
        rollbackBtn.Width = 300;
        verifyBtn.Padding = new Thickness(24, 8, 24, 8);
        rollbackBtn.Padding = new Thickness(24, 8, 24, 8);

        // Enable buttons when a generation is selected (0 = none; gen1 is valid)
        void updateButtonStates()
        {
            var gen = selectedGen[0];
            verifyBtn.IsEnabled = gen > 0;
            // With newest 7, picking 7 enables only Verify, since rolling back to the current
            // generation is not offered; picking 5 enables both buttons.
            rollbackBtn.IsEnabled = gen > 0 && gen != newestGen;
        }

        // These handlers are attached after the selection handlers, so selectedGen already holds
        // the new value when the button states are recomputed.
        foreach (var (btn, _, _) in genButtons)
        {
            btn.Click += (s, args) => updateButtonStates();
        }

        var actionPanel = new StackPanel { Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
        actionPanel.Children.Add(new TextBlock { Text = Loc.Get("WhatToDoWithGeneration"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        actionPanel.Children.Add(verifyBtn);
        actionPanel.Children.Add(rollbackBtn);

        var mainPanel = new StackPanel
        {
            Spacing = 16
        };
        mainPanel.Children.Add(scrollViewer);
        mainPanel.Children.Add(actionPanel);

        // The dialog is created before the action handlers are wired, so that each handler can
        // hide it.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("AvailableGenerations"),
            Content = mainPanel,
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        // Verify button: run ltfsck for the selected generation's block
        verifyBtn.Click += (s, args) => OnVerifyGeneration(dialog, selectedGen[0]);

        // Rollback button: perform actual rollback
        rollbackBtn.Click += (s, args) => OnDoRollback(dialog, selectedGen[0], drive);

        // Cancel closes the picker without touching the tape; the verify and rollback handlers
        // hide it themselves.
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Reads the selected drive again instead of reusing the one the list came from, and returns at
    /// once for gen 0, meaning nothing is picked.
    /// </summary>
    private async void OnVerifyGeneration(ContentDialog dialog, int gen)
    {
        if (gen <= 0) return;
        var drive = SelectedDrive();
        if (drive == null) return;
        // The picker is hidden, and the method yields briefly before the wrapper runs, so no
        // ContentDialog is open by then.
        dialog.Hide();
        await Task.Delay(1);

        // The log tag includes the generation, so generation 5 runs under verify_gen5.
        await RunCheckRepairAsync(drive, () => LTFSService.VerifyGenerationAsync(drive, gen, line => AppendLog(line)),
            string.Format(Loc.Get("VerifyingGenerationFormat"), gen),
            string.Format(Loc.Get("GenerationVerifiedSuccessFormat"), gen), string.Format(Loc.Get("GenerationVerifyFailedFormat"), gen), $"verify_gen{gen}");
    }

    /// <summary>
    /// Uses the drive captured when the list was read, not the current selection.
    /// </summary>
    private async void OnDoRollback(ContentDialog dialog, int gen, TapeDrive drive)
    {
        // Returns at once for gen 0; otherwise the picker is hidden and the method waits briefly,
        // so the dialogs below can open.
        if (gen <= 0) return;
        dialog.Hide();
        await Task.Delay(10);

        // Pre-check: DA drive usability
        if (drive.MountedDriveLetter is not string driveLetter)
        {
            // Without a mounted drive letter the rollback stops here with an explanatory dialog;
            // the letter is needed later as the helper's argument.
            await Task.Delay(1);
            ContentDialog driveNotAvailableDlg = new()
            {
                Title = Loc.Get("DriveNotAvailableTitle"),
                Content = Loc.Get("DriveNotAvailableDesc"),
                CloseButtonText = Loc.Get("OK"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = Content.XamlRoot
            };
            await driveNotAvailableDlg.ShowAsync();
            return;
        }

        // Add checkbox to warning dialog
        CheckBox diskUsageCheck = new()
        {
            Content = Loc.Get("FileSystemUsageIndicatorCheckbox")
        };

        // Show warning dialog
        var warningPanel = new StackPanel
        {
            Spacing = 12
        };
        warningPanel.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.Get("RollbackWarningDescFormat"), gen),
            TextWrapping = TextWrapping.Wrap,
            Width = 350
        });
        // The checkbox state is read only after the confirmation dialog closes.
        warningPanel.Children.Add(diskUsageCheck);

        ContentDialog rollbackWarningDialog = new()
        {
            Title = string.Format(Loc.Get("RollbackGenerationTitleFormat"), gen),
            Content = warningPanel,
            PrimaryButtonText = Loc.Get("RollbackExecute"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot
        };

        // Only the primary button proceeds; Cancel or dismissing the dialog ends the flow with
        // nothing changed.
        var isRollbackConfirmed = await rollbackWarningDialog.ShowAsync() == ContentDialogResult.Primary;
        if (!isRollbackConfirmed)
        {
            return;
        }

        ProcessStartInfo? diskUsagePsi = null;
        Process? diskUsageProcess = null;

        // The helper is launched only when the user ticked the box. Its path is built from the
        // app's base directory, since a relative path would resolve against the current directory.
        if (diskUsageCheck.IsChecked == true)
        {
            // The helper runs without a shell or console window, and the drive letter is its only
            // argument.
            diskUsagePsi = new ProcessStartInfo
            {
                FileName = Path.Combine(AppContext.BaseDirectory, "FileSystemUsageIndicator.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            diskUsagePsi.ArgumentList.Add(driveLetter);

            diskUsageProcess = new Process
            {
                StartInfo = diskUsagePsi
            };
            // A failed start is swallowed, so the rollback still runs without the indicator.
            try
            {
                diskUsageProcess?.Start();
            }
            catch { }
        }

        // The rollback task is kept rather than awaited at once, so that the watcher below can be
        // set up while it runs.
        var rollbackTask = RunCheckRepairAsync(drive, () => LTFSService.RollbackToGenerationAsync(drive, gen, onLine: line => AppendLog(line)),
            string.Format(Loc.Get("RollingBackToGenerationFormat"), gen),
            Loc.Get("RollbackSuccessMsg"), Loc.Get("RollbackFailureMsg"), $"rollback_gen{gen}");

        // Show file system indicator only if the user opted in (no taskbar button)
        if (diskUsagePsi is not null)
        {
            // rollbackDone is set on the UI context once rollbackTask finishes, whatever its
            // outcome, because ContinueWith here has no continuation condition.
            var rollbackDone = new TaskCompletionSource();
            _ = rollbackTask.ContinueWith(_ => rollbackDone.TrySetResult(),
                TaskScheduler.FromCurrentSynchronizationContext());

            // The background loop checks every five seconds. After the rollback completes, it
            // kills the helper if it is still running, leaves the loop and disposes the process.
            // The helper can therefore outlive the rollback by up to five seconds: a rollback
            // ending at 12 s is noticed at the 15 s check.
            Task.Run(() =>
            {
                for (; ; )
                {
                    if (rollbackDone.Task.IsCompleted && diskUsageProcess?.HasExited == false)
                    {
                        diskUsageProcess.Kill();
                    }

                    // Check whether the rollback has been completed
                    try
                    {
                        if (rollbackDone.Task.IsCompleted)
                        {
                            break;
                        }
                    }
                    catch { }

                    System.Threading.Thread.Sleep(5000);
                }
                diskUsageProcess?.Dispose();
            });
        }

        // Awaiting here keeps the handler alive until the rollback finishes, and any exception
        // from the rollback task surfaces at this point.
        await rollbackTask;
    }

    #endregion
}
