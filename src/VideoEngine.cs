using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shimmer
{
    using static MF;

    /// <summary>
    /// The video playback side of the app: playback (hardware-decoded by Windows, handed to WPF
    /// via IMFMediaEngine's software surface) and frame grabs. All the COM plumbing
    /// lives in MF.cs; this file is only "open / play / pause / seek" phrased the way the rest
    /// of the app wants to ask, plus the event callback that Windows calls when the file
    /// has been opened or has finished.
    /// </summary>
    public class VideoEngine : IMFMediaEngineNotify
    {
        /// <summary>
        /// Raised on the UI thread, from the dispatcher queue, never from the engine's own callback
        /// thread.
        /// </summary>
        public event Action MediaOpened, MediaEnded;
        public event Action<string> MediaFailed;

        public readonly System.Windows.Controls.Image View = new System.Windows.Controls.Image
            { Stretch = Stretch.Uniform };
        private readonly System.Windows.Threading.Dispatcher ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>
        /// Event and error codes as the engine reports them through EventNotify; only these three
        /// are acted on.
        /// </summary>
        private const int EventError = 5, EventLoadedMetadata = 10, EventEnded = 19;
        private const long ErrDecode = 3, ErrSrcNotSupported = 4, ErrEncrypted = 5;

        private IMFMediaEngine engine;
        private IWICBitmap wic;
        private WriteableBitmap frame;
        /// <summary>
        /// gen counts Open/Stop calls so that events queued for a closed engine are dropped;
        /// frameW/frameH remember the size the current buffers were made for.
        /// </summary>
        private int gen, frameW, frameH;
        private static IMFMediaEngineClassFactory factory;
        private static IWICImagingFactory wicFactory;

        public int NaturalVideoWidth, NaturalVideoHeight;
        private double volume = 1, rate = 1;
        private bool muted;
        private readonly EventHandler render;

        public VideoEngine()
        {
            // Frames can be up to 2560 px on their long side and are scaled again by WPF, so
            // cheaper scaling is chosen for the view.
            RenderOptions.SetBitmapScalingMode(View, BitmapScalingMode.LowQuality);
            render = (s, e) => Render();
        }

        public bool IsOpen => engine != null;
        public Visibility Visibility { get => View.Visibility; set => View.Visibility = value; }
        public Stretch Stretch { get => View.Stretch; set => View.Stretch = value; }
        public BitmapSource CurrentFrame => frame;

        public double Duration
        {
            // The engine reports NaN before media is loaded and infinity for live or unbounded
            // sources; both read as 0 so callers can test HasDuration.
            get { double d = engine?.GetDuration() ?? double.NaN; return double.IsNaN(d) || double.IsInfinity(d) ? 0 : d; }
        }

        public bool HasDuration => Duration > 0;

        public double Position
        {
            get => engine?.GetCurrentTime() ?? 0;
            // Negative positions are clamped to the start, so stepping back from frame 0 stays at
            // 0.
            set { if (engine != null) engine.SetCurrentTime(Math.Max(0, value)); }
        }

        public double Volume
        {
            get => volume;
            set { volume = value; engine?.SetVolume(value); }
        }

        public bool IsMuted
        {
            get => muted;
            set { muted = value; engine?.SetMuted(value); }
        }

        public double SpeedRatio
        {
            get => rate;
            set
            {
                rate = value;
                // Set the default too, so the rate survives whatever resets the current one.
                if (engine != null) { engine.SetDefaultPlaybackRate(value); engine.SetPlaybackRate(value); }
            }
        }

        /// <summary>
        /// Any previous engine is torn down first, so its queued events fail the generation check
        /// in EventNotify.
        /// </summary>
        public void Open(string path)
        {
            Stop();
            try
            {
                // The factories are created once per process and shared by every VideoEngine;
                // Start runs before them.
                if (factory == null)
                {
                    Start();
                    factory = (IMFMediaEngineClassFactory)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("B44392DA-499B-446b-A4CB-005FEAD0E6D5")));
                    wicFactory = (IWICImagingFactory)Activator.CreateInstance(
                        Type.GetTypeFromCLSID(new Guid("cacaf262-9370-4615-a13b-9f5539da4c0a")));
                }
                MFCreateAttributes(out IMFAttributes a, 2);
                // The engine calls back into this object through IMFMediaEngineNotify, so the
                // callback must be set before CreateInstance.
                a.SetUnknown(ref CallbackKey, this);
                a.SetUINT32(ref OutputFormatKey, 87);      // DXGI_FORMAT_B8G8R8A8_UNORM
                int hr = factory.CreateInstance(0, a, out IMFMediaEngine e);
                Release(a);
                // A failed start goes through Fail, which raises MediaFailed and leaves IsOpen
                // false.
                if (hr < 0) { Fail("Couldn't start the Windows video engine (error 0x" + hr.ToString("X8") + ")."); return; }
                engine = e;
                // Draw when WPF is about to compose a frame, i.e. exactly in beat with the display.
                // Stop unhooks it again, so the static event never holds a closed engine.
                CompositionTarget.Rendering += render;
                // Settings chosen before a file was open are replayed onto the new engine.
                engine.SetVolume(volume);
                engine.SetMuted(muted);
                engine.SetDefaultPlaybackRate(rate);
                engine.SetSource(path);            // Windows' own media infrastructure opens the file
            }
            catch (Exception e) { Fail("Couldn't start the Windows video engine: " + e.Message); }
        }

        public void Play() => engine?.Play();
        public void Pause() => engine?.Pause();

        public void FrameStep(bool forward)
        {
            if (engine == null) return;
            engine.Pause();
            // Only forward steps use the decoder; if that call fails, the fixed-step fallback
            // below runs instead.
            if (forward && engine is IMFMediaEngineEx ex && ex.FrameStep(true) >= 0) return;
            // At 30 fps one step is 0.0333 s; on files at other rates this lands between frames.
            Position += (forward ? 1 : -1) / 30.0;     // no decoder step-back: move by a 30 fps frame
        }

        public void Stop()
        {
            // Bumping gen before shutdown makes every callback already queued for this engine a
            // no-op.
            gen++;
            if (engine != null)
            {
                CompositionTarget.Rendering -= render;
                // Shutdown errors are ignored so the release and reset below always run.
                try { engine.Shutdown(); } catch { }
                Release(engine);
                engine = null;
            }
            NaturalVideoWidth = NaturalVideoHeight = 0;
            View.Source = null;
            frame = null;
        }

        public int EventNotify(int evt, IntPtr p1, int p2)
        {
            // Called on an engine thread; the work is marshalled to the UI thread, carrying the
            // generation current at call time.
            int g = gen; long code = p1.ToInt64();     // p1 is a pointer on 32-bit, code on 64-bit
            // The engine may have been stopped or replaced between posting and running; the check
            // skips stale events.
            ui.BeginInvoke((Action)(() => { if (g == gen && engine != null) OnEvent(evt, code, p2); }));
            return 0;
        }

        private void OnEvent(int evt, long p1, int p2)
        {
            switch (evt)
            {
                case EventLoadedMetadata:
                    // Sizes stay 0 for audio-only files, which keeps Render from drawing anything.
                    if (engine.GetNativeVideoSize(out int w, out int h) >= 0 && w > 0 && h > 0)
                    {
                        // X8R8G8B8 output has no aspect ratio of its own: widen to the real ratio
                        if (engine.GetVideoAspectRatio(out int ax, out int ay) >= 0 && ax > 0 && ay > 0)
                            w = (int)Math.Round((double)h * ax / ay);
                        NaturalVideoWidth = w; NaturalVideoHeight = h;
                    }
                    // A rate set before metadata loads does not take effect, so it is applied
                    // again here.
                    engine.SetPlaybackRate(rate);      // restate it: it only takes once there's media
                    MediaOpened?.Invoke();
                    break;
                case EventEnded:
                    MediaEnded?.Invoke();
                    break;
                case EventError:
                    // p1 holds the engine's error code; p2 holds the HRESULT shown in hex.
                    Fail((p1 == ErrSrcNotSupported ? "Windows can't open this video's format."
                        : p1 == ErrDecode ? "Windows couldn't decode this video."
                        : p1 == ErrEncrypted ? "This video is copy-protected."
                        : "This video couldn't be played.")
                        + " (error 0x" + p2.ToString("X8") + ")");
                    break;
            }
        }

        /// <summary>
        /// Stop runs before the event so handlers see a closed engine and can call Open again.
        /// </summary>
        private void Fail(string msg) { Stop(); MediaFailed?.Invoke(msg); }

        // Once per frame: ask the engine if anything changed, copy it into the buffer.
        private void Render()
        {
            if (engine == null || NaturalVideoWidth == 0) return;
            // A non-zero return (S_FALSE) means no new frame since the last tick; nothing is
            // copied.
            if (engine.OnVideoStreamTick(out _) != 0) return;       // nothing new since last time

            // The long side is capped at 2560 px; example: 3840x2160 gives s = 2/3 and 2560x1440.
            double s = Math.Min(1.0, 2560.0 / Math.Max(NaturalVideoWidth, NaturalVideoHeight));
            // At least 2x2 so a tiny video never yields a zero-size bitmap.
            int tw = Math.Max(2, (int)(NaturalVideoWidth * s)), th = Math.Max(2, (int)(NaturalVideoHeight * s));
            // The buffers are rebuilt only when the target size changes, not every frame.
            if (frame == null || tw != frameW || th != frameH)
            {
                Release(wic); wic = null;
                if (wicFactory.CreateBitmap(tw, th, ref Pbgra32,
                    2, out wic) < 0) return;            // 2: cache on load
                // Bgr32 shares the 4-byte layout of the WIC bitmap, so rows copy straight across
                // with the same stride.
                frame = new WriteableBitmap(tw, th, 96, 96, PixelFormats.Bgr32, null);
                frameW = tw; frameH = th;
                View.Source = frame;
            }
            var dest = new RECT { right = tw, bottom = th };
            var black = new MFARGB { A = 255 };
            // Letterbox areas are filled opaque black; a failed transfer keeps the previous frame
            // on screen.
            if (engine.TransferVideoFrame(wic, IntPtr.Zero, ref dest, ref black) < 0) return;

            // The back buffer may only be written while locked; the dirty rect makes WPF upload
            // it.
            frame.Lock();
            wic.CopyPixels(IntPtr.Zero, frame.BackBufferStride,
                frame.BackBufferStride * th, frame.BackBuffer);
            frame.AddDirtyRect(new Int32Rect(0, 0, tw, th));
            frame.Unlock();
        }
    }
}
