/*
 * Builds a Markdown diagnostic report for one tape drive and saves it as a file under the user's
 * local application data folder. GenerateReport runs the whole flow. BuildMarkdown assembles a
 * header table, a flagged-issues list from CollectIssues, and then sections for identity,
 * connection, LOG SENSE health data and MAM cartridge attributes. WriteReport then saves that text
 * to a file named from the trimmed serial and a UTC timestamp. Every table row goes through Row,
 * which prints an en dash for a null value, so a missing reading still produces a visible row.
 * Failures to create the folder or write the file are caught and come back as a null path plus a
 * log line.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RalviTix.Models;

namespace RalviTix.Services
{
    internal static class DriveReportGenerator
    {
        /// <summary>
        /// The Markdown is built in full before any file work starts, so a write failure cannot
        /// leave a half-written report. The return value is the full path of the saved file, or
        /// null when saving failed. The trigger only affects the header's Trigger row.
        /// </summary>
        public static string GenerateReport(TapeDrive drive, ReportTrigger trigger = ReportTrigger.Manual)
        {
            string markdown = BuildMarkdown(drive, trigger);
            // The serial is trimmed so that padding in the drive's serial field does not put
            // spaces into the file name. The two log lines use the untrimmed value.
            string? path    = WriteReport(markdown, drive.SerialNumber.Trim());
            if (path == null)
            {
                LogManager.AppendLine("DriveReport: failed to write report for S/N:" + drive.SerialNumber);
                // Null is the only failure signal. The exception behind it is swallowed inside
                // WriteReport, so callers learn only that saving failed, not why.
                return null;
            }
            // Only the file name is logged, not the folder, which ReportsDirectory can rebuild.
            LogManager.AppendLine("DriveReport: " + Path.GetFileName(path));
            return path;
        }

        /// <summary>
        /// Both WriteReport and outside callers use this. It builds
        /// LocalApplicationData\RalviTix\Logs\DriveReports on every call. Directory.CreateDirectory
        /// does nothing when the folder already exists, so calling it once per report is fine. Any
        /// exception, such as missing permissions or an unresolvable special folder, turns into a
        /// null return instead of propagating.
        /// </summary>
        public static string ReportsDirectory()
        {
            try
            {
                string dir = Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "RalviTix", "Logs", "DriveReports");
                Directory.CreateDirectory(dir);
                return dir;
            }
            catch { return null; }
        }

        // ── Markdown Builder ───────────────────────────────────────

        private static string BuildMarkdown(TapeDrive drive, ReportTrigger trigger)
        {
            var md       = new StringBuilder(8192);
            // The timestamp is taken in UTC, and the Z in the format is a literal suffix that
            // marks it as UTC. It is not converted from local time.
            string now   = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            string appV  = BetaConfig.MarketingVersion;
            // The assembly version can be null, so an em dash stands in. The build number is shown
            // in brackets after the marketing version in the header and again in the footer.
            string buildV = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "—";
            md.AppendLine("# RalviTix Drive Diagnostic Report");
            md.AppendLine();
            // The header cells are empty so that the metadata rows below still render as a
            // two-column Markdown table without a visible title row.
            md.AppendLine("| | |");
            md.AppendLine("|---|---|");
            Row(md, "Generated",      now);
            Row(md, "App Version",    appV + " (" + buildV + ")");
            Row(md, "Platform",       "Windows " + System.Environment.OSVersion.Version);
            Row(md, "Host",           System.Environment.MachineName);
            Row(md, "Trigger",        trigger.ToString());
            md.AppendLine();
            md.AppendLine("---");
            md.AppendLine();

            // Issues are collected before the detail sections so that they appear at the top of
            // the report. When the list is empty, the whole Flagged Issues section and its divider
            // are left out.
            var issues = CollectIssues(drive);
            if (issues.Count > 0)
            {
                md.AppendLine("## ⚠️ Flagged Issues");
                md.AppendLine();
                foreach (var issue in issues)
                    md.AppendLine($"- **{issue.Severity}**: {issue.Message}");
                md.AppendLine();
                md.AppendLine("---");
                md.AppendLine();
            }

            md.AppendLine("## Drive Identity");
            md.AppendLine();
            md.AppendLine("| Field | Value |");
            md.AppendLine("|---|---|");
            Row(md, "Display Name",        drive.DisplayName);
            Row(md, "Drive Label",         drive.DriveLabel);
            // Vendor and Product are trimmed before they are joined, because padded fixed-width
            // values would otherwise leave runs of spaces between the two words.
            Row(md, "Vendor / Product",    drive.Vendor.Trim() + " " + drive.Product.Trim());
            Row(md, "Serial Number",       drive.SerialNumber);
            Row(md, "Firmware Revision",   drive.Revision);
            Row(md, "Firmware Status",     drive.FirmwareStatusDisplay);
            Row(md, "LTO Generation",      drive.GenerationLabel);
            Row(md, "Part Number",         drive.PartNumber);
            Row(md, "Manufacturing Date",  drive.ManufactureDateDisplay);
            Row(md, "Engineering Change",  drive.EcLevel);
            // These values are interpolated because Row takes strings. An interpolated string is
            // never null, so these rows never fall back to the dash.
            Row(md, "Tape Index",          $"{drive.TapeIndex}");
            Row(md, "Scan Index",          $"{drive.ScanIndex}");
            Row(md, "HBTL Target",         $"{drive.HbtlTarget}");
            Row(md, "HBTL Address",        drive.HbtlAddress);
            Row(md, "LTFS Dotted Address", drive.LtfsDottedAddress);
            // Maps the authorisation state to display text. Any enum value not listed here shows
            // as an en dash. The Unknown text states that unknown is treated as full access.
            string authStr = drive.Auth switch
            {
                DriveAuthorisation.Unknown    => "Unknown (fail-safe: full access)",
                DriveAuthorisation.Checking   => "Checking…",
                DriveAuthorisation.Rensara     => "Rensara ✓",
                DriveAuthorisation.NonRensara  => "Non-Rensara (limited)",
                _                             => "–"
            };
            Row(md, "Rensara Auth",          authStr);
            Row(md, "Manifest Description", drive.RensaraDescription);
            md.AppendLine();

            md.AppendLine("## Connection Topology");
            md.AppendLine();
            md.AppendLine("| Field | Value |");
            md.AppendLine("|---|---|");
            Row(md, "Connection Protocol", drive.ConnectionDisplay);
            Row(md, "Chassis Type",        drive.Chassis.ToString());
            Row(md, "Position",            drive.Position.ToString());
            md.AppendLine();

            md.AppendLine("## Drive Health (LOG SENSE)");
            md.AppendLine();
            // When no health data exists, every health subsection is replaced by the single italic
            // note in the else branch, and none of their rows are emitted.
            var h = drive.HealthData;
            if (h != null)
            {
                md.AppendLine("### Temperature & Environment");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                // Each nullable metric follows the same pattern: format it when HasValue is true,
                // otherwise pass null so that Row prints the dash.
                Row(md, "Current Temperature",    h.TempC.HasValue              ? $"{h.TempC.Value} °C" : null);
                Row(md, "Ambient (est.)",          h.AmbientTempC.HasValue       ? $"{h.AmbientTempC.Value} °C" : null);
                Row(md, "Humidity",                h.HumidityPct.HasValue        ? $"{h.HumidityPct.Value}%" : null);
                Row(md, "Temp Lifetime Max",       h.TempLifetimeMaxC.HasValue   ? $"{h.TempLifetimeMaxC.Value} °C" : null);
                Row(md, "Temp Lifetime Min",       h.TempLifetimeMinC.HasValue   ? $"{h.TempLifetimeMinC.Value} °C" : null);
                Row(md, "Temp Power-On Max",       h.TempPowerOnMaxC.HasValue    ? $"{h.TempPowerOnMaxC.Value} °C" : null);
                Row(md, "Temp Power-On Min",       h.TempPowerOnMinC.HasValue    ? $"{h.TempPowerOnMinC.Value} °C" : null);
                md.AppendLine();

                md.AppendLine("### Usage & Lifetime");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                // Power-on hours go through FormatPOH. For example, 50 hours becomes "2d 2h (50h
                // total)".
                Row(md, "Power-On Hours",            h.PowerOnHours.HasValue             ? FormatPOH(h.PowerOnHours.Value) : null);
                // N0 adds thousands separators with no decimals, using the current culture's
                // separator characters.
                Row(md, "Load Count",                h.LoadCount.HasValue                ? $"{h.LoadCount.Value:N0}" : null);
                Row(md, "Lifetime Power Cycles",     h.LifetimePowerCycles.HasValue      ? $"{h.LifetimePowerCycles.Value:N0}" : null);
                Row(md, "Lifetime Cleaning Ops",     h.LifetimeCleaningOps.HasValue      ? $"{h.LifetimeCleaningOps.Value:N0}" : null);
                Row(md, "Motion Hours Since Clean",  h.MmhSinceLastClean.HasValue        ? $"{h.MmhSinceLastClean.Value:N0}h" : null);
                Row(md, "Mounts Since Clean",        h.MountsSinceClean.HasValue         ? $"{h.MountsSinceClean.Value:N0}" : null);
                Row(md, "Drive Lifetime MB Written", h.DriveLifetimeMBWritten.HasValue   ? FormatMB(h.DriveLifetimeMBWritten.Value) : null);
                Row(md, "Drive Lifetime MB Read",    h.DriveLifetimeMBRead.HasValue      ? FormatMB(h.DriveLifetimeMBRead.Value) : null);
                // Ratios print with two decimals and a ":1" suffix. For example, 2.5 becomes
                // "2.50:1".
                Row(md, "Write Compression",         h.WriteCompressionRatio.HasValue    ? $"{h.WriteCompressionRatio.Value:F2}:1" : null);
                Row(md, "Read Compression",          h.ReadCompressionRatio.HasValue     ? $"{h.ReadCompressionRatio.Value:F2}:1" : null);
                Row(md, "Write Protected",           h.WriteProtected.HasValue           ? (h.WriteProtected.Value ? "Yes" : "No") : null);
                Row(md, "WORM",                      h.IsWORM.HasValue                   ? (h.IsWORM.Value ? "Yes" : "No") : null);
                md.AppendLine();

                md.AppendLine("### Native Capacity (LP 17h)");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Total Native Capacity", h.TotalNativeCapacityMB.HasValue ? FormatNativeMB(h.TotalNativeCapacityMB.Value) : null);
                Row(md, "Used Native Capacity",  h.UsedNativeCapacityMB.HasValue  ? FormatNativeMB(h.UsedNativeCapacityMB.Value)  : null);
                // The Remaining row appears only when both capacities are known and the total is
                // positive. The positive total keeps the percentage division below from dividing
                // by zero.
                if (h.TotalNativeCapacityMB.HasValue && h.UsedNativeCapacityMB.HasValue
                    && h.TotalNativeCapacityMB.Value > 0)
                {
                    ulong total     = h.TotalNativeCapacityMB.Value;
                    ulong used      = h.UsedNativeCapacityMB.Value;
                    // Remaining is clamped to 0 when used is at least total, because unsigned
                    // subtraction would otherwise wrap to a huge value.
                    ulong remaining = total > used ? total - used : 0;
                    // For example, total 12,000,000 and used 3,000,000 give remaining 9,000,000,
                    // which prints as "9.00 TB (75.0%)".
                    double pct      = (double)remaining / total * 100.0;
                    Row(md, "Remaining", $"{FormatNativeMB(remaining)} ({pct:F1}%)");
                }
                md.AppendLine();

                md.AppendLine("### Error Counters (Session — LP 02h/03h/3Eh)");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Write Errors Corrected",        h.WriteErrorsCorrected  .HasValue ? $"{h.WriteErrorsCorrected  .Value:N0}" : null);
                Row(md, "Write Errors Uncorrected",      h.WriteErrorsUncorrected.HasValue ? $"{h.WriteErrorsUncorrected.Value:N0}" : null);
                Row(md, "Read Errors Corrected",         h.ReadErrorsCorrected   .HasValue ? $"{h.ReadErrorsCorrected   .Value:N0}" : null);
                Row(md, "Read Errors Uncorrected",       h.ReadErrorsUncorrected .HasValue ? $"{h.ReadErrorsUncorrected .Value:N0}" : null);
                // NonMediumErrors and ReadServoPerms are formatted directly without a HasValue
                // check, so Row always receives a string for them and never prints the dash.
                Row(md, "Non-Medium Errors",             $"{h.NonMediumErrors:N0}");
                Row(md, "Read Servo Perms",              $"{h.ReadServoPerms:N0}");
                // The two leading spaces in the label mark these rows as outbound and inbound
                // breakdowns of the Read Servo Perms row above.
                Row(md, "  Outbound",                    h.ReadServoPermsOutbound .HasValue ? $"{h.ReadServoPermsOutbound.Value:N0}"  : null);
                Row(md, "  Inbound",                     h.ReadServoPermsInbound  .HasValue ? $"{h.ReadServoPermsInbound.Value:N0}"   : null);
                Row(md, "Write Servo Perms",             $"{h.WriteServoPerms:N0}");
                Row(md, "  Outbound",                    h.WriteServoPermsOutbound.HasValue ? $"{h.WriteServoPermsOutbound.Value:N0}" : null);
                Row(md, "  Inbound",                     h.WriteServoPermsInbound .HasValue ? $"{h.WriteServoPermsInbound.Value:N0}"  : null);
                md.AppendLine();

                md.AppendLine("### Volume Lifetime Statistics (LP 17h)");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Lifetime Datasets Written",   h.LifetimeDatasetsWritten .HasValue ? $"{h.LifetimeDatasetsWritten .Value:N0}" : null);
                Row(md, "Lifetime Datasets Read",       h.LifetimeDatasetsRead    .HasValue ? $"{h.LifetimeDatasetsRead    .Value:N0}" : null);
                Row(md, "Lifetime Write Retries",       h.LifetimeWriteRetries    .HasValue ? $"{h.LifetimeWriteRetries    .Value:N0}" : null);
                Row(md, "Lifetime Read Retries",        h.LifetimeReadRetries     .HasValue ? $"{h.LifetimeReadRetries     .Value:N0}" : null);
                Row(md, "Lifetime Unrecovered Write Errors", h.LifetimeUnrecoveredWriteErrors.HasValue ? $"{h.LifetimeUnrecoveredWriteErrors.Value:N0}" : null);
                Row(md, "Lifetime Unrecovered Read Errors",  h.LifetimeUnrecoveredReadErrors .HasValue ? $"{h.LifetimeUnrecoveredReadErrors .Value:N0}" : null);
                Row(md, "Volume Write Servo Errors",    h.VolumeWriteServoErrors  .HasValue ? $"{h.VolumeWriteServoErrors  .Value:N0}" : null);
                Row(md, "Volume Write Servo Perms",     h.VolumeWriteServoPerms   .HasValue ? $"{h.VolumeWriteServoPerms   .Value:N0}" : null);
                md.AppendLine();

                md.AppendLine("### Subsystem Statistics (LP 3Dh)");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Volume Lifetime Mounts",          h.VolLifetimeMounts          .HasValue ? $"{h.VolLifetimeMounts          .Value:N0}" : null);
                Row(md, "Volume Lifetime MB Written",       h.VolLifetimeMBWritten       .HasValue ? FormatMB(h.VolLifetimeMBWritten   .Value) : null);
                Row(md, "Volume Lifetime MB Read",          h.VolLifetimeMBRead          .HasValue ? FormatMB(h.VolLifetimeMBRead      .Value) : null);
                Row(md, "Clean Lifetime Mounts",            h.CleanLifetimeMounts        .HasValue ? $"{h.CleanLifetimeMounts        .Value:N0}" : null);
                Row(md, "MB Written Since Clean",           h.MBWrittenSinceClean        .HasValue ? FormatMB(h.MBWrittenSinceClean     .Value) : null);
                Row(md, "MB Read Since Clean",              h.MBReadSinceClean           .HasValue ? FormatMB(h.MBReadSinceClean        .Value) : null);
                // MountsSinceClean and CleanLifetimeMounts are the same fields that are printed
                // again in the Usage and Cleaning sections. These are repeats, not separate
                // readings.
                Row(md, "Mounts Since Clean",               h.MountsSinceClean           .HasValue ? $"{h.MountsSinceClean           .Value:N0}" : null);
                Row(md, "Drive Lifetime Write Perms",       h.DriveLifetimeWritePerms    .HasValue ? $"{h.DriveLifetimeWritePerms    .Value:N0}" : null);
                Row(md, "Drive Lifetime Read Perms",        h.DriveLifetimeReadPerms     .HasValue ? $"{h.DriveLifetimeReadPerms     .Value:N0}" : null);
                Row(md, "Drive Lifetime Load Perms",        h.DriveLifetimeLoadPerms     .HasValue ? $"{h.DriveLifetimeLoadPerms     .Value:N0}" : null);
                Row(md, "Drive Lifetime Unload Perms",      h.DriveLifetimeUnloadPerms   .HasValue ? $"{h.DriveLifetimeUnloadPerms   .Value:N0}" : null);
                Row(md, "Drive Lifetime Write Temps",       h.DriveLifetimeWriteTemps    .HasValue ? $"{h.DriveLifetimeWriteTemps    .Value:N0}" : null);
                Row(md, "Drive Lifetime Read Temps",        h.DriveLifetimeReadTemps     .HasValue ? $"{h.DriveLifetimeReadTemps     .Value:N0}" : null);
                Row(md, "Lifetime Power-On Seconds",        h.LifetimePowerOnSeconds     .HasValue ? $"{h.LifetimePowerOnSeconds     .Value:N0}" : null);
                Row(md, "Session Power-On Seconds",         h.SessionPowerOnSeconds      .HasValue ? $"{h.SessionPowerOnSeconds      .Value:N0}" : null);
                Row(md, "Seconds Since Reset",              h.ResetSeconds               .HasValue ? $"{h.ResetSeconds               .Value:N0}" : null);
                // Meters are shown both grouped and converted to kilometres with one decimal. For
                // example, 12,345 becomes "12,345 m (12.3 km)".
                Row(md, "Drive Lifetime Motion Meters",     h.DriveLifetimeMotionMeters  .HasValue
                    ? $"{h.DriveLifetimeMotionMeters.Value:N0} m ({h.DriveLifetimeMotionMeters.Value / 1000.0:F1} km)" : null);
                md.AppendLine();

                md.AppendLine("### Head Element Faults (LP 3Eh)");
                md.AppendLine();
                md.AppendLine("| Element | Count |");
                md.AppendLine("|---|---|");
                // Head element counts are printed as plain integers without group separators.
                Row(md, "Open Data Readers",    h.OpenDataReaders    .HasValue ? $"{h.OpenDataReaders    .Value}" : null);
                Row(md, "Open Servo Readers",   h.OpenServoReaders   .HasValue ? $"{h.OpenServoReaders   .Value}" : null);
                Row(md, "Shorted Data Readers", h.ShortedDataReaders .HasValue ? $"{h.ShortedDataReaders .Value}" : null);
                Row(md, "Shorted Servo Readers",h.ShortedServoReaders.HasValue ? $"{h.ShortedServoReaders.Value}" : null);
                Row(md, "Open Data Writers",    h.OpenDataWriters    .HasValue ? $"{h.OpenDataWriters    .Value}" : null);
                // HasHeadElementFault is a plain bool, so this row always shows YES or No and
                // never the dash.
                Row(md, "Has Head Fault",       h.HasHeadElementFault ? "**YES**" : "No");
                // Unlike the other rows, the Fault Summary row is left out entirely when there is
                // no summary, instead of showing a dash.
                if (h.HeadFaultSummary != null)
                    Row(md, "Fault Summary",    h.HeadFaultSummary);
                md.AppendLine();

                md.AppendLine("### Host Interface");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Host Recoveries Port 0",      h.HostRecoveriesPort0 .HasValue ? $"{h.HostRecoveriesPort0 .Value:N0}" : null);
                Row(md, "Host Recoveries Port 1",      h.HostRecoveriesPort1 .HasValue ? $"{h.HostRecoveriesPort1 .Value:N0}" : null);
                Row(md, "Mfg Serial (LP 14h)",         h.MfgSerialNumber);
                Row(md, "Library Serial (LP 14h)",     h.LibrarySerialNumber);
                // The Library Installed row is shown only when both serials are non-empty. The
                // serials are compared after trimming. Different serials are read as a library
                // installation, equal ones as a standalone drive.
                if (!string.IsNullOrEmpty(h.MfgSerialNumber) && !string.IsNullOrEmpty(h.LibrarySerialNumber))
                {
                    bool differ = h.MfgSerialNumber.Trim() != h.LibrarySerialNumber.Trim();
                    Row(md, "Library Installed", differ ? "Yes (serials differ)" : "No (standalone)");
                }
                md.AppendLine();

                md.AppendLine("### Cleaning Status");
                md.AppendLine();
                md.AppendLine("| Metric | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Cleaning Required",      h.CleaningRequired ? "**YES**" : "No");
                Row(md, "Clean Lifetime Mounts",  h.CleanLifetimeMounts .HasValue ? $"{h.CleanLifetimeMounts .Value:N0}" : null);
                Row(md, "Mounts Since Clean",     h.MountsSinceClean    .HasValue ? $"{h.MountsSinceClean    .Value:N0}" : null);
                md.AppendLine();

                // The TapeAlert table is shown only when HasAlerts is true. It has one row per
                // entry in TapeAlertCodes, in list order.
                if (h.HasAlerts)
                {
                    md.AppendLine("### TapeAlert Flags");
                    md.AppendLine();
                    md.AppendLine("| Code | Severity | Description |");
                    md.AppendLine("|---|---|---|");
                    foreach (ushort flagCode in h.TapeAlertCodes)
                    {
                        bool crit = DriveHealthData.TapeAlertIsCritical(flagCode);
                        // Codes print as four hex digits, so a code of 20 shows as 0x0014. The
                        // same critical test and label are used by CollectIssues, so this table
                        // and the flagged list agree.
                        md.AppendLine($"| 0x{flagCode:X4} | {(crit ? "**CRITICAL**" : "Warning")} | {DriveHealthData.TapeAlertLabel(flagCode)} |");
                    }
                    md.AppendLine();
                }
            }
            else
            {
                md.AppendLine("*No health data collected (LOG SENSE not yet run or drive not accessible).*");
                md.AppendLine();
            }

            md.AppendLine("---");
            md.AppendLine();
            // The cartridge section is always emitted. Its five status rows come from the drive
            // object, not from MAM, so they appear even when no MAM data exists.
            md.AppendLine("## Tape Cartridge (MAM)");
            md.AppendLine();
            md.AppendLine("| Field | Value |");
            md.AppendLine("|---|---|");
            Row(md, "Status Text",    drive.StatusTextEnglish);
            Row(md, "Tape Loaded",    drive.TapeLoaded  ? "Yes" : "No");
            Row(md, "Tape Present",   drive.TapePresent ? "Yes" : "No");
            Row(md, "Is Mounted",     drive.IsMounted   ? "Yes" : "No");
            Row(md, "LTFS Status",    drive.LtfsStatus);
            md.AppendLine();

            var mam = drive.MamData;
            // Without MAM data, all four MAM subsections are replaced by the single italic note in
            // the else branch.
            if (mam != null)
            {
                md.AppendLine("### MAM Device Attributes");
                md.AppendLine();
                md.AppendLine("| Attribute | Value |");
                md.AppendLine("|---|---|");
                // Raw capacities are printed as unformatted integers, with no unit scaling and no
                // separators.
                Row(md, "Remaining Capacity (raw MiB)", mam.RemainingCapacityRaw .HasValue ? $"{mam.RemainingCapacityRaw .Value}" : null);
                Row(md, "Maximum Capacity (raw MiB)",   mam.MaximumCapacityRaw   .HasValue ? $"{mam.MaximumCapacityRaw   .Value}" : null);
                Row(md, "Load Count (0x0003)",          mam.LoadCount            .HasValue ? $"{mam.LoadCount            .Value:N0}" : null);
                // Density codes print as two hex digits, so a code of 10 shows as 0x0A.
                Row(md, "Formatted Density",            mam.FormattedDensityCode .HasValue ? $"0x{mam.FormattedDensityCode.Value:X2}" : null);
                Row(md, "Init Count (0x0007)",          mam.InitCount            .HasValue ? $"{mam.InitCount            .Value:N0}" : null);
                Row(md, "Volume Change Ref",            mam.VolumeChangeRef      .HasValue ? $"{mam.VolumeChangeRef      .Value}" : null);
                Row(md, "Last Load Drive S/N",          mam.LastLoadDriveSerial);
                Row(md, "Lifetime MB Written (tape)",   mam.LifetimeMBWritten.HasValue ? FormatMB(mam.LifetimeMBWritten.Value) : null);
                Row(md, "Lifetime MB Read (tape)",      mam.LifetimeMBRead   .HasValue ? FormatMB(mam.LifetimeMBRead   .Value) : null);
                Row(md, "Session MB Written",           mam.SessionMBWritten .HasValue ? FormatMB(mam.SessionMBWritten .Value) : null);
                Row(md, "Session MB Read",              mam.SessionMBRead    .HasValue ? FormatMB(mam.SessionMBRead    .Value) : null);
                md.AppendLine();

                md.AppendLine("### MAM Medium Attributes");
                md.AppendLine();
                md.AppendLine("| Attribute | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Manufacturer (0x0400)",         mam.Manufacturer);
                Row(md, "Medium Serial (0x0401)",        mam.MediumSerial);
                Row(md, "Medium Density",                mam.MediumDensityCode .HasValue ? $"0x{mam.MediumDensityCode.Value:X2}" : null);
                Row(md, "Manufacture Date",              mam.ManufactureDateDisplay);
                Row(md, "MAM Capacity (bytes)",          mam.MamCapacityBytes  .HasValue ? $"{mam.MamCapacityBytes.Value}" : null);
                Row(md, "Medium Type",                   mam.MediumTypeDisplay);
                md.AppendLine();

                md.AppendLine("### MAM Host Attributes");
                md.AppendLine();
                md.AppendLine("| Attribute | Value |");
                md.AppendLine("|---|---|");
                Row(md, "Application Name",              mam.AppName);
                Row(md, "Application Version",           mam.AppVersion);
                Row(md, "User Label (0x0803)",           mam.UserLabel);
                Row(md, "Date/Time Last Written",        mam.DateTimeLastWritten);
                Row(md, "Barcode (0x0806)",              mam.Barcode);
                Row(md, "Owning Host",                   mam.OwningHost);
                md.AppendLine();

                md.AppendLine("### MAM Vendor-Specific");
                md.AppendLine();
                md.AppendLine("| Attribute | Value |");
                md.AppendLine("|---|---|");
                // EOD validity goes through EodDisplay. The values 0 to 3 get names, and anything
                // else is shown in hex.
                Row(md, "EOD Validity (0x0C00)",         mam.EodValidity .HasValue ? EodDisplay(mam.EodValidity.Value) : null);
                Row(md, "Tape Motion (metres)",          mam.TapeMotionMeters     .HasValue ? $"{mam.TapeMotionMeters     .Value:N0}" : null);
                Row(md, "Media Opt Version (0x1011)",    mam.MediumOptimizationVersion.HasValue ? $"{mam.MediumOptimizationVersion.Value}" : null);
                // The media optimisation status goes through MediaOptDisplay. A value of 1 here is
                // the same condition that CollectIssues flags as a warning.
                Row(md, "Media Opt Status (0x1010)",     mam.MediaOptRaw          .HasValue ? MediaOptDisplay(mam.MediaOptRaw.Value) : null);
                md.AppendLine();
            }
            else
            {
                md.AppendLine("*No MAM data available (no tape loaded or READ ATTRIBUTE not yet run).*");
                md.AppendLine();
            }

            md.AppendLine("---");
            md.AppendLine();
            // The footer repeats the marketing and build versions computed at the start of the
            // method.
            md.AppendLine($"*Report generated by RalviTix {appV} ({buildV}) on Windows.*");

            return md.ToString();
        }

        // ── Issue Detection ────────────────────────────────────────

        private static List<Issue> CollectIssues(TapeDrive drive)
        {
            // The list is filled in a fixed order. Head fault comes first, then critical
            // TapeAlerts, warning TapeAlerts, cleaning and session error warnings, the MAM checks,
            // the informational firmware and authorisation items, and last the lifetime
            // permanent-error warnings. A null health object skips only the health checks, and the
            // MAM and drive-level checks still run.
            var issues = new List<Issue>();
            var h      = drive.HealthData;

            // Comparing with true treats a null health object as no fault.
            if (h?.HasHeadElementFault == true)
                issues.Add(new Issue { Severity = "CRITICAL", Message = $"Head element fault detected: {h.HeadFaultSummary ?? "unknown"}. Drive replacement required — collect a dump for IBM analysis." });

            // TapeAlert codes are scanned twice so that all critical codes are listed before any
            // warnings. Each code lands in exactly one of the two passes.
            if (h != null)
                foreach (ushort code in h.TapeAlertCodes)
                    if (DriveHealthData.TapeAlertIsCritical(code))
                        issues.Add(new Issue { Severity = "CRITICAL", Message = $"TapeAlert 0x{code:X4}: {DriveHealthData.TapeAlertLabel(code)}" });

            if (h != null)
                foreach (ushort code in h.TapeAlertCodes)
                    if (!DriveHealthData.TapeAlertIsCritical(code))
                        issues.Add(new Issue { Severity = "WARNING", Message = $"TapeAlert 0x{code:X4}: {DriveHealthData.TapeAlertLabel(code)}" });

            if (h?.CleaningRequired == true)
                issues.Add(new Issue { Severity = "WARNING", Message = "Drive is requesting a cleaning tape." });

            // The pattern "is > 0" fails for null, so a missing counter adds no issue.
            if (h?.WriteErrorsUncorrected is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Uncorrected write errors this session: {h.WriteErrorsUncorrected.Value}" });
            if (h?.ReadErrorsUncorrected is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Uncorrected read errors this session: {h.ReadErrorsUncorrected.Value}" });
            // This is a lifted comparison: with a null health object, or a null value, it is
            // false. The outbound and inbound parts show 0 in the message when they are unknown.
            if (h?.ReadServoPerms > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Permanent servo read errors: {h.ReadServoPerms} (outbound: {h.ReadServoPermsOutbound ?? 0}, inbound: {h.ReadServoPermsInbound ?? 0})" });
            if (h?.HostRecoveriesPort0 > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Host recoveries on SAS port 0: {h.HostRecoveriesPort0.Value}" });
            if (h?.HostRecoveriesPort1 > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Host recoveries on SAS port 1: {h.HostRecoveriesPort1.Value}" });

            var mamCheck = drive.MamData;
            // Only the raw value 1 is flagged. Values 0 and 2 and unknown values add nothing here.
            if (mamCheck?.MediaOptRaw == 0x0001)
                issues.Add(new Issue { Severity = "WARNING", Message = "Media optimisation (TDS characterisation) needed on this tape. FORMAT MEDIUM will take 2-3 hours." });

            // EOD values 2 and above are flagged as critical. A value of 2 is reported as power
            // loss, and every higher value is reported as a write error, which matches
            // EodDisplay's label for 3.
            if (drive.MamData?.EodValidity is >= 2)
            {
                string cause = drive.MamData.EodValidity == 2 ? "power loss" : "write error";
                issues.Add(new Issue { Severity = "CRITICAL", Message = $"EOD is invalid ({cause}). Tape data integrity at risk — run LTFS check/repair." });
            }

            // These two INFO items depend only on drive fields, so they can appear even when no
            // health or MAM data exists.
            if (drive.FirmwareStatus == FirmwareCheckStatus.UpdateAvailable)
                issues.Add(new Issue { Severity = "INFO", Message = $"Firmware update available: {drive.FirmwareStatusDisplay}" });
            if (drive.Auth == DriveAuthorisation.NonRensara)
                issues.Add(new Issue { Severity = "INFO", Message = "Non-Rensara drive — limited functionality (Retrieve Log only)." });

            // The lifetime permanent-error counters are added last, after the INFO items. This
            // means the flagged list is not grouped by severity.
            if (h?.DriveLifetimeWritePerms is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Drive lifetime permanent write errors: {h.DriveLifetimeWritePerms.Value}" });
            if (h?.DriveLifetimeReadPerms is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Drive lifetime permanent read errors: {h.DriveLifetimeReadPerms.Value}" });
            if (h?.DriveLifetimeLoadPerms is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Drive lifetime permanent load errors: {h.DriveLifetimeLoadPerms.Value}" });
            if (h?.DriveLifetimeUnloadPerms is > 0)
                issues.Add(new Issue { Severity = "WARNING", Message = $"Drive lifetime permanent unload errors: {h.DriveLifetimeUnloadPerms.Value}" });

            return issues;
        }

        // ── File Writer ────────────────────────────────────────────

        private static string? WriteReport(string markdown, string serial)
        {
            // The folder is resolved again on every write. If it cannot be created, no file is
            // attempted.
            string? dir = ReportsDirectory();
            if (dir == null) return null;
            // The timestamp has one-second resolution. Two reports for the same serial within the
            // same second get the same name, and File.WriteAllText replaces the earlier file.
            string timestamp = System.DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss");
            string filename  = serial + "_" + timestamp + ".md";
            string path      = Path.Combine(dir, filename);
            try
            {
                // Encoding.UTF8 keeps characters such as the degree sign, dashes and the warning
                // emoji intact. Any I/O exception becomes a null return.
                File.WriteAllText(path, markdown, Encoding.UTF8);
                return path;
            }
            catch { return null; }
        }

        // ── Helpers ────────────────────────────────────────────────

        private static void Row(StringBuilder md, string label, string? value)
            => md.AppendLine($"| {label} | {value ?? "–"} |");

        /// <summary>
        /// Hours are split into whole days and leftover hours. For example, 50 hours gives 2 days
        /// and 2 hours, so the result is "2d 2h (50h total)". Under 24 hours, only the hours are
        /// shown, so 5 becomes "5h".
        /// </summary>
        private static string FormatPOH(uint hours)
        {
            uint days = hours / 24;
            uint rem  = hours % 24;
            return days > 0 ? $"{days}d {rem}h ({hours:N0}h total)" : $"{rem}h";
        }

        /// <summary>
        /// The unit is chosen by decimal thresholds, but the value is divided by binary factors.
        /// For example, 3,145,728 becomes "3.0 TB", 1,500 becomes "1 GB" because F0 rounds 1.46,
        /// and 999 stays "999 MB".
        /// </summary>
        private static string FormatMB(ulong mb)
        {
            if (mb >= 1_000_000UL) return $"{mb / 1_048_576.0:F1} TB";
            if (mb >= 1_000UL)     return $"{mb / 1_024.0:F0} GB";
            return $"{mb} MB";
        }

        /// <summary>
        /// Native capacity uses decimal units both for the thresholds and for the division. For
        /// example, 12,000,000 becomes "12.00 TB", 2,500 becomes "2.5 GB", and 800 becomes "800
        /// MB".
        /// </summary>
        private static string FormatNativeMB(ulong mb)
        {
            if (mb >= 1_000_000UL) return $"{mb / 1_000_000.0:F2} TB";
            if (mb >= 1_000UL)     return $"{mb / 1_000.0:F1} GB";
            return $"{mb} MB";
        }

        /// <summary>
        /// The values 0 to 3 get names. Any other value falls back to four hex digits, so 5 shows
        /// as "0x0005".
        /// </summary>
        private static string EodDisplay(ulong v) => v switch
        {
            0 => "Unknown", 1 => "Valid", 2 => "Invalid (power loss)", 3 => "Invalid (write error)",
            _ => $"0x{v:X4}"
        };

        /// <summary>
        /// The values 0 to 2 get names, and 1 carries the same wording as the CollectIssues
        /// warning. Any other value shows as four hex digits.
        /// </summary>
        private static string MediaOptDisplay(ulong v) => v switch
        {
            0 => "Not needed (characterised)",
            1 => "NEEDED — FORMAT MEDIUM will trigger 2-3 hr characterisation",
            2 => "In progress",
            _ => $"0x{v:X4}"
        };

        /// <summary>
        /// This holds one flagged line in the report. Both properties are init-only, so an issue is
        /// fixed once it is added. Without explicit values, Severity defaults to INFO and Message
        /// to an empty string.
        /// </summary>
        private sealed class Issue
        {
            public string Severity { get; init; } = "INFO";
            public string Message  { get; init; } = "";
        }
    }
}
