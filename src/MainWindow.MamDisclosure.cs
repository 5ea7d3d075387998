/*
 * Fills the MAM panel for the selected tape drive and shows a drive's raw info report in its own
 * window. UpdateMamDisclosure reads the drive's MamData and HealthData and writes three summary
 * lines. It then rebuilds four groups of label/value cards through PopulateDiscGroup and shows or
 * hides each group with SetGroupChevron. Four open-state flags are the shared state. The header
 * and expand/collapse handlers flip those flags and call UpdateMamDisclosure again, so every
 * toggle rebuilds all rows from the drive's current data. ShowDriveInfoConsoleAsync awaits the
 * diagnostic report and then builds a separate window around it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using RalviTix.Models;
using RalviTix.Services;
using Windows.Storage.Pickers;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        #region - Private Methods -

        /// <summary>
        /// A null drive collapses the panel and leaves the old rows in place. Otherwise every field
        /// with no data shows "–". For capacity, the health data's native-MB values win over MAM.
        /// For load count and lifetime totals, MAM wins over health.
        /// </summary>
        private void UpdateMamDisclosure(TapeDrive? drive)
        {
            if (drive == null)
            {
                MamDisclosurePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // When _showingDriveTab is set, the panel is hidden but still filled below, so its
            // contents are current once it shows again.
            MamDisclosurePanel.Visibility = _showingDriveTab
                ? Visibility.Collapsed : Visibility.Visible;

            var mam    = drive.MamData;
            var health = drive.HealthData;

            // Summary row under the Capacity header.
            var summaryParts = new System.Collections.Generic.List<string>();
            if (health?.TotalNativeCapacityMB is ulong summTotalCap
                && health?.UsedNativeCapacityMB is ulong summUsedCap
                && summTotalCap > 0)
            {
                // Integer math truncates the result. For example, a total of 12,000,000 MB with
                // 3,000,000 used gives 900,000,000 / 12,000,000 = 75.
                int pct = (int)(((summTotalCap - summUsedCap) * 100) / summTotalCap);
                summaryParts.Add(string.Format(Loc.Get("PercentRemainingFormat"), pct));
            }
            else if (mam?.RemainingPercent is int summaryPercent)
            {
                summaryParts.Add(string.Format(Loc.Get("PercentRemainingFormat"), summaryPercent));
            }

            // The health count is cast to ulong? so the ?? fallback type-checks. The same value
            // feeds the summary and the Load Count row at 83.
            ulong? loadCount = mam?.LoadCount ?? (ulong?)health?.LoadCount;
            if (loadCount.HasValue)
                summaryParts.Add(string.Format(Loc.Get("LoadHashFormat"), loadCount.Value.ToString("N0")));

            if (mam?.EodValidityDisplay is string summaryEod)
                summaryParts.Add(string.Format(Loc.Get("EodColonFormat"), summaryEod));

            MamCapacitySummary.Text = summaryParts.Count > 0
                ? string.Join(" · ", summaryParts)
                : Loc.Get("NoTapeDataText");

            var capItems = new System.Collections.Generic.List<(string L, string V)>();

            // In the MAM fallback, remaining and maximum are filled independently, so one side can
            // stay "–", as in "1.2 TB / –".
            string capRem = "–", capMax = "–";

            // Prefer the native-MB values from the health data. Fall back to MAM
            // units only if those are unavailable.
            if (health?.TotalNativeCapacityMB is ulong htTotalCap
                && health?.UsedNativeCapacityMB is ulong htUsedCap
                && htTotalCap > 0)
            {
                capRem = DriveHealthData.FormatNativeMBStatic(htTotalCap - htUsedCap);
                capMax = DriveHealthData.FormatNativeMBStatic(htTotalCap);
            }
            else
            {
                if (mam?.RemainingCapacityRaw != null)
                    capRem = MamAttributes.FormatMiB(mam.RemainingCapacityRaw.Value);
                if (mam?.MaximumCapacityRaw != null)
                    capMax = MamAttributes.FormatMiB(mam.MaximumCapacityRaw.Value);
            }
            capItems.Add((Loc.Get("MamRemainingMaximum"), $"{capRem} / {capMax}"));
            capItems.Add((Loc.Get("MamLoadCount"), loadCount.HasValue ? $"{loadCount.Value:N0}" : "–"));
            capItems.Add((Loc.Get("MamInitCount"),
                mam?.InitCount != null ? $"{mam.InitCount.Value:N0}" : "–"));
            capItems.Add((Loc.Get("MamFormatted"),   mam?.FormattedDensityDisplay   ?? "–"));
            capItems.Add((Loc.Get("MamMediumType"),  mam?.MediumTypeDisplay          ?? "–"));
            capItems.Add((Loc.Get("MamEodValidity"), mam?.EodValidityDisplay         ?? "–"));
            capItems.Add((Loc.Get("MamTapeMotion"),  mam?.TapeMotionKmDisplay        ?? "–"));
            // The lifetime counters take the opposite order from capacity: MAM first, health
            // second.
            ulong? lifeWritten = mam?.LifetimeMBWritten ?? health?.LifetimeMBWritten;
            ulong? lifeRead    = mam?.LifetimeMBRead    ?? health?.LifetimeMBRead;
            capItems.Add((Loc.Get("MamWrittenLife"), lifeWritten != null ? MamAttributes.FormatMiB(lifeWritten.Value) : "–"));
            capItems.Add((Loc.Get("MamReadLife"),    lifeRead    != null ? MamAttributes.FormatMiB(lifeRead.Value)    : "–"));
            capItems.Add((Loc.Get("MamWrittenSession"),
                mam?.SessionMBWritten != null ? MamAttributes.FormatMiB(mam.SessionMBWritten.Value) : "–"));
            capItems.Add((Loc.Get("MamReadSession"),
                mam?.SessionMBRead != null ? MamAttributes.FormatMiB(mam.SessionMBRead.Value) : "–"));

            // PopulateDiscGroup clears the panel first, so the capacity bar inserted below always
            // lands in a freshly built list.
            PopulateDiscGroup(MamCapacityContent, capItems);

            // Utilisation progress bar — total minus used, against total.
            // Prefers native-MB values; falls back to MAM remaining/max raw.
            double? capacityFraction = null;
            // The barUsed <= barTotal check keeps the unsigned subtraction from wrapping. With
            // 12,000,000 total and 3,000,000 used, the fraction is 0.75.
            if (health?.TotalNativeCapacityMB is ulong barTotal
                && health?.UsedNativeCapacityMB is ulong barUsed
                && barTotal > 0
                && barUsed <= barTotal)
            {
                capacityFraction = (double)(barTotal - barUsed) / barTotal;
            }
            else if (mam?.RemainingCapacityRaw is ulong barRem
                     && mam?.MaximumCapacityRaw is ulong barMax
                     && barMax > 0)
            {
                capacityFraction = (double)barRem / barMax;
            }
            if (capacityFraction is double frac)
            {
                // The fraction is clamped to 0–1 because MAM remaining can exceed MAM maximum. A
                // fraction of 1.3 draws a full bar, not one wider than the track.
                double clamped = Math.Max(0, Math.Min(1, frac));
                var track = new Border
                {
                    Height = 3,
                    CornerRadius = new CornerRadius(1.5),
                    Background = new SolidColorBrush(ColorHelper.FromArgb(64, 128, 128, 128)),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // The fill is left-aligned on top of a stretched track in the same grid cell, so
                // the green length reads as the fraction of the grey track.
                var fill = new Border
                {
                    Height = 3,
                    CornerRadius = new CornerRadius(1.5),
                    Background = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 124, 16)),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                var barGrid = new Grid
                {
                    Margin = new Thickness(0, 2, 0, 4)
                };
                barGrid.Children.Add(track);
                barGrid.Children.Add(fill);

                // The pixel width is only known after layout, so the fill width is recomputed on
                // every resize. The handler captures clamped, so each rebuild's new grid carries
                // its own value.
                barGrid.SizeChanged += (s, e) =>
                {
                    fill.Width = e.NewSize.Width * clamped;
                };

                // Index 1 places the bar directly under the first card, Remaining / Maximum;
                // capItems always has eleven rows, so the index exists. Because the bar sits
                // inside MamCapacityContent, it hides when that group collapses.
                MamCapacityContent.Children.Insert(1, barGrid);
            }

            // Media summary row: manufacturer, cartridge serial, density (always
            // shown together regardless of expansion state).
            var mediaSummaryParts = new System.Collections.Generic.List<string>();
            // The summary uses the raw manufacturer and serial, while the rows below use the
            // Display variants of the same values.
            if (mam?.Manufacturer != null) mediaSummaryParts.Add(mam.Manufacturer);
            if (mam?.MediumSerial != null) mediaSummaryParts.Add(mam.MediumSerial);
            if (mam?.MediumDensityDisplayFull != null) mediaSummaryParts.Add(mam.MediumDensityDisplayFull);
            MamMediaSummary.Text = mediaSummaryParts.Count > 0
                ? string.Join(" · ", mediaSummaryParts) : "–";

            var mediaItems = new System.Collections.Generic.List<(string L, string V)>
            {
                (Loc.Get("MamCartSerial"),    mam?.MediumSerialDisplay           ?? "–"),
                (Loc.Get("MamManufacturer"),  mam?.ManufacturerDisplay           ?? "–"),
                (Loc.Get("MamMfrDate"),       mam?.ManufactureDateDisplay        ?? "–"),
                (Loc.Get("MamNativeDensity"), mam?.MediumDensityDisplayFull      ?? "–"),
                (Loc.Get("MamCapacityLabel"), mam?.MamCapacityBytes != null
                    ? $"{mam.MamCapacityBytes.Value:N0} B" : "–"),
            };
            PopulateDiscGroup(MamMediaContent, mediaItems);

            // Label & host summary row: volume label, last-write date, app.
            var labelSummaryParts = new System.Collections.Generic.List<string>();
            // Empty strings are skipped here, but the rows at 180 use only ??, so an empty label
            // there shows blank rather than "–".
            if (!string.IsNullOrEmpty(mam?.UserLabel))
                labelSummaryParts.Add(mam.UserLabel);
            if (!string.IsNullOrEmpty(mam?.DateTimeLastWritten))
                labelSummaryParts.Add(string.Format(Loc.Get("LastWrittenLowerFormat"), mam.DateTimeLastWritten));
            if (!string.IsNullOrEmpty(mam?.AppName))
                labelSummaryParts.Add(mam.AppName);
            MamLabelSummary.Text = labelSummaryParts.Count > 0
                ? string.Join(" · ", labelSummaryParts) : Loc.Get("MamNoHostAttributesWritten");

            var labelItems = new System.Collections.Generic.List<(string L, string V)>
            {
                (Loc.Get("MamUserLabel"),  mam?.UserLabel              ?? "–"),
                (Loc.Get("MamAppName"),    mam?.AppNameDisplay         ?? "–"),
                (Loc.Get("MamAppVersion"), mam?.AppVersionDisplay      ?? "–"),
                (Loc.Get("MamLastWritten"),    mam?.DateTimeLastWritten    ?? "–"),
                (Loc.Get("MamOwningHost"), mam?.OwningHost             ?? "–"),
                (Loc.Get("MamBarcode"),    mam?.BarcodeDisplay         ?? "–"),
            };
            PopulateDiscGroup(MamLabelContent, labelItems);

            var historyItems = new System.Collections.Generic.List<(string L, string V)>
            {
                (Loc.Get("MamLastLoad"),  mam?.LastLoadDriveSerialDisplay ?? "–"),
                (Loc.Get("MamVolRef"),    mam?.VolumeChangeRef != null
                    ? $"0x{mam.VolumeChangeRef.Value:X8}" : "–"),
            };
            PopulateDiscGroup(MamHistoryContent, historyItems);

            // Apply state and chevrons after (repopulated) rows are in place.
            SetGroupChevron(MamCapacityChevron, MamCapacityContent, _mamCapacityOpen);
            SetGroupChevron(MamMediaChevron, MamMediaContent, _mamMediaOpen);
            SetGroupChevron(MamLabelChevron, MamLabelContent, _mamLabelOpen);
            SetGroupChevron(MamHistoryChevron, MamHistoryContent, _mamHistoryOpen);

            // The button offers Collapse only when all four groups are open. This is the same test
            // MamExpandCollapse_Click uses to decide what to do.
            bool allOpen = _mamCapacityOpen && _mamMediaOpen && _mamLabelOpen && _mamHistoryOpen;
            MamExpandCollapseBtn.Text = allOpen ? Loc.Get("CollapseAllText") : Loc.Get("ExpandAllPlain");
        }

        /// <summary>
        /// Each row becomes a small stack with an uppercase caption over a wrapping value. Clearing
        /// first means repeated calls replace rows instead of appending them.
        /// </summary>
        private static void PopulateDiscGroup(
            StackPanel panel, List<(string Label, string Value)> rows)
        {
            panel.Children.Clear();
            foreach (var (label, value) in rows)
            {
                // Red for fault/error states, amber for caution, greyscale otherwise.
                Microsoft.UI.Xaml.Media.Brush? valueColor = null;
                // Matching uses the uppercased copy, so "Error" and "error" both turn red. The
                // exact values "–", "None" and "No" are never red, and "Yes" is the only exact
                // match that is red.
                string upper = value.ToUpperInvariant();
                if (value != "–" && value != "None" && value != "No")
                {
                    if (upper.Contains("FAULT") || upper.Contains("ACTIVE")
                     || upper.Contains("FAILED") || upper.Contains("ERROR")
                     || value == "Yes")
                    {
                        valueColor = HexBrush("#C80000");
                    }
                }
                // Amber applies only when red did not, so "Error ⚠" stays red.
                if (valueColor == null && value.EndsWith(" ⚠"))
                    valueColor = HexBrush("#C07000");

                var card = new StackPanel { Spacing = 1 };
                card.Children.Add(new TextBlock
                {
                    Text       = label.ToUpperInvariant(),
                    FontSize   = 9,
                    FontWeight = FontWeights.Medium,
                    Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorTertiaryBrush"],
                    CharacterSpacing = 40
                });
                var valueBlock = new TextBlock
                {
                    Text       = value,
                    FontSize   = 12,
                    FontWeight = FontWeights.Medium,
                    TextWrapping = TextWrapping.Wrap
                };
                if (valueColor != null)
                    valueBlock.Foreground = valueColor;
                card.Children.Add(valueBlock);
                panel.Children.Add(card);
            }
        }

        // Open state of the four MAM disclosure groups; kept across drive selections.
        private bool _mamCapacityOpen, _mamMediaOpen, _mamLabelOpen, _mamHistoryOpen;

        private static void SetGroupChevron(TextBlock chevron, StackPanel content, bool isOpen)
        {
            // The chevron glyph and the content visibility are set together so the arrow always
            // matches what is shown.
            chevron.Text       = isOpen ? "▾" : "▸";
            content.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The header grid's Tag picks the flag. An unknown or missing tag changes nothing but
        /// still rebuilds the panel, and a null selected drive leaves the panel unchanged.
        /// </summary>
        private void MamGroupHeader_Click(object sender, PointerRoutedEventArgs e)
        {
            if (sender is not Grid grid) return;
            string? tag = grid.Tag?.ToString();
            switch (tag)
            {
                case "capacity": _mamCapacityOpen = !_mamCapacityOpen; break;
                case "media":    _mamMediaOpen    = !_mamMediaOpen;    break;
                case "label":    _mamLabelOpen    = !_mamLabelOpen;    break;
                case "history":  _mamHistoryOpen  = !_mamHistoryOpen;  break;
            }
            var selectedDrive = SelectedDrive();
            if (selectedDrive != null) UpdateMamDisclosure(selectedDrive);
        }

        private void MamExpandCollapse_Click(object sender, PointerRoutedEventArgs e)
        {
            bool allOpen = _mamCapacityOpen && _mamMediaOpen && _mamLabelOpen && _mamHistoryOpen;
            // If every group is open, all of them close. If any group is closed, all of them open.
            // For example, with three open and one closed, the click opens the last one.
            _mamCapacityOpen = _mamMediaOpen = _mamLabelOpen = _mamHistoryOpen = !allOpen;
            var selectedDrive = SelectedDrive();
            if (selectedDrive != null) UpdateMamDisclosure(selectedDrive);
        }

        /// <summary>
        /// The button's Tag must hold the TapeDrive; any other sender or tag does nothing.
        /// </summary>
        private async void DriveInfoButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TapeDrive drive)
                await ShowDriveInfoAsync(drive);
        }

        private async Task ShowDriveInfoConsoleAsync(TapeDrive drive)
        {
            Debug.WriteLine($"[UI] ShowDriveInfoConsoleAsync called for drive {drive.TapeIndex}");
            // The raw drive info is rensara-tapediag's devinfo output.
            var (_, report) = await DiagProcess.DevInfoAsync(drive, null, CancellationToken.None);
            Debug.WriteLine($"[UI] DevInfoAsync returned, opening DriveInfoWindow");

            var infoWin = new Window { Title = Loc.Get("InfoWindowTitle") };
            // The window is sized to 720 by 580 before activation so it opens at that size.
            infoWin.AppWindow.Resize(new Windows.Graphics.SizeInt32(720, 580));

            // A monospace font keeps the report's columns aligned, and selectable text lets the
            // user copy it.
            infoWin.Content = new ScrollViewer { Content = new TextBlock { Text = report, FontFamily = new FontFamily("Consolas"), IsTextSelectionEnabled = true, Margin = new Thickness(12) } };

            var grid = new Microsoft.UI.Xaml.Controls.Grid();
            // The content is taken off the window (an element has one parent) and placed in the
            // new grid before that grid is assigned back as the window content.
            var consoleContent = infoWin.Content;
            infoWin.Content = null;
            // Both children share one grid cell, so the Close button overlays the report at the
            // bottom right instead of taking its own row.
            grid.Children.Add(consoleContent);

            var closeBtn = new Button
            {
                Content             = Loc.Get("CloseText"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Bottom,
                Margin              = new Thickness(0, 0, 0, 8)
            };
            // The button closes only this info window; the main window stays open.
            closeBtn.Click += (_, _) => infoWin.Close();
            grid.Children.Add(closeBtn);
            infoWin.Content = grid;
            infoWin.Activate();
        }

        #endregion
    }
}
