using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace IxvoLin;
public sealed partial class CompanionPanelWindow : Window
{
    private sealed partial record ListPage
    {
        public FrameworkElement Empty { get; init; }
        public FrameworkElement Footer { get; init; }
    }

    private sealed record Provider(string Name, string Detail, LucideGlyph Glyph, string? Id);

    private sealed record RailRow(PanelPage Page, PanelButton Button, Border Plate,
        SolidColorBrush Ink, TextBlock Label);

    private sealed record PaySegment(PanelButton Button, Border Face, TextBlock Label,
        Func<bool> IsOn);

    private enum CalendarState
    {
        Loading,
        NotConnected,
        Failed,
        Empty,
        Event,
    }

    private enum PanelPage
    {
        Home,
        Capabilities,
        Agents,
        Memory,
        Connections,
        Tokens,
        Invite,
        Settings,
        AgentTask,
    }

    /// <summary>
    /// Loads cover art for a track into the shared art brush. A track without artwork leaves the
    /// current image in place.
    /// </summary>
    private async Task LoadArtwork(NowPlayingMonitor.Track track)
    {
        if (track.Artwork == null)
        {
            return;
        }
        try
        {
            Windows.Storage.Streams.IRandomAccessStreamWithContentType stream =
                await track.Artwork.OpenReadAsync();
            using (stream)
            {
                // The stream opens asynchronously, so another track may have become current
                // meanwhile; only the track whose key still matches may set the image.
                if (_artKey != track.ArtworkKey)
                {
                    return;
                }

                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await bitmap.SetSourceAsync(stream);
                // Decoding also awaits, so the key is checked again before the bitmap is shown.
                if (_artKey != track.ArtworkKey)
                {
                    return;
                }

                _artBrush.ImageSource = bitmap;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged; a failed load leaves the previous image showing.
            Logger.Log("NowPlaying", "Artwork failed: " + ex.GetType().Name);
        }
    }
}
