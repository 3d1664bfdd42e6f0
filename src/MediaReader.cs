/*
 * Media Foundation decoding and encoding for whole-file jobs. MediaReader selects only the
 * requested streams, negotiates packed BGRA video and 16-bit PCM audio, and hands them out one
 * sample at a time through Read. MediaWriter takes such buffers with timestamps, encodes them to
 * H.264 and AAC, and needs Finish for a complete file. MediaTools chains the two: SaveClip copies
 * a time range, ExtractSpeechWav downmixes and resamples to a 16 kHz WAV, and MakeReel renders
 * clips and photos through WPF into frames under a looping music track.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Shimmer
{
    using static MF;

    /// <summary>
    /// Plain media files, decoded to packed samples: one video stream (as 32-bit BGRA) and
    /// one audio stream (as 16-bit PCM) on two different timelines. Used by SaveClip (with a
    /// writer in front of it) and by the photo reel. All COM plumbing is in MF.cs.
    /// </summary>
    internal class MediaReader : IDisposable
    {
        /// <summary>
        /// Special source-reader indices: first video stream, first audio stream, all streams, and
        /// the media source itself. EndOfStream is the end-of-stream bit in ReadSample's flags.
        /// </summary>
        public const int FirstVideo = -4;
        public const int FirstAudio = -3;
        private const int AllStreams = -2;
        private const int MediaSource = -1;
        private const int EndOfStream = 2;

        private readonly IMFSourceReader r;
        /// <summary>
        /// Filled from the types the reader actually negotiated. Stride may be negative, and these
        /// stay zero for a stream that wasn't set up.
        /// </summary>
        public int Width, Height, Stride, Rate, Channels;
        public int FpsNum = 30, FpsDen = 1;
        public bool HasVideo, HasAudio;
        public double Duration;     // seconds

        /// <summary>
        /// A refused wantRate/wantChannels shape is retried in the file's own shape. Streams that
        /// can't be set up are deselected, so callers check HasVideo and HasAudio before reading.
        /// </summary>
        public MediaReader(string path, bool video, bool audio, int wantRate = 0, int wantChannels = 0)
        {
            Start();
            MFCreateAttributes(out IMFAttributes a, 1);
            Set32(a, ReaderVideoProcessing, 1);     // colour conversion and software deinterlacing
            int hr = MFCreateSourceReaderFromURL(path, a, out r);
            Release(a);
            if (hr < 0) throw new IOException("Windows can't open " + Path.GetFileName(path) + " (error 0x" + hr.ToString("X8") + ").");

            var dur = PdDuration;
            // Duration arrives in 100-ns units, so 1,234,000,000 becomes 123.4 s. If the query
            // fails, Duration stays 0.
            if (r.GetPresentationAttribute(MediaSource, ref dur, out PropVariant v) >= 0) Duration = v.val / 1e7;
            r.SetStreamSelection(AllStreams, false);        // start from nothing: take what's wanted

            if (video && r.SetStreamSelection(FirstVideo, true) >= 0) HasVideo = SetupVideo();
            // The retry passes 0, 0, which leaves rate and channels out of the type.
            if (audio && r.SetStreamSelection(FirstAudio, true) >= 0) HasAudio = SetupAudio(wantRate, wantChannels) || SetupAudio(0, 0);
            // Only streams with a negotiated type stay selected.
            if (!HasVideo) r.SetStreamSelection(FirstVideo, false);
            if (!HasAudio) r.SetStreamSelection(FirstAudio, false);
        }

        private bool SetupVideo()
        {
            IMFAttributes t = NewType(Video, RGB32);
            int hr = r.SetCurrentMediaType(FirstVideo, IntPtr.Zero, t);
            Release(t);
            if (hr < 0) return false;
            r.GetCurrentMediaType(FirstVideo, out IMFAttributes cur);
            Get64(cur, FrameSize, out Width, out Height);
            // A missing or non-positive frame rate keeps the 30/1 default.
            if (Get64(cur, FrameRate, out int num, out int den) && num > 0 && den > 0) { FpsNum = num; FpsDen = den; }
            // Without a DefaultStride attribute, rows are taken as tightly packed at Width * 4
            // bytes.
            Stride = Get32(cur, DefaultStride, Width * 4);
            Release(cur);
            return Width > 0 && Height > 0;
        }

        // Windows can't always deliver the asked-for shape: the caller falls back to the file's
        // own format, and Rate/Channels say what actually came back.
        private bool SetupAudio(int rate, int channels)
        {
            IMFAttributes t = NewType(Audio, PCM);
            Set32(t, BitsPerSample, 16);
            if (rate > 0 && channels > 0)
            {
                Set32(t, SampleRate, rate);
                Set32(t, MF.Channels, channels);
                // At 2 bytes per sample, 48000 Hz stereo gives a block align of 4 and 192,000
                // bytes/s.
                Set32(t, BlockAlign, channels * 2);
                Set32(t, AvgBytes, rate * channels * 2);
            }
            int hr = r.SetCurrentMediaType(FirstAudio, IntPtr.Zero, t);
            Release(t);
            if (hr < 0) return false;
            r.GetCurrentMediaType(FirstAudio, out IMFAttributes cur);
            Rate = Get32(cur, SampleRate, 0);
            Channels = Get32(cur, MF.Channels, 0);
            Release(cur);
            // An accepted type that reports no rate or channels still counts as failure, which
            // triggers the constructor's fallback.
            return Rate > 0 && Channels > 0;
        }

        public void Seek(double seconds)
        {
            // The empty GUID selects 100-ns time units, so 2.5 s becomes 25,000,000.
            var g = Guid.Empty; var v = new PropVariant { vt = 20, val = (long)(seconds * 1e7) };    // VT_I8
            r.SetCurrentPosition(ref g, ref v);
        }

        /// <summary>Next sample of one stream: the width*4*Height packed BGRA, or `length`
        /// bytes of 16-bit PCM. Returns false at the end of the stream.</summary>
        public bool Read(int stream, ref byte[] data, out int length, out double time)
        {
            length = 0; time = 0;
            IMFSample sample;
            long ts;
            do
            {
                // stop on a failed read or at the end of the stream
                if (r.ReadSample(stream, 0, out _, out int flags, out ts, out sample) < 0 || (flags & EndOfStream) != 0)
                { Release(sample); return false; }
            } while (sample == null);                 // (a stream gap: ask again)
            // A timestamp of 10,010,000 is 1.001 s.
            time = ts / 1e7;
            // One contiguous buffer means a single Lock covers the whole payload; n is its valid
            // length.
            sample.ConvertToContiguousBuffer(out IMFMediaBuffer b);
            b.Lock(out IntPtr p, out _, out int n);
            if (stream == FirstVideo)
            {
                // Pack away the destination's row padding. Negative stride means the reader is
                // handing the buffer over bottom-up.
                int row = Width * 4, src = Math.Abs(Stride);
                // The packed frame is Width*4*Height bytes whatever the stride: 1920x1080 gives
                // 7,680-byte rows and 8,294,400 bytes.
                length = row * Height;
                // The buffer is reused when it is big enough, which is why it's passed by ref. It
                // may be longer than length.
                if (data == null || data.Length < length) data = new byte[length];
                // With Stride -7680 and Height 1080, output row 0 comes from byte offset 1079 *
                // 7680.
                for (int y = 0; y < Height; y++)
                    Marshal.Copy(IntPtr.Add(p, (Stride < 0 ? Height - 1 - y : y) * src), data, y * row, row);
            }
            else
            {
                length = n;
                if (data == null || data.Length < length) data = new byte[length];
                Marshal.Copy(p, data, 0, length);
            }
            b.Unlock(); Release(b); Release(sample);
            return true;
        }

        public void Dispose() => Release(r);
    }

    /// <summary>An h.264 + AAC file; frames and samples go in, the file gets finalised at the end.</summary>
    internal class MediaWriter : IDisposable
    {
        private IMFSinkWriter w;
        /// <summary>
        /// Stream indices from AddStream. audio stays -1 without music or sound, which turns
        /// WriteAudio into a no-op.
        /// </summary>
        private readonly int video = -1, audio = -1;
        public readonly int Width, Height;

        public MediaWriter(string path, int width, int height, int fpsNum, int fpsDen, int audioRate, int audioChannels)
        {
            Start();
            // Sizes are rounded down to even numbers: 1281x721 becomes 1280x720, and every frame
            // is copied at that size.
            Width = width & ~1; Height = height & ~1;
            MFCreateAttributes(out IMFAttributes a, 2);
            Set32(a, HwTransforms, 1);      // let Windows use the hardware encoder
            Set32(a, DisableThrottling, 1); // we're handing over faster than real time by design
            Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, a, out w), "create the video file");
            Release(a);

            // A failure past this point lets go of the half-made file and the types, so a retry
            // can write to the same path.
            IMFAttributes enc = null, inp = null, aenc = null, ain = null;
            try
            {
                enc = NewType(Video, H264);
                // The bitrate grows with pixel count above a 2 Mbit/s floor. 1280x720 gives
                // 4,608,000; 640x360 would give 1,152,000 and is raised to 2,000,000.
                Set32(enc, Bitrate, Math.Max(2_000_000, Width * Height * 5));
                VideoBasics(enc, fpsNum, fpsDen);
                Check(w.AddStream(enc, out video), "set up the H.264 encoder");
                inp = NewType(Video, RGB32);      // we always hand over BGRA
                VideoBasics(inp, fpsNum, fpsDen);
                Set32(inp, DefaultStride, Width * 4);
                Check(w.SetInputMediaType(video, inp, null), "set up the H.264 encoder");

                if (audioRate > 0)
                {
                    aenc = NewType(Audio, AAC);
                    AudioBasics(aenc, audioRate, audioChannels);
                    Set32(aenc, AvgBytes, 24000);           // 192 kbit/s
                    Check(w.AddStream(aenc, out audio), "set up the AAC encoder");
                    ain = NewType(Audio, PCM);
                    AudioBasics(ain, audioRate, audioChannels);
                    Set32(ain, BlockAlign, audioChannels * 2);
                    Set32(ain, AvgBytes, audioRate * audioChannels * 2);
                    Check(w.SetInputMediaType(audio, ain, null), "set up the AAC encoder");
                }
                // BeginWriting comes after every AddStream and input type, since streams can't be
                // added once writing has started.
                Check(w.BeginWriting(), "start writing");
            }
            catch { Dispose(); throw; }
            finally { Release(enc); Release(inp); Release(aenc); Release(ain); }
        }

        private void VideoBasics(IMFAttributes t, int fpsNum, int fpsDen)
        {
            Set32(t, Interlace, 2);     // progressive
            Set64(t, FrameSize, Width, Height);
            Set64(t, FrameRate, fpsNum, fpsDen);
            Set64(t, PixelAspect, 1, 1);
        }

        private static void AudioBasics(IMFAttributes t, int rate, int channels)
        {
            Set32(t, BitsPerSample, 16);
            Set32(t, SampleRate, rate);
            Set32(t, Channels, channels);
        }

        /// <summary>
        /// A negative HRESULT becomes an IOException naming the step, with the code as eight hex
        /// digits.
        /// </summary>
        private static void Check(int hr, string what)
        { if (hr < 0) throw new IOException("Windows couldn't " + what + " (error 0x" + hr.ToString("X8") + ")."); }

        public void WriteVideo(byte[] bgrx, int srcStride, double time, double duration)
        {
            // Each output row takes Width*4 bytes from bgrx at y*srcStride, so padded sources are
            // packed on the way in.
            int row = Width * 4;
            Write(video, time, duration, row * Height, p =>
            {
                for (int y = 0; y < Height; y++) Marshal.Copy(bgrx, y * srcStride, IntPtr.Add(p, y * row), row);
            });
        }

        public void WriteAudio(byte[] pcm, int length, double time, double duration)
        {
            if (audio < 0 || length <= 0) return;
            Write(audio, time, duration, length, p => Marshal.Copy(pcm, 0, p, length));
        }

        /// <summary>
        /// Each call makes one sample: allocate length bytes, let fill copy into the locked buffer,
        /// and set the valid length. Time and duration are stamped in 100-ns units, so 1/30 s
        /// becomes 333,333.
        /// </summary>
        private void Write(int stream, double time, double duration, int length, Action<IntPtr> fill)
        {
            MFCreateMemoryBuffer(length, out IMFMediaBuffer mb);
            mb.Lock(out IntPtr p, out _, out _);
            fill(p);
            mb.Unlock(); mb.SetCurrentLength(length);
            MFCreateSample(out IMFSample s);
            s.AddBuffer(mb);
            s.SetSampleTime((long)(time * 1e7));
            s.SetSampleDuration((long)(duration * 1e7));
            int hr = w.WriteSample(stream, s);
            // The sample and buffer are released before the check, so a failed write doesn't leave
            // them behind.
            Release(s); Release(mb);
            Check(hr, "write the video");
        }

        public void Finish()
        {
            // If Finish fails, the exception leaves w set for Dispose to release.
            Check(w.Finish(), "finish the video file");
            Dispose();
        }

        /// <summary>Lets go of the file; before Finish, that leaves it incomplete.</summary>
        public void Dispose() { Release(w); w = null; }
    }

    internal static class MediaTools
    {
        /// <summary>
        /// Start is where a video clip begins reading and Length is how many seconds it fills.
        /// Rotation is used only for photos.
        /// </summary>
        public class ReelItem { public string Path; public bool IsVideo; public double Start, Length; public int Rotation; }

        /// <summary>start..end of the chosen streams, remuxed to h.264/AAC.</summary>
        public static void SaveClip(string src, double start, double end, string dst, Action<double> progress)
        {
            using var rd = new MediaReader(src, true, true, 48000, 2);
            if (!rd.HasVideo) throw new IOException("This file has no video track Windows can decode.");
            // Audio is kept only at 44.1 or 48 kHz, mono or stereo; otherwise the clip is written
            // silent.
            bool ok = rd.HasAudio && (rd.Rate == 44100 || rd.Rate == 48000) && (rd.Channels == 1 || rd.Channels == 2);
            using var mw = new MediaWriter(dst, rd.Width, rd.Height, rd.FpsNum, rd.FpsDen, ok ? rd.Rate : 0, rd.Channels);
            rd.Seek(start);
            byte[] vb = null, ab = null;
            int alen = 0; double at = 0;
            bool vok = rd.Read(MediaReader.FirstVideo, ref vb, out int vlen, out double vt);
            bool aok = ok && rd.Read(MediaReader.FirstAudio, ref ab, out alen, out at);
            // One frame's length: 1001/30000 gives about 0.0334 s.
            double frame = (double)rd.FpsDen / rd.FpsNum;
            while (vok || aok)      // interleave in presentation order so Windows can flush chunks as it goes
            {
                // Video goes first while its time is no later than the audio's, or once the audio
                // has run out. Ties go to video.
                if (vok && (!aok || vt <= at))
                {
                    // A frame past end closes only the video side; the loop runs until both sides
                    // are done.
                    if (vt > end) { vok = false; continue; }
                    // Half a frame of slack keeps a frame stamped at 9.99 s for a 10 s start at 30
                    // fps. Output times are shifted so that start becomes 0.
                    if (vt >= start - frame / 2) mw.WriteVideo(vb, rd.Width * 4, vt - start, frame);
                    // The 0.1 s floor keeps a zero-length range from dividing by zero.
                    progress((vt - start) / Math.Max(0.1, end - start));
                    vok = rd.Read(MediaReader.FirstVideo, ref vb, out vlen, out vt);
                }
                else
                {
                    if (at > end) { aok = false; continue; }       // ...but pull in everything before the end
                    // 4096 bytes of 48 kHz stereo last 4096 / 192000 ≈ 0.0213 s.
                    double dur = alen / (2.0 * rd.Channels * rd.Rate);
                    // A chunk beginning before start is dropped whole, not trimmed.
                    if (at >= start) mw.WriteAudio(ab, alen, at - start, dur);
                    aok = rd.Read(MediaReader.FirstAudio, ref ab, out alen, out at);
                }
            }
            mw.Finish();
        }

        /// <summary>Audio track → mono 16-bit 16 kHz WAV, for speech transcription.</summary>
        public static void ExtractSpeechWav(string src, string wav, Action<double> progress)
        {
            // The loop below averages down from whatever rate and channel count actually came
            // back.
            using var rd = new MediaReader(src, false, true, 16000, 1);
            if (!rd.HasAudio) throw new IOException("This video has no sound track.");
            using var wr = new BinaryWriter(File.Create(wav));
            // The header's sizes are only known once every sample is written, so 44 bytes are
            // reserved here.
            wr.Write(new byte[44]);     // header, filled in at the end
            byte[] buf = null;
            double inPos = 0;       // input frames read; averaged down to 16 kHz
            long written = 0;
            double sum = 0; int cnt = 0;
            while (rd.Read(MediaReader.FirstAudio, ref buf, out int len, out double time))
            {
                int frames = len / 2 / rd.Channels;
                for (int i = 0; i < frames; i++)
                {
                    int s = 0;
                    // Channels are averaged: stereo 1000 and 3000 gives 2000.
                    for (int c = 0; c < rd.Channels; c++) s += BitConverter.ToInt16(buf, (i * rd.Channels + c) * 2);
                    sum += (double)s / rd.Channels; cnt++;
                    // An output sample is written each time the input count passes the next
                    // multiple of Rate/16000, averaging everything since the last one. At 48 kHz
                    // every 3 frames become one; at 44.1 kHz groups of 3 and 2 alternate.
                    if (++inPos >= (written + 1) * rd.Rate / 16000.0)
                    { wr.Write((short)Math.Max(-32768, Math.Min(32767, sum / cnt))); sum = 0; cnt = 0; written++; }
                }
                if (rd.Duration > 0) progress(time / rd.Duration);
            }
            // The placeholder is overwritten with the real header: RIFF size 36 + data, a 16-byte
            // format block (PCM 1, one channel, 16000 Hz, 32000 bytes/s, block align 2, 16 bits)
            // and the data size written * 2.
            wr.Seek(0, SeekOrigin.Begin);
            int data = (int)(written * 2);
            wr.Write(0x46464952); wr.Write(36 + data); wr.Write(0x45564157); wr.Write(0x20746D66);
            wr.Write(16); wr.Write((short)1); wr.Write((short)1); wr.Write(16000); wr.Write(32000);
            wr.Write((short)2); wr.Write((short)16);
            wr.Write(0x61746164); wr.Write(data);
        }

        /// <summary>All the chosen clips and photos in one video file, with a track of music under it.</summary>
        public static void MakeReel(List<ReelItem> items, string music, string dst, Action<double> progress)
        {
            // total includes clips that are later skipped. It drives both progress and the music's
            // fade-out.
            double total = 0;
            foreach (var it in items) total += it.Length;
            MediaReader mus = null;
            if (music != null)                  // 44.1k or 48k stereo only; anything else just isn't used
            {
                mus = new MediaReader(music, false, true, 48000, 2);
                // Stereo is required because the fade loop and the chunk length treat every 4
                // bytes as one frame.
                if (!mus.HasAudio || (mus.Rate != 44100 && mus.Rate != 48000 || mus.Channels != 2)) { mus.Dispose(); mus = null; }
            }
            try
            {
                // With no music, a rate of 0 makes the writer video-only.
                using var mw = new MediaWriter(dst, 1280, 720, 30, 1, mus?.Rate ?? 0, 2);
                var img = new RenderTargetBitmap(1280, 720, 96, 96, PixelFormats.Pbgra32);
                var px = new byte[1280 * 720 * 4]; const int row = 1280 * 4;
                byte[] ab = null;
                // atime is music written and written is video written, both in seconds. outFrame
                // runs across all clips, so timestamps continue without gaps.
                double atime = 0, written = 0; int outFrame = 0;
                const double Len = 1.0 / 30;
                foreach (var clip in items)
                {
                    // A clip that fails to open is skipped rather than killing the others.
                    MediaReader v = null; BitmapSource text = null;
                    byte[] vb = null; double vt = -1;
                    if (clip.IsVideo)
                    {
                        try { v = new MediaReader(clip.Path, true, false); v.Seek(clip.Start); }
                        catch { v = null; }
                        if (v != null && !v.HasVideo) { v.Dispose(); v = null; }
                    }
                    else text = LoadPhoto(clip.Path, clip.Rotation);
                    if (v == null && text == null) continue;

                    // The newest decoded frame, repeated while the source hasn't reached the
                    // output time.
                    BitmapSource last = null;
                    // The clip's reader is released even when rendering or writing it fails.
                    try
                    {
                        for (double t = 0; t < clip.Length; t += Len)
                        {
                            if (v != null)
                            {
                                bool fresh = false;
                                // Reads until the source time reaches clip.Start + t, so 60 fps
                                // sources drop frames and 24 fps ones repeat some. At end of
                                // stream, vt is pinned to MaxValue and the last frame stays on
                                // screen.
                                while (vt < clip.Start + t) { if (!v.Read(MediaReader.FirstVideo, ref vb, out _, out vt)) { vt = double.MaxValue; break; } fresh = true; }
                                // The bitmap is rebuilt only when a new frame was read.
                                if (fresh && vb != null) last = BitmapSource.Create(v.Width, v.Height, 96, 96, PixelFormats.Bgr32, null, vb, v.Width * 4);
                            }
                            BitmapSource src = v != null ? last : text;
                            if (src == null) continue;

                            var d = new DrawingVisual();
                            using (var dc = d.RenderOpen())
                            {
                                dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, 1280, 720));
                                // Fades over 0.4 s at each end. For a 3 s clip, t = 0.2 gives 0.5,
                                // t = 1.5 clamps to 1 and t = 2.9 gives 0.25.
                                dc.PushOpacity(Math.Max(0.0, Math.Min(1, Math.Min(t / 0.4, (clip.Length - t) / 0.4))));
                                double k = v != null ? 1.0 : 1.0 + .08 * t / clip.Length;       // photos drift in as they play
                                // Scales to cover the frame and crops the overflow. A 1920x1440
                                // photo gets max(0.667, 0.5) = 0.667 and is drawn 1280x960, losing
                                // 120 px top and bottom.
                                double fit = Math.Max(1280.0 / src.PixelWidth, 720.0 / src.PixelHeight) * k;
                                double dw = src.PixelWidth * fit, dh = src.PixelHeight * fit;
                                dc.DrawImage(src, new Rect((1280 - dw) / 2, (720 - dh) / 2, dw, dh));
                                dc.Pop();
                            }
                            // The render target is cleared before each frame, then copied out in
                            // 5120-byte rows.
                            img.Clear(); img.Render(d); img.CopyPixels(px, row, 0);
                            mw.WriteVideo(px, row, outFrame * Len, Len); outFrame++;
                            written = outFrame * Len;

                            // Music is kept up to half a second ahead of the video, but never past
                            // total.
                            while (mus != null && atime < Math.Min(total, written + 0.5))
                            {
                                if (!mus.Read(MediaReader.FirstAudio, ref ab, out int len, out double t2))
                                {
                                    // Finished music loops from the start. If that read also
                                    // fails, the reel goes on without music.
                                    mus.Seek(0);
                                    if (!mus.Read(MediaReader.FirstAudio, ref ab, out len, out t2)) { mus.Dispose(); mus = null; break; }
                                }
                                // 7680 bytes at 48 kHz is 0.04 s.
                                double dur = len / (4.0 * mus.Rate);
                                for (int i = 0; i + 2 <= len; i += 2)   // fade in over the first second, out over the final two
                                {
                                    // i / 4 is the frame index, so both channels of a frame share
                                    // one time.
                                    double at = atime + (i / 4) / (double)mus.Rate;
                                    // At 0.25 s the gain is 0.25 and at total − 1 s it is 0.5.
                                    // Past total it goes negative and is clamped to 0 below.
                                    double gain = Math.Min(1, Math.Min(at / 1.0, (total - at) / 2.0));
                                    short s = (short)(BitConverter.ToInt16(ab, i) * Math.Max(0, gain));
                                    ab[i] = (byte)s; ab[i + 1] = (byte)(s >> 8);
                                }
                                // Stamped on the running atime rather than the file time, so
                                // looping never restarts the output clock.
                                mw.WriteAudio(ab, len, atime, dur);
                                atime += dur;
                            }
                            progress(written / total);
                        }
                    }
                    finally { if (v != null) v.Dispose(); }
                }
                mw.Finish();
            }
            finally
            {
                if (mus != null) mus.Dispose();
            }
        }

        /// <summary>Rotation baked in, decoded a little bigger than needed.</summary>
        public static BitmapSource LoadPhoto(string path, int rotation)
        {
            try
            {
                var b = new BitmapImage();
                // OnLoad reads the whole file during EndInit, so it isn't kept open. The decoded
                // width is 1920, with the height in proportion.
                b.BeginInit(); b.CacheOption = BitmapCacheOption.OnLoad; b.DecodePixelWidth = 1920;
                b.UriSource = new Uri(path); b.EndInit();
                BitmapSource s = b;
                if (rotation != 0) s = new TransformedBitmap(b, new RotateTransform(rotation));
                // Frozen so it can be shared across threads. Any failure returns null, which makes
                // MakeReel skip the clip.
                s.Freeze(); return s;
            }
            catch { return null; }
        }
    }
}
