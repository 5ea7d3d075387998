/*
 * Builds the detail panel for one drive metric from a drive's health data. ShowMetricDetail clears
 * MetricDetailContent and collects localized label/value pairs for the chosen metric key. It adds
 * a temperature note when one applies, then passes the pairs to BuildDetailGrid. BuildDetailGrid
 * lays the pairs out row by row in at most five equal columns and applies a caller-supplied brush
 * rule to each value. The static helpers turn counts and durations into display strings; the "!"
 * and "⚠" markers they produce are what the grid's colour rule looks for.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using RalviTix.Models;
using RalviTix.Services;
using RalviTix.Views;
using System.Linq;
using System.Net.NetworkInformation;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        // Lifetime counts above these get the warning symbol; up to them, the informational one.
        private const ulong RecoveredErrorWarningThreshold = 1000;
        /// <summary>
        /// Worked examples: 1000 recovered errors shows ℹ and 1001 shows ⚠; one perm error shows ℹ
        /// and two show ⚠.
        /// </summary>
        private const ulong PermErrorWarningThreshold = 1;

        // A brush from the application resources, or null when the key is not defined.
        private static Microsoft.UI.Xaml.Media.Brush? Resource(string key) =>
            Application.Current.Resources.TryGetValue(key, out var value) ? value as Microsoft.UI.Xaml.Media.Brush : null;

        /// <summary>
        /// The metric key selects one of six sections: "poh", "loads", "temp", "power", "cleaning"
        /// or "health". Any other key leaves the items empty, so only an empty grid is shown. Some
        /// rows are always added with "–" when there is no data, even if HealthData is null. Most
        /// rows appear only when their value is present.
        /// </summary>
        private void ShowMetricDetail(string metric, TapeDrive drive)
        {
            var d = drive.HealthData;
            // Clearing first makes each call replace the panel's contents instead of adding to
            // what an earlier call left there.
            MetricDetailContent.Children.Clear();
            var items = new List<(string Label, string Value)>();
            var yesText = Loc.Get("ValueYes");
            var noText = Loc.Get("ValueNo");
            var okText = Loc.Get("ValueOK");
            var activeWord = Loc.Get("ValueActiveWord");
            var faultWord = Loc.Get("ValueFaultSingular");
            var faultWordPlural = Loc.Get("ValueFaultPlural");

            // Turns a per-head fault count into a row value: null means not reported, and the
            // caller then drops the row. Zero shows OK, and any nonzero value shows "! active",
            // which the grid colours with the error brush.
            string? FormatCodeFlag(ushort? v) => v switch
            {
                null => null,
                0    => okText,
                _ => $"! {activeWord}",
            };

            switch (metric)
            {
                case "poh":
                    if (d != null && d.PowerOnHours is uint hours)
                    {
                        // Splits the hour count into days and hours, so 50 hours shows as "2d 2h".
                        items.Add((Loc.Get("MetricLifetimePoh"), $"{hours / 24}d {hours % 24}h"));
                    }
                    if (d != null && d.LifetimePowerOnSeconds is ulong lpohSecs)
                    {
                        items.Add((Loc.Get("MetricLifetimeSec"), $"{lpohSecs:N0}"));
                    }
                    // The null-conditional makes a null HealthData fail the pattern, which has the
                    // same effect as the explicit null checks used elsewhere.
                    if (d?.SessionPowerOnSeconds is ulong sesSecs)
                    {
                        items.Add((Loc.Get("MetricThisSession"), FormatSeconds(sesSecs)));
                    }
                    break;

                case "loads":
                    // This row is always shown and falls back to "–", unlike the tape-load and
                    // since-clean rows below it.
                    items.Add((Loc.Get("MetricDriveLoadsCaps"), d?.LoadCount is uint dLoadCount ? $"{dLoadCount:N0}" : "–"));
                    if (d != null && d.VolLifetimeMounts is uint volMounts)
                    {
                        items.Add((Loc.Get("MetricTapeLoads"), $"{volMounts:N0}"));
                    }
                    if (d != null && d.MountsSinceClean is uint mountsSinceClean)
                    {
                        items.Add((Loc.Get("MetricSinceLastClean"), $"{mountsSinceClean:N0}"));
                    }
                    if (d != null && d.DriveLifetimeMBWritten is ulong dLifeWritten)
                    {
                        items.Add((Loc.Get("MetricWrittenLifetime"), DriveHealthData.FormatNativeMBStatic(dLifeWritten)));
                    }
                    if (d != null && d.DriveLifetimeMBRead is ulong dLifeRead)
                    {
                        items.Add((Loc.Get("MetricReadLifetime"), DriveHealthData.FormatNativeMBStatic(dLifeRead)));
                    }
                    break;

                case "temp":
                    if (d != null && d.TempC is int dTemp)
                    {
                        items.Add((Loc.Get("MetricDriveSensor"), $"{dTemp}°C"));
                    }
                    if (d != null && d.AmbientTempC is int ambient)
                    {
                        items.Add((Loc.Get("MetricEstAmbient"), $"{ambient}°C"));
                    }
                    // Both the max and the min must be present; if only one is reported, the
                    // lifetime range row is left out.
                    if (d?.TempLifetimeMaxC is int lifeMax && d.TempLifetimeMinC is int lifeMin)
                    {
                        items.Add((Loc.Get("MetricLifetimeMaxMin"), $"{lifeMax}°/{lifeMin}°C"));
                    }
                    if (d?.TempPowerOnMaxC is int sessionMax && d.TempPowerOnMinC is int sessionMin)
                    {
                        items.Add((Loc.Get("MetricSessionMaxMin"), $"{sessionMax}°/{sessionMin}°C"));
                    }
                    if (d != null && d.HumidityPct is int humCurrent)
                    {
                        items.Add((Loc.Get("MetricHumidityCaps"), $"{humCurrent}%RH"));
                    }
                    // Like the lifetime temperature range, the humidity range needs both bounds
                    // before it is shown.
                    if (d?.HumidityLifetimeMaxPct is int humMx && d?.HumidityLifetimeMinPct is int humMn)
                    {
                        items.Add((Loc.Get("MetricHumidityLtMaxMin"), $"{humMx}%/{humMn}%"));
                    }
                    // When no temperature or humidity reading exists at all, a single placeholder
                    // row keeps the section from rendering as an empty grid.
                    if (items.Count == 0)
                        items.Add((Loc.Get("MetricTemperatureCaps"), "–"));
                    break;

                case "power":
                    // Lifetime power cycles is always listed, with "–" when not reported.
                    items.Add((Loc.Get("MetricLifetimeCycles"), d?.LifetimePowerCycles is uint lifeCycles ? $"{lifeCycles:N0}" : "–"));
                    if (d != null && d.LifetimePowerOnSeconds is ulong lpoh)
                    {
                        items.Add((Loc.Get("MetricLifetimePohSec"), $"{lpoh:N0}"));
                    }
                    if (d != null && d.SessionPowerOnSeconds is ulong sps)
                    {
                        items.Add((Loc.Get("MetricThisSession"), FormatSeconds(sps)));
                    }
                    if (d != null && d.ResetSeconds is ulong dResetSecs)
                    {
                        items.Add((Loc.Get("MetricResetSeconds"), $"{dResetSecs:N0}"));
                    }
                    break;

                case "cleaning":
                    // Only an explicit true shows Yes; a null drive record or an unreported flag
                    // both show No.
                    items.Add((Loc.Get("MetricRequired"), (d?.CleaningRequired == true ? yesText : noText)));
                    items.Add((Loc.Get("MetricOpsLifetime"), d?.LifetimeCleaningOps is uint lifeCleanOps ? $"{lifeCleanOps:N0}" : "–"));
                    items.Add((Loc.Get("MetricTapeLoads"), d?.CleanLifetimeMounts is uint cleanMounts ? $"{cleanMounts:N0}" : "–"));
                    if (d != null && d.MmhSinceLastClean is uint mmh)
                    {
                        items.Add((Loc.Get("MetricMmhSinceClean"), $"{mmh}h"));
                    }
                    if (d != null && d.MBWrittenSinceClean is ulong dWrittenSince)
                    {
                        items.Add((Loc.Get("MetricWrittenSinceClean"), DriveHealthData.FormatNativeMBStatic(dWrittenSince)));
                    }
                    if (d != null && d.MBReadSinceClean is ulong dReadSince)
                    {
                        items.Add((Loc.Get("MetricReadSinceClean"), DriveHealthData.FormatNativeMBStatic(dReadSince)));
                    }
                    if (d != null && d.MountsSinceClean is uint dMountsSince)
                    {
                        items.Add((Loc.Get("MetricLoadsSinceClean"), $"{dMountsSince:N0}"));
                    }
                    break;

                case "health":
                    // With no health data, this section adds no rows at all.
                    if (d != null)
                    {
                        // Only rows whose code is reported are listed; FormatCodeFlag returns null
                        // for the others and they are skipped.
                        foreach (var (name, code) in new (string, ushort?)[] {
                            (Loc.Get("MetricOpenDataWriters"), d.OpenDataWriters),
                            (Loc.Get("MetricOpenDataReaders"), d.OpenDataReaders),
                            (Loc.Get("MetricOpenServoReaders"), d.OpenServoReaders),
                            (Loc.Get("MetricShortDataReaders"), d.ShortedDataReaders),
                            (Loc.Get("MetricShortServoRdr"), d.ShortedServoReaders),
                        })
                        {
                            var sym = FormatCodeFlag(code);
                            if (sym != null) items.Add((name, sym));
                        }
                        // TapeAlertCodes must not be null, because the HashSet constructor throws
                        // on a null collection. Duplicate codes collapse into one entry.
                        var alerts = new HashSet<ushort>(d.TapeAlertCodes);
                        // Unlike the head rows, each listed alert row is always shown when data
                        // exists: "! active" if its code is present in the set, OK otherwise.
                        foreach (var (code, key) in new (ushort, string)[] {
                            ((ushort)30, Loc.Get("MetricHardwareA")),
                            ((ushort)31, Loc.Get("MetricHardwareB")),
                            ((ushort)15, Loc.Get("MetricMemoryChip")),
                            ((ushort)42, Loc.Get("MetricLoaderHw")),
                            ((ushort)39, Loc.Get("MetricDiagRequired")),
                        })
                        {
                            items.Add((key, alerts.Contains(code) ? $"! {activeWord}" : okText));
                        }
                    }
                    break;
            }
            // The note is added before the grid so it sits above the values, and only when a
            // current sensor reading exists.
            if (metric == "temp" && d?.TempC is not null)
            {
                var tempNote = new TextBlock
                {
                    Text = Loc.Get("SensorMeasuresExhaustAirAfterPassing"),
                    FontSize = 9,
                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Gray),
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                MetricDetailContent.Children.Add(tempNote);
            }

            // The colour rule ignores the label. Values starting with "!" come from FormatCodeFlag
            // and the alert rows, and "⚠" comes from the count formatters. If StatusErrorBrush is
            // not a defined resource, Resource returns null and the value keeps its default
            // colour.
            MetricDetailContent.Children.Add(
                BuildDetailGrid(items, (_, value) => (value.StartsWith("!") || value.Contains("⚠")) ? Resource("StatusErrorBrush") : null));
        }

        /// <summary>
        /// Formats the host-recovery counters: "–" when not reported (null), "0" when none are
        /// outstanding, and the count plus a warning marker when > 0.
        /// </summary>
        private static string FormatHostRecovery(uint? value)
        {
            // Null means the counter was not reported, which is kept distinct from a reported
            // zero.
            if (value == null) return "–";
            // For example, 3 becomes "3 ⚠" and 0 becomes "0".
            return value.Value == 0 ? "0" : $"{value.Value} ⚠";
        }

        /// <summary>
        /// Formats a recovered error count with its severity symbol: none → "0"; otherwise the count
        /// followed by the symbol from <see cref="HealthRecoveredSymbol"/>.
        /// </summary>
        private static string HealthRecoveredDisplay(ulong count)
            => count == 0 ? "0" : $"{count} {HealthRecoveredSymbol(count)}";

        /// <summary>
        /// The informational-vs-warning symbol for a recovered error count: ℹ up to the warning
        /// threshold, ⚠ above it.
        /// </summary>
        private static string HealthRecoveredSymbol(ulong count)
        {
            // HealthRecoveredDisplay handles zero before calling here; the empty string covers
            // direct callers.
            if (count == 0) return "";
            if (count <= RecoveredErrorWarningThreshold) return "ℹ";
            return "⚠";
        }

        /// <summary>
        /// Perm (unrecovered) errors: 0 is clean; up to the threshold the count gets ℹ, above it ⚠.
        /// </summary>
        private static string HealthPermDisplay(ulong count)
        {
            // Worked example with the threshold of 1: 0 gives "0", 1 gives "1 ℹ", and 5 gives "5
            // ⚠".
            if (count == 0) return "0";
            return count <= PermErrorWarningThreshold ? $"{count} ℹ" : $"{count} ⚠";
        }

        /// <summary>
        /// Whole seconds are truncated to minutes and hours aren't split into days. For example,
        /// 3725 gives h = 1 and m = 2, so "1h 2m"; 59 gives "0m"; 90000 gives "25h 0m".
        /// </summary>
        private static string FormatSeconds(ulong s)
        {
            var h = s / 3600;
            var m = (s % 3600) / 60;
            return h > 0 ? $"{h}h {m}m" : $"{m}m";
        }

        private static Microsoft.UI.Xaml.Controls.Grid BuildDetailGrid(List<(string Label, string Value)> items, Func<string, string, Microsoft.UI.Xaml.Media.Brush?> colorRule)
        {
            // Number of columns: at most 5; fewer if fewer items.
            var maxCols = Math.Min(items.Count, 5);
            // At least one column is kept so the column loop and the modulo below never work with
            // zero. An empty list then yields one column and no rows.
            if (maxCols == 0) maxCols = 1;

            var grid = new Microsoft.UI.Xaml.Controls.Grid
            {
                ColumnSpacing = 8,
                RowSpacing    = 8
            };

            // Rows are the ceiling of items divided by columns: 7 items over 5 columns gives
            // ceil(1.4) = 2 rows, and 3 items give 1 row of 3 columns.
            int rows = (int)Math.Ceiling((double)items.Count / maxCols);

            for (int c = 0; c < maxCols; c++)
                grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });

            for (int r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new Microsoft.UI.Xaml.Controls.RowDefinition { Height = Microsoft.UI.Xaml.GridLength.Auto });

            for (int i = 0; i < items.Count; i++)
            {
                var (label, value) = items[i];
                // Items fill rows left to right: with 5 columns, index 5 lands at column 0 of row
                // 1 and index 7 at column 2 of row 1.
                int col = i % maxCols;
                int row = i / maxCols;

                var panel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
                var labelBlock = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = label, FontSize = 9,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorTertiaryBrush"],
                    CharacterSpacing = 40
                };
                var valueBlock = new Microsoft.UI.Xaml.Controls.TextBlock
                {
                    Text = value, FontSize = 12, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                };
                // Values are set to medium weight so they stand out against the smaller
                // tertiary-coloured labels above them.
                valueBlock.FontWeight = Microsoft.UI.Text.FontWeights.Medium;

                // The rule receives both label and value. A null result leaves the value in the
                // default theme foreground.
                var overrideBrush = colorRule(label, value);
                if (overrideBrush != null)
                    valueBlock.Foreground = overrideBrush;

                panel.Children.Add(labelBlock);
                panel.Children.Add(valueBlock);

                // Grid position is set through the attached properties before the panel is added;
                // without them every panel would stack in cell 0,0.
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(panel, col);
                Microsoft.UI.Xaml.Controls.Grid.SetRow(panel, row);
                grid.Children.Add(panel);
            }

            return grid;
        }
    }
}
