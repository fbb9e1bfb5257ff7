using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using System.Runtime.InteropServices;
using Windows.Storage.Streams;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow
{
    /// <summary>
    /// Builds the fixed-height footer: the balance on the left, then pointer dots, a divider and
    /// quit, with column 1 as the flexible gap.
    /// </summary>
    private void BuildHomeFooter()
    {
        // Tokens: a sparkle and the balance. Ringing out zero stays on this bar, and tapping it
        // is the route to the page that sells more: a zero you can't reach is a dead end, and a
        // dead end reads as the whole thing being broken rather than needing a top-up.
        _balanceIcon = PanelUi.Icon(LucideGlyph.Sparkle, 11, 0x85_F8F8F8, LucideWeight.Medium, false);
        _balanceText = PanelUi.Text("Tokens", 11.5, 0xBF_F8F8F8, FontWeights.Medium);
        _balanceButton = new PanelButton
        {
            Content = PanelUi.HStack(5, _balanceIcon, _balanceText),
            Hover = PanelHover.Control,
            HoverScale = 1.06,
            VerticalAlignment = VerticalAlignment.Center
        };
        _balanceButton.Click += (_, _) => ShowPage(PanelPage.Tokens);
        ToolTipService.SetToolTip(_balanceButton, "Get tokens");

        // Behind every mic press there is a pointer, and this is a tap away so you can see it
        // rather than having to trigger it by talking. Styling only: the colour is a
        // theatrical surface and deliberately isn't the account's pointer setting.
        var dots = PanelUi.HStack(6);
        dots.VerticalAlignment = VerticalAlignment.Center;
        foreach (var colour in PointerColours) dots.Children.Add(BuildPointerDot(colour));

        var divider = new Border
        {
            Width = 1, Height = 14,
            Background = PanelUi.B(0x1A_FFFFFF),
            VerticalAlignment = VerticalAlignment.Center
        };

        var quit = new PanelButton
        {
            Content = PanelUi.Icon(LucideGlyph.Power, 12, 0x85_F8F8F8, LucideWeight.Medium, false),
            Hover = PanelHover.None,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Quitting is left to whoever subscribes; with no handler the button does nothing.
        quit.Click += (_, _) => QuitRequested?.Invoke();
        ToolTipService.SetToolTip(quit, "Quit Evronix");

        var row = PanelUi.Columns(10, "auto", "*", "auto", "auto", "auto");
        row.Padding = new Thickness(16, 10, 16, 14);
        // Fixed, so the window's height is known without measuring and the panel pops in sized.
        row.Height = 43;
        PanelUi.Add(row,
            PanelUi.At(_balanceButton, 0),
            PanelUi.At(dots, 2),
            PanelUi.At(divider, 3),
            PanelUi.At(quit, 4));

        HomeFooterHost.Children.Add(PanelUi.VStack(0, PanelUi.Rule(0x12_FFFFFF), row));
    }
}
