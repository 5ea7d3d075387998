using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace RalviTix;

/// <summary>
/// The application: the WinUI control styles (what App.xaml's XamlControlsResources would merge) and
/// the main window. With no App.xaml there is no generated XamlTypeInfo, so the WinUI controls'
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
        _window = new MainWindow();
        _window.Activate();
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
