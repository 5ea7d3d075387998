using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalviTix.Models;
using RalviTix.Services;

namespace RalviTix.Views;

/// <summary>
/// Head-element fault alert for one drive: what the drive reports, then the two follow-ups —
/// Primary runs the cleaning remediation, Secondary collects diagnostics for support, Close
/// leaves the drive as it is. <see cref="TapeIsPartitioned"/> carries the user's answer for both.
/// </summary>
public sealed class DriveFaultDialog : ContentDialog
{
    private readonly Image _icon = new() { Width = 40, Height = 40, VerticalAlignment = VerticalAlignment.Top };
    private readonly CheckBox _partitioned;

    public DriveFaultDialog(TapeDrive drive)
    {
        Title = Loc.Get("DiHeadElementFaultTitle");

        var body = new StackPanel { Spacing = 10, MaxWidth = 480 };
        body.Children.Add(new TextBlock
        {
            Text = string.Format(Loc.Get("HeadFaultDialogBodyFormat"), drive.DisplayName, drive.SerialNumber),
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(new TextBlock
        {
            Text = drive.HealthData?.HeadFaultSummary ?? "",
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0xC8, 0, 0)),
            TextWrapping = TextWrapping.Wrap,
        });
        var earlier = HokRemediationWorkflow.GetDriveSenseKeys(drive);
        if (earlier.Count > 0)
            body.Children.Add(new TextBlock
            {
                Text = string.Format(Loc.Get("HeadFaultEarlierRoundsFormat"), string.Join(", ", earlier)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            });
        _partitioned = new CheckBox
        {
            Content = Loc.Get("ThisTapeIsLtfsFormattedPartitioned"),
            IsChecked = drive.IsLtfsFormatted,
        };
        body.Children.Add(_partitioned);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(_icon);
        row.Children.Add(body);
        Content = row;

        PrimaryButtonText = Loc.Get("HeadFaultCleanButton");
        SecondaryButtonText = Loc.Get("HeadFaultDiagnosticsButton");
        CloseButtonText = Loc.Get("ErrCloseButton");
        DefaultButton = ContentDialogButton.Primary;
    }

    /// <summary>Folder holding the program's Assets; the dialog's icon is read from it.</summary>
    public string AssetsBase
    {
        get;
        set
        {
            field = value;
            var path = Path.Combine(value ?? "", "Assets", "RalviTix.ico");
            _icon.Source = File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
        }
    } = "";

    public bool TapeIsPartitioned => _partitioned.IsChecked == true;
}
