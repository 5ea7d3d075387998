using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace RalviTix;

/// <summary>
/// The application: the WinUI control styles (what App.xaml's XamlControlsResources would merge), the
/// window's own application resources and the main window. With no App.xaml there is no generated XamlTypeInfo, so the WinUI controls'
/// own metadata provider answers the XAML parser when MainWindow.xaml is loaded.
/// </summary>
public partial class App : Application, IXamlMetadataProvider
{
    private XamlControlsXamlMetaDataProvider? _controlsProvider;
    private Window? _window;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Resources ??= new ResourceDictionary();
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        AddWindowResources();
        _window = new MainWindow();
        _window.Activate();
    }

    /// <summary>
    /// The keys the window reads from the application's resources beside WinUI's own: the
    /// rollback-point items of Check and repair (the clicked one gets the accent border), the
    /// error colour of the metric detail and the amber primary button of the Reset TDS confirmation.
    /// </summary>
    private void AddWindowResources()
    {
        var item = NewStyle(typeof(Border), null,
            (Border.PaddingProperty, new Thickness(12, 8, 12, 8)),
            (Border.CornerRadiusProperty, new CornerRadius(6)),
            (Border.BorderThicknessProperty, new Thickness(2)),
            (Border.BackgroundProperty, Resources["CardBackgroundFillColorDefaultBrush"]),
            (Border.BorderBrushProperty, Resources["CardStrokeColorDefaultBrush"]));
        Resources["GenerationItemBorderStyle"] = item;
        Resources["GenerationItemActiveBorderStyle"] = NewStyle(typeof(Border), item,
            (Border.BorderBrushProperty, Resources["AccentFillColorDefaultBrush"]));
        Resources["GenerationItemButtonStyle"] = NewStyle(typeof(Button), null,
            (Control.PaddingProperty, new Thickness(0)),
            (FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
            (Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
            (Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)),
            (Control.BorderThicknessProperty, new Thickness(0)));
        Resources["StatusErrorBrush"] = new SolidColorBrush(ColorHelper.FromArgb(255, 200, 0, 0));   // #C80000
        Resources["AmberContentDialogStyle"] = NewStyle(typeof(Button), null,
            (Control.BackgroundProperty, new SolidColorBrush(ColorHelper.FromArgb(255, 0xC1, 0x7F, 0x24))),   // #C17F24
            (Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
    }

    private static Style NewStyle(Type targetType, Style? basedOn, params (DependencyProperty Property, object Value)[] setters)
    {
        var style = new Style(targetType) { BasedOn = basedOn };
        foreach (var (property, value) in setters)
            style.Setters.Add(new Setter(property, value));
        return style;
    }

    private XamlControlsXamlMetaDataProvider ControlsProvider
    {
        get
        {
            if (_controlsProvider == null)
            {
                XamlControlsXamlMetaDataProvider.Initialize();
                _controlsProvider = new XamlControlsXamlMetaDataProvider();
            }
            return _controlsProvider;
        }
    }

    public IXamlType GetXamlType(Type type) => ControlsProvider.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => ControlsProvider.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsProvider.GetXmlnsDefinitions();
}
