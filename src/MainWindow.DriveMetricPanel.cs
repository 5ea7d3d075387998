/*
 * Fills the drive metric cards from the selected drive's health data and manages which card's
 * detail strip is open. UpdateMetricPanel writes each value, with "–" when data is missing, and
 * paints orange alert bars through SetMetricAlert and SetMetricBarOnly. It also sets the health
 * badge and redraws the open detail. MetricCard_Click toggles _activeMetric from the clicked
 * button's Tag, and SetActiveCardBorder then tints that card and its bar blue. HexBrush turns the
 * "#RRGGBB" and "#AARRGGBB" strings used here into brushes.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using RalviTix.Models;
using System.Text.Json;
using NSec.Cryptography;
using RalviTix.Services;
using System.Net.Http;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        // Tag of the drive / tape metric card whose detail strip is open; null when closed.
        private string? _activeMetric;
        private string? _activeTapeMetric;

        private void UpdateMetricPanel(TapeDrive? drive)
        {
            var hd = drive?.HealthData;
            // Only the text before the first '·' is kept, trimmed, so "12 h · more" shows as "12
            // h".
            MetricPohValue.Text      = hd?.PohDisplay.Split('·')[0].Trim() ?? "–";
            MetricLoadsValue.Text    = hd?.LoadCount.HasValue == true ? $"{hd.LoadCount.Value:N0}" : "–";
            MetricTempValue.Text     = hd?.TempC.HasValue    == true ? $"{hd.TempC.Value}°C"        : "–";
            // Temperature colouring: 60 °C or more gives red, 50–59 gives amber, and anything
            // lower gives the theme's primary text brush. For example, 55 falls to "#C07000".
            if (hd?.TempC.HasValue == true)
            {
                int tempC = hd.TempC!.Value;
                string? hex = tempC >= 60 ? "#C80000" : tempC >= 50 ? "#C07000" : null;
                MetricTempValue.Foreground = hex != null
                    ? HexBrush(hex)
                    : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
            }
            MetricPowerValue.Text    = hd?.LifetimePowerCycles.HasValue == true
                                           ? $"{hd.LifetimePowerCycles.Value:N0}" : "–";

            // When cleaning is required, "Clean now" replaces the cleaning-operation count and the
            // card turns orange.
            bool cleaningAlert = hd?.CleaningRequired ?? false;
            MetricCleaningValue.Text = cleaningAlert ? "Clean now"
                : (hd?.LifetimeCleaningOps.HasValue == true ? $"{hd.LifetimeCleaningOps.Value} ops" : "–");
            SetMetricAlert(MetricCleaningValue, MetricCleaningBar, MetricCleaningCard, cleaningAlert);

            // Badge precedence is head-element fault (red), then other alerts (amber), then
            // healthy (green). Each background is the same colour at 0x1A alpha, about 10%. With
            // no health data, both the badge and the plain value are hidden.
            if (hd is null)
            {
                MetricHealthBadge.Visibility  = Visibility.Collapsed;
                MetricHealthValue.Visibility  = Visibility.Collapsed;
            }
            else if (hd.HasHeadElementFault)
                SetHealthBadge("Attention", "#E81123", "#1AE81123");
            else if (hd.HasAlerts)
                SetHealthBadge("Attention", "#C17F24", "#1AC17F24");
            else
                SetHealthBadge("Healthy", "#107C10", "#1A107C10");

            // Only the health bar is coloured here; the badge already carries the colour for this
            // card.
            bool healthAlert = hd?.HasAlerts == true || hd?.HasHeadElementFault == true;
            SetMetricBarOnly(MetricHealthBar, healthAlert);

            // Redraws the open detail strip so it follows the new data. With no drive, the strip
            // keeps its earlier content.
            if (_activeMetric != null && drive != null)
                ShowMetricDetail(_activeMetric, drive);
        }

        /// <summary>
        /// Showing the badge always hides the plain health value, so only one of them is visible at
        /// a time.
        /// </summary>
        private void SetHealthBadge(string text, string fgHex, string bgHex)
        {
            MetricHealthBadge.Visibility     = Visibility.Visible;
            MetricHealthValue.Visibility     = Visibility.Collapsed;
            MetricHealthBadgeText.Text       = text;
            MetricHealthBadge.Background     = HexBrush(bgHex);
            MetricHealthBadgeText.Foreground = HexBrush(fgHex);
        }

        private static void SetMetricAlert(TextBlock valueText, Border bar, Button card, bool alert)
        {
            valueText.Foreground = alert
                ? new SolidColorBrush(Microsoft.UI.Colors.OrangeRed)
                : (Brush)Application.Current.Resources["TextFillColorPrimaryBrush"];
            SetMetricBarOnly(bar, alert);
        }

        /// <summary>
        /// The alert fill is dark orange at 0x99 alpha. SetActiveCardBorder compares against this
        /// exact colour to leave alert bars alone. A null background means the bar has no fill.
        /// </summary>
        private static void SetMetricBarOnly(Border bar, bool alert)
        {
            bar.Background = alert
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0x99, 0xFF, 0x8C, 0x00))
                : null;
        }

        /// <summary>
        /// Falls back to black at alpha 15 when the theme resource is missing or is not a solid
        /// brush.
        /// </summary>
        private static SolidColorBrush DefaultSeparatorBrush()
        {
            if (Application.Current.Resources.TryGetValue("ControlStrokeColorDefaultBrush", out var r)
                && r is SolidColorBrush scb)
                return scb;
            return new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(15, 0, 0, 0));
        }

        /// <summary>
        /// Eight digits are read as alpha first; otherwise the first six are read as RGB with full
        /// alpha. For example, "#1A107C10" gives a=0x1A, r=0x10, g=0x7C, b=0x10. Non-hex digits
        /// make Convert.ToByte throw, and fewer than six digits make the slicing throw.
        /// </summary>
        private static SolidColorBrush HexBrush(string hex)
        {
            hex = hex.TrimStart('#');
            byte a = 0xFF;
            byte r, g, b;
            if (hex.Length == 8)
            {
                a = Convert.ToByte(hex[..2], 16);
                r = Convert.ToByte(hex[2..4], 16);
                g = Convert.ToByte(hex[4..6], 16);
                b = Convert.ToByte(hex[6..8], 16);
            }
            else
            {
                r = Convert.ToByte(hex[..2], 16);
                g = Convert.ToByte(hex[2..4], 16);
                b = Convert.ToByte(hex[4..6], 16);
            }
            return new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(a, r, g, b));
        }

        /// <summary>
        /// Clicking the card that is already open closes the strip. Clicking a different card
        /// switches to it. The strip opens even with no drive selected, but then its content is not
        /// refreshed.
        /// </summary>
        private void MetricCard_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var tag = btn.Tag?.ToString();
            if (tag is null) return;

            var drive = SelectedDrive();

            if (_activeMetric == tag)
            {
                _activeMetric = null;
                MetricDetailStrip.Visibility = Visibility.Collapsed;
                SetActiveCardBorder(null);
                return;
            }

            _activeMetric = tag;
            MetricDetailStrip.Visibility = Visibility.Visible;
            if (drive != null) ShowMetricDetail(tag, drive);
            SetActiveCardBorder(tag);
        }

        /// <summary>
        /// A null metric clears every card's tint and every blue bar. The keys must match the card
        /// buttons' Tag strings for the selection to show.
        /// </summary>
        private void SetActiveCardBorder(string? metric)
        {
            // 0x0F alpha, about 6%, gives a faint tint; the bar uses the same blue fully opaque,
            // which is the colour the bar loop below tests for.
            var activeBg  = HexBrush("#0F0078D4");
            var clearBg   = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            var activeBrd = HexBrush("#FF0078D4");

            foreach (var (key, border) in new[]
            {
                ("poh",      MetricPohCardBg),
                ("loads",    MetricLoadsCardBg),
                ("temp",     MetricTempCardBg),
                ("power",    MetricPowerCardBg),
                ("cleaning", MetricCleaningCardBg),
                ("health",   MetricHealthCardBg),
            })
            {
                border.Background = key == metric ? activeBg : clearBg;
            }

            foreach (var (key, bar) in new[]
            {
                ("poh",      MetricPohBar),
                ("loads",    MetricLoadsBar),
                ("temp",     MetricTempBar),
                ("power",    MetricPowerBar),
                ("cleaning", MetricCleaningBar),
                ("health",   MetricHealthBar),
            })
            {
                // Only a bar still showing the exact active blue is reset to the separator brush;
                // orange alert bars, selected or not, and null bars stay as they are, so alert
                // state survives moving the selection.
                if (bar.Background is SolidColorBrush ab && ab.Color == Microsoft.UI.ColorHelper.FromArgb(0x99, 0xFF, 0x8C, 0x00))
                    continue;
                // The selected card's bar gets the opaque blue. Any other bar still holding that
                // blue goes back to the separator brush.
                if (key == metric)
                    bar.Background = activeBrd;
                else if (bar.Background is SolidColorBrush bsb && bsb.Color == Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x00, 0x78, 0xD4))
                    bar.Background = DefaultSeparatorBrush();
            }
        }
    }
}
