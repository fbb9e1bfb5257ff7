/*
 * Builds a hidden media row on Home and keeps it in step with a NowPlayingMonitor.
 * EnsureNowPlayingStarted creates the monitor once and subscribes OnNowPlayingChanged to it. That
 * handler shows or hides the row, fills in title and artist, flips the play/pause glyph, and
 * starts artwork loading when the artwork key changes. LoadArtworkAsync checks that key again
 * after decoding, so images that arrive late are dropped. TickWaveform animates the bars from a
 * time value, and RestWaveform flattens them.
 */
using System.Threading.Tasks;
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
using System;
using Windows.Storage.Streams;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow
{
    private void BuildNowPlaying()
    {
        // The placeholder icon sits under the artwork border in the same 34-pixel cell; while
        // _artBrush has no image source the border paints nothing and the placeholder shows
        // through.
        var artShade = new Border { Background = PanelUi.B(0x0F_FFFFFF), CornerRadius = new CornerRadius(7) };
        artShade.Child = PanelUi.Icon(LucideGlyph.Music, 14, 0x85_F8F8F8, LucideWeight.Regular, false);

        _artBrush = new ImageBrush { Stretch = Stretch.UniformToFill };
        var art = new Border { CornerRadius = new CornerRadius(7), Background = _artBrush };

        var stack = new Grid { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(artShade);
        stack.Children.Add(art);

        _trackTitle = PanelUi.Text("", 12.5, 0xFF_F8F8F8, FontWeights.SemiBold);
        _trackTitle.HorizontalAlignment = HorizontalAlignment.Left;
        _trackArtist = PanelUi.Text("", 11, 0xBF_F8F8F8, null);
        _trackArtist.HorizontalAlignment = HorizontalAlignment.Left;

        var meta = PanelUi.VStack(2, _trackTitle, _trackArtist);
        meta.VerticalAlignment = VerticalAlignment.Center;
        meta.Margin = new Thickness(0, 0, 8, 0);

        var wave = PanelUi.HStack(2.5);
        wave.Height = 18;
        wave.Margin = new Thickness(0, 0, 4, 0);
        wave.VerticalAlignment = VerticalAlignment.Center;
        // Each of the five bars starts at 4.4, the same rest height RestWaveform restores, and is
        // kept in _waveBars for the waveform methods.
        for (int i = 0; i < 5; i++)
        {
            var bar = new Border
            {
                Width = 2.5,
                Height = 4.4,
                CornerRadius = new CornerRadius(1.25),
                Background = PanelUi.B(0xBF_F8F8F8),
                VerticalAlignment = VerticalAlignment.Center
            };
            _waveBars.Add(bar);
            wave.Children.Add(bar);
        }

        _playPauseIcon = PanelUi.Icon(LucideGlyph.Play, 15, 0xFF_F8F8F8, LucideWeight.Semibold, true);
        // The actions use ?. because _nowPlaying stays null until EnsureNowPlayingStarted runs;
        // until then, taps on the transport buttons do nothing.
        _playPauseButton = TransportButton(_playPauseIcon, "Play", () => _nowPlaying?.TogglePlayPause());

        var buttons = PanelUi.HStack(11,
            TransportButton(PanelUi.Icon(LucideGlyph.SkipBack, 12, 0xFF_F8F8F8, LucideWeight.Semibold, true),
                "Previous", () => _nowPlaying?.SkipPrevious()),
            _playPauseButton,
            TransportButton(PanelUi.Icon(LucideGlyph.SkipForward, 12, 0xFF_F8F8F8, LucideWeight.Semibold, true),
                "Next", () => _nowPlaying?.SkipNext()));
        buttons.VerticalAlignment = VerticalAlignment.Center;

        var row = PanelUi.Columns(11, "34", "*", "auto", "auto");
        row.Margin = new Thickness(0, 6, 0, 6);
        PanelUi.Add(row, PanelUi.At(stack, 0), PanelUi.At(meta, 1), PanelUi.At(wave, 2), PanelUi.At(buttons, 3));

        _spotifyGroup = PanelUi.VStack(2, row, PanelUi.Rule(0x12_FFFFFF));
        _spotifyGroup.Visibility = Visibility.Collapsed;
        HomeContent.Children.Add(_spotifyGroup);
    }

    private static PanelButton TransportButton(LucideIcon icon, string tip, Action act)
    {
        var button = new PanelButton
        {
            Content = icon,
            Width = 26,
            Height = 26,

            // Own the man hover: a base square blooming behind a circle reads as a blocky smudge.
            Hover = PanelHover.None,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Click += (_, _) => act();
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    private void EnsureNowPlayingStarted()
    {
        // Repeated calls return here, so no second monitor or duplicate subscription is made while
        // one exists. The handler is attached before StartAsync, so changes raised during start
        // reach it; the start task is not awaited.
        if (_nowPlaying is not null) return;

        _nowPlaying = new NowPlayingMonitor(DispatcherQueue);
        _nowPlaying.Changed += OnNowPlayingChanged;
        _ = _nowPlaying.StartAsync();
    }

    private void OnNowPlayingChanged(NowPlayingMonitor.Track? track)
    {
        // The group only exists on Home, but its height counts in the total -- so any change
        // that shows or hides it has to refit the window, or it shows empty space (or clips).
        bool spotifyWas = _spotifyGroup.Visibility == Visibility.Visible;

        // A null track hides the row and forgets both the artwork key and the image, so the next
        // track with a non-null key triggers a fresh load.
        if (track is null)
        {
            _trackPlaying = false;
            _spotifyGroup.Visibility = Visibility.Collapsed;
            _artKey = null;
            _artBrush.ImageSource = null;
        }
        else
        {
            _spotifyGroup.Visibility = Visibility.Visible;
            _trackTitle.Text = track.Title;
            // An empty artist falls back to the Now playing label instead of leaving a blank line.
            _trackArtist.Text = track.Artist.Length > 0 ? track.Artist : "Now playing";

            // One control, two states: the glyph and tooltip always name the thing a tap does.
            _playPauseIcon.Glyph = track.IsPlaying ? LucideGlyph.Pause : LucideGlyph.Play;
            ToolTipService.SetToolTip(_playPauseButton, track.IsPlaying ? "Pause" : "Play");
            _trackPlaying = track.IsPlaying;
            // When paused, the bars go back to rest height so they don't stay frozen
            // mid-animation.
            if (!_trackPlaying) RestWaveform();

            // Artwork reloads only when the key changes, so play/pause updates for the same track
            // keep the current image. The old image is cleared first so the previous track's art
            // doesn't linger under the new title.
            if (track.ArtworkKey != _artKey)
            {
                _artKey = track.ArtworkKey;
                _artBrush.ImageSource = null;
                _ = LoadArtworkAsync(track);
            }
        }

        if (spotifyWas != (_spotifyGroup.Visibility == Visibility.Visible)
            && _currentPage == PanelPage.Home) RefitHeight();
        UpdateTicker();
    }

    private async Task LoadArtworkAsync(NowPlayingMonitor.Track track)
    {
        // A null result leaves the brush empty, so the placeholder icon stays visible.
        var source = await NowPlayingMonitor.DecodeToBitmapAsync(track.Artwork);

        // Only apply if the track hasn't moved on while we were reading the stream.
        if (source is not null && track.ArtworkKey == _artKey) _artBrush.ImageSource = source;
    }

    private void RestWaveform()
    {
        foreach (var bar in _waveBars) bar.Height = 4.4;
    }

    private void TickWaveform(double now)
    {
        for (int i = 0; i < _waveBars.Count; i++)
        {
            // Sin yields -1 to 1, and the 0.5 scale and offset bring that to 0 to 1, so heights
            // run from 3 to 17, inside the row's 18. Each bar lags the one before by 0.7 radians:
            // at now = 0, bar 0 is 10 high and bar 1 is about 14.5.
            double h = 3.0 + 14.0 * (Math.Sin(now * 5.0 + i * 0.7) * 0.5 + 0.5);
            _waveBars[i].Height = h;
        }
    }
}
