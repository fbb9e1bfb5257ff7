/*
 * Watches the system media transport controls, turns the current media session's metadata and
 * playback state into a Track (or null), and raises Changed on the given dispatcher queue. It also
 * forwards skip and play/pause commands to that session. StartAsync must run first to get the
 * session manager and hook its events. After that, each session switch, metadata change or
 * playback change bumps a shared generation counter and starts a publish, and only a publish whose
 * generation is still current reaches subscribers. Dispose unhooks every handler and stops further
 * publishes. A window that starts hidden and a registry of topmost-capable window handles complete
 * the file.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace IxvoLin
{
    // Listens to the global SMTC session and raises on its dispatcher queue.
    public sealed class NowPlayingMonitor : IDisposable
    {
        private readonly DispatcherQueue _ui;
        private GlobalSystemMediaTransportControlsSessionManager? _manager;
        private GlobalSystemMediaTransportControlsSession? _session;
        /// <summary>
        /// Bumped atomically per publish request; if events give generations 1 then 2 and the read
        /// for 1 finishes last, 1 != 2 and it is dropped.
        /// </summary>
        private int _generation;
        private bool _disposed;

        /// <summary>
        /// Receives null when there is no session, the status is neither Playing nor Paused, the
        /// trimmed title is empty, or reading throws.
        /// </summary>
        public event Action<Track?>? Changed;

        /// <summary>
        /// ArtworkKey joins title and artist with a NUL, so ("ab","c") and ("a","bc") give
        /// different keys.
        /// </summary>
        public sealed record Track(
            string Title, string Artist, bool IsPlaying,
            IRandomAccessStreamReference? Artwork, string ArtworkKey);

        public NowPlayingMonitor(DispatcherQueue ui)
        {
            _ui = ui;
        }

        /// <summary>
        /// Decodes a track's cover art; null when the track has none or it can't be read.
        /// </summary>
        public static async Task<Microsoft.UI.Xaml.Media.ImageSource?> DecodeToBitmapAsync(IRandomAccessStreamReference? artwork)
        {
            if (artwork == null)
            {
                return null;
            }
            // Covers both opening and decoding; only the exception type name is logged.
            try
            {
                using IRandomAccessStreamWithContentType stream = await artwork.OpenReadAsync();
                var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await bitmap.SetSourceAsync(stream);
                return bitmap;
            }
            catch (Exception ex)
            {
                Logger.Log("NowPlaying", "Artwork failed: " + ex.GetType().Name);
                return null;
            }
        }

        public async Task StartAsync()
        {
            try
            {
                // If this throws, _manager and _session stay null, so no events fire and the
                // transport buttons do nothing.
                _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            }
            catch (Exception ex)
            {
                Logger.Log("NowPlaying", "Transport controls unavailable: " + ex.Message);
                return;
            }

            // Dispose can run during the await above; checking here keeps a disposed monitor from
            // subscribing.
            if (_disposed || _manager == null)
            {
                return;
            }

            _manager.CurrentSessionChanged += OnCurrentSessionChanged;
            // Publishes the existing session at once instead of waiting for the first change
            // event.
            AttachCurrentSession();
        }

        // Transport buttons: fire-and-forget on the user thread; failures land
        // in the log rather than crashing the panel.
        public async void SkipPrevious() => await TryAsync(s => s.TrySkipPreviousAsync().AsTask());
        public async void SkipNext() => await TryAsync(s => s.TrySkipNextAsync().AsTask());
        public async void TogglePlayPause() => await TryAsync(s => s.TryTogglePlayPauseAsync().AsTask());

        private async Task TryAsync(Func<GlobalSystemMediaTransportControlsSession, Task<bool>> action)
        {
            // Snapshot so a concurrent reattach or Dispose clearing the field can't null it
            // mid-call; the bool the player returns is ignored.
            var s = _session;
            if (s == null)
            {
                return;
            }
            try
            {
                await action(s);
            }
            catch (Exception ex)
            {
                Logger.Log("NowPlaying", "Control failed: " + ex.Message);
            }
        }

        private void OnCurrentSessionChanged(GlobalSystemMediaTransportControlsSessionManager sender,
            CurrentSessionChangedEventArgs args)
        {
            AttachCurrentSession();
        }

        private void AttachCurrentSession()
        {
            if (_disposed)
            {
                return;
            }

            // Unhook first, or an abandoned session would keep triggering publishes.
            var old = _session;
            if (old != null)
            {
                old.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                old.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            }

            GlobalSystemMediaTransportControlsSession? s = null;
            try
            {
                // A throw is treated like having no session.
                s = _manager?.GetCurrentSession();
            }
            catch (Exception ex)
            {
                Logger.Log("NowPlaying", "No current session: " + ex.Message);
            }
            _session = s;

            if (s != null)
            {
                s.MediaPropertiesChanged += OnMediaPropertiesChanged;
                s.PlaybackInfoChanged += OnPlaybackInfoChanged;
            }

            // Runs even when s is null so subscribers receive null and can clear their display.
            _ = PublishAsync(Interlocked.Increment(ref _generation));
        }

        private void OnMediaPropertiesChanged(GlobalSystemMediaTransportControlsSession sender,
            MediaPropertiesChangedEventArgs args) => _ = PublishAsync(Interlocked.Increment(ref _generation));

        private void OnPlaybackInfoChanged(GlobalSystemMediaTransportControlsSession sender,
            PlaybackInfoChangedEventArgs args) => _ = PublishAsync(Interlocked.Increment(ref _generation));

        private async Task PublishAsync(int generation)
        {
            // Reads the field at run time; a session swap after this point is caught by the
            // generation check below.
            var s = _session;
            Track? track = null;

            if (s != null)
            {
                try
                {
                    var info = s.GetPlaybackInfo();
                    // A null info gives a null status, which counts as not visible.
                    var status = info?.PlaybackStatus;

                    // Only Playing and Paused have something to show.
                    bool visible = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing ||
                                   status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused;

                    if (visible)
                    {
                        var props = await s.TryGetMediaPropertiesAsync();
                        string title = (props?.Title ?? "").Trim();
                        string artist = (props?.Artist ?? "").Trim();

                        if (title.Length > 0)
                        {
                            track = new Track(title, artist,
                                status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                                props?.Thumbnail, title + "\0" + artist);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("NowPlaying", "Read failed: " + ex.Message);
                }
            }

            // The session may have changed while the metadata was being read;
            // publishing a track that no longer matches the session shows the
            // wrong song under the right player.
            if (generation != _generation || _disposed)
            {
                return;
            }

            // Checked again on the queue thread because a newer request or Dispose can happen
            // between enqueuing and running; if TryEnqueue returns false the update is silently
            // lost.
            _ui.TryEnqueue(() =>
            {
                if (generation == _generation && !_disposed)
                {
                    Changed?.Invoke(track);
                }
            });
        }

        /// <summary>
        /// Idempotent; publishes still in flight see _disposed and drop their result.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            if (_manager != null)
            {
                _manager.CurrentSessionChanged -= OnCurrentSessionChanged;
            }
            if (_session != null)
            {
                _session.MediaPropertiesChanged -= OnMediaPropertiesChanged;
                _session.PlaybackInfoChanged -= OnPlaybackInfoChanged;
            }
            _manager = null;
            _session = null;
        }
    }

    public sealed partial class OverlayWindow : Window
    {
        public OverlayWindow()
        {
            this.InitializeComponent();

            // Every overlay starts hidden and must be shown explicitly.
            this.AppWindow.Hide();
        }
    }

    // Interactive utility windows are tracked here so InsertAfter can prefer
    // a visible one as the insert-after anchor.
    internal static class OverlayZOrder
    {
        /// <summary>
        /// Win32 extended-style bit marking a window as topmost, tested against the GWL_EXSTYLE
        /// value.
        /// </summary>
        private const int WS_EX_TOPMOST = 0x00000008;

        /// <summary>
        /// Kept in registration order without duplicates and guarded by Gate; entries are never
        /// removed.
        /// </summary>
        private static readonly List<nint> Interactive = new();
        private static readonly object Gate = new();

        public static void RegisterInteractive(nint hwnd)
        {
            if (hwnd == nint.Zero)
            {
                return;
            }
            lock (Gate)
            {
                if (!Interactive.Contains(hwnd))
                {
                    Interactive.Add(hwnd);
                }
            }
        }

        /// <summary>
        /// Picks the first registered handle that is both visible and topmost. If A is hidden and B
        /// is visible and topmost, B is returned; if none qualifies, HWND_TOPMOST is returned.
        /// </summary>
        public static nint InsertAfter()
        {
            lock (Gate)
            {
                foreach (var h in Interactive)
                {
                    if (NativeMethods.IsWindowVisible(h)
                        && (NativeMethods.GetWindowLong(h, NativeMethods.GWL_EXSTYLE) & WS_EX_TOPMOST) != 0)
                    {
                        return h;
                    }
                }
            }
            return NativeMethods.HWND_TOPMOST;
        }
    }
}
