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
    // How long the keyboard and mouse are left alone before a downloaded update installs itself.
    private static readonly TimeSpan UpdateIdleTime = TimeSpan.FromMinutes(10);

    private readonly XamlControlsXamlMetaDataProvider _metadata = new();
    private CompanionManager? _manager;
    private CompanionPanelWindow? _panel;
    private NotchDropdownWindow? _dropdown;
    private OverlayWindow? _overlay;
    private IslandWindow? _island;
    private TrayIcon? _tray;
    private KeyboardHook? _hook;
    private DispatcherQueueTimer? _idleInstall;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        if (_manager is not null) return;
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        var ui = DispatcherQueue.GetForCurrentThread();

        var manager = _manager = new CompanionManager();
        var panel = _panel = new CompanionPanelWindow(manager);
        var dropdown = _dropdown = new NotchDropdownWindow(manager);
        dropdown.SetPanel(panel);
        var overlay = _overlay = new OverlayWindow();
        overlay.Attach(manager);
        _island = new IslandWindow(manager, dropdown, ui);
        _tray = new TrayIcon(panel.ShowNearTray, panel.ShowCapabilitiesNearTray, panel.ShowSettingsNearTray, Quit);
        _hook = new KeyboardHook(manager, dropdown, overlay, ui);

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
            _ = SignInThenRefreshAsync(manager);
        };
        panel.QuitRequested += Quit;
        manager.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(CompanionManager.ShowInTaskbar) or nameof(CompanionManager.ShowInRecordings))
                ui.TryEnqueue(ApplyWindowSettings);
        };
        ApplyWindowSettings();

        manager.Transfer.Start();
        if (!AppPackage.IsPackaged) StartUpdates(manager, ui);
        if (!manager.Auth.IsSignedIn) _ = SignInThenRefreshAsync(manager);
        else _ = manager.FetchCreditBalanceAsync();
    }

    /// <summary>
    /// Off the recordings: every Evronix window is left out of screen captures. In the taskbar:
    /// the panel shows there and in Alt+Tab, instead of being a tool window.
    /// </summary>
    private void ApplyWindowSettings()
    {
        if (_manager is null || _panel is null || _dropdown is null || _overlay is null || _island is null) return;
        uint affinity = _manager.ShowInRecordings ? NativeMethods.WDA_NONE : NativeMethods.WDA_EXCLUDEFROMCAPTURE;
        IntPtr panel = WinRT.Interop.WindowNative.GetWindowHandle(_panel);
        foreach (IntPtr hwnd in new[] { panel, WinRT.Interop.WindowNative.GetWindowHandle(_dropdown), WinRT.Interop.WindowNative.GetWindowHandle(_overlay), _island.Hwnd })
            NativeMethods.SetWindowDisplayAffinity(hwnd, affinity);

        int exStyle = NativeMethods.GetWindowLong(panel, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(panel, NativeMethods.GWL_EXSTYLE, _manager.ShowInTaskbar
            ? exStyle & ~NativeMethods.WS_EX_TOOLWINDOW
            : exStyle | NativeMethods.WS_EX_TOOLWINDOW);
        _panel.AppWindow.IsShownInSwitchers = _manager.ShowInTaskbar;
    }

    /// <summary>
    /// Checks for an update once at start; a downloaded one installs once Evronix is idle (no turn,
    /// no agent task) and the keyboard and mouse have been left alone a while.
    /// </summary>
    private void StartUpdates(CompanionManager manager, DispatcherQueue ui)
    {
        _ = manager.Updates.CheckNowAsync();
        _idleInstall = ui.CreateTimer();
        _idleInstall.Interval = TimeSpan.FromMinutes(1);
        _idleInstall.Tick += (_, _) =>
        {
            if (manager.VoiceState == CompanionVoiceState.Idle && !manager.AgentManager.IsRunningAgentTask
                && NativeMethods.TimeSinceLastInput() >= UpdateIdleTime)
                manager.Updates.InstallNow();
        };
        _idleInstall.Start();
    }

    /// <summary>Takes the icon out of the tray, lets the keyboard go, and ends the program.</summary>
    internal void Quit()
    {
        _hook?.Dispose();
        _tray?.Dispose();
        _island?.Dispose();
        Exit();
    }

    private static async Task SignInThenRefreshAsync(CompanionManager manager)
    {
        if (await manager.Auth.SignInAsync()) await manager.FetchCreditBalanceAsync();
    }

    public IXamlType GetXamlType(Type type) => _metadata.GetXamlType(type);

    public IXamlType GetXamlType(string fullName) => _metadata.GetXamlType(fullName);

    public XmlnsDefinition[] GetXmlnsDefinitions() => _metadata.GetXmlnsDefinitions();
}
