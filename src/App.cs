using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace IxvoLin;

/// <summary>
/// The application object. There is no App.xaml: the WinUI control resources are merged here and
/// XAML's type lookups go to the WinUI controls' own metadata provider.
/// </summary>
public partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _metadata = new();
    private OverlayWindow? _overlay;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (_overlay is not null) return;
        Resources.MergedDictionaries.Add(new XamlControlsResources());

        _overlay = new OverlayWindow();
    }

    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
