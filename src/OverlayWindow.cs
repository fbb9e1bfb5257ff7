namespace IxvoLin;

public sealed partial class OverlayWindow
{
    // OverlayWindow.xaml is an empty Window, and no XAML compiler runs, so it has no tree to load.
    private void InitializeComponent()
    {
    }
}
