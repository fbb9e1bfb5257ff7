/*
 * Builds a collapsed warning banner at the top of Home and shows or hides it from the companion
 * manager's microphone state. UpdateMicBanner rewrites the message and the button label while the
 * banner is shown. BuildMicBanner has to run first, because the update returns early until the
 * banner exists.
 */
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

// The head-level confirmation that Evronix has no usable microphone.
public sealed partial class CompanionPanelWindow
{
    private void BuildMicBanner()
    {
        _micBannerMessage = PanelUi.Wrap(
            PanelUi.Text("", 12, 0xFF_F8F8F8, null), maxLines: 0);

        _micBannerAction = PanelUi.Text("", 12, 0xFF_1C1C1E, FontWeights.SemiBold);
        _micBannerAction.HorizontalAlignment = HorizontalAlignment.Center;
        var action = new PanelButton
        {
            Content = _micBannerAction,
            Background = PanelUi.B(0xFF_FFB224),
            Capsule = true,
            Padding = new Thickness(14, 7, 14, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // SpeechProblem is read when the button is clicked, not when it is built. A blocked
        // microphone opens the microphone privacy page and any other problem opens sound settings,
        // matching the label UpdateMicBanner set.
        action.Click += (_, _) => OpenUri(_companionManager.SpeechProblem == SpeechProblem.MicrophoneBlocked
            ? "ms-settings:privacy-microphone"
            : "ms-settings:sound");

        var heading = PanelUi.HStack(7,
            PanelUi.Icon(LucideGlyph.TriangleAlert, 12, 0xFF_FFB224, LucideWeight.Semibold, false),
            PanelUi.Text("Evronix can't hear you", 12, 0xFF_FFB224, FontWeights.SemiBold));

        // Created collapsed; only UpdateMicBanner makes it visible.
        _micBanner = new Border
        {
            Child = PanelUi.VStack(8, heading, _micBannerMessage, action),
            Background = PanelUi.B(0xFF_FFB224, 0.1),
            BorderBrush = PanelUi.B(0xFF_FFB224, 0.35),
            BorderThickness = new Thickness(PanelUi.Hairline),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10, 12, 10),
            Visibility = Visibility.Collapsed
        };
        HomeContent.Children.Add(_micBanner);
    }

    // Shows while the remedy is outstanding, phrased by what's actually wrong. The banner sits above
    // everything on Home, so appearing and clearing both change the total height.
    private void UpdateMicBanner()
    {
        if (_micBanner is null) return;

        bool show = _companionManager.MicrophonePermissionNeeded;
        // The old visibility is captured before it is overwritten, so a refit happens only on a
        // real show or hide while Home is the current page. The texts are refreshed on every call
        // while shown, so a changed problem updates the wording without a refit.
        bool was = _micBanner.Visibility == Visibility.Visible;
        _micBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            _micBannerMessage.Text = _companionManager.SpeechProblemMessage;
            _micBannerAction.Text = _companionManager.SpeechProblem == SpeechProblem.MicrophoneBlocked
                ? "Open Microphone Settings" : "Open Sound Settings";
        }
        if (was != show && _currentPage == PanelPage.Home) RefitHeight();
    }
}
