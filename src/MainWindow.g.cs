#pragma warning disable 1591 // remove warning about not writing documentation comments

namespace RalviTix
{
    partial class MainWindow : global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid RootGrid; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border DriveSummaryBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel BannerStack; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TabToggleBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border LogPanel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TurButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button DevInfoButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button ItdtDevInfoButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ScrollViewer LogScroller; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.RichTextBlock LogText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button LogToggleButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border LogStatusBadge; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock LogLastMessage; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button PopOutLogButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button RevealLogButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button ClearLogButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.FontIcon LogChevron; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock LogStatusBadgeText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel NoDrivePanel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel DriveTabContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel TapeTabContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MamDisclosurePanel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamExpandCollapseBtn; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MamGroupCapacity; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MamGroupMedia; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MamGroupLabel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MamGroupHistory; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid MamGroupHistoryHeader; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MamHistoryContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamHistoryChevron; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamHistorySummary; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid MamGroupLabelHeader; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MamLabelContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamLabelChevron; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamLabelSummary; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid MamGroupMediaHeader; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MamMediaContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamMediaChevron; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamMediaSummary; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid MamGroupCapacityHeader; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MamCapacityContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamCapacityChevron; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MamCapacitySummary; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button FormatButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button CheckRepairButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border CheckCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.FontIcon CheckCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing CheckCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border FormatCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon FormatCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing FormatCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeTabLoadUnloadButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeTabMountButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button EjectButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border EjectCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon EjectCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing EjectCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeTabMountTitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeTabMountSubtitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMountCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TapeMountCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TapeMountCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeTabLoadTitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeTabLoadSubtitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeLoadCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TapeLoadCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TapeLoadCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricDetailStrip; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel TapeMetricDetailContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeMetricRemainingCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeMetricLoadsCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeMetricMotionCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeMetricThroughputCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeMetricHealthCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricHealthCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricHealthBadge; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricHealthBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeMetricHealthBadgeText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricThroughputCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeMetricThroughputValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricThroughputBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricMotionCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeMetricMotionValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricMotionBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricLoadsCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeMetricLoadsValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricLoadsBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricRemainingCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeMetricRemainingValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricRemainingBarBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeMetricRemainingBarFill; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button RetrieveLogButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button FirmwareUpgradeButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button ResetTdsButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border ResetTdsCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.FontIcon ResetTdsCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing ResetTdsCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border FirmwareCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon FirmwareCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing FirmwareCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border LogCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon LogCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing LogCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button RunTestButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button HostValidationButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button FullWriteButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock FullWriteSubtitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border FullWriteCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon FullWriteCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing FullWriteCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border HostValCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon HostValCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing HostValCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border RunTestCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon RunTestCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing RunTestCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button ItdtLoadUnloadButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MountButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MountTitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MountSubtitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MountCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon MountCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing MountCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock LoadUnloadTitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock LoadUnloadSubtitle; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border LoadCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon LoadCardIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing LoadCardSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Grid MetricGrid; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricDetailStrip; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel MetricDetailContent; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricPohCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricLoadsCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricTempCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricPowerCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricCleaningCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button MetricHealthCard; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricHealthCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricHealthBadge; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricHealthValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricHealthBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricHealthBadgeText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricCleaningCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricCleaningValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricCleaningBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricPowerCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricPowerValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricPowerBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricTempCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricTempValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricTempBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricLoadsCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricLoadsValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricLoadsBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricPohCardBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock MetricPohValue; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border MetricPohBar; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button DriveTabButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TapeTabButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border ItdtMissingBanner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border LtfsMissingBanner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TapeStatusBannerRow; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.FontIcon TapeStatusBannerIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TapeStatusBannerText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SummaryStatus; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SummarySerial; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SummaryFirmware; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock SummaryModel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel EmptyState; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ListView DriveListView; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border DriveCountBadge; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock DriveCountText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.StackPanel FirmwareBannerStack; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border NoDrivesBridaviaBanner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border NoDrivesNoHbaBanner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button ScanButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbLoadUnloadButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbMountButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbEjectButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbFormatButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbCheckRepairButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbRunTestButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbHostValidationButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbFullWriteButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbRetrieveLogButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbFirmwareUpgradeButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button TbSupportButton; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbFirmwareBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbFirmwareIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbFirmwareSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbLogBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbLogIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbLogSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbWriteBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbWriteIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbWriteSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbValidateBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbValidateIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbValidateSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbTestBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbTestIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbTestSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbCheckBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.FontIcon TbCheckIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbCheckSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbFormatBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbFormatIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbFormatSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbEjectBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbEjectIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbEjectSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TbMountLabel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbMountBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbMountIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbMountSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock TbLoadLabel; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Border TbLoadBg; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbLoadIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.ProgressRing TbLoadSpinner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.BitmapIcon TbScanIcon; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Image BrandBanner; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.Button VersionBadge; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private global::Microsoft.UI.Xaml.Controls.TextBlock VersionBadgeText; 
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent()
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;

            _contentLoaded = true;

            global::System.Uri resourceLocator = new global::System.Uri("ms-appx:///MainWindow.xaml");
            global::Microsoft.UI.Xaml.Application.LoadComponent(this, resourceLocator, global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
        }

        /// <summary>
        /// GetBindingConnector(int connectionId, object target)
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2602")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
        {
            global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
            return returnValue;
        }
    }
}

#pragma warning restore 1591
