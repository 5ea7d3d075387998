/*
 * Adds the drive check-and-repair flow to the main window. It runs an ltfsck rollback-point
 * listing on a background task behind a progress dialog, then branches on the result. When no
 * rollback points come back, an error dialog shows part of the output and offers deep or full
 * recovery. Otherwise a second dialog lists the generations, and the user picks one to verify or
 * roll back to, or starts a recovery. The listing output is saved through SaveCheckRepairLog on
 * both paths.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs ltfsck --list-rollback-points against the drive and shows results
    /// in a dialog. Saves the full output to the tape log folder. Deep/full
    /// recovery is handled separately via RunDeepRecoveryAsync and RunFullRecoveryAsync.
    /// </summary>
    private async Task CheckDriveAsync(TapeDrive drive)
    {
        // Show a scanning dialog immediately so the user sees feedback
        // while we wait for physical tape seeks (can take 30-60+ seconds).
        var scanDialog = new ContentDialog
        {
            Title   = string.Format(Loc.Get("CheckRepairTitleFormat"), drive.DriveLabel),
            Content = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new ProgressRing { IsActive = true, Width = 32, Height = 32,
                        HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock
                    {
                        Text           = Loc.Get("ListingRollbackPoints"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize       = 14,
                    },
                    new TextBlock
                    {
                        Text           = Loc.Get("ReadingLtfsIndexGenerationsFromThe"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        FontSize       = 12,
                        TextAlignment  = TextAlignment.Center,
                        Foreground     = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                    },
                },
            },
            CloseButtonText = Loc.Get("Cancel"),
            XamlRoot        = Content.XamlRoot,
        };

        // The background task writes these locals. The defaults (no result, empty output, exit
        // code -1) stand for "nothing came back".
        LTFSService.LtfsckListResult? listResult = null;
        string rawOutput = "";
        int exitCode = -1;

        // Task.Run keeps the tape listing off the UI thread. Exceptions are caught and turned into
        // rawOutput and exitCode -1, so the later await never throws and the failure path shows
        // the exception message instead.
        var scanTask = Task.Run(async () =>
        {
            try
            {
                (exitCode, listResult, rawOutput) = await LTFSService.ListRollbackPointsAsync(drive);
            }
            catch (Exception ex) { rawOutput = ex.Message; exitCode = -1; }
        });

        bool scanDone = false;
        // Auto-hide is wired to Opened so Hide is never called before the dialog is actually
        // showing. If the scan has already finished by then, the dialog hides almost at once.
        scanDialog.Opened += (_, _) =>
        {
#pragma warning disable CS1998
            _ = Task.Run(async () =>
            {
                await scanTask;
                scanDone = true;
                // The waiting task runs on the thread pool, so Hide is queued back to the UI
                // thread. Any exception from Hide is ignored.
                DispatcherQueue.TryEnqueue(() =>
                {
                    try { scanDialog.Hide(); } catch { }
                });
            });
#pragma warning restore CS1998
        };

        _ = scanTask.ContinueWith(_ => scanDone = true, TaskScheduler.Default);

        // ShowAsync returns when the dialog is hidden (by our auto-hide or user click).
        await scanDialog.ShowAsync();

        // Wait for the scan task to finish (it may already be done)
        await scanTask;

        // Both a null result and an empty list take the failure path. This keeps
        // ShowCheckRepairResults from ever receiving an empty list, which its Max call depends on.
        if (listResult == null || listResult.RollbackPoints.Count == 0)
        {
            // The full untruncated output goes to the log under a failure tag. The dialog shows at
            // most 600 characters of it.
            SaveCheckRepairLog(drive.SerialNumber, "list_rollback_points_failed", rawOutput);

            // Determine a helpful message
            var message = exitCode == -1 && string.IsNullOrEmpty(rawOutput)
                ? Loc.Get("NoLtfsAddressAvailable")
                : Loc.Get("LtfsckCouldNotReadIndexes");

            // The dialog is declared before the buttons so their click handlers can capture the
            // variable. It is assigned below before ShowAsync, so it is set by the time a click
            // can happen.
            ContentDialog? errorDialog = null;
            var errorContent = new StackPanel { Spacing = 12, MaxWidth = 580 };
            errorContent.Children.Add(new TextBlock
            {
                Text          = message,
                FontSize      = 13,
                TextWrapping  = TextWrapping.Wrap,
                Foreground    = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            });

            // The output expander appears only when there is output. For example, a 1000-character
            // output shows its first 600 characters followed by an ellipsis.
            if (!string.IsNullOrEmpty(rawOutput))
            {
                errorContent.Children.Add(new Expander
                {
                    Header  = Loc.Get("OutputLog"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Content = new ScrollViewer
                    {
                        MaxHeight   = 160,
                        Content     = new TextBlock
                        {
                            Text          = rawOutput.Length > 600
                                ? rawOutput[..600] + "…"
                                : rawOutput,
                            FontSize      = 11,
                            FontFamily    = new FontFamily("Consolas"),
                            TextWrapping  = TextWrapping.Wrap,
                            IsTextSelectionEnabled = true,
                            Foreground    = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                        },
                    },
                });
            }

            // Deep and full recovery stay available even though no index generation could be read.
            var recoveryButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };

            var btnDeep = new Button
            {
                Content = Loc.Get("DeepRecovery"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xDC, 0x32, 0x32)), // Red
            };
            var btnFull = new Button
            {
                Content = Loc.Get("FullRecovery"),
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00)), // Orange
            };

            recoveryButtons.Children.Add(btnDeep);
            recoveryButtons.Children.Add(btnFull);
            errorContent.Children.Add(recoveryButtons);

            // Taking the dialog and nulling the field means only one click acts on it. Setting
            // ActiveOperation marks the drive busy before recovery begins.
            btnDeep.Click += async (_, _) =>
            {
                var dialog = errorDialog;
                errorDialog = null;
                if (dialog != null)
                {
                    // The error dialog is already open: a second ShowAsync on it would throw.
                    try { dialog.Hide(); } catch { }
                    // Awaiting a one-millisecond delay gives the UI thread a turn so the hide
                    // completes before recovery runs. WinUI allows only one ContentDialog to be
                    // open at a time.
                    await Task.Delay(1);
                }
                drive.ActiveOperation = ActiveOperation.CheckRepair;
                await RunDeepRecoveryAsync(drive);
            };

            btnFull.Click += async (_, _) =>
            {
                var dialog = errorDialog;
                errorDialog = null;
                if (dialog != null)
                {
                    // The error dialog is already open: a second ShowAsync on it would throw.
                    try { dialog.Hide(); } catch { }
                    await Task.Delay(1);
                }
                drive.ActiveOperation = ActiveOperation.CheckRepair;
                // The operation is reset to None only when RunFullRecoveryAsync completes normally;
                // if it throws, the drive stays in CheckRepair.
                await RunFullRecoveryAsync(drive);
                drive.ActiveOperation = ActiveOperation.None;
            };

            errorDialog = new ContentDialog
            {
                Title   = Loc.Get("FailedToReadTapeIndexes"),
                Content = new ScrollViewer
                {
                    Content = errorContent,
                    MaxHeight = 400,
                },
                CloseButtonText = Loc.Get("Close"),
                XamlRoot        = Content.XamlRoot,
            };

            // ShowAsync returns when the dialog is closed or hidden by a recovery button. A
            // recovery started from a button keeps running in its click handler after this method
            // returns.
            await errorDialog.ShowAsync();
            return;
        }

        // The success path logs under its own tag before handing the parsed points to the results
        // dialog.
        SaveCheckRepairLog(drive.SerialNumber, "list_rollback_points", rawOutput);
        await ShowCheckRepairResults(drive, listResult);
    }

    /// <summary>
    /// Lists the rollback points newest first. Clicking a generation selects it (clicking it again
    /// clears the selection); a selection enables Verify, and Rollback for any but the newest.
    /// Deep and full recovery are always offered. Every action closes this dialog first.
    /// </summary>
    private async Task ShowCheckRepairResults(TapeDrive drive, LTFSService.LtfsckListResult listResult)
    {
        // A one-element array lets the click lambdas and OnGenerationButtonClick share and change
        // the selection; -1 means nothing is selected.
        int[] selectedGen = { -1 };
        var genButtons = new List<(Button Btn, Border Bar, int Gen)>();
        // Max throws on an empty sequence. CheckDriveAsync only calls this method with at least
        // one rollback point.
        var newestGen = listResult.RollbackPoints.Max(p => p.Generation);

        var verifyBtn   = new Button { Content = Loc.Get("VerifyGeneration"), IsEnabled = false };
        var rollbackBtn = new Button { Content = Loc.Get("AttemptRollback"), IsEnabled = false };
        var deepBtn = new Button { Content = Loc.Get("DeepRecovery"), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xDC, 0x32, 0x32)) };
        var fullBtn = new Button { Content = Loc.Get("FullRecovery"), Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8C, 0x00)) };

        var genPanel = new StackPanel { Spacing = 4 };
        // Newest generation first; only that entry carries the "current" label.
        foreach (var point in listResult.RollbackPoints.OrderByDescending(p => p.Generation))
        {
            var rows = new StackPanel { Spacing = 2 };
            rows.Children.Add(new TextBlock
            {
                Text = point.Generation == newestGen ? $"Gen {point.Generation} ({Loc.Get("InfoLabelCurrent")})" : $"Gen {point.Generation}",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            });
            rows.Children.Add(new TextBlock { Text = point.DateTime, FontSize = 12, Opacity = 0.7 });
            // A missing commit message adds no line, so that entry is one line shorter.
            if (point.CommitMessage != null)
                rows.Children.Add(new TextBlock { Text = point.CommitMessage, FontSize = 11, Opacity = 0.6, TextWrapping = TextWrapping.Wrap });

            var bar = new Border { Child = rows, Padding = new Thickness(8, 4, 8, 4), CornerRadius = new CornerRadius(4) };
            var btn = new Button { Content = bar, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            // Each button's handler works with its own generation number.
            int capturedGen = point.Generation;
            btn.Click += (_, _) =>
            {
                // The call runs first because the enabled states below read the selection it
                // leaves behind. With newest generation 12, selecting 12 enables only Verify;
                // selecting 9 enables Verify and Rollback. A cleared selection (-1) disables both.
                OnGenerationButtonClick(capturedGen, selectedGen, genButtons);
                verifyBtn.IsEnabled   = selectedGen[0] > 0;
                rollbackBtn.IsEnabled = selectedGen[0] > 0 && selectedGen[0] != newestGen;
            };
            // The button, its border and its generation are kept together so
            // OnGenerationButtonClick can act on every entry, not just the clicked one.
            genButtons.Add((btn, bar, capturedGen));
            genPanel.Children.Add(btn);
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var b in new[] { verifyBtn, rollbackBtn, deepBtn, fullBtn }) actions.Children.Add(b);

        var panel = new StackPanel { Spacing = 8, MaxWidth = 580 };
        panel.Children.Add(new TextBlock { Text = Loc.Get("SelectGenerationHint"), Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ScrollViewer { Content = genPanel, MaxHeight = 320 });
        panel.Children.Add(actions);

        var dialog = new ContentDialog
        {
            Title           = Loc.Get("AvailableGenerations"),
            Content         = panel,
            CloseButtonText = Loc.Get("Close"),
            XamlRoot        = Content.XamlRoot,
        };

        // The generation is read before Hide, and the one-millisecond delay lets the dialog close
        // before RunCheckRepairAsync starts. The log tag is built from the generation, for example
        // verify_gen7 for generation 7.
        verifyBtn.Click += async (_, _) =>
        {
            int gen = selectedGen[0];
            dialog.Hide();
            await Task.Delay(1);
            await RunCheckRepairAsync(drive, () => VerifyGeneration(drive, gen),
                string.Format(Loc.Get("VerifyingGenerationFormat"), gen),
                string.Format(Loc.Get("GenerationVerifiedSuccessFormat"), gen),
                string.Format(Loc.Get("GenerationVerifyFailedFormat"), gen), $"verify_gen{gen}");
        };
        // These handlers receive the dialog so they can close it themselves. Rollback also gets
        // the shared selection and the newest generation.
        rollbackBtn.Click += (_, _) => OnRollbackClick(drive, dialog, selectedGen, newestGen);
        deepBtn.Click     += (_, _) => OnDeepRecoveryClick(drive, dialog);
        fullBtn.Click     += (_, _) => OnFullRecoveryClick(drive, dialog);

        await dialog.ShowAsync();
    }
}
