/*
 * Wraps either a WPF MediaPlayer or a Windows.Media.Playback.MediaPlayer, chosen at construction,
 * behind one muted player with open, play, pause and seek, forwarding opened, ended and failed
 * events. Native events are queued onto the given dispatcher and dropped after disposal. For the
 * native player, reading HasFrame starts a readback of the current frame into a 32×18 surface, and
 * it reports a frame once enough pixels are opaque and bright. Seeking or starting playback resets
 * that flag. Dispose leaves freeing the probe surface to any readback still running.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using MediaPlaybackState = Windows.Media.Playback.MediaPlaybackState;
using VideoFrame = Windows.Media.VideoFrame;

namespace RenriRio.Wpf.Controls;

internal sealed class HomeHeroDecoder : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly MediaPlayer _wpf;
    private readonly Windows.Media.Playback.MediaPlayer _native;
    /// <summary>
    /// 32×18 pixels at 4 BGRA bytes each makes 2304 bytes, matching the probe surface; reused by
    /// every readback.
    /// </summary>
    private readonly byte[] _pixels = new byte[32 * 18 * 4];
    private MediaSource? _source;
    private VideoFrame? _probe;
    /// <summary>
    /// 0 or 1, swapped atomically so that at most one ProbeAsync runs at a time.
    /// </summary>
    private int _busy;
    private volatile bool _disposed, _playing;
    private bool _hasFrame;
    /// <summary>
    /// Bumped on each native seek; a probe whose captured revision no longer matches discards its
    /// result.
    /// </summary>
    private int _seekRevision;

    internal MediaPlayer? WpfPlayer => _wpf;
    internal Windows.Media.Playback.MediaPlayer? Native => _native;
    internal int ProbeResourceCount => _probe is null ? 0 : 1;
    internal bool IsPlaying => !_disposed && (_native is not null ? _native.PlaybackSession.PlaybackState == MediaPlaybackState.Playing : _playing);
    internal string PlaybackState => _disposed ? "Disposed" : (_native?.PlaybackSession.PlaybackState.ToString() ?? (_playing ? "Playing" : "Paused"));
    internal long ReadinessReadbacks { get; private set; }
    internal byte[] LastReadinessProbePixels => (byte[])_pixels.Clone();

    internal HomeHeroDecoder(Dispatcher dispatcher, bool native)
    {
        _dispatcher = dispatcher;
        if (!native)
        {
            _wpf = new MediaPlayer { Volume = 0, IsMuted = true, ScrubbingEnabled = true };
            _wpf.MediaOpened += (_, _) => { if (!_disposed) MediaOpened?.Invoke(this, EventArgs.Empty); };
            _wpf.MediaEnded += (_, _) => { if (!_disposed) MediaEnded?.Invoke(this, EventArgs.Empty); };
            _wpf.MediaFailed += (_, e) => { if (!_disposed) MediaFailed?.Invoke(e.ErrorException); };
        }
        else
        {
            // If creating the native player or wiring its events throws, the player is disposed
            // and the exception rethrown.
            try
            {
                _native = new Windows.Media.Playback.MediaPlayer { IsMuted = true, Volume = 0, AutoPlay = false };
                _native.CommandManager.IsEnabled = false;
                _native.MediaOpened += (_, _) => Dispatch(() =>
                {
                    try
                    {
                        // Created once, on the dispatcher thread, at the first open; later opens
                        // reuse it.
                        _probe ??= VideoFrame.CreateAsDirect3D11SurfaceBacked(DirectXPixelFormat.B8G8R8A8UIntNormalized, 32, 18);
                        MediaOpened?.Invoke(this, EventArgs.Empty);
                    }
                    catch (Exception ex) { MediaFailed?.Invoke(ex); }
                });
                _native.MediaEnded += (_, _) => Dispatch(() => MediaEnded?.Invoke(this, EventArgs.Empty));
                _native.MediaFailed += (_, e) => Dispatch(() => MediaFailed?.Invoke(new InvalidOperationException(e.ErrorMessage)));
            }
            catch { _native?.Dispose(); throw; }
        }
    }

    private void Dispatch(Action action)
    {
        // Checked before queueing and again when the action runs, so nothing fires after Dispose.
        if (_disposed || _dispatcher.HasShutdownStarted) return;
        _ = _dispatcher.BeginInvoke(() => { if (!_disposed) action(); });
    }

    private async Task ProbeAsync()
    {
        // A previous value of 1 means a probe is already in flight, so this call does nothing.
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        int revision = Volatile.Read(ref _seekRevision);
        try
        {
            ReadinessReadbacks++;
            _native!.CopyFrameToVideoSurface(_probe!.Direct3DSurface);
            using SoftwareBitmap bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(_probe.Direct3DSurface);
            bitmap.CopyToBuffer(_pixels.AsBuffer());
            // The pixels are already copied, but the verdict is dropped if the decoder was
            // disposed, paused or seeked during the await.
            if (_disposed || !_playing || revision != Volatile.Read(ref _seekRevision)) return;
            int bright = 0;
            // A pixel counts when alpha exceeds 200 and its brightest channel exceeds 48; more
            // than 144 of 576 pixels (a quarter) means a frame is showing.
            for (int i = 0; i < _pixels.Length; i += 4)
                if (_pixels[i + 3] > 200 && Math.Max(_pixels[i], Math.Max(_pixels[i + 1], _pixels[i + 2])) > 48) bright++;
            _hasFrame = bright > 144;
        }
        catch (Exception ex) { if (!_disposed) MediaFailed?.Invoke(ex); }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
            // Dispose skipped freeing the probe while this readback was busy, so it is freed here.
            if (_disposed) { _probe?.Dispose(); _probe = null; }
        }
    }

    internal void Open(Uri uri)
    {
        if (_wpf is not null) _wpf.Open(uri);
        else { _source?.Dispose(); _source = MediaSource.CreateFromUri(uri); _native!.Source = _source; }
    }

    internal void Play()
    {
        if (_disposed) return;
        // Only a native paused-to-playing change clears the flag, so readiness is measured again.
        if (!_playing && _native is not null) _hasFrame = false;
        _playing = true;
        if (_wpf is not null) _wpf.Play();
        else _native!.Play();
    }

    internal void Pause()
    {
        if (_disposed) return;
        _playing = false;
        if (_wpf is not null) _wpf.Pause();
        else _native!.Pause();
    }

    internal void Close() => Dispose();

    internal event EventHandler? MediaOpened;
    internal event EventHandler? MediaEnded;
    internal event Action<Exception>? MediaFailed;

    internal bool HasFrame
    {
        get
        {
            // Each read while no frame is known starts a fire-and-forget probe; the value returned
            // is the one from before that probe finishes.
            if (!_hasFrame && _playing && !_disposed && _probe is not null) _ = ProbeAsync();
            return _hasFrame;
        }
    }

    internal int NaturalVideoWidth => (int)(_wpf?.NaturalVideoWidth ?? (int?)_native?.PlaybackSession.NaturalVideoWidth ?? 0);
    internal int NaturalVideoHeight => (int)(_wpf?.NaturalVideoHeight ?? (int?)_native?.PlaybackSession.NaturalVideoHeight ?? 0);
    internal TimeSpan Position
    {
        get => _wpf?.Position ?? (_disposed ? TimeSpan.Zero : _native!.PlaybackSession.Position);
        set
        {
            if (_disposed) return;
            // A native seek bumps the revision and clears the flag so that an in-flight probe
            // cannot report a frame from before the seek.
            if (_wpf is not null) _wpf.Position = value;
            else { Interlocked.Increment(ref _seekRevision); _hasFrame = false; _native!.PlaybackSession.Position = value; }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _playing = false;
        _wpf?.Close();
        _native?.Dispose();
        _source?.Dispose();
        _source = null;
        // Freed only when no readback is running; otherwise ProbeAsync's finally block frees it.
        if (Volatile.Read(ref _busy) == 0) { _probe?.Dispose(); _probe = null; }
    }
}
