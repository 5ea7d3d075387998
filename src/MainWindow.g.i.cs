#pragma warning disable 1591 // remove warning about not writing documentation comments

namespace RalviTix
{
    /// <summary>
    /// MainWindow
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void Connect(int connectionId, object target)
        {
            switch(connectionId)
            {
            case 2:
                {
                    this.RootGrid =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 3:
                {
                    this.DriveSummaryBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 4:
                {
                    this.BannerStack =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 5:
                {
                    this.TabToggleBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 6:
                {
                    this.LogPanel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 7:
                {
                    this.TurButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TurButton).Click += this.TurButton_Click;
                }
                break;
            case 8:
                {
                    this.DevInfoButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DevInfoButton).Click += this.DevInfoButton_Click;
                }
                break;
            case 9:
                {
                    this.ItdtDevInfoButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ItdtDevInfoButton).Click += this.ItdtDevInfoButton_Click;
                }
                break;
            case 10:
                {
                    this.LogScroller =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ScrollViewer>(target);
                }
                break;
            case 11:
                {
                    this.LogText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.RichTextBlock>(target);
                }
                break;
            case 12:
                {
                    this.LogToggleButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.LogToggleButton).Click += this.LogToggleButton_Click;
                }
                break;
            case 13:
                {
                    this.LogStatusBadge =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 14:
                {
                    this.LogLastMessage =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 15:
                {
                    this.PopOutLogButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.PopOutLogButton).Click += this.PopOutLogButton_Click;
                }
                break;
            case 16:
                {
                    this.RevealLogButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RevealLogButton).Click += this.RevealLogButton_Click;
                }
                break;
            case 17:
                {
                    this.ClearLogButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ClearLogButton).Click += this.ClearLogButton_Click;
                }
                break;
            case 18:
                {
                    this.LogChevron =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 19:
                {
                    this.LogStatusBadgeText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 20:
                {
                    this.NoDrivePanel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 21:
                {
                    this.DriveTabContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 22:
                {
                    this.TapeTabContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 23:
                {
                    this.MamDisclosurePanel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 24:
                {
                    this.MamExpandCollapseBtn =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.MamExpandCollapseBtn).PointerPressed += this.MamExpandCollapse_Click;
                }
                break;
            case 25:
                {
                    this.MamGroupCapacity =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 26:
                {
                    this.MamGroupMedia =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 27:
                {
                    this.MamGroupLabel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 28:
                {
                    this.MamGroupHistory =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 29:
                {
                    this.MamGroupHistoryHeader =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.MamGroupHistoryHeader).PointerPressed += this.MamGroupHeader_Click;
                }
                break;
            case 30:
                {
                    this.MamHistoryContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 31:
                {
                    this.MamHistoryChevron =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 32:
                {
                    this.MamHistorySummary =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 33:
                {
                    this.MamGroupLabelHeader =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.MamGroupLabelHeader).PointerPressed += this.MamGroupHeader_Click;
                }
                break;
            case 34:
                {
                    this.MamLabelContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 35:
                {
                    this.MamLabelChevron =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 36:
                {
                    this.MamLabelSummary =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 37:
                {
                    this.MamGroupMediaHeader =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.MamGroupMediaHeader).PointerPressed += this.MamGroupHeader_Click;
                }
                break;
            case 38:
                {
                    this.MamMediaContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 39:
                {
                    this.MamMediaChevron =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 40:
                {
                    this.MamMediaSummary =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 41:
                {
                    this.MamGroupCapacityHeader =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                    ((global::Microsoft.UI.Xaml.UIElement)this.MamGroupCapacityHeader).PointerPressed += this.MamGroupHeader_Click;
                }
                break;
            case 42:
                {
                    this.MamCapacityContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 43:
                {
                    this.MamCapacityChevron =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 44:
                {
                    this.MamCapacitySummary =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 45:
                {
                    this.FormatButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.FormatButton).Click += this.FormatButton_Click;
                }
                break;
            case 46:
                {
                    this.CheckRepairButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.CheckRepairButton).Click += this.CheckRepairButton_Click;
                }
                break;
            case 47:
                {
                    this.CheckCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 48:
                {
                    this.CheckCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 49:
                {
                    this.CheckCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 50:
                {
                    this.FormatCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 51:
                {
                    this.FormatCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 52:
                {
                    this.FormatCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 53:
                {
                    this.TapeTabLoadUnloadButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeTabLoadUnloadButton).Click += this.ItdtLoadUnloadButton_Click;
                }
                break;
            case 54:
                {
                    this.TapeTabMountButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeTabMountButton).Click += this.MountButton_Click;
                }
                break;
            case 55:
                {
                    this.EjectButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.EjectButton).Click += this.EjectButton_Click;
                }
                break;
            case 56:
                {
                    this.EjectCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 57:
                {
                    this.EjectCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 58:
                {
                    this.EjectCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 59:
                {
                    this.TapeTabMountTitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 60:
                {
                    this.TapeTabMountSubtitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 61:
                {
                    this.TapeMountCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 62:
                {
                    this.TapeMountCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 63:
                {
                    this.TapeMountCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 64:
                {
                    this.TapeTabLoadTitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 65:
                {
                    this.TapeTabLoadSubtitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 66:
                {
                    this.TapeLoadCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 67:
                {
                    this.TapeLoadCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 68:
                {
                    this.TapeLoadCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 69:
                {
                    this.TapeMetricDetailStrip =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 70:
                {
                    this.TapeMetricDetailContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 71:
                {
                    this.TapeMetricRemainingCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeMetricRemainingCard).Click += this.TapeMetricCard_Click;
                }
                break;
            case 72:
                {
                    this.TapeMetricLoadsCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeMetricLoadsCard).Click += this.TapeMetricCard_Click;
                }
                break;
            case 73:
                {
                    this.TapeMetricMotionCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeMetricMotionCard).Click += this.TapeMetricCard_Click;
                }
                break;
            case 74:
                {
                    this.TapeMetricThroughputCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeMetricThroughputCard).Click += this.TapeMetricCard_Click;
                }
                break;
            case 75:
                {
                    this.TapeMetricHealthCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeMetricHealthCard).Click += this.TapeMetricCard_Click;
                }
                break;
            case 76:
                {
                    this.TapeMetricHealthCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 77:
                {
                    this.TapeMetricHealthBadge =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 78:
                {
                    this.TapeMetricHealthBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 79:
                {
                    this.TapeMetricHealthBadgeText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 80:
                {
                    this.TapeMetricThroughputCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 81:
                {
                    this.TapeMetricThroughputValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 82:
                {
                    this.TapeMetricThroughputBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 83:
                {
                    this.TapeMetricMotionCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 84:
                {
                    this.TapeMetricMotionValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 85:
                {
                    this.TapeMetricMotionBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 86:
                {
                    this.TapeMetricLoadsCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 87:
                {
                    this.TapeMetricLoadsValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 88:
                {
                    this.TapeMetricLoadsBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 89:
                {
                    this.TapeMetricRemainingCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 90:
                {
                    this.TapeMetricRemainingValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 91:
                {
                    this.TapeMetricRemainingBarBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 92:
                {
                    this.TapeMetricRemainingBarFill =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 93:
                {
                    this.RetrieveLogButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RetrieveLogButton).Click += this.RetrieveLogButton_Click;
                }
                break;
            case 94:
                {
                    this.FirmwareUpgradeButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.FirmwareUpgradeButton).Click += this.FirmwareUpgradeButton_Click;
                }
                break;
            case 95:
                {
                    this.ResetTdsButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ResetTdsButton).Click += this.ResetTdsButton_Click;
                }
                break;
            case 96:
                {
                    this.ResetTdsCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 97:
                {
                    this.ResetTdsCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 98:
                {
                    this.ResetTdsCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 99:
                {
                    this.FirmwareCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 100:
                {
                    this.FirmwareCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 101:
                {
                    this.FirmwareCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 102:
                {
                    this.LogCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 103:
                {
                    this.LogCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 104:
                {
                    this.LogCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 105:
                {
                    this.RunTestButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.RunTestButton).Click += this.RunTestButton_Click;
                }
                break;
            case 106:
                {
                    this.HostValidationButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.HostValidationButton).Click += this.HostValidationButton_Click;
                }
                break;
            case 107:
                {
                    this.FullWriteButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.FullWriteButton).Click += this.FullWriteButton_Click;
                }
                break;
            case 108:
                {
                    this.FullWriteSubtitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 109:
                {
                    this.FullWriteCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 110:
                {
                    this.FullWriteCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 111:
                {
                    this.FullWriteCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 112:
                {
                    this.HostValCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 113:
                {
                    this.HostValCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 114:
                {
                    this.HostValCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 115:
                {
                    this.RunTestCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 116:
                {
                    this.RunTestCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 117:
                {
                    this.RunTestCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 118:
                {
                    this.ItdtLoadUnloadButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ItdtLoadUnloadButton).Click += this.ItdtLoadUnloadButton_Click;
                }
                break;
            case 119:
                {
                    this.MountButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MountButton).Click += this.MountButton_Click;
                }
                break;
            case 120:
                {
                    this.MountTitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 121:
                {
                    this.MountSubtitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 122:
                {
                    this.MountCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 123:
                {
                    this.MountCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 124:
                {
                    this.MountCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 125:
                {
                    this.LoadUnloadTitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 126:
                {
                    this.LoadUnloadSubtitle =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 127:
                {
                    this.LoadCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 128:
                {
                    this.LoadCardIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 129:
                {
                    this.LoadCardSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 130:
                {
                    this.MetricGrid =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target);
                }
                break;
            case 131:
                {
                    this.MetricDetailStrip =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 132:
                {
                    this.MetricDetailContent =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 133:
                {
                    this.MetricPohCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricPohCard).Click += this.MetricCard_Click;
                }
                break;
            case 134:
                {
                    this.MetricLoadsCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricLoadsCard).Click += this.MetricCard_Click;
                }
                break;
            case 135:
                {
                    this.MetricTempCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricTempCard).Click += this.MetricCard_Click;
                }
                break;
            case 136:
                {
                    this.MetricPowerCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricPowerCard).Click += this.MetricCard_Click;
                }
                break;
            case 137:
                {
                    this.MetricCleaningCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricCleaningCard).Click += this.MetricCard_Click;
                }
                break;
            case 138:
                {
                    this.MetricHealthCard =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.MetricHealthCard).Click += this.MetricCard_Click;
                }
                break;
            case 139:
                {
                    this.MetricHealthCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 140:
                {
                    this.MetricHealthBadge =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 141:
                {
                    this.MetricHealthValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 142:
                {
                    this.MetricHealthBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 143:
                {
                    this.MetricHealthBadgeText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 144:
                {
                    this.MetricCleaningCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 145:
                {
                    this.MetricCleaningValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 146:
                {
                    this.MetricCleaningBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 147:
                {
                    this.MetricPowerCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 148:
                {
                    this.MetricPowerValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 149:
                {
                    this.MetricPowerBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 150:
                {
                    this.MetricTempCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 151:
                {
                    this.MetricTempValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 152:
                {
                    this.MetricTempBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 153:
                {
                    this.MetricLoadsCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 154:
                {
                    this.MetricLoadsValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 155:
                {
                    this.MetricLoadsBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 156:
                {
                    this.MetricPohCardBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 157:
                {
                    this.MetricPohValue =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 158:
                {
                    this.MetricPohBar =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 159:
                {
                    this.DriveTabButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.DriveTabButton).Click += this.DriveTabButton_Click;
                }
                break;
            case 160:
                {
                    this.TapeTabButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TapeTabButton).Click += this.TapeTabButton_Click;
                }
                break;
            case 161:
                {
                    this.ItdtMissingBanner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 162:
                {
                    this.LtfsMissingBanner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 163:
                {
                    this.TapeStatusBannerRow =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 164:
                {
                    this.TapeStatusBannerIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 165:
                {
                    this.TapeStatusBannerText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 166:
                {
                    this.SummaryStatus =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 167:
                {
                    this.SummarySerial =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 168:
                {
                    this.SummaryFirmware =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 169:
                {
                    this.SummaryModel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 170:
                {
                    this.EmptyState =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 171:
                {
                    this.DriveListView =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ListView>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)this.DriveListView).SelectionChanged += this.DriveListView_SelectionChanged;
                }
                break;
            case 174:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element174 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element174).Click += this.ChassisDesktopButton_Click;
                }
                break;
            case 175:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element175 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element175).Click += this.ChassisRackButton_Click;
                }
                break;
            case 176:
                {
                    global::Microsoft.UI.Xaml.Controls.ComboBox element176 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ComboBox>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)element176).SelectionChanged += this.PositionPicker_SelectionChanged;
                }
                break;
            case 177:
                {
                    global::Microsoft.UI.Xaml.Controls.Button element177 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)element177).Click += this.DriveInfoButton_Click;
                }
                break;
            case 178:
                {
                    this.DriveCountBadge =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 179:
                {
                    this.DriveCountText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 180:
                {
                    this.FirmwareBannerStack =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.StackPanel>(target);
                }
                break;
            case 181:
                {
                    this.NoDrivesBridaviaBanner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 182:
                {
                    this.NoDrivesNoHbaBanner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 183:
                {
                    this.ScanButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.ScanButton).Click += this.ScanButton_Click;
                    ((global::Microsoft.UI.Xaml.UIElement)this.ScanButton).ContextRequested += this.ScanButton_ContextRequested;
                }
                break;
            case 184:
                {
                    this.TbLoadUnloadButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbLoadUnloadButton).Click += this.ItdtLoadUnloadButton_Click;
                }
                break;
            case 185:
                {
                    this.TbMountButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbMountButton).Click += this.MountButton_Click;
                }
                break;
            case 186:
                {
                    this.TbEjectButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbEjectButton).Click += this.EjectButton_Click;
                }
                break;
            case 187:
                {
                    this.TbFormatButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbFormatButton).Click += this.FormatButton_Click;
                }
                break;
            case 188:
                {
                    this.TbCheckRepairButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbCheckRepairButton).Click += this.CheckRepairButton_Click;
                }
                break;
            case 189:
                {
                    this.TbRunTestButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbRunTestButton).Click += this.RunTestButton_Click;
                }
                break;
            case 190:
                {
                    this.TbHostValidationButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbHostValidationButton).Click += this.HostValidationButton_Click;
                }
                break;
            case 191:
                {
                    this.TbFullWriteButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbFullWriteButton).Click += this.FullWriteButton_Click;
                }
                break;
            case 192:
                {
                    this.TbRetrieveLogButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbRetrieveLogButton).Click += this.RetrieveLogButton_Click;
                }
                break;
            case 193:
                {
                    this.TbFirmwareUpgradeButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbFirmwareUpgradeButton).Click += this.FirmwareUpgradeButton_Click;
                }
                break;
            case 194:
                {
                    this.TbSupportButton =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.TbSupportButton).Click += this.SupportButton_Click;
                }
                break;
            case 195:
                {
                    this.TbFirmwareBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 196:
                {
                    this.TbFirmwareIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 197:
                {
                    this.TbFirmwareSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 198:
                {
                    this.TbLogBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 199:
                {
                    this.TbLogIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 200:
                {
                    this.TbLogSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 201:
                {
                    this.TbWriteBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 202:
                {
                    this.TbWriteIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 203:
                {
                    this.TbWriteSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 204:
                {
                    this.TbValidateBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 205:
                {
                    this.TbValidateIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 206:
                {
                    this.TbValidateSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 207:
                {
                    this.TbTestBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 208:
                {
                    this.TbTestIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 209:
                {
                    this.TbTestSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 210:
                {
                    this.TbCheckBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 211:
                {
                    this.TbCheckIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.FontIcon>(target);
                }
                break;
            case 212:
                {
                    this.TbCheckSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 213:
                {
                    this.TbFormatBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 214:
                {
                    this.TbFormatIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 215:
                {
                    this.TbFormatSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 216:
                {
                    this.TbEjectBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 217:
                {
                    this.TbEjectIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 218:
                {
                    this.TbEjectSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 219:
                {
                    this.TbMountLabel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 220:
                {
                    this.TbMountBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 221:
                {
                    this.TbMountIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 222:
                {
                    this.TbMountSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 223:
                {
                    this.TbLoadLabel =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            case 224:
                {
                    this.TbLoadBg =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Border>(target);
                }
                break;
            case 225:
                {
                    this.TbLoadIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 226:
                {
                    this.TbLoadSpinner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.ProgressRing>(target);
                }
                break;
            case 227:
                {
                    this.TbScanIcon =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.BitmapIcon>(target);
                }
                break;
            case 228:
                {
                    this.BrandBanner =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Image>(target);
                }
                break;
            case 229:
                {
                    this.VersionBadge =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Button>(target);
                    ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)this.VersionBadge).Click += this.VersionBadge_Click;
                }
                break;
            case 230:
                {
                    this.VersionBadgeText =global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);
                }
                break;
            default:
                break;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
