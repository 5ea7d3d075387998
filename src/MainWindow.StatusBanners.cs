/*
 * Shows the window's banners: warnings for missing ITDT or LTFS tools and for an empty drive list,
 * firmware update banners built in code for each drive, and a status row for one tape drive.
 * ShowPreflightBanners and UpdateStatusBanner both set BannerStack visibility, and each reads
 * banner state the other sets, so either call leaves the shared stack consistent. Firmware banners
 * are rebuilt on each call and filtered by _dismissedFirmwareKeys. Dismissing a banner adds its
 * key, then refreshes the firmware and preflight banners.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix;

public sealed partial class MainWindow : Window
{
    private void ShowPreflightBanners()
    {
        bool itdtMissing = !System.IO.File.Exists(DiagProcess.ItdtPath);
        bool ltfsMissing = !RalviTix.Services.LTFSService.IsInstalled;
        // The no-drive banners stay hidden until _firstScanComplete is set, even while the list is
        // already empty.
        bool noDrives = _firstScanComplete && DriveListView.Items.Count == 0;
        bool showWarningBanner = itdtMissing || ltfsMissing;

        ItdtMissingBanner.Visibility = itdtMissing ? Visibility.Visible : Visibility.Collapsed;
        LtfsMissingBanner.Visibility = ltfsMissing ? Visibility.Visible : Visibility.Collapsed;
        // When noDrives is true, exactly one of these two banners shows, chosen by
        // _attoHbaDetected.
        NoDrivesBridaviaBanner.Visibility = noDrives && _attoHbaDetected ? Visibility.Visible : Visibility.Collapsed;
        NoDrivesNoHbaBanner.Visibility = noDrives && !_attoHbaDetected ? Visibility.Visible : Visibility.Collapsed;

        // The missing-tool warnings and a showing tape status row keep the shared stack visible;
        // the no-drive banners set their own visibility but do not force the stack visible.
        BannerStack.Visibility = showWarningBanner || TapeStatusBannerRow.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowFirmwareBanners()
    {
        // Clearing first makes every call a full rebuild, so the dismiss handler's call to this
        // method does not stack duplicates.
        FirmwareBannerStack.Children.Clear();
        var drives = DriveListView.Items.OfType<TapeDrive>().ToList();
        bool any = false;

        for (int i = 0; i < drives.Count; i++)
        {
            var drive = drives[i];
            if (drive.FirmwareStatus != FirmwareCheckStatus.UpdateAvailable) continue;
            // The key pairs serial and offered version, e.g. "S1_V2". A dismissed banner returns
            // once a different latest version is reported, because that gives a new key. A null
            // version adds nothing to the key.
            var key = drive.SerialNumber + "_" + drive.FirmwareLatestVersion;
            if (_dismissedFirmwareKeys.Contains(key)) continue;

            var currentFw = drive.Revision;
            var latestFw = drive.FirmwareLatestVersion ?? "?";
            var model = drive.DriveLabel;
            // The list position is captured at build time. The click handler selects it only if it
            // is still in range, and upgrades the captured drive object either way.
            var idx = i;

            var banner = new Border
            {
                Padding = new Thickness(16, 7, 16, 7),
                Background = new SolidColorBrush(Windows.UI.Color.FromArgb(20, 0, 120, 212)),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var grid = new Grid { ColumnSpacing = 8 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var infoPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new FontIcon { Glyph = "\uE896", FontSize = 13, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212)), VerticalAlignment = VerticalAlignment.Center });
            infoPanel.Children.Add(new TextBlock { Text = string.Format(Loc.Get("FirmwareUpdateForFormat"), model, currentFw, latestFw), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 120, 212)), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(infoPanel, 0);
            grid.Children.Add(infoPanel);

            var updateBtn = new Button { Content = Loc.Get("UpdateNow"), FontSize = 11, Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center };
            updateBtn.Click += async (_, _) => { if (idx < DriveListView.Items.Count) DriveListView.SelectedIndex = idx; await UpgradeFirmware(drive); };
            Grid.SetColumn(updateBtn, 1);
            grid.Children.Add(updateBtn);

            var dismissBtn = new Button { Content = new FontIcon { Glyph = "\uE711", FontSize = 10 }, FontSize = 10, Padding = new Thickness(4, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            dismissBtn.Click += (_, _) =>
            {
                _dismissedFirmwareKeys.Add(key);
                // This rebuild clears the stack, including the banner that owns this button.
                ShowFirmwareBanners();
                ShowPreflightBanners();
            };
            Grid.SetColumn(dismissBtn, 2);
            grid.Children.Add(dismissBtn);

            banner.Child = grid;
            FirmwareBannerStack.Children.Add(banner);
            any = true;
        }

        FirmwareBannerStack.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateStatusBanner(TapeDrive? drive)
    {
        if (drive == null)
        {
            TapeStatusBannerRow.Visibility = Visibility.Collapsed;
            // With no drive, the stack stays visible only for a missing-tool warning. The no-drive
            // banners are ignored here, as in ShowPreflightBanners.
            BannerStack.Visibility = (ItdtMissingBanner.Visibility == Visibility.Visible || LtfsMissingBanner.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        BannerStack.Visibility = Visibility.Visible;
        TapeStatusBannerRow.Visibility = Visibility.Visible;

        string text;
        string accentHex;
        string icon;

        // Branch order decides overlaps. Mounted wins. A loaded unformatted tape gets the
        // formatting message, and characterising comes before plain TapeLoaded, because a loaded
        // tape would otherwise take the ready message. TapePresent counts only when the tape is
        // not loaded.
        if (drive.IsMounted)
        {
            text = string.Format(Loc.Get("BannerMountedFormat"), drive.MountedDriveLetter);
            accentHex = "#107C10"; icon = "\uE73E";
        }
        else if (drive.TapeLoaded && drive.LtfsStatus == "LTFS_UNFORMATTED")
        {
            text = Loc.Get("BannerTapePresentRequiresFormatting");
            accentHex = "#C17F24"; icon = "\uE7BA";
        }
        else if (drive.IsCharacterising)
        {
            text = Loc.Get("BannerCharacterisingTapePleaseWait");
            accentHex = "#C17F24"; icon = "\uE895";
        }
        else if (drive.TapeLoaded)
        {
            text = Loc.Get("BannerTapePresentReadyForOperation");
            accentHex = "#0078D4"; icon = "\uE8A5";
        }
        else if (drive.TapePresent)
        {
            text = Loc.Get("BannerTapeSeatedNotLoaded");
            accentHex = "#C17F24"; icon = "\uE916";
        }
        else
        {
            text = Loc.Get("StatusNoTapeInDrive");
            accentHex = "#767676"; icon = "\uE7C3";
        }

        var accent = HexBrush(accentHex);
        // The tint string puts "14" between '#' and the colour digits, so "#107C10" becomes
        // "#14107C10". A value without a leading '#' is passed through unchanged.
        var tint = HexBrush(accentHex[0] == '#' ? "#14" + accentHex.Substring(1) : accentHex);

        TapeStatusBannerText.Text = text;
        TapeStatusBannerText.Foreground = accent;
        TapeStatusBannerIcon.Glyph = icon;
        TapeStatusBannerIcon.Foreground = accent;
        TapeStatusBannerRow.Background = tint;
    }
}
