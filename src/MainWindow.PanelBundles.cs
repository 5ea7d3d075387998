/*
 * Groups refresh calls for one drive. The banner and metric panels are redrawn only when that
 * drive is the one SelectedDrive returns, while the button states are refreshed for any drive.
 */
using Microsoft.UI.Xaml;
using RalviTix.Models;

namespace RalviTix
{
    public sealed partial class MainWindow : Window
    {
        private void RefreshStatusBannerIfSelected(TapeDrive drive)
        {
            if (drive == SelectedDrive())
                UpdateStatusBanner(drive);
        }

        private void RefreshDriveControls(TapeDrive drive)
        {
            RefreshButtonStates(drive);
            UpdateMountButton(drive);
            UpdateItdtLoadButton(drive);
        }

        private void RefreshMetricPanelsIfSelected(TapeDrive drive)
        {
            if (SelectedDrive() == drive)
                UpdateRightPanel(drive);
        }
    }
}
