/*
 * Applies the result of a drive health fetch, and shows the head fault alert after a delay.
 * ApplyHealthFetchResult stores the health and MAM data on the drive and clears its fetching flag.
 * For LTO-9 drives whose MAM holds a raw media optimisation value, it also maps that value to a
 * status.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using RalviTix.Models;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        private void ApplyHealthFetchResult(TapeDrive drive, DriveHealthData? health, MamAttributes? mam)
        {
            drive.HealthData = health;
            drive.MamData = mam;
            drive.IsHealthFetching = false;

            if (mam?.MediaOptRaw is ulong mo && drive.IsLto9)
            {
                // Only 0, 1 and 2 have statuses of their own; any other raw value, such as 5, is
                // read as NotNeeded.
                drive.MediaOptStatus = mo switch
                {
                    0UL => TapeDrive.OptimisationStatus.NotNeeded,
                    1UL => TapeDrive.OptimisationStatus.Needed,
                    2UL => TapeDrive.OptimisationStatus.InProgress,
                    _ => TapeDrive.OptimisationStatus.NotNeeded,
                };
            }

            // The panel is redrawn only when this drive is the one on screen. The data is stored on
            // the drive either way.
            RefreshMetricPanelsIfSelected(drive);
        }

        private async void ShowHeadFaultAlertDelayed(TapeDrive drive)
        {
            try
            {
                await Task.Delay(2000);
                await ShowHeadFaultAlertAsync(drive);
            }
            catch (Exception ex)
            {
                AppendLog("[HEALTH] Head fault dialog failed: " + ex.Message);
            }
        }
    }
}
