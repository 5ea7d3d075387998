/*
 * Builds the collapsible drive-information view for one tape drive and holds the state of the
 * support submission dialog, as two nested helpers of the main window. DriveInfoRenderState.Render
 * clears the root panel and rebuilds six groups in a fixed order: identity, usage, cleaning,
 * errors, connectivity and throughput. Each group gets a one-line summary, a list of label/value
 * rows, the shared open array with its own index, and Render itself as the callback. Any missing
 * health value is shown as a dash. SupportDialogState groups the dialog's controls and flags, and
 * ApplyDestination picks which set of ticket fields is visible from the selected destination
 * index.
 */
using RalviTix.Models;
using RalviTix.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>Renders the drive info groups into the root panel; each group re-renders the whole set when toggled.</summary>
        private sealed partial class DriveInfoRenderState
        {
            /// <summary>
            /// Panel that every call to Render empties and then fills again with the six group
            /// elements.
            /// </summary>
            public StackPanel rootPanel;
            public TapeDrive drive;
            /// <summary>
            /// Null when no health data is available; every health-derived value in Render falls
            /// back to a dash, zero or a default summary in that case.
            /// </summary>
            public DriveHealthData? health;
            /// <summary>
            /// Render passes indexes 0 through 5 with this array, one per group in display order,
            /// so the array outlives each re-render.
            /// </summary>
            public bool[] open;
            /// <summary>
            /// Localized yes/no/none texts, supplied by the caller rather than looked up on each
            /// render.
            /// </summary>
            public string diYesText;
            public string diNoText;
            public string diNoneText;

            internal void Render()
            {
                // Clearing first keeps repeated renders from stacking a second copy of every group
                // under the first.
                rootPanel.Children.Clear();

                // Formats an optional counter with group separators, or returns a dash when it is
                // null; for example 12345 becomes "12,345" under an en-US culture.
                static string Count(uint? value) => value is uint v ? $"{v:N0}" : "–";

                // ---- Identity ----
                string identitySummary = drive.DisplayName + " · FW " + drive.Revision;
                var identityRows = new List<(string, string)>
                {
                    (Loc.Get("DiModel"), drive.DisplayName),
                    (Loc.Get("DiSerial"), drive.SerialNumber.Trim()),
                    (Loc.Get("DiFirmware"), drive.Revision.Trim()),
                };
                // Part number, EC level, manufacture date and the address row appear only when
                // non-empty, while generation is always listed.
                if (!string.IsNullOrEmpty(drive.PartNumber)) identityRows.Add((Loc.Get("DiPartNo"), drive.PartNumber));
                if (!string.IsNullOrEmpty(drive.EcLevel)) identityRows.Add((Loc.Get("DiEc"), drive.EcLevel));
                if (!string.IsNullOrEmpty(drive.ManufactureDateDisplay)) identityRows.Add((Loc.Get("DiMfgDate"), drive.ManufactureDateDisplay));
                identityRows.Add((Loc.Get("DiGeneration"), drive.GenerationLabel));
                if (!string.IsNullOrEmpty(drive.HbtlAddress)) identityRows.Add((Loc.Get("DiHbtlItdt"), drive.HbtlAddress));
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupIdentity"), identitySummary, identityRows, open, 0, Render));

                // ---- Usage ----
                var usageParts = new List<string>();
                // Keeps only the text before the first middle dot of PohDisplay, so a display such
                // as "1,234 h · 51 d" contributes "1,234 h". The null check on PowerOnHours also
                // guarantees health is non-null here.
                if (health?.PowerOnHours != null) usageParts.Add(health.PohDisplay.Split('·')[0].Trim());
                if (health?.LoadCount != null) usageParts.Add(string.Format(Loc.Get("LoadsCountFormat"), health.LoadCount.Value.ToString("N0")));
                if (health?.TempC != null) usageParts.Add($"{health.TempC.Value}°C");
                // Present parts are joined with middle dots, for example "1,234 h · 56 loads ·
                // 38°C"; with no parts the summary is a single dash.
                string usageSummary = usageParts.Count > 0 ? string.Join(" · ", usageParts) : "–";

                var usageRows = new List<(string, string)>
                {
                    (Loc.Get("DiPowerOnHours"), health?.PohDisplay.Split('·')[0].Trim() ?? "–"),
                    (Loc.Get("DiDriveLoadsTitle"), Count(health?.LoadCount)),
                    (Loc.Get("DiPowerCyclesTitle"), Count(health?.LifetimePowerCycles)),
                    (Loc.Get("DiTemperatureTitle"), health?.TempDisplay ?? "–"),
                    (Loc.Get("DiHumidityTitle"), health?.HumidityDisplay ?? "–"),
                };
                // The raw power-on seconds row is appended only when that value exists.
                if (health?.LifetimePowerOnSeconds is { } powerOnSeconds)
                    usageRows.Add((Loc.Get("DiPohSeconds"), $"{powerOnSeconds:N0}"));
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupUsage"), usageSummary, usageRows, open, 1, Render));

                // ---- Cleaning ----
                string cleaningSummary;
                // Summary priority: a pending cleaning wins, then the lifetime cleaning count,
                // then the no-data text.
                if (health?.CleaningRequired == true)
                    cleaningSummary = Loc.Get("DiCleaningRequiredSummary");
                else if (health?.LifetimeCleaningOps is uint cleaningOps)
                    cleaningSummary = string.Format(Loc.Get("CleaningOpsCountFormat"), cleaningOps);
                else
                    cleaningSummary = Loc.Get("DiNoCleaningData");

                var cleaningRows = new List<(string, string)>
                {
                    (Loc.Get("DiRequiredTitle"), health?.CleaningRequired == true ? diYesText : diNoText),
                    (Loc.Get("DiOpsLifetimeTitle"), Count(health?.LifetimeCleaningOps)),
                    (Loc.Get("DiCleaningTapeLoads"), Count(health?.CleanLifetimeMounts)),
                    (Loc.Get("DiLoadsSinceCleanTitle"), Count(health?.MountsSinceClean)),
                    (Loc.Get("DiWrittenSinceCleanTitle"), health?.MBWrittenSinceClean is { } writtenSinceClean ? DriveHealthData.FormatNativeMBStatic(writtenSinceClean) : "–"),
                    (Loc.Get("DiReadSinceCleanTitle"), health?.MBReadSinceClean is { } readSinceClean ? DriveHealthData.FormatNativeMBStatic(readSinceClean) : "–"),
                    (Loc.Get("DiMmhSinceCleanTitle"), health?.MmhSinceLastClean is uint mmh ? $"{mmh}h" : "–"),
                };
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupCleaning"), cleaningSummary, cleaningRows, open, 2, Render));

                // ---- Errors ----
                uint writePerms = health?.DriveLifetimeWritePerms ?? 0;
                uint readPerms = health?.DriveLifetimeReadPerms ?? 0;
                uint writeTemps = health?.DriveLifetimeWriteTemps ?? 0;
                uint readTemps = health?.DriveLifetimeReadTemps ?? 0;
                int alertCount = health?.TapeAlertCodes?.Count ?? 0;

                // Any non-zero permanent or temporary count, or at least one tape alert, selects
                // the detailed summary. Its arguments are in the order write perms, write temps,
                // read perms, read temps, which differs from the order the variables are declared
                // in.
                string errorsSummary = (int)(writePerms + readPerms + writeTemps + readTemps) + alertCount != 0
                    ? string.Format(Loc.Get("DiWriteReadPermsTempsFormat"), writePerms, writeTemps, readPerms, readTemps)
                    : Loc.Get("DiNoErrors");

                var errorRows = new List<(string, string)>
                {
                    (Loc.Get("DiWritePermsHard"), Count(health?.DriveLifetimeWritePerms)),
                    (Loc.Get("DiReadPermsHard"), Count(health?.DriveLifetimeReadPerms)),
                    (Loc.Get("DiLoadPerms"), Count(health?.DriveLifetimeLoadPerms)),
                    (Loc.Get("DiUnloadPerms"), Count(health?.DriveLifetimeUnloadPerms)),
                    (Loc.Get("DiWriteTempsRecv"), Count(health?.DriveLifetimeWriteTemps)),
                    (Loc.Get("DiReadTempsRecv"), Count(health?.DriveLifetimeReadTemps)),
                    (Loc.Get("DiWrServoPermSession"), health?.WriteServoPerms > 0 ? $"{health!.WriteServoPerms} ⚠" : "0"),
                    (Loc.Get("DiRdServoPermSession"), health?.ReadServoPerms > 0 ? $"{health!.ReadServoPerms} ⚠" : "0"),
                    (Loc.Get("DiNonMediumErrors"), health != null ? $"{health.NonMediumErrors:N0}" : "–"),
                    (Loc.Get("DiHeadElementFaultTitle"), health?.HasHeadFault == true ? diYesText : diNoText),
                };
                // Each tape alert code becomes its own row with a bullet and a label; with no
                // codes a single "none" row is added instead.
                if (alertCount > 0 && health != null)
                {
                    foreach (ushort code in health.TapeAlertCodes)
                        errorRows.Add((Loc.Get("DiTapeAlertTitle"), "• " + DriveHealthData.TapeAlertLabel(code)));
                }
                else
                {
                    errorRows.Add((Loc.Get("DiTapeAlertFlagsTitle"), diNoneText));
                }
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupErrors"), errorsSummary, errorRows, open, 3, Render));

                // ---- Connectivity ----
                var connectivityRows = new List<(string, string)>
                {
                    (Loc.Get("DiConnection"), drive.ConnectionDisplay),
                    (Loc.Get("DiHbtlItdt"), drive.HbtlAddress ?? "–"),
                    (Loc.Get("DiTapeIndexSpti"), $"tape{drive.TapeIndex}"),
                    (Loc.Get("DiHostRecovPort0"), FormatHostRecovery(health?.HostRecoveriesPort0)),
                    (Loc.Get("DiHostRecovPort1"), FormatHostRecovery(health?.HostRecoveriesPort1)),
                };
                // The connectivity summary is the same connection text as the first row.
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupConnectivity"), drive.ConnectionDisplay, connectivityRows, open, 4, Render));

                // ---- Throughput ----
                string throughputSummary = health?.DriveLifetimeMBWritten is { } lifetimeWritten
                    ? string.Format(Loc.Get("WrittenLifetimeSuffixFormat"), DriveHealthData.FormatNativeMBStatic(lifetimeWritten))
                    : "–";

                var throughputRows = new List<(string, string)>
                {
                    (Loc.Get("DiWrittenLifetime"), health?.DriveLifetimeMBWritten is { } written ? DriveHealthData.FormatNativeMBStatic(written) : "–"),
                    (Loc.Get("DiReadLifetime"), health?.DriveLifetimeMBRead is { } read ? DriveHealthData.FormatNativeMBStatic(read) : "–"),
                    (Loc.Get("DiDriveMotionLifetime"), health?.DriveLifetimeMotionMeters is uint meters ? $"{meters / 1000d:F1} km" : "–"),
                };
                rootPanel.Children.Add(BuildInfoGroup(Loc.Get("DiGroupThroughput"), throughputSummary, throughputRows, open, 5, Render));
            }
        }

        /// <summary>State shared by the support submission dialog's handlers.</summary>
        private sealed partial class SupportDialogState
        {
            /// <summary>
            /// Zero selects the new-ticket destination and any other value selects an existing
            /// ticket.
            /// </summary>
            public int destinationSelectedIndex;
            public StackPanel newTicketFields;
            public StackPanel existingTicketFields;
            public bool destSyncing;
            public ToggleButton destExistingButton;
            public ToggleButton destNewButton;
            public bool ticketVerified;
            public CheckBox sessionLogToggle;
            public CheckBox retrieveLogToggle;
            public CheckBox hostValidationToggle;
            public CheckBox runTestToggle;
            public CheckBox fullWriteToggle;
            public CheckBox firmwareUpgradeToggle;
            public CheckBox crashReportsToggle;
            public MainWindow owner;
            public TextBlock sizeEstimateText;
            public SupportSubmissionService service;
            public ContentDialog dialog;
            public ProgressRing statusSpinner;
            public TextBlock statusText;
            public Button inlineCancelButton;
            public Button revealBundleButton;
            public Button copyLinkButton;
            public Button openTicketButton;
            public TextBlock ticketIdLabel;
            public TextBlock verifyFeedback;
            public Button verifyButton;
            public TextBox ticketIdBox;
            public TextBox existingEmailBox;
            public SupportSubmissionRequest request;
            public TextBox emailBox;
            public TextBox subjectBox;
            public TextBox descriptionBox;
            public CheckBox publicNoteToggle;
            public CheckBox attoDiagnosticsToggle;

            /// <summary>Shows the new-ticket fields for destination 0, otherwise the existing-ticket fields.</summary>
            internal void ApplyDestination()
            {
                bool isNewTicket = destinationSelectedIndex == 0;
                // The two panels always get opposite visibility, so exactly one of them is shown
                // after each call.
                newTicketFields.Visibility = isNewTicket ? Visibility.Visible : Visibility.Collapsed;
                existingTicketFields.Visibility = isNewTicket ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
