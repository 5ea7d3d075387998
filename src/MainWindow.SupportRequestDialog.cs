/*
 * Builds and runs the support-request form: the user picks a new ticket or an existing one to
 * annotate, chooses the logs for the bundle, sees the selected drive, then uploads through a
 * SupportSubmissionService whose progress drives a status row and result buttons.
 * SupportButton_Click and SupportMyProductButton_Click build every control, request and service
 * anew on each call. The first hands its controls to a SupportDialogState whose handlers verify,
 * submit and act on results. The second keeps destination and verification in captured locals and
 * submits inline. Both read and clear _supportPreselectCategory, and both redraw status on the
 * window's dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds and shows the support submission dialog. A new request and service are created for
    /// each call, so every opening has its own upload
    /// state and cancellation.
    /// </summary>
    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        // The request and service exist only for this opening. The state object keeps references
        // to both, so every handler wired below works on the same upload and the same
        // cancellation.
        var request = new SupportSubmissionRequest();
        var service = new SupportSubmissionService();
        // The state is created before any control so the destination lambdas can capture it. Its
        // control fields are filled in just before the first size estimate, once every control
        // exists.
        var state = new SupportDialogState { owner = this, service = service, request = request };

        // Destination: either start a new ticket or annotate an existing one.
        var destinationHeader = new TextBlock
        {
            Text = Loc.Get("Destination"),
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            FontSize = 12
        };
        // "New ticket" starts checked, which matches destinationSelectedIndex 0 and the new-ticket
        // fields being the visible panel.
        var destNewButton = new ToggleButton
        {
            Content = Loc.Get("CreateNewTicket"),
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var destExistingButton = new ToggleButton
        {
            Content = Loc.Get("AnnotateExistingTicket"),
            IsChecked = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        // Two equal star columns give each destination button half the row.
        var destinationGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        // Column 0 holds "new" and column 1 holds "existing", in the same order as index values 0
        // and 1 below.
        Grid.SetColumn(destNewButton, 0);
        Grid.SetColumn(destExistingButton, 1);
        destinationGrid.Children.Add(destNewButton);
        destinationGrid.Children.Add(destExistingButton);

        // The destination index and the verification flag live on the state rather than in locals,
        // so these lambdas and everything else holding the state share one copy of each.
        state.destinationSelectedIndex = 0; // 0 = new, 1 = existing
        state.ticketVerified = false;
        // The email box is prefilled from the stored "supportEmail" setting, with an empty string
        // when nothing was stored.
        var emailBox = new TextBox { Header = Loc.Get("RequesterEmail"), PlaceholderText = Loc.Get("NameExampleCom"), Text = LoadAppSetting("supportEmail", "") };
        var subjectBox = new TextBox { Header = Loc.Get("Subject"), PlaceholderText = Loc.Get("ShortSummaryOfTheIssue") };
        // The ticket ID box is built here but added to the existing-ticket panel later, after the
        // verify controls exist. The panel order is then note, email, ID, Verify, feedback,
        // public-note box.
        var ticketIdBox = new TextBox { Header = Loc.Get("TicketId"), PlaceholderText = Loc.Get("EG12345") };
        var publicNoteToggle = new CheckBox { Content = Loc.Get("AddNoteAsPublic"), IsChecked = true };
        var existingNote = new TextBlock { Text = Loc.Get("YouAreAddingLogsAndDiagnostics"), FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
        var newTicketFields = new StackPanel { Spacing = 8 };
        newTicketFields.Children.Add(emailBox);
        newTicketFields.Children.Add(subjectBox);
        // The existing-ticket panel starts collapsed because "new" is the starting destination.
        // The destination handlers swap the visibility of the two panels.
        var existingTicketFields = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        existingTicketFields.Children.Add(existingNote);

        // destSyncing guards the four toggle handlers below. The Click handlers of SupportDialogState
        // set it while they keep the pair exclusive, so the other button's events are then ignored.
        state.destSyncing = false;

        // The two toggle buttons are not grouped; the Click handlers of SupportDialogState keep one
        // of them checked. destinationSelectedIndex reflects whichever event fired last, and
        // RefreshFormValidation shows the fields that match it.
        destNewButton.Checked += (_, _) =>
        {
            if (state.destSyncing)
            {
                return;
            }
            // Switching to a new ticket drops any earlier verification, so going back to
            // "existing" means verifying again.
            state.destinationSelectedIndex = 0;
            state.ticketVerified = false;
            newTicketFields.Visibility = Visibility.Visible;
            existingTicketFields.Visibility = Visibility.Collapsed;
        };
        // Unchecking "new" switches the index to existing but leaves the field panels as they are;
        // the Click handler that follows re-applies the panels for the index.
        destNewButton.Unchecked += (_, _) =>
        {
            if (state.destSyncing)
            {
                return;
            }
            state.destinationSelectedIndex = 1;
        };
        destExistingButton.Checked += (_, _) =>
        {
            if (state.destSyncing)
            {
                return;
            }
            // Checking "existing" leaves ticketVerified as it is; edits to the ID or email box are
            // what clear it.
            state.destinationSelectedIndex = 1;
            newTicketFields.Visibility = Visibility.Collapsed;
            existingTicketFields.Visibility = Visibility.Visible;
        };
        destExistingButton.Unchecked += (_, _) =>
        {
            if (state.destSyncing)
            {
                return;
            }
            // Unchecking "existing" falls back to a new ticket and resets verification, the same
            // steps as checking "new".
            state.destinationSelectedIndex = 0;
            state.ticketVerified = false;
            newTicketFields.Visibility = Visibility.Visible;
            existingTicketFields.Visibility = Visibility.Collapsed;
        };

        // Clicks keep the pair exclusive and show the fields for the chosen destination.
        destNewButton.Click += state.OnDestinationNewClick;
        // Each Unchecked event now has two subscribers: the guarded lambda above and this state
        // handler.
        destNewButton.Unchecked += state.OnDestinationNewUnchecked;
        destExistingButton.Click += state.OnDestinationExistingClick;
        destExistingButton.Unchecked += state.OnDestinationExistingUnchecked;

        // The description accepts line breaks and wraps, and its height stays between 120 and 200
        // pixels.
        var descriptionBox = new TextBox
        {
            Header = Loc.Get("Description"),
            PlaceholderText = Loc.Get("WhatHappenedIncludeAnyErrorMessages") + Loc.Get("OrStepsToReproduce"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxHeight = 200,
            IsSpellCheckEnabled = true
        };
        // This is the drive selected when the dialog opens. When none is selected, driveSerial is
        // null and the context rows below fall back to "None" and "Unknown".
        var selectedDrive = SelectedDrive();
        // The same log folder is passed to every freshness check below.
        var logDirectory = LogManager.LogDirectory;
        var driveSerial = selectedDrive?.SerialNumber;

        // The session log starts checked and has no freshness check of its own.
        var sessionLogToggle = new CheckBox
        {
            Content = Loc.Get("CurrentRalvitixSessionLog"),
            IsChecked = true
        };
        // Each kit pairs a checkbox for one tool-log category with IsFresh. The code below uses
        // IsFresh as that category's has-logs flag. The call receives the category key, two
        // localized labels and the selected drive's serial.
        var retrieveLogKit = BuildFreshnessCheckBox(logDirectory, "RetrieveLog", Loc.Get("FreshLabelRetrieveLog"), Loc.Get("TestModeRetrieveLog"), driveSerial);
        var retrieveLogToggle = retrieveLogKit.CheckBox;
        var retrieveLogHasLogs = retrieveLogKit.IsFresh;

        var hostValidationKit = BuildFreshnessCheckBox(logDirectory, "HostValidation", Loc.Get("FreshLabelHostValidation"), Loc.Get("TestModeHostValidation"), driveSerial);
        var hostValidationToggle = hostValidationKit.CheckBox;
        var hostValidationHasLogs = hostValidationKit.IsFresh;

        var runTestKit = BuildFreshnessCheckBox(logDirectory, "RunTest", Loc.Get("FreshLabelRunTest"), Loc.Get("TestModeRunTest"), driveSerial);
        var runTestToggle = runTestKit.CheckBox;
        var runTestHasLogs = runTestKit.IsFresh;

        var fullWriteKit = BuildFreshnessCheckBox(logDirectory, "FullWrite", Loc.Get("FreshLabelFullWrite"), Loc.Get("TestModeFullWrite"), driveSerial);
        var fullWriteToggle = fullWriteKit.CheckBox;
        var fullWriteHasLogs = fullWriteKit.IsFresh;

        var firmwareUpgradeKit = BuildFreshnessCheckBox(logDirectory, "FirmwareUpgrade", Loc.Get("FreshLabelFirmwareUpgrade"), Loc.Get("TestModeFirmwareUpgrade"), driveSerial);
        var firmwareUpgradeToggle = firmwareUpgradeKit.CheckBox;
        var firmwareUpgradeHasLogs = firmwareUpgradeKit.IsFresh;

        // RetrieveLog is checked whenever it has logs, whether or not a category was preset.
        if (retrieveLogHasLogs)
        {
            retrieveLogToggle.IsChecked = true;
        }

        // The preset is copied and cleared before it is used, so it affects this opening only. The
        // next opening sees null unless something sets the field again.
        var presetCategory = _supportPreselectCategory;
        _supportPreselectCategory = null;
        if (presetCategory is not null)
        {
            // A preset checks its category only when that category has logs, and a name that
            // matches no case changes nothing. Example: preset "FullWrite" with fullWriteHasLogs
            // false leaves fullWriteToggle as BuildFreshnessCheckBox returned it.
            switch (presetCategory)
            {
                case "RetrieveLog":
                    if (retrieveLogHasLogs) { retrieveLogToggle.IsChecked = true; }
                    break;
                case "HostValidation":
                    if (hostValidationHasLogs) { hostValidationToggle.IsChecked = true; }
                    break;
                case "RunTest":
                    if (runTestHasLogs) { runTestToggle.IsChecked = true; }
                    break;
                case "FullWrite":
                    if (fullWriteHasLogs) { fullWriteToggle.IsChecked = true; }
                    break;
                case "FirmwareUpgrade":
                    if (firmwareUpgradeHasLogs) { firmwareUpgradeToggle.IsChecked = true; }
                    break;
            }
        }

        // Crash reports start unchecked and are included only when the user ticks the box.
        var crashReportsToggle = new CheckBox
        {
            Content = Loc.Get("CrashReportsToggle_Content")
        };
        // ATTO Diagnostics has a fixed label and no size-estimate subscription below, so ticking
        // it leaves the estimate unchanged.
        var attoDiagnosticsToggle = new CheckBox
        {
            Content = "ATTO Diagnostics"
        };
        // Filled by the state's UpdateBundleSizeEstimate, first by the explicit call further down
        // and then whenever a wired checkbox changes.
        var sizeEstimateText = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        // Checked and Unchecked both recompute the estimate. The IsChecked assignments above ran
        // before these subscriptions, so they did not trigger it.
        sessionLogToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        sessionLogToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        retrieveLogToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        retrieveLogToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        hostValidationToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        hostValidationToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        runTestToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        runTestToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        fullWriteToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        fullWriteToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        firmwareUpgradeToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        firmwareUpgradeToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        crashReportsToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        crashReportsToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();

        // The checkboxes appear in this order: session log, the five tool-log categories, crash
        // reports, then ATTO Diagnostics.
        var logsPanel = new StackPanel { Spacing = 6 };
        logsPanel.Children.Add(sessionLogToggle);
        logsPanel.Children.Add(retrieveLogToggle);
        logsPanel.Children.Add(hostValidationToggle);
        logsPanel.Children.Add(runTestToggle);
        logsPanel.Children.Add(fullWriteToggle);
        logsPanel.Children.Add(firmwareUpgradeToggle);
        logsPanel.Children.Add(crashReportsToggle);
        logsPanel.Children.Add(attoDiagnosticsToggle);
        // The "always included" heading and the text under it list the bundle items that have no
        // checkbox. The three localized strings are joined here with no separator added.
        logsPanel.Children.Add(new TextBlock { Text = Loc.Get("AlwaysIncluded"), Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold });
        logsPanel.Children.Add(new TextBlock
        {
            Text = Loc.Get("FullSystemInformationReportNfoN") +
                   Loc.Get("BundleBulletNetworkSnapshots") +
                   Loc.Get("BundleBulletSupportContext"),
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        // The estimate line sits last in the panel, under the fixed list.
        logsPanel.Children.Add(sizeEstimateText);

        var contextPanel = new StackPanel { Spacing = 4 };
        // A missing drive shows as "None", with serial and tape status shown as "Unknown".
        var selectedDriveText = selectedDrive?.DisplayName ?? "None";
        var selectedSerialText = selectedDrive?.SerialNumber ?? "Unknown";
        var tapeStatusText = selectedDrive?.StatusText ?? "Unknown";

        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSelectedDrive"), selectedDriveText));
        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelDriveSerial"), selectedSerialText));
        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelTapeStatus"), tapeStatusText));

        // The spinner stays hidden and inactive until the service reports IsSubmitting; the status
        // lambda below changes both properties together.
        var statusSpinner = new ProgressRing
        {
            IsActive = false,
            Visibility = Visibility.Collapsed,
            Width = 16,
            Height = 16
        };
        var statusText = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        // Shown only while a submission runs. Clicking it calls Cancel on this dialog's service.
        var inlineCancelButton = new Button
        {
            Content = Loc.Get("CancelSubmission"),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        statusPanel.Children.Add(statusSpinner);
        statusPanel.Children.Add(statusText);
        statusPanel.Children.Add(inlineCancelButton);

        // The three result buttons and the ticket label start hidden, and the status lambda shows
        // them from LastResult.
        var revealBundleButton = new Button
        {
            Content = Loc.Get("RevealBundle"),
            Visibility = Visibility.Collapsed
        };
        var copyLinkButton = new Button
        {
            Content = Loc.Get("CopyLink"),
            Visibility = Visibility.Collapsed
        };
        var openTicketButton = new Button
        {
            Content = Loc.Get("OpenInRensaraSupport"),
            Visibility = Visibility.Collapsed
        };
        // Shows "#" followed by the ticket id after a result that carries one; it is empty
        // otherwise.
        var ticketIdLabel = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };
        var linkStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        linkStack.Children.Add(revealBundleButton);
        linkStack.Children.Add(copyLinkButton);
        linkStack.Children.Add(openTicketButton);
        linkStack.Children.Add(ticketIdLabel);

        // Only one of the two field panels inside the ticket group is visible at a time. The
        // description box is shared by both destinations.
        var destinationGroup = MakeGroupBox(Loc.Get("GroupTicket"), new StackPanel { Spacing = 10, Children = { destinationHeader, destinationGrid, newTicketFields, existingTicketFields, descriptionBox } });
        var detailsGroup = MakeGroupBox(Loc.Get("GroupBundleContents"), logsPanel);
        var contextGroup = MakeGroupBox(Loc.Get("GroupCurrentAppContext"), contextPanel);

        // The form is capped at 540 pixels wide inside a 560-pixel scroll viewer that scrolls only
        // vertically. Long content therefore wraps instead of widening the dialog.
        var formPanel = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 540,
            Children =
            {
                destinationGroup,
                detailsGroup,
                contextGroup,
                statusPanel,
                linkStack
            }
        };

        // Once the form is taller than 560 pixels, it scrolls vertically.
        var scrollViewer = new ScrollViewer
        {
            Content = formPanel,
            MaxHeight = 560,
            MaxWidth = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // A ContentDialog in a WinUI 3 desktop window needs the window's XamlRoot before it can be
        // shown.
        var dialog = new ContentDialog
        {
            Title = Loc.Get("SubmitSupportRequest"),
            Content = scrollViewer,
            PrimaryButtonText = Loc.Get("UploadAndSubmit"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // The state holds the form's controls for its handlers (MainWindow.SupportDialogHandlers).
        state.newTicketFields = newTicketFields;
        state.existingTicketFields = existingTicketFields;
        state.destNewButton = destNewButton;
        state.destExistingButton = destExistingButton;
        state.emailBox = emailBox;
        state.subjectBox = subjectBox;
        state.ticketIdBox = ticketIdBox;
        state.publicNoteToggle = publicNoteToggle;
        state.descriptionBox = descriptionBox;
        state.sessionLogToggle = sessionLogToggle;
        state.retrieveLogToggle = retrieveLogToggle;
        state.hostValidationToggle = hostValidationToggle;
        state.runTestToggle = runTestToggle;
        state.fullWriteToggle = fullWriteToggle;
        state.firmwareUpgradeToggle = firmwareUpgradeToggle;
        state.crashReportsToggle = crashReportsToggle;
        state.attoDiagnosticsToggle = attoDiagnosticsToggle;
        state.sizeEstimateText = sizeEstimateText;
        state.statusSpinner = statusSpinner;
        state.statusText = statusText;
        state.inlineCancelButton = inlineCancelButton;
        state.revealBundleButton = revealBundleButton;
        state.copyLinkButton = copyLinkButton;
        state.openTicketButton = openTicketButton;
        state.ticketIdLabel = ticketIdLabel;
        // The dialog is stored as well, so the state's handlers can reach it.
        state.dialog = dialog;

        // The first estimate is computed only now, once the state holds every toggle and the size
        // label it reads.
        state.UpdateBundleSizeEstimate();

        // Verify button for "annotate existing" path
        var existingEmailBox = new TextBox { Header = Loc.Get("RequesterEmail"), PlaceholderText = Loc.Get("EmailAddressUsedWhenTheTicket"), Text = LoadAppSetting("supportEmail", "") };
        // Verify starts disabled. The ID box's TextChanged handler enables it when the
        // existing-ticket destination is selected and the ID is not blank.
        var verifyButton = new Button { Content = Loc.Get("Verify"), IsEnabled = false, Margin = new Thickness(0, 4, 0, 0) };
        var verifyFeedback = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        state.existingEmailBox = existingEmailBox;
        state.verifyButton = verifyButton;
        state.verifyFeedback = verifyFeedback;

        // Example: typing "  " leaves Verify disabled, while typing "#4821" with "existing"
        // selected enables it and hides any old feedback.
        ticketIdBox.TextChanged += (_, _) =>
        {
            // Any change invalidates prior verification
            state.ticketVerified = false;
            verifyFeedback.Visibility = Visibility.Collapsed;
            verifyButton.IsEnabled = state.destinationSelectedIndex == 1 && !string.IsNullOrWhiteSpace(ticketIdBox.Text);
        };
        // An email edit also clears verification and hides the old feedback, but leaves Verify
        // enabled or disabled as the ID box last set it.
        existingEmailBox.TextChanged += (_, _) =>
        {
            state.ticketVerified = false;
            verifyFeedback.Visibility = Visibility.Collapsed;
        };

        // Ownership is checked through the broker by the state's handler, which also refreshes Submit.
        verifyButton.Click += state.OnVerifyTicketClick;

        // The verify controls go into the existing-ticket panel, so they are visible only when
        // that destination is.
        existingTicketFields.Children.Add(existingEmailBox);
        existingTicketFields.Children.Add(ticketIdBox);
        existingTicketFields.Children.Add(verifyButton);
        existingTicketFields.Children.Add(verifyFeedback);
        existingTicketFields.Children.Add(publicNoteToggle);

        // Live UI binding for upload state
        service.PropertyChanged += (_, e) =>
        {
            // Only StatusMessage and IsSubmitting changes redraw the status area here. The result
            // (LastResult) shows up only when one of those two properties also changes; the state's
            // handler below redraws the buttons on every change.
            if (e.PropertyName != nameof(service.StatusMessage) && e.PropertyName != nameof(service.IsSubmitting))
            {
                return;
            }

            // Updates are queued onto the window's DispatcherQueue so they run on the UI thread,
            // whatever thread raised the event. The queued code reads the service's properties
            // when it runs, not when the event fired.
            DispatcherQueue.TryEnqueue(() =>
            {
                statusText.Text = service.StatusMessage;
                // A caution color marks an upload in progress. The primary text color returns once
                // IsSubmitting is false.
                statusText.Foreground = service.IsSubmitting
                    ? (Brush)Application.Current.Resources["SystemFillColorCautionBrush"]
                    : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
                statusSpinner.IsActive = service.IsSubmitting;
                statusSpinner.Visibility = service.IsSubmitting ? Visibility.Visible : Visibility.Collapsed;
                inlineCancelButton.Visibility = service.IsSubmitting ? Visibility.Visible : Visibility.Collapsed;
                // Reveal and Copy Link appear only for a non-empty local bundle path; no result or
                // an empty path hides both.
                revealBundleButton.Visibility = service.LastResult?.LocalBundlePath is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
                copyLinkButton.Visibility = service.LastResult?.LocalBundlePath is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
                // Example: TicketId 4821 shows Open and sets the label to "#4821". A result with
                // TicketId 0, or no result at all, hides Open and clears the label.
                if (service.LastResult?.TicketId > 0)
                {
                    openTicketButton.Visibility = Visibility.Visible;
                }
                else
                {
                    openTicketButton.Visibility = Visibility.Collapsed;
                }
                ticketIdLabel.Text = service.LastResult is { TicketId: > 0 } result ? $"#{result.TicketId}" : "";
            });
        };

        // Cancel only signals the service. The spinner and status change later, when the service
        // raises the matching property changes.
        inlineCancelButton.Click += (_, _) =>
        {
            service.Cancel();
        };

        // The state's handler is a second subscriber, and it runs for the same events as the
        // status lambda above.
        service.PropertyChanged += state.OnSupportServicePropertyChanged;

        // After success: reveal the bundle, copy the uploaded file's link, open the ticket.
        revealBundleButton.Click += state.OnInlineRevealBundleClick;
        copyLinkButton.Click += state.OnInlineCopyLinkClick;
        openTicketButton.Click += state.OnInlineOpenTicketClick;

        // Submit (or retry the ticket step, or Done) and close. The form keeps the dialog open while
        // the submission runs; closing while busy cancels the submission instead.
        dialog.PrimaryButtonClick += state.OnSupportPrimaryButtonClick;
        dialog.CloseButtonClick += state.OnSupportClosing;

        // The async void click handler returns to its caller here. From then on the dialog runs
        // through the handlers attached above until it closes.
        await dialog.ShowAsync();
    }

    // The other version of the dialog, written against another service API: callers use
    // SupportButton_Click above; this one stays, joined to the same service and helpers.
    /// <summary>
    /// Builds and shows the support submission dialog. A new request and service are created for
    /// each call, so every opening, including the reopen after a failed check, has its own upload
    /// state and cancellation.
    /// </summary>
    private async void SupportMyProductButton_Click(object sender, RoutedEventArgs e)
    {
        // request is a captured local that the primary-button lambda replaces on each submission.
        // service stays the same for the life of the dialog.
        var request = new SupportSubmissionRequest();
        var service = new SupportSubmissionService();

        // Destination: either start a new ticket or annotate an existing one.
        var destinationHeader = new TextBlock
        {
            Text = Loc.Get("Destination"),
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            FontSize = 12
        };
        var destNewButton = new ToggleButton
        {
            Content = Loc.Get("CreateNewTicket"),
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var destExistingButton = new ToggleButton
        {
            Content = Loc.Get("AnnotateExistingTicket"),
            IsChecked = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        var destinationGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };
        Grid.SetColumn(destNewButton, 0);
        Grid.SetColumn(destExistingButton, 1);
        destinationGrid.Children.Add(destNewButton);
        destinationGrid.Children.Add(destExistingButton);

        // The lambdas below capture these two locals. Each call to this method has its own pair,
        // so a reopened form always starts on "new" and unverified.
        var destinationSelectedIndex = 0; // 0 = new, 1 = existing
        var ticketVerified = false;
        var emailBox = new TextBox { Header = Loc.Get("RequesterEmail"), PlaceholderText = Loc.Get("NameExampleCom"), Text = LoadAppSetting("supportEmail", "") };
        var subjectBox = new TextBox { Header = Loc.Get("Subject"), PlaceholderText = Loc.Get("ShortSummaryOfTheIssue") };
        var ticketIdBox = new TextBox { Header = Loc.Get("TicketId"), PlaceholderText = Loc.Get("EG12345") };
        var publicNoteToggle = new CheckBox { Content = Loc.Get("AddNoteAsPublic"), IsChecked = true };
        var existingNote = new TextBlock { Text = Loc.Get("YouAreAddingLogsAndDiagnostics"), FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
        var newTicketFields = new StackPanel { Spacing = 8 };
        newTicketFields.Children.Add(emailBox);
        newTicketFields.Children.Add(subjectBox);
        var existingTicketFields = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        existingTicketFields.Children.Add(existingNote);

        // destSyncing guards the four toggle handlers below while a Checked handler unchecks the
        // other button.
        var destSyncing = false;

        // The two toggle buttons act as a radio pair: checking one unchecks the other, and
        // unchecking one (clicking it again) checks the other, so destinationSelectedIndex always
        // matches the checked button and the visible fields.
        destNewButton.Checked += (_, _) =>
        {
            if (destSyncing)
            {
                return;
            }
            destinationSelectedIndex = 0;
            ticketVerified = false;
            newTicketFields.Visibility = Visibility.Visible;
            existingTicketFields.Visibility = Visibility.Collapsed;
            // destSyncing is raised around the programmatic uncheck. The other button's Unchecked
            // lambda then returns early instead of running its own switch.
            destSyncing = true;
            destExistingButton.IsChecked = false;
            destSyncing = false;
        };
        destNewButton.Unchecked += (_, _) =>
        {
            if (destSyncing)
            {
                return;
            }
            destinationSelectedIndex = 1;
            // Clicking the checked "new" button unchecks it, and checking "existing" here runs
            // that button's Checked lambda, which shows the existing-ticket panel. Trace:
            // new.Unchecked sets index 1. existing.Checked then sets index 1 and swaps the panels.
            // Its guarded uncheck of "new" raises nothing, because "new" is already unchecked.
            destExistingButton.IsChecked = true;
        };
        destExistingButton.Checked += (_, _) =>
        {
            if (destSyncing)
            {
                return;
            }
            destinationSelectedIndex = 1;
            newTicketFields.Visibility = Visibility.Collapsed;
            existingTicketFields.Visibility = Visibility.Visible;
            destSyncing = true;
            destNewButton.IsChecked = false;
            destSyncing = false;
        };
        destExistingButton.Unchecked += (_, _) =>
        {
            if (destSyncing)
            {
                return;
            }
            destinationSelectedIndex = 0;
            ticketVerified = false;
            newTicketFields.Visibility = Visibility.Visible;
            existingTicketFields.Visibility = Visibility.Collapsed;
            // This is the mirror case. Clicking the checked "existing" button falls back to "new",
            // resets verification, swaps the panels and checks "new". The Checked lambda of "new"
            // repeats those steps and then unchecks "existing", which is already unchecked.
            destNewButton.IsChecked = true;
        };

        var descriptionBox = new TextBox
        {
            Header = Loc.Get("Description"),
            PlaceholderText = Loc.Get("WhatHappenedIncludeAnyErrorMessages") + Loc.Get("OrStepsToReproduce"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 120,
            MaxHeight = 200,
            IsSpellCheckEnabled = true
        };
        // Read once at opening for the labels and the freshness checks; the submit lambda reads
        // the selected drive again.
        var selectedDrive = SelectedDrive();
        var logDirectory = LogManager.LogDirectory;
        var driveSerial = selectedDrive?.SerialNumber;

        var sessionLogToggle = new CheckBox
        {
            Content = Loc.Get("CurrentRalvitixSessionLog"),
            IsChecked = true
        };
        // These freshness kits match the ones in SupportButton_Click. Their has-logs flags are
        // also used at submit time to decide which categories go into the bundle.
        var retrieveLogKit = BuildFreshnessCheckBox(logDirectory, "RetrieveLog", Loc.Get("FreshLabelRetrieveLog"), Loc.Get("TestModeRetrieveLog"), driveSerial);
        var retrieveLogToggle = retrieveLogKit.CheckBox;
        var retrieveLogHasLogs = retrieveLogKit.IsFresh;

        var hostValidationKit = BuildFreshnessCheckBox(logDirectory, "HostValidation", Loc.Get("FreshLabelHostValidation"), Loc.Get("TestModeHostValidation"), driveSerial);
        var hostValidationToggle = hostValidationKit.CheckBox;
        var hostValidationHasLogs = hostValidationKit.IsFresh;

        var runTestKit = BuildFreshnessCheckBox(logDirectory, "RunTest", Loc.Get("FreshLabelRunTest"), Loc.Get("TestModeRunTest"), driveSerial);
        var runTestToggle = runTestKit.CheckBox;
        var runTestHasLogs = runTestKit.IsFresh;

        var fullWriteKit = BuildFreshnessCheckBox(logDirectory, "FullWrite", Loc.Get("FreshLabelFullWrite"), Loc.Get("TestModeFullWrite"), driveSerial);
        var fullWriteToggle = fullWriteKit.CheckBox;
        var fullWriteHasLogs = fullWriteKit.IsFresh;

        var firmwareUpgradeKit = BuildFreshnessCheckBox(logDirectory, "FirmwareUpgrade", Loc.Get("FreshLabelFirmwareUpgrade"), Loc.Get("TestModeFirmwareUpgrade"), driveSerial);
        var firmwareUpgradeToggle = firmwareUpgradeKit.CheckBox;
        var firmwareUpgradeHasLogs = firmwareUpgradeKit.IsFresh;

        // RetrieveLog starts checked in every opening where it has logs.
        if (retrieveLogHasLogs)
        {
            retrieveLogToggle.IsChecked = true;
        }

        // The preset is read and cleared before use, so it applies to one opening only. A reopen
        // after a failed check therefore starts with no preset, and only RetrieveLog may be
        // preselected.
        var presetCategory = _supportPreselectCategory;
        _supportPreselectCategory = null;
        if (presetCategory is not null)
        {
            // A category is preselected only when it has logs; an unknown name does nothing.
            switch (presetCategory)
            {
                case "RetrieveLog":
                    if (retrieveLogHasLogs) { retrieveLogToggle.IsChecked = true; }
                    break;
                case "HostValidation":
                    if (hostValidationHasLogs) { hostValidationToggle.IsChecked = true; }
                    break;
                case "RunTest":
                    if (runTestHasLogs) { runTestToggle.IsChecked = true; }
                    break;
                case "FullWrite":
                    if (fullWriteHasLogs) { fullWriteToggle.IsChecked = true; }
                    break;
                case "FirmwareUpgrade":
                    if (firmwareUpgradeHasLogs) { firmwareUpgradeToggle.IsChecked = true; }
                    break;
            }
        }

        var crashReportsToggle = new CheckBox
        {
            Content = Loc.Get("CrashReportsToggle_Content")
        };
        // ATTO Diagnostics has no freshness check. Its box goes straight into
        // IncludeAttoDiagnostics at submit.
        var attoDiagnosticsToggle = new CheckBox
        {
            Content = "ATTO Diagnostics"
        };
        var sizeEstimateText = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };

        // The size estimate and the result buttons run through SupportDialogState's handlers
        // (MainWindow.SupportDialogHandlers), which read these controls.
        var state = new SupportDialogState
        {
            owner = this, service = service, sizeEstimateText = sizeEstimateText,
            sessionLogToggle = sessionLogToggle, retrieveLogToggle = retrieveLogToggle,
            hostValidationToggle = hostValidationToggle, runTestToggle = runTestToggle,
            fullWriteToggle = fullWriteToggle, firmwareUpgradeToggle = firmwareUpgradeToggle,
            crashReportsToggle = crashReportsToggle
        };

        // Only the checkboxes handed to the state recompute the estimate, and ATTO Diagnostics is
        // not among them.
        sessionLogToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        sessionLogToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        retrieveLogToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        retrieveLogToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        hostValidationToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        hostValidationToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        runTestToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        runTestToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        fullWriteToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        fullWriteToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        firmwareUpgradeToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        firmwareUpgradeToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();
        crashReportsToggle.Checked += (_, _) => state.UpdateBundleSizeEstimate();
        crashReportsToggle.Unchecked += (_, _) => state.UpdateBundleSizeEstimate();

        var logsPanel = new StackPanel { Spacing = 6 };
        logsPanel.Children.Add(sessionLogToggle);
        logsPanel.Children.Add(retrieveLogToggle);
        logsPanel.Children.Add(hostValidationToggle);
        logsPanel.Children.Add(runTestToggle);
        logsPanel.Children.Add(fullWriteToggle);
        logsPanel.Children.Add(firmwareUpgradeToggle);
        logsPanel.Children.Add(crashReportsToggle);
        logsPanel.Children.Add(attoDiagnosticsToggle);
        logsPanel.Children.Add(new TextBlock { Text = Loc.Get("AlwaysIncluded"), Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold });
        logsPanel.Children.Add(new TextBlock
        {
            Text = Loc.Get("FullSystemInformationReportNfoN") +
                   Loc.Get("BundleBulletNetworkSnapshots") +
                   Loc.Get("BundleBulletSupportContext"),
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        });
        logsPanel.Children.Add(sizeEstimateText);

        var contextPanel = new StackPanel { Spacing = 4 };
        var selectedDriveText = selectedDrive?.DisplayName ?? "None";
        var selectedSerialText = selectedDrive?.SerialNumber ?? "Unknown";
        var tapeStatusText = selectedDrive?.StatusText ?? "Unknown";

        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelSelectedDrive"), selectedDriveText));
        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelDriveSerial"), selectedSerialText));
        contextPanel.Children.Add(MakeInfoRow(Loc.Get("InfoLabelTapeStatus"), tapeStatusText));

        var statusSpinner = new ProgressRing
        {
            IsActive = false,
            Visibility = Visibility.Collapsed,
            Width = 16,
            Height = 16
        };
        var statusText = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        var inlineCancelButton = new Button
        {
            Content = Loc.Get("CancelSubmission"),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(8, 0, 0, 0)
        };

        var statusPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        statusPanel.Children.Add(statusSpinner);
        statusPanel.Children.Add(statusText);
        statusPanel.Children.Add(inlineCancelButton);

        var revealBundleButton = new Button
        {
            Content = Loc.Get("RevealBundle"),
            Visibility = Visibility.Collapsed
        };
        var copyLinkButton = new Button
        {
            Content = Loc.Get("CopyLink"),
            Visibility = Visibility.Collapsed
        };
        var openTicketButton = new Button
        {
            Content = Loc.Get("OpenInRensaraSupport"),
            Visibility = Visibility.Collapsed
        };
        var ticketIdLabel = new TextBlock
        {
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center
        };
        var linkStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 8, 0, 0)
        };
        linkStack.Children.Add(revealBundleButton);
        linkStack.Children.Add(copyLinkButton);
        linkStack.Children.Add(openTicketButton);
        linkStack.Children.Add(ticketIdLabel);

        var destinationGroup = MakeGroupBox(Loc.Get("GroupTicket"), new StackPanel { Spacing = 10, Children = { destinationHeader, destinationGrid, newTicketFields, existingTicketFields, descriptionBox } });
        var detailsGroup = MakeGroupBox(Loc.Get("GroupBundleContents"), logsPanel);
        var contextGroup = MakeGroupBox(Loc.Get("GroupCurrentAppContext"), contextPanel);

        var formPanel = new StackPanel
        {
            Spacing = 14,
            MaxWidth = 540,
            Children =
            {
                destinationGroup,
                detailsGroup,
                contextGroup,
                statusPanel,
                linkStack
            }
        };

        var scrollViewer = new ScrollViewer
        {
            Content = formPanel,
            MaxHeight = 560,
            MaxWidth = 560,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        var dialog = new ContentDialog
        {
            Title = Loc.Get("SubmitSupportRequest"),
            Content = scrollViewer,
            PrimaryButtonText = Loc.Get("UploadAndSubmit"),
            CloseButtonText = Loc.Get("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        // This is the first estimate, taken after every toggle the state reads has been set on it.
        state.UpdateBundleSizeEstimate();

        // Verify button for "annotate existing" path
        var existingEmailBox = new TextBox { Header = Loc.Get("RequesterEmail"), PlaceholderText = Loc.Get("EmailAddressUsedWhenTheTicket"), Text = LoadAppSetting("supportEmail", "") };
        // Verify stays disabled until the ID box has non-blank text while "existing" is selected.
        var verifyButton = new Button { Content = Loc.Get("Verify"), IsEnabled = false, Margin = new Thickness(0, 4, 0, 0) };
        var verifyFeedback = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        ticketIdBox.TextChanged += (_, _) =>
        {
            // Any change invalidates prior verification
            ticketVerified = false;
            verifyFeedback.Visibility = Visibility.Collapsed;
            // Example: "  " leaves Verify disabled, while "#4821" with "existing" selected enables
            // it.
            verifyButton.IsEnabled = destinationSelectedIndex == 1 && !string.IsNullOrWhiteSpace(ticketIdBox.Text);
        };
        // An email edit clears verification without changing whether Verify is enabled.
        existingEmailBox.TextChanged += (_, _) =>
        {
            ticketVerified = false;
            verifyFeedback.Visibility = Visibility.Collapsed;
        };

        verifyButton.Click += async (_, _) =>
        {
            // The button is disabled while the lookup runs, so another click cannot start a second
            // check. An edit to the ID box can enable it again before the lookup finishes.
            verifyButton.IsEnabled = false;
            verifyFeedback.Visibility = Visibility.Visible;
            verifyFeedback.Text = Loc.Get("LookingUpTicket");

            try
            {
                // The ID is trimmed and its leading '#' characters are removed, so " #4821 " and
                // "4821" look up the same ticket.
                var caseId = ticketIdBox.Text!.Trim().TrimStart('#');
                // An empty email box gives null; otherwise the trimmed text is used.
                var email = existingEmailBox.Text is { Length: > 0 } t ? t.Trim() : null;
                // The lookup gets no cancellation token, so closing the dialog does not stop it.
                var ok = (await SupportBrokerClient.VerifyTicketOwnershipAsync(caseId, email!, System.Threading.CancellationToken.None)).Verified;
                // An edit while the check ran has cleared verification: this result is for the old values.
                if (ticketIdBox.Text.Trim().TrimStart('#') != caseId || existingEmailBox.Text.Trim() != (email ?? "")) return;

                // This point is reached only when the boxes still hold the looked-up values. A
                // verified result marks the ticket and uses the success color; otherwise failure
                // text replaces the lookup message.
                if (ok)
                {
                    ticketVerified = true;
                    verifyFeedback.Text = Loc.Get("TicketVerified");
                    verifyFeedback.Foreground = (Brush)Application.Current.Resources["SystemFillColorSuccessBrush"];
                }
                else
                {
                    ticketVerified = false;
                    verifyFeedback.Text = "Could not verify ticket. Check ID and email.";
                    verifyFeedback.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup leaves the ticket unverified and shows the
                // exception's message in the critical color.
                ticketVerified = false;
                verifyFeedback.Text = $"Verify failed: {ex.Message}";
                verifyFeedback.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
            }
            finally
            {
                // This runs after every outcome, including the early return for stale values. It
                // re-enables Verify whenever the ID box holds non-blank text.
                verifyButton.IsEnabled = ticketIdBox.Text is not null && ticketIdBox.Text.Trim().Length > 0;
            }
        };

        existingTicketFields.Children.Add(existingEmailBox);
        existingTicketFields.Children.Add(ticketIdBox);
        existingTicketFields.Children.Add(verifyButton);
        existingTicketFields.Children.Add(verifyFeedback);
        // The panel order matches the form in SupportButton_Click: note, email, ID, Verify,
        // feedback, public-note box.
        existingTicketFields.Children.Add(publicNoteToggle);

        // Live UI binding for upload state
        service.PropertyChanged += (_, e) =>
        {
            // Only StatusMessage and IsSubmitting changes redraw the status area. Changes to
            // the result (LastResult) show up only when one of those two properties also changes.
            if (e.PropertyName != nameof(service.StatusMessage) && e.PropertyName != nameof(service.IsSubmitting))
            {
                return;
            }

            // The update is queued on the window's dispatcher so the controls are touched on the
            // UI thread. Values are read when the queued code runs.
            DispatcherQueue.TryEnqueue(() =>
            {
                statusText.Text = service.StatusMessage;
                // A neutral warning color marks an upload in progress.
                statusText.Foreground = service.IsSubmitting
                    ? (Brush)Application.Current.Resources["WarningFillColorNeutralBrush"]
                    : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
                statusSpinner.IsActive = service.IsSubmitting;
                statusSpinner.Visibility = service.IsSubmitting ? Visibility.Visible : Visibility.Collapsed;
                inlineCancelButton.Visibility = service.IsSubmitting ? Visibility.Visible : Visibility.Collapsed;
                revealBundleButton.Visibility = service.LastResult?.LocalBundlePath is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
                copyLinkButton.Visibility = service.LastResult?.LocalBundlePath is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
                // Open and the "#id" label are shown for a ticket id above zero; otherwise Open is
                // hidden and the label cleared.
                if (service.LastResult?.TicketId > 0)
                {
                    openTicketButton.Visibility = Visibility.Visible;
                }
                else
                {
                    openTicketButton.Visibility = Visibility.Collapsed;
                }
                ticketIdLabel.Text = service.LastResult is { TicketId: > 0 } result ? $"#{result.TicketId}" : "";
            });
        };

        // Cancels through the same service that the primary lambda submits with.
        inlineCancelButton.Click += (_, _) =>
        {
            service.Cancel();
        };

        revealBundleButton.Click += (_, _) =>
        {
            // Reveal is forwarded to the state's handler, with null passed for sender and args.
            state.OnInlineRevealBundleClick(null!, null!);
        };

        copyLinkButton.Click += async (_, _) =>
        {
            // When the last result has no bundle path, the click does nothing.
            if (string.IsNullOrWhiteSpace(service.LastResult?.LocalBundlePath))
            {
                return;
            }

            // Copies the local bundle path, not a web link, and then reports the outcome in a
            // message dialog.
            var bundlePath = service.LastResult!.LocalBundlePath;
            var copied = TryCopyToClipboard(bundlePath);
            // On success the path goes into the localized message template. On failure it is
            // appended to the failure text, so the user still sees it.
            var body = copied ? string.Format(Loc.Get("UploadFolderCopiedToClipboard"), bundlePath) : $"{Loc.Get("UnableToCopyClipboard")}{bundlePath}";
            await TryShowMessageDialogAsync("Support", body);
        };

        openTicketButton.Click += (_, _) =>
        {
            // The button is shown once the result carries a ticket id; the state's handler opens it.
            state.OnInlineOpenTicketClick(null!, null!);
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancel is set before the first await, so the dialog stays open. Every return path
            // below leaves it open unless that path calls Hide.
            args.Cancel = true;

            // With no Page under the window's content, the form is closed and nothing is sent.
            var page = FindContentPageRecursive(Content);
            if (page is null) { dialog.Hide(); return; }

            // The drive is read again here, so the context reflects the selection at submit time
            // rather than at opening.
            var drive = SelectedDrive();
            var ctx = BuildSupportContextParameters(drive);

            // A subject is required only for a new ticket. Example: "new" with the subject "   "
            // fails here, while "existing" with an empty subject passes on to the verification
            // check.
            if (destinationSelectedIndex != 1 && string.IsNullOrWhiteSpace(subjectBox.Text))
            {
                // Only one ContentDialog can be open: the form is hidden before the message shows.
                dialog.Hide();
                // A one-millisecond delay yields before the message dialog is shown in place of
                // the hidden form.
                await Task.Delay(1);
                await TryShowMessageDialogAsync("Support", "Please add a subject before submitting.");
                // A failed check then reopens the form by calling this handler again. The new call
                // builds fresh controls, a fresh request and a fresh service, so text already typed
                // here is not carried over, apart from the email loaded from settings.
                SupportMyProductButton_Click(null!, null!);
                return;
            }

            if (destinationSelectedIndex == 1 && !ticketVerified)
            {
                dialog.Hide();
                await Task.Delay(1);
                await TryShowMessageDialogAsync("Support", "Please verify your ticket before submitting.");
                // Same hide-and-reopen sequence as the subject check. Verification state lives in
                // a local of this invocation, so the reopened form always starts unverified.
                SupportMyProductButton_Click(null!, null!);
                return;
            }

            // A null or empty description asks for confirmation, while whitespace-only text counts
            // as filled and skips the question. Any answer other than an explicit OK returns with
            // the form still open.
            if (descriptionBox.Text is not { Length: >0 })
            {
                var dialogResult = await Views.FancyDialog.ShowOkCancelAsync(DispatcherQueue, (FrameworkElement)Content, "Support Issue", "The text box is blank. Would you like to continue with the submission?", Loc.Get("Ok"), Loc.Get("Cancel"));
                if (dialogResult is not true)
                {
                    return;
                }
            }

            var profile = BuildSupportLogProfile();

            // Build PII replacements
            var piiReplacements = BuildPiiReplacements();

            // Index 1 means annotating an existing ticket; any other value creates a new one.
            var requestKind = destinationSelectedIndex == 1 ? SupportRequestKind.AnnotateExistingTicket : SupportRequestKind.CreateTicket;
            // The connected-drives export is always requested, and ATTO upgrade logs, ATTO script
            // export and current tape logs never are. IncludeToolLogs is true when at least one
            // category is both checked and has logs, the same test BuildSelectedToolLogCategories
            // applies. Example: with only RunTest checked and runTestHasLogs false, the result is
            // false and an empty category list. Ticket ID, existing email and public note are
            // filled in only for annotation.
            var options = new SupportSubmissionOptions(
                IncludeConnectedDrivesExport: true,
                IncludeSessionLog: sessionLogToggle.IsChecked == true,
                IncludeAttoFirmwareUpgradeLogs: false,
                IncludeAttoDiagnostics: attoDiagnosticsToggle.IsChecked == true,
                IncludeAttoScriptExport: false,
                IncludeCrashReports: crashReportsToggle.IsChecked == true,
                IncludeToolLogs: (retrieveLogToggle.IsChecked == true && retrieveLogHasLogs)
                                || (hostValidationToggle.IsChecked == true && hostValidationHasLogs)
                                || (runTestToggle.IsChecked == true && runTestHasLogs)
                                || (fullWriteToggle.IsChecked == true && fullWriteHasLogs)
                                || (firmwareUpgradeToggle.IsChecked == true && firmwareUpgradeHasLogs),
                ToolLogCategories: BuildSelectedToolLogCategories(
                    retrieveLogToggle, retrieveLogHasLogs,
                    hostValidationToggle, hostValidationHasLogs,
                    runTestToggle, runTestHasLogs,
                    fullWriteToggle, fullWriteHasLogs,
                    firmwareUpgradeToggle, firmwareUpgradeHasLogs),
                IncludeCurrentTapeLogs: false,
                RequestKind: requestKind,
                TicketId: requestKind == SupportRequestKind.AnnotateExistingTicket ? ticketIdBox.Text : null,
                ExistingTicketEmail: requestKind == SupportRequestKind.AnnotateExistingTicket ? existingEmailBox.Text : null,
                PublicNote: requestKind == SupportRequestKind.AnnotateExistingTicket && publicNoteToggle.IsChecked == true
            )
            {
                // PiiReplacements is set through an initializer beside the positional arguments.
                // The request built next takes its email from the new-ticket box when that box has
                // text, else from the existing-ticket box, and uses an empty string when both give
                // null.
                PiiReplacements = piiReplacements
            };

            // The request is replaced with a new one, not mutated. The assignment changes the
            // captured variable, so later submissions in this dialog start from the last one.
            request = new SupportSubmissionRequest
            {
                RequesterEmail = (emailBox.Text is { Length: > 0 } em ? em : existingEmailBox.Text) ?? string.Empty,
                Subject = subjectBox.Text ?? string.Empty,
                DescriptionText = descriptionBox.Text ?? string.Empty,
                // The service reads the options through the request: destination and attachments.
                Destination = options.RequestKind == SupportRequestKind.AnnotateExistingTicket ? SupportTicketDestination.ExistingTicket : SupportTicketDestination.NewTicket,
                ExistingTicketId = options.TicketId ?? string.Empty,
                IncludePublicNote = options.PublicNote,
                AttachmentSelection = new SupportAttachmentSelection
                {
                    IncludeSessionLog = options.IncludeSessionLog,
                    IncludeRetrieveLog = options.ToolLogCategories?.Contains("RetrieveLog") == true,
                    IncludeHostValidation = options.ToolLogCategories?.Contains("HostValidation") == true,
                    IncludeRunTest = options.ToolLogCategories?.Contains("RunTest") == true,
                    IncludeFullWrite = options.ToolLogCategories?.Contains("FullWrite") == true,
                    IncludeFirmwareUpgrade = options.ToolLogCategories?.Contains("FirmwareUpgrade") == true,
                    IncludeCrashReports = options.IncludeCrashReports,
                    IncludeATTODiagnostics = options.IncludeAttoDiagnostics
                }
            };

            // The submission is awaited while the dialog stays open. Cancelling through the inline
            // button or the Close button calls Cancel on this same service; a failure is shown in
            // the status text.
            await RunSupportSubmissionAsync(service, request, statusText);
        };

        // Close calls Cancel whether or not an upload is running. The handler does not set
        // args.Cancel, so the dialog still closes.
        dialog.CloseButtonClick += (_, _) =>
        {
            service.Cancel();
        };

        // The async void handler returns to its caller at this await; the attached handlers run
        // the dialog until it closes.
        await dialog.ShowAsync();
    }

    /// <summary>The first Page in the visual tree under <paramref name="element"/>, or null.</summary>
    private static Page? FindContentPageRecursive(DependencyObject? element)
    {
        // A null element returns null, and a Page returns itself through the 'as' cast. Otherwise
        // the children are searched depth-first in index order, and the first Page found wins.
        // Example: if a Page lies deep under the first child, it is returned without the second
        // child being visited.
        if (element is null or Page) return element as Page;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (FindContentPageRecursive(VisualTreeHelper.GetChild(element, i)) is { } page) return page;
        }
        return null;
    }

    /// <summary>What the request is about: the app, the system and the drive selected at submit time.</summary>
    private static Dictionary<string, string> BuildSupportContextParameters(TapeDrive? drive)
    {
        // AppVersion and OS are always present. The drive keys are added only when a drive is
        // selected.
        var ctx = new Dictionary<string, string>
        {
            ["AppVersion"] = BetaConfig.MarketingVersion,
            ["OS"] = Environment.OSVersion.ToString()
        };
        if (drive is not null)
        {
            // Serial and firmware are trimmed of surrounding whitespace; the model is taken as it
            // is.
            ctx["DriveModel"] = drive.DisplayName;
            ctx["DriveSerial"] = drive.SerialNumber.Trim();
            ctx["DriveFirmware"] = drive.Revision.Trim();
        }
        return ctx;
    }

    /// <summary>Where the submission reads its logs: the logs folder and the current session log.</summary>
    private static (string LogsBaseDir, string? SessionLogPath) BuildSupportLogProfile()
        => (LogManager.LogDirectory, LogManager.CurrentLogFilePath);

    /// <summary>This user's and this computer's names, each with the placeholder that hides it.</summary>
    private static IReadOnlyDictionary<string, string> BuildPiiReplacements() => new Dictionary<string, string>
    {
        [Environment.UserName] = "<user>",
        [Environment.MachineName] = "<computer>"
    };

    /// <summary>The tool-log categories whose box is checked and which have a run to attach.</summary>
    private static List<string> BuildSelectedToolLogCategories(
        CheckBox retrieveLog, bool retrieveLogHasLogs,
        CheckBox hostValidation, bool hostValidationHasLogs,
        CheckBox runTest, bool runTestHasLogs,
        CheckBox fullWrite, bool fullWriteHasLogs,
        CheckBox firmwareUpgrade, bool firmwareUpgradeHasLogs)
    {
        // Categories are added in a fixed order. Example: HostValidation and FullWrite both
        // checked with logs give ["HostValidation", "FullWrite"]. When nothing qualifies, the list
        // is empty, never null.
        var categories = new List<string>();
        if (retrieveLog.IsChecked == true && retrieveLogHasLogs) categories.Add("RetrieveLog");
        if (hostValidation.IsChecked == true && hostValidationHasLogs) categories.Add("HostValidation");
        if (runTest.IsChecked == true && runTestHasLogs) categories.Add("RunTest");
        if (fullWrite.IsChecked == true && fullWriteHasLogs) categories.Add("FullWrite");
        if (firmwareUpgrade.IsChecked == true && firmwareUpgradeHasLogs) categories.Add("FirmwareUpgrade");
        return categories;
    }

    /// <summary>Puts <paramref name="text"/> on the clipboard; false when the clipboard refused it.</summary>
    private static bool TryCopyToClipboard(string text)
    {
        // Any exception while building or setting the package becomes false instead of
        // propagating.
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            // The package replaces whatever the clipboard held before.
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
