using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace IxvoLin;

/// <summary>
/// The application object. There is no App.xaml: the WinUI control resources are merged here and
/// XAML's type lookups go to the WinUI controls' own metadata provider. Launching creates
/// Evronix and its windows once and joins them.
/// </summary>
public partial class App : Application, IXamlMetadataProvider
{
    private readonly XamlControlsXamlMetaDataProvider _metadata = new();
    private CompanionManager? _manager;
    private CompanionPanelWindow? _panel;
    private NotchDropdownWindow? _dropdown;
    private OverlayWindow? _overlay;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (_manager is not null) return;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var ui = DispatcherQueue.GetForCurrentThread();

        var manager = _manager = new CompanionManager();
        var panel = _panel = new CompanionPanelWindow(manager);
        var dropdown = _dropdown = new NotchDropdownWindow(manager);
        dropdown.SetPanel(panel);
        _overlay = new OverlayWindow();

        // A typed turn's reply goes to the notch's chat; a confirmation brings the notch down; a
        // turn refused for tokens opens the notch on the tokens view.
        manager.TypedReplyReady += text => ui.TryEnqueue(() => dropdown.ShowReply(text));
        manager.OutOfTokens += () => ui.TryEnqueue(() => dropdown.ShowTokens(IntPtr.Zero));
        manager.AgentManager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DravezoAgentManager.PendingConfirmationRequest) && manager.AgentManager.PendingConfirmationRequest is not null)
                ui.TryEnqueue(dropdown.ShowConfirmation);
        };
        dropdown.AttachmentRemoved += manager.RemoveAttachment;
        panel.SignOutRequested += () =>
        {
            manager.Auth.SignOut();
            _ = manager.Auth.SignInAsync();
        };
        panel.QuitRequested += Exit;

        manager.Transfer.Start();
        if (!manager.Auth.IsSignedIn) _ = SignInThenRefreshAsync(manager);
        else _ = manager.FetchCreditBalanceAsync();
    }

    private static async Task SignInThenRefreshAsync(CompanionManager manager)
    {
        if (await manager.Auth.SignInAsync()) await manager.FetchCreditBalanceAsync();
    }

    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
