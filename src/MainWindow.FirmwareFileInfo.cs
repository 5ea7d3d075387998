/*
 * Builds small pieces of main-window UI and reads firmware file names. SetActiveIndicator switches
 * a background brush and swaps an icon for a spinning progress ring. BuildFreshnessCheckBox asks
 * SupportBundleBuilder how old the latest logged run is and returns a checkbox that can be ticked
 * only when that run is inside the freshness window. FirmwareFileInfo splits a firmware file name
 * into generation, version, interface and form factor. It maps these to a drive product ID and
 * gives a localized message when a drive's product string differs.
 */
using System;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using RalviTix.Models;
using RalviTix.Services;
using WinRT.Interop;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// The icon and the ring are never shown together: while active the ring spins in place of
        /// the icon, and when inactive the original brush comes back.
        /// </summary>
        private static void SetActiveIndicator(bool active, Border bg, Brush restoreBrush, UIElement icon, ProgressRing ring, Brush activeBrush)
        {
            bg.Background   = active ? activeBrush : restoreBrush;
            icon.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
            ring.IsActive   = active;
            ring.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }

        internal static (CheckBox CheckBox, bool IsFresh) BuildFreshnessCheckBox(string logsDir, string category, string freshLabel, string staleLabel, string driveSerial)
        {
            TimeSpan? age = SupportBundleBuilder.GetLatestRunAge(logsDir, category, driveSerial);
            // A null age means no run was found, and it counts as stale just like an old run.
            bool isFresh = age.HasValue && age.Value < SupportBundleBuilder.FreshnessWindow;

            // A fresh run shows how long ago it ran, and an old run gives the last-run message.
            // With no run at all, an empty drive serial asks the user to pick a drive first.
            string label;
            if (isFresh)
                label = string.Format(Loc.Get("FreshnessAgoFormat"), freshLabel, FormatAge(age.Value));
            else if (age.HasValue)
                label = string.Format(Loc.Get("FreshnessLastRun24hFormat"), staleLabel, category);
            else
                label = string.IsNullOrEmpty(driveSerial)
                    ? string.Format(Loc.Get("FreshnessSelectDriveFirstFormat"), staleLabel)
                    : string.Format(Loc.Get("FreshnessNoRunsFoundFormat"), staleLabel, category);

            // The box always starts unchecked, and only a fresh run leaves it enabled.
            var checkBox = new CheckBox
            {
                Content   = label,
                IsChecked = false,
                IsEnabled = isFresh
            };
            return (checkBox, isFresh);
        }

        internal sealed class FirmwareFileInfo
        {
            public string Generation { get; }
            public string Version { get; }
            public string Interface { get; }
            public string FormFactor { get; }

            private FirmwareFileInfo(string gen, string ver, string iface, string ff)
            { Generation = gen; Version = ver; Interface = iface; FormFactor = ff; }

            public static FirmwareFileInfo Parse(string filePath)
            {
                // Removes the outer extension and then one known inner suffix, so
                // "LTO8_ABCD_sas_hh.sas.bin" becomes "LTO8_ABCD_sas_hh".
                string stem = Path.GetFileNameWithoutExtension(filePath);
                if (stem.EndsWith(".sas", StringComparison.OrdinalIgnoreCase)
                    || stem.EndsWith(".ssp", StringComparison.OrdinalIgnoreCase)
                    || stem.EndsWith(".fcp", StringComparison.OrdinalIgnoreCase))
                    stem = Path.GetFileNameWithoutExtension(stem);
                // Splits on both '_' and '.', so a dot inside a field shifts the later fields;
                // parts past the fourth are ignored. Fewer than four parts returns null, which
                // callers must handle.
                var parts = stem.Split(new[] { '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 4) return null;

                // Generation and version are upper-cased and interface and form factor
                // lower-cased, which the string comparisons below depend on.
                return new FirmwareFileInfo(
                    parts[0].ToUpperInvariant(),
                    parts[1].ToUpperInvariant(),
                    parts[2].ToLowerInvariant(),
                    parts[3].ToLowerInvariant()
                );
            }

            public string CompatibleProductID
            {
                get
                {
                    // Only "hh" or "fh" map for LTO6–LTO9, and any other form factor gives null.
                    // LTOA maps whatever its form factor.
                    switch (Generation)
                    {
                        case "LTO9": return FormFactor == "hh" ? "ULTRIUM-HH9" : FormFactor == "fh" ? "ULTRIUM-TD9" : null;
                        case "LTO8": return FormFactor == "hh" ? "ULTRIUM-HH8" : FormFactor == "fh" ? "ULTRIUM-FH8" : null;
                        case "LTO7": return FormFactor == "hh" ? "ULTRIUM-HH7" : FormFactor == "fh" ? "ULTRIUM-FH7" : null;
                        case "LTO6": return FormFactor == "hh" ? "ULTRIUM-HH6" : FormFactor == "fh" ? "ULTRIUM-FH6" : null;
                        case "LTOA": return "ULTRIUM-TDA";
                        default: return null;
                    }
                }
            }

            public string TargetDescription
            {
                get
                {
                    // LTOA is shown as LTO-10, and others get a hyphen, e.g. LTO8 becomes LTO-8.
                    var genStr    = Generation == "LTOA" ? "LTO-10" : Generation.Replace("LTO", "LTO-");
                    // Any form factor other than "hh" is labelled full height.
                    var formStr   = FormFactor == "hh" ? Loc.Get("FormFactorHalfHeight") : Loc.Get("FormFactorFullHeight");
                    var ifaceStr  = Interface.ToUpperInvariant() == "FCP" ? "Fibre Channel" : "SAS";
                    return $"{genStr} {formStr} {ifaceStr}";
                }
            }

            public string MismatchReason(string driveProduct)
            {
                // With no known product ID there is nothing to compare, so no mismatch is
                // reported.
                if (CompatibleProductID == null) return null;
                // Trimming and upper-casing make " ultrium-hh8 " match ULTRIUM-HH8.
                var driveClean  = driveProduct.Trim().ToUpperInvariant();
                var targetClean = CompatibleProductID.ToUpperInvariant();
                if (driveClean == targetClean) return null;
                return string.Format(Loc.Get("FirmwareTargetMismatchFormat"), TargetDescription, CompatibleProductID, driveProduct.Trim());
            }
        }
    }
}
