/*
 * Handles the events of the support request dialog: it estimates the bundle size, submits or
 * retries through the service, blocks closing during an upload, pairs the two destination toggles
 * and verifies ownership of an existing ticket. The handlers copy the form into a shared request
 * and read the service's IsSubmitting, IsCancelling, CanRetryTicketCreation and LastResult.
 * Service property changes are routed through RefreshDialogButtons into ApplyDialogButtonState,
 * which sets the button texts, spinner, status text and post-success controls. The destination
 * index and ticketVerified together decide whether Submit is enabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        // The dialog's handlers belong to its state: SupportButton_Click (MainWindow.SupportRequestDialog) builds the
        // form, fills a SupportDialogState with its controls and subscribes these handlers.
        private sealed partial class SupportDialogState
        {
        // ---------------------------------------------------------------
        // Bundle-size estimation. The attachment toggles re-run the estimate whenever they change;
        // the size of the selected logs and folders is summed off the UI thread.
        // ---------------------------------------------------------------

        internal void OnAttachmentToggleChanged(object sender, RoutedEventArgs e)
        {
            // Each toggle change starts a fresh estimate; runs still in flight are dropped when
            // they finish because their run number no longer matches.
            UpdateBundleSizeEstimate();
        }

        // Each estimate is numbered; only the newest may write the label.
        private int sizeEstimateRun;

        /// <summary>
        /// Collects the paths of the checked attachments on the UI thread, then sums their sizes on
        /// a worker thread and posts the total back to the dispatcher. The ATTO diagnostics toggle
        /// adds nothing to the estimate.
        /// </summary>
        internal void UpdateBundleSizeEstimate()
        {
            // Incrementing first makes this run the newest; e.g. two quick toggles give runs 5 and
            // 6, and if run 5 finishes last its total is discarded.
            var run = ++sizeEstimateRun;
            // Toggle states are read here, before Task.Run, because the controls belong to the UI
            // thread.
            var paths = new List<string>();
            // GetValueOrDefault treats an indeterminate (null) toggle as unchecked.
            if (sessionLogToggle.IsChecked.GetValueOrDefault())
            {
                var logPath = RalviTix.Services.LogManager.CurrentLogFilePath;
                // A missing log path or file adds nothing rather than failing the estimate.
                if (logPath != null && File.Exists(logPath))
                    paths.Add(logPath);
            }
            if (retrieveLogToggle.IsChecked.GetValueOrDefault())
                AddLatestSubfolderIfExists(paths, "RetrieveLog");
            if (hostValidationToggle.IsChecked.GetValueOrDefault())
                AddLatestSubfolderIfExists(paths, "HostValidation");
            if (runTestToggle.IsChecked.GetValueOrDefault())
                AddLatestSubfolderIfExists(paths, "RunTest");
            if (fullWriteToggle.IsChecked.GetValueOrDefault())
                AddLatestSubfolderIfExists(paths, "FullWrite");
            if (firmwareUpgradeToggle.IsChecked.GetValueOrDefault())
                AddLatestSubfolderIfExists(paths, "FirmwareUpgrade");
            if (crashReportsToggle.IsChecked.GetValueOrDefault())
            {
                // The whole CrashReports folder is added as a single path.
                var crashDir = Path.Combine(RalviTix.Services.LogManager.LogDirectory, "CrashReports");
                if (Directory.Exists(crashDir))
                    paths.Add(crashDir);
            }

            Task.Run(() =>
            {
                // A long holds the sum of several large folders without overflowing.
                long total = 0;
                foreach (var path in paths)
                    total += FileOrDirectorySize(path);

                // The label must be written on the UI thread, so the result is queued to the owner
                // window's dispatcher.
                owner.DispatcherQueue.TryEnqueue(() =>
                {
                    // A newer estimate has started since this one and owns the label, so this
                    // stale total is dropped.
                    if (run != sizeEstimateRun) return;
                    // A total of zero, as when nothing is checked or every path is missing, clears
                    // the label instead of showing zero bytes.
                    sizeEstimateText.Text = total > 0
                        ? string.Format(Loc.Get("EstimatedBundleSizeFormat"), FormatBytes(total))
                        : "";
                });
            });
        }

        /// <summary>
        /// The primary button acts as Done once a result exists, as a retry of ticket creation, or
        /// as a normal submission, and a deferral is held while the async work runs.
        /// </summary>
        internal async void OnSupportPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // With a result present the button reads Done, so returning without cancelling lets
            // the dialog close.
            if (service.LastResult != null)
            {
                // Submission complete — allow close, do nothing.
                return;
            }

            // Cancelling the click keeps the dialog open during and after the submission, so
            // status and post-success controls stay visible.
            args.Cancel = true;
            // The dialog waits for the deferral before acting on args.Cancel; completing it in
            // finally means a failure cannot leave the dialog waiting.
            var deferral = args.GetDeferral();
            try
            {
                // A retry runs only when the service reports one is possible and nothing is
                // submitting; otherwise the form is submitted anew.
                if (service.CanRetryTicketCreation && !service.IsSubmitting)
                {
                    await owner.RunSupportRetryAsync(service, statusText);
                    return;
                }

                // Normal submission path.
                request.Destination = destinationSelectedIndex == 0
                    ? SupportTicketDestination.NewTicket
                    : SupportTicketDestination.ExistingTicket;
                // The email comes from the box of the selected destination: index 0 is a new
                // ticket, 1 an existing one.
                request.RequesterEmail = destinationSelectedIndex == 0
                    ? emailBox.Text
                    : existingEmailBox.Text;
                request.Subject = subjectBox.Text;
                request.DescriptionText = descriptionBox.Text;
                // The ticket ID is copied even when a new ticket is chosen.
                request.ExistingTicketId = ticketIdBox.Text;
                request.IncludePublicNote = publicNoteToggle.IsChecked.GetValueOrDefault();
                request.AttachmentSelection = new SupportAttachmentSelection
                {
                    IncludeSessionLog = sessionLogToggle.IsChecked.GetValueOrDefault(),
                    IncludeRetrieveLog = retrieveLogToggle.IsChecked.GetValueOrDefault(),
                    IncludeHostValidation = hostValidationToggle.IsChecked.GetValueOrDefault(),
                    IncludeRunTest = runTestToggle.IsChecked.GetValueOrDefault(),
                    IncludeFullWrite = fullWriteToggle.IsChecked.GetValueOrDefault(),
                    IncludeFirmwareUpgrade = firmwareUpgradeToggle.IsChecked.GetValueOrDefault(),
                    IncludeCrashReports = crashReportsToggle.IsChecked.GetValueOrDefault(),
                    IncludeATTODiagnostics = attoDiagnosticsToggle.IsChecked.GetValueOrDefault(),
                };

                await owner.RunSupportSubmissionAsync(service, request, statusText);
                // The email is saved only after the submission call returns and only if it is not
                // blank once trimmed; an exception from the call skips the save.
                var sessionEmail = request.RequesterEmail?.Trim();
                if (!string.IsNullOrEmpty(sessionEmail))
                    SaveAppSetting("supportEmail", sessionEmail);
            }
            finally
            {
                deferral.Complete();
            }
        }

        /// <summary>
        /// While a submission runs, the close is refused; Cancel is called only if no cancel is
        /// already under way, so a second press does not repeat it.
        /// </summary>
        internal void OnSupportClosing(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Block dismissal while the worker is mid-flight.
            if (service.IsSubmitting)
            {
                args.Cancel = true;
                if (!service.IsCancelling) service.Cancel();
            }
        }

        private void RefreshDialogButtons()
        {
            // Queued to the dispatcher so it can be called from any thread, including service
            // property changes.
            owner.DispatcherQueue.TryEnqueue(ApplyDialogButtonState);
        }

        /// <summary>
        /// Recomputes the dialog chrome from the service state plus destinationSelectedIndex and
        /// ticketVerified, and must run on the UI thread.
        /// </summary>
        private void ApplyDialogButtonState()
        {
            var submitting = service.IsSubmitting;
            var cancelling = service.IsCancelling;
            var hasResult = service.LastResult != null;

            var hardRetryAvailable = service.CanRetryTicketCreation;
            // A result wins over a pending retry, which wins over the submit state; e.g. a
            // finished submission with CanRetryTicketCreation still true shows Done.
            if (hasResult)
            {
                dialog.PrimaryButtonText = Loc.Get("Done");
                dialog.IsPrimaryButtonEnabled = true;
            }
            else if (hardRetryAvailable && !submitting)
            {
                dialog.PrimaryButtonText = Loc.Get("RetryTicketCreation");
                dialog.IsPrimaryButtonEnabled = true;
            }
            else
            {
                dialog.PrimaryButtonText = submitting
                    ? Loc.Get("Uploading")
                    : Loc.Get("UploadAndSubmit");
                var existingDestination = destinationSelectedIndex == 1;
                var blocked = existingDestination && !ticketVerified;
                // Submit is disabled while uploading, and for an existing ticket until
                // verification succeeds; a new ticket needs no verification.
                dialog.IsPrimaryButtonEnabled = !submitting && !blocked;
            }
            // Cancelling takes precedence over Cancel submission, and once idle a result turns
            // Cancel into Close.
            if (cancelling)
                dialog.CloseButtonText = Loc.Get("Cancelling");
            else if (submitting)
                dialog.CloseButtonText = Loc.Get("CancelSubmission");
            else
                dialog.CloseButtonText = hasResult ? Loc.Get("Close") : Loc.Get("Cancel");

            // Inline chrome.
            statusSpinner.IsActive = submitting;
            statusSpinner.Visibility = submitting ? Visibility.Visible : Visibility.Collapsed;

            var hasResultAndIdle = hasResult && !submitting;
            statusText.Text = service.StatusMessage;
            // The result-and-idle state uses a different resource brush from every other state.
            statusText.Foreground = (Brush)Application.Current.Resources[
                hasResultAndIdle ? "SystemControlForegroundBaseMediumBrush" : "TextFillColorSecondaryBrush"];

            inlineCancelButton.Visibility = submitting ? Visibility.Visible : Visibility.Collapsed;
            inlineCancelButton.Content = cancelling
                ? Loc.Get("Cancelling")
                : Loc.Get("CancelSubmission");
            // Disabled once a cancel is requested so it cannot be sent twice.
            inlineCancelButton.IsEnabled = submitting && !cancelling;

            // Post-success controls.
            if (hasResult)
            {
                // This method only ever makes these controls visible; it never hides them again.
                revealBundleButton.Visibility = Visibility.Visible;
                copyLinkButton.Visibility = Visibility.Visible;
                openTicketButton.Visibility = Visibility.Visible;
                ticketIdLabel.Text = string.Format(Loc.Get("TicketHashFormat"), service.LastResult.TicketId);
            }
        }

        // ---------------------------------------------------------------
        // Inline controls: Cancel while submitting and, after success, Show in folder / Copy link /
        // Open ticket.
        // ---------------------------------------------------------------
        internal void OnInlineCancelClick(object sender, RoutedEventArgs e)
        {
            // Both flags are logged before acting, so a click that has no effect still shows up in
            // the log.
            RalviTix.Services.LogManager.AppendLine(
                $"[CANCEL] Inline cancel clicked " +
                $"(IsSubmitting={service.IsSubmitting}, " +
                $"IsCancelling={service.IsCancelling})");
            // Same guard as the dialog close: Cancel is only called for an active submission that
            // is not already cancelling.
            if (service.IsSubmitting && !service.IsCancelling) service.Cancel();
        }

        internal void OnInlineRevealBundleClick(object sender, RoutedEventArgs e)
        {
            var path = service.LastResult?.LocalBundlePath;
            // Nothing happens when there is no result, no local bundle path, or the file no longer
            // exists.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try
            {
                // The /select switch opens the containing folder with the bundle highlighted; the
                // path is quoted so spaces survive, and any failure to start Explorer is ignored.
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch { /* ignore */ }
        }

        internal void OnInlineCopyLinkClick(object sender, RoutedEventArgs e)
        {
            var url = service.LastResult?.UploadedFileUrl;
            if (string.IsNullOrEmpty(url)) return;
            var package = new DataPackage();
            package.SetText(url);
            // Copies the upload URL as plain text; nothing is copied without one.
            Clipboard.SetContent(package);
        }

        internal void OnInlineOpenTicketClick(object sender, RoutedEventArgs e)
        {
            // A missing result maps to 0, which the next check rejects along with negative IDs, so
            // only positive IDs open a page.
            var ticketId = service.LastResult?.TicketId ?? 0;
            if (ticketId <= 0) return;
            // The launch is not awaited and its result is discarded.
            _ = Launcher.LaunchUriAsync(new Uri($"https://support.vendor.example/support/tickets/{ticketId}"));
        }

        /// <summary>
        /// New and Existing act as a radio pair. destSyncing marks changes these handlers make
        /// themselves, so the handlers those changes trigger return at once instead of recursing.
        /// </summary>
        internal void OnDestinationNewClick(object sender, RoutedEventArgs e)
        {
            if (destSyncing) return;
            // A click that unchecked New has already checked Existing (see its Unchecked handler),
            // so it is handled as a click on Existing.
            if (destNewButton.IsChecked != true) { OnDestinationExistingClick(sender, e); return; }
            // The flag is raised only around the programmatic change to the other toggle.
            destSyncing = true;
            destExistingButton.IsChecked = false;
            destSyncing = false;
            // Choosing New leaves ticketVerified as it is; choosing Existing resets it.
            destinationSelectedIndex = 0;
            RefreshFormValidation();
        }

        /// <summary>
        /// When Existing is unchecked by the user, New is checked so the pair never ends with
        /// neither selected; e.g. clicking a checked Existing ends with New checked and index 0
        /// through the Click rerouting.
        /// </summary>
        internal void OnDestinationExistingUnchecked(object sender, RoutedEventArgs e)
        {
            if (destSyncing) return;
            if (destExistingButton.IsChecked != true)
            {
                destSyncing = true;
                destNewButton.IsChecked = true;
                destSyncing = false;
            }
        }

        internal void OnDestinationExistingClick(object sender, RoutedEventArgs e)
        {
            if (destSyncing) return;
            if (destExistingButton.IsChecked != true) { OnDestinationNewClick(sender, e); return; }
            destSyncing = true;
            destNewButton.IsChecked = false;
            destSyncing = false;
            destinationSelectedIndex = 1;
            // Each switch to Existing needs a fresh ownership check, even for a ticket verified
            // earlier.
            ticketVerified = false;
            RefreshFormValidation();
        }

        internal void OnDestinationNewUnchecked(object sender, RoutedEventArgs e)
        {
            if (destSyncing) return;
            if (destNewButton.IsChecked != true)
            {
                destSyncing = true;
                destExistingButton.IsChecked = true;
                destSyncing = false;
            }
        }

        /// <summary>After a destination change: the matching ticket fields and the Submit state.</summary>
        private void RefreshFormValidation()
        {
            ApplyDestination();
            ApplyDialogButtonState();
        }

        // ---------------------------------------------------------------
        // Existing-ticket verification. The ticketVerified flag keeps Submit disabled for the
        // existing-ticket destination until ownership has been confirmed.
        // ---------------------------------------------------------------
        internal void OnTicketIdOrEmailInput(object sender, TextChangedEventArgs e)
        {
            // Any edit to the ticket ID or email voids a previous verification and hides its
            // feedback.
            ResetVerificationState();
            RefreshVerifyButtonState();
        }

        private void ResetVerificationState()
        {
            ticketVerified = false;
            verifyFeedback.Visibility = Visibility.Collapsed;
            verifyFeedback.Text = "";
            verifyFeedback.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        }

        private void RefreshVerifyButtonState()
        {
            // Verify is enabled only when both fields hold non-whitespace text.
            verifyButton.IsEnabled = !string.IsNullOrWhiteSpace(ticketIdBox.Text)
                && !string.IsNullOrWhiteSpace(existingEmailBox.Text);
        }

        /// <summary>
        /// Checks ownership for the trimmed ID and email. Verify is disabled during the call and
        /// re-enabled in finally whatever the outcome, and the dialog buttons are then refreshed so
        /// Submit reflects ticketVerified.
        /// </summary>
        internal async void OnVerifyTicketClick(object sender, RoutedEventArgs e)
        {
            var tid = ticketIdBox.Text.Trim();
            var em = existingEmailBox.Text.Trim();
            // Blank input after trimming does nothing and leaves the button state as is.
            if (string.IsNullOrEmpty(tid) || string.IsNullOrEmpty(em)) return;

            // Cleared before the call, so a failed or superseded check leaves the ticket
            // unverified.
            ticketVerified = false;
            verifyButton.IsEnabled = false;
            verifyFeedback.Visibility = Visibility.Visible;
            verifyFeedback.Text = Loc.Get("CheckingOwnership");
            verifyFeedback.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

            try
            {
                // No cancellation token is passed, so the check always runs to completion.
                var result = await Services.SupportBrokerClient.VerifyTicketOwnershipAsync(tid, em, System.Threading.CancellationToken.None);
                // An edit while the check ran has cleared verification: this result is for the old values.
                if (ticketIdBox.Text.Trim() != tid || existingEmailBox.Text.Trim() != em) return;
                if (result.Verified)
                {
                    ticketVerified = true;
                    var subject = result.TicketSubject ?? "";
                    // An empty or missing subject falls back to the message that shows only the
                    // ticket ID.
                    verifyFeedback.Text = subject.Length > 0
                        ? string.Format(Loc.Get("TicketVerifiedWithSubjectFormat"), tid, subject)
                        : string.Format(Loc.Get("TicketVerifiedFormat"), tid);
                    verifyFeedback.Foreground = new SolidColorBrush(Colors.LightGreen);
                }
                else
                {
                    ticketVerified = false;
                    // Two known reasons get their own messages; any other reason, or none, gets
                    // the generic failure text.
                    verifyFeedback.Text = result.Reason switch
                    {
                        "email_mismatch" => string.Format(Loc.Get("TicketEmailMismatchFormat"), tid),
                        "no_requester_email" => string.Format(Loc.Get("TicketNoRequesterEmailFormat"), tid),
                        _ => string.Format(Loc.Get("TicketVerifyFailedFormat"), tid),
                    };
                    verifyFeedback.Foreground = new SolidColorBrush(Colors.Salmon);
                }
            }
            catch (Exception ex)
            {
                ticketVerified = false;
                // The exception's own message is shown as the feedback.
                verifyFeedback.Text = ex.Message;
                verifyFeedback.Foreground = new SolidColorBrush(Colors.Salmon);
            }
            finally
            {
                verifyButton.IsEnabled = true;
                RefreshDialogButtons();
            }
        }

        // ---------------------------------------------------------------
        // Service → UI binding.
        // ---------------------------------------------------------------

        internal void OnSupportServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Any service property change, whatever its name, triggers a full recompute of the
            // dialog chrome on the UI thread.
            RefreshDialogButtons();
        }
        }
    }
}
