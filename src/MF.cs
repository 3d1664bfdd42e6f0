/*
 * Declares the Media Foundation and WIC interop that the rest of the program uses. It holds the
 * attribute-key and format GUIDs, the P/Invoke entry points in mfplat.dll and mfreadwrite.dll, the
 * COM interface declarations and the structs they exchange. Start must run before the other
 * platform calls, and only its first call reaches MFStartup. The Set/Get helpers wrap
 * IMFAttributes so callers can pass GUID keys by value and can pack two 32-bit halves into one
 * 64-bit attribute. Release hands COM objects obtained through these interfaces back through
 * Marshal.ReleaseComObject.
 */
using System;
using System.Runtime.InteropServices;

namespace Shimmer
{
    public static class MF
    {
        /// <summary>
        /// Key GUIDs for the major type and subtype of a media type; NewType sets both on a fresh
        /// type.
        /// </summary>
        public static readonly Guid MajorType = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid SubType = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        /// <summary>
        /// Format values stored under the MajorType and SubType keys, for example through NewType.
        /// </summary>
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid AAC = new Guid("00001610-0000-0010-8000-00AA00389B71");

        /// <summary>
        /// Attribute keys for media types and reader settings. Static readonly fields can't be
        /// passed by ref, so the Set/Get helpers take each key by value and pass their local copy
        /// instead.
        /// </summary>
        public static readonly Guid FrameSize = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid FrameRate = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid PixelAspect = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid Interlace = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid Bitrate = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly Guid DefaultStride = new Guid("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
        public static readonly Guid Channels = new Guid("37e48bf5-645e-4c5b-89de-ada9e29b696a");
        public static readonly Guid SampleRate = new Guid("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
        public static readonly Guid BitsPerSample = new Guid("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
        public static readonly Guid BlockAlign = new Guid("322de230-9eeb-43bd-ab7a-ff412251541d");
        public static readonly Guid AvgBytes = new Guid("1aab75c8-cfef-451c-ab95-ac034b8e1731");
        public static readonly Guid ReaderVideoProcessing = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
        public static readonly Guid HwTransforms = new Guid("a634a91c-822b-41b9-a494-4de4643612b0");
        public static readonly Guid DisableThrottling = new Guid("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
        public static readonly Guid PdDuration = new Guid("6c990d33-bb8e-477a-8598-0d5d96fcd88a");

        /// <summary>
        /// Unlike the readonly keys above, these three can be reassigned at run time, and code
        /// reading them gets whatever value was last stored.
        /// </summary>
        public static Guid CallbackKey = new Guid("c60381b8-83a4-41f8-a3d0-de05076849a9");
        public static Guid OutputFormatKey = new Guid("5066893c-8cf9-42bc-8b8a-472212e52726");
        public static Guid Pbgra32 = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc910");

        /// <summary>
        /// Read and written only inside Start's lock; once true, later Start calls skip MFStartup.
        /// </summary>
        static bool started;

        /// <summary>
        /// ExactSpelling binds to these exact export names without trying A- or W-suffixed
        /// variants. Each function returns an HRESULT, which is negative on failure.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)] static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateAttributes(out IMFAttributes attr, int size);
        /// <summary>
        /// The native function produces a media type object whose interface begins with the
        /// IMFAttributes methods, so typing it as IMFAttributes lets the attribute helpers work on
        /// it directly.
        /// </summary>
        [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateMediaType(out IMFAttributes type);
        [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateSample(out IMFSample sample);
        [DllImport("mfplat.dll", ExactSpelling = true)] public static extern int MFCreateMemoryBuffer(int max, out IMFMediaBuffer buf);
        /// <summary>
        /// CharSet.Unicode marshals the url as a UTF-16 string for these wide-character exports.
        /// </summary>
        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int MFCreateSourceReaderFromURL(string url, IMFAttributes attr, out IMFSourceReader reader);
        [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int MFCreateSinkWriterFromURL(string url, IntPtr byteStream, IMFAttributes attr, out IMFSinkWriter writer);

        public static void Start()
        {
            // Locking on typeof(MF) serializes concurrent first calls, so the check and the set of
            // started can't let two threads both reach MFStartup.
            lock (typeof(MF))
            {
                if (!started)
                {
                    MFStartup(65536 * 2 + 112, 0);
                    started = true;
                }
            }
        }

        /// <summary>
        /// Stores v's bits as the attribute's unsigned 32-bit value, so a negative int reads back
        /// natively as a large unsigned number.
        /// </summary>
        public static void Set32(IMFAttributes a, Guid k, int v) { a.SetUINT32(ref k, v); }
        /// <summary>
        /// Puts hi in the upper 32 bits and lo in the lower 32 bits. The (uint) cast keeps a
        /// negative lo from sign-extending over hi. Example: hi 1920 and lo 1080 store 1920 * 2^32
        /// + 1080; with lo -1 the low word becomes 0xFFFFFFFF and hi is kept.
        /// </summary>
        public static void Set64(IMFAttributes a, Guid k, int hi, int lo) { a.SetUINT64(ref k, ((long)hi << 32) | (uint)lo); }
        public static void SetGuid(IMFAttributes a, Guid k, Guid v) { a.SetGUID(ref k, ref v); }
        /// <summary>
        /// A negative HRESULT, as when the key is absent, yields def instead of v, so Get32(t,
        /// Channels, 2) returns 2 for a type without that key.
        /// </summary>
        public static int Get32(IMFAttributes a, Guid k, int def) { int v; if (a.GetUINT32(ref k, out v) < 0) return def; return v; }
        /// <summary>
        /// Splits the stored value back into the halves Set64 packed, so hi 1920 and lo 1080
        /// round-trip. hi and lo are written even when the read fails, so only the bool result
        /// tells whether the read succeeded.
        /// </summary>
        public static bool Get64(IMFAttributes a, Guid k, out int hi, out int lo)
        {
            long v; bool ok = a.GetUINT64(ref k, out v) >= 0; hi = (int)(v >> 32); lo = (int)(v & 0xFFFFFFFF); return ok;
        }
        public static IMFAttributes NewType(Guid major, Guid sub)
        {
            // Creates an empty media type, then stores major under MajorType and sub under
            // SubType; all other keys stay unset.
            IMFAttributes t; MFCreateMediaType(out t); SetGuid(t, MajorType, major); SetGuid(t, SubType, sub); return t;
        }

        /// <summary>
        /// Skips null and objects that are not COM wrappers, so it can be called on any field
        /// during cleanup. For a wrapper it decrements the runtime callable wrapper's reference
        /// count.
        /// </summary>
        public static void Release(object o) { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }

        /// <summary>
        /// Sequential layout keeps the bytes in B, G, R, A order in memory; TransferVideoFrame
        /// takes this struct by ref as the border colour.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MFARGB { public byte B, G, R, A; }

        /// <summary>
        /// Four ints in left, top, right, bottom order; TransferVideoFrame takes this struct by ref
        /// as the destination rectangle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int left, top, right, bottom; }

        /// <summary>
        /// An IUnknown-based interop interface binds its methods by slot position, so members
        /// follow the native method order. The parameterless void entries only keep that order so
        /// the typed methods after them land on the right slots. PreserveSig methods return the
        /// HRESULT as an int instead of throwing.
        /// </summary>
        [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFAttributes
        {
            void GetItem();
            void GetItemType();
            void CompareItem();
            void Compare();
            [PreserveSig] int GetUINT32([In] ref Guid key, out int v);
            [PreserveSig] int GetUINT64([In] ref Guid key, out long v);
            void GetDouble();
            [PreserveSig] int GetGUID([In] ref Guid key, out Guid v);
            void GetStringLength();
            void GetString();
            void GetAllocatedString();
            void GetBlobSize();
            void GetBlob();
            void GetAllocatedBlob();
            void GetUnknown();
            void SetItem();
            void DeleteItem();
            void DeleteAllItems();
            [PreserveSig] int SetUINT32([In] ref Guid key, int v);
            [PreserveSig] int SetUINT64([In] ref Guid key, long v);
            void SetDouble();
            [PreserveSig] int SetGUID([In] ref Guid key, [In] ref Guid v);
            void SetString();
            void SetBlob();
            [PreserveSig] int SetUnknown([In] ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object unk);
        }

        [ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaBuffer
        {
            /// <summary>
            /// Returns a pointer to the buffer bytes plus the maximum and current lengths. Every
            /// successful Lock needs a matching Unlock, and SetCurrentLength marks how many bytes
            /// hold valid data after writing through the pointer.
            /// </summary>
            [PreserveSig] int Lock(out IntPtr buf, out int max, out int cur);
            [PreserveSig] int Unlock();
            [PreserveSig] int GetCurrentLength(out int len);
            [PreserveSig] int SetCurrentLength(int len);
        }

        [ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFSample
        {
            void a0(); void a1(); void a2(); void a3(); void a4(); void a5(); void a6(); void a7(); void a8(); void a9();
            void a10(); void a11(); void a12(); void a13(); void a14(); void a15(); void a16(); void a17(); void a18(); void a19();
            void a20(); void a21(); void a22(); void a23(); void a24(); void a25(); void a26(); void a27(); void a28(); void a29();
            /// <summary>
            /// These typed methods sit after the declarations above in slot order, so their
            /// position, not their names, decides which native method each call reaches. Sample
            /// times and durations are in 100-nanosecond units.
            /// </summary>
            void GetSampleFlags();
            void SetSampleFlags();
            [PreserveSig] int GetSampleTime(out long t);
            [PreserveSig] int SetSampleTime(long t);
            [PreserveSig] int GetSampleDuration(out long d);
            [PreserveSig] int SetSampleDuration(long d);
            void GetBufferCount();
            void GetBufferByIndex();
            [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buf);
            [PreserveSig] int AddBuffer(IMFMediaBuffer buf);
        }

        [ComImport, Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFSourceReader
        {
            void GetStreamSelection();
            [PreserveSig] int SetStreamSelection(int stream, [MarshalAs(UnmanagedType.Bool)] bool select);
            void GetNativeMediaType();
            [PreserveSig] int GetCurrentMediaType(int stream, out IMFAttributes type);
            [PreserveSig] int SetCurrentMediaType(int stream, IntPtr reserved, IMFAttributes type);
            [PreserveSig] int SetCurrentPosition([In] ref Guid format, [In] ref PropVariant pos);
            /// <summary>
            /// Fills in the actual stream index, the stream flags and a timestamp in 100-nanosecond
            /// units. The sample can come back null even when the HRESULT succeeds, such as at end
            /// of stream, so callers must check it.
            /// </summary>
            [PreserveSig] int ReadSample(int stream, int flags, out int actual, out int streamFlags, out long ts, out IMFSample sample);
            void Flush();
            void GetServiceForStream();
            [PreserveSig] int GetPresentationAttribute(int stream, [In] ref Guid key, out PropVariant v);
        }

        /// <summary>
        /// Calls go in this order: AddStream for each output type, SetInputMediaType for the format
        /// that will be fed in, BeginWriting, WriteSample for each sample with the index AddStream
        /// gave, and Finish to finalize the output.
        /// </summary>
        [ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFSinkWriter
        {
            [PreserveSig] int AddStream(IMFAttributes type, out int index);
            [PreserveSig] int SetInputMediaType(int index, IMFAttributes type, IMFAttributes encoding);
            [PreserveSig] int BeginWriting();
            [PreserveSig] int WriteSample(int index, IMFSample sample);
            void SendStreamTick();
            void PlaceMarker();
            void NotifyEndOfSegment();
            void Flush();
            [PreserveSig] int Finish();
        }

        [ComImport, Guid("98a1b0bb-03eb-4935-ae7c-93c1fa0e1c93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaEngine
        {
            void GetError();
            void SetErrorCode();
            void SetSourceElements();
            [PreserveSig] int SetSource([MarshalAs(UnmanagedType.BStr)] string url);
            void GetCurrentSource();
            void GetNetworkState();
            void GetPreload();
            void SetPreload();
            void GetBuffered();
            void Load();
            void CanPlayType();
            void GetReadyState();
            void IsSeeking();
            /// <summary>
            /// With PreserveSig and a double return, the native return value arrives directly in
            /// seconds rather than as an HRESULT.
            /// </summary>
            [PreserveSig] double GetCurrentTime();
            [PreserveSig] int SetCurrentTime(double t);
            void GetStartTime();
            [PreserveSig] double GetDuration();
            void IsPaused();
            void GetDefaultPlaybackRate();
            [PreserveSig] int SetDefaultPlaybackRate(double r);
            void GetPlaybackRate();
            [PreserveSig] int SetPlaybackRate(double r);
            void GetPlayed();
            void GetSeekable();
            void IsEnded();
            void GetAutoPlay();
            void SetAutoPlay();
            void GetLoop();
            void SetLoop();
            [PreserveSig] int Play();
            [PreserveSig] int Pause();
            void GetMuted();
            [PreserveSig] int SetMuted([MarshalAs(UnmanagedType.Bool)] bool muted);
            void GetVolume();
            [PreserveSig] int SetVolume(double v);
            void HasVideo();
            void HasAudio();
            [PreserveSig] int GetNativeVideoSize(out int cx, out int cy);
            [PreserveSig] int GetVideoAspectRatio(out int x, out int y);
            [PreserveSig] int Shutdown();
            /// <summary>
            /// Copies the current frame into dst within dstRect, and the border colour fills the
            /// uncovered area. OnVideoStreamTick returns S_OK only when a new frame is ready to
            /// transfer.
            /// </summary>
            [PreserveSig] int TransferVideoFrame([MarshalAs(UnmanagedType.IUnknown)] object dst, IntPtr src, ref RECT dstRect, ref MFARGB border);
            [PreserveSig] int OnVideoStreamTick(out long pts);
        }

        /// <summary>
        /// This interface is declared on its own rather than inheriting IMFMediaEngine, so the
        /// entries above occupy the inherited slots in order. FrameStep binds by its position after
        /// them.
        /// </summary>
        [ComImport, Guid("83015ead-b1e6-40d0-a98a-37145ffe1ad1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaEngineEx
        {
            void b0(); void b1(); void b2(); void b3(); void b4(); void b5(); void b6(); void b7(); void b8(); void b9();
            void b10(); void b11(); void b12(); void b13(); void b14(); void b15(); void b16(); void b17(); void b18(); void b19();
            void b20(); void b21(); void b22(); void b23(); void b24(); void b25(); void b26(); void b27(); void b28(); void b29();
            void b30(); void b31(); void b32(); void b33(); void b34(); void b35(); void b36(); void b37(); void b38(); void b39();
            void b40(); void b41();
            void SetSourceFromByteStream();
            void GetStatistics();
            void UpdateVideoStream();
            void GetBalance();
            void SetBalance();
            void IsPlaybackRateSupported();
            [PreserveSig] int FrameStep([MarshalAs(UnmanagedType.Bool)] bool forward);
        }

        /// <summary>
        /// A managed class implementing this can be handed to the engine, which calls EventNotify
        /// with an event code and two event-specific parameters. The returned int is the HRESULT
        /// passed back to native code.
        /// </summary>
        [ComImport, Guid("fee7c112-e776-42b5-9bbf-0048524e2bd5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaEngineNotify
        {
            [PreserveSig] int EventNotify(int evt, IntPtr param1, int param2);
        }

        /// <summary>
        /// Builds an engine from flags and an attribute store whose settings the engine reads at
        /// creation.
        /// </summary>
        [ComImport, Guid("4D645ACE-26AA-4688-9BE1-DF3516990B93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMFMediaEngineClassFactory
        {
            [PreserveSig] int CreateInstance(int flags, IMFAttributes attr, out IMFMediaEngine engine);
        }

        /// <summary>
        /// A zero rect pointer copies the whole bitmap; stride is bytes per row and size is the
        /// total bytes available in buffer. For a 4-byte-per-pixel format 1920 pixels wide, stride
        /// is 7680, and 1080 rows need 8,294,400 bytes.
        /// </summary>
        [ComImport, Guid("00000121-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IWICBitmap
        {
            void GetSize();
            void GetPixelFormat();
            void GetResolution();
            void CopyPalette();
            [PreserveSig] int CopyPixels(IntPtr rect, int stride, int size, IntPtr buffer);
        }

        /// <summary>
        /// CreateBitmap allocates a w-by-h bitmap in the pixel format named by the Guid, and
        /// cacheOption selects how WIC holds its memory.
        /// </summary>
        [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IWICImagingFactory
        {
            void CreateDecoderFromFilename();
            void CreateDecoderFromStream();
            void CreateDecoderFromFileHandle();
            void CreateComponentInfo();
            void CreateDecoder();
            void CreateEncoder();
            void CreatePalette();
            void CreateFormatConverter();
            void CreateBitmapScaler();
            void CreateBitmapClipper();
            void CreateBitmapFlipRotator();
            void CreateStream();
            void CreateColorContext();
            void CreateColorTransformer();
            [PreserveSig] int CreateBitmap(int w, int h, [In] ref Guid format, int cacheOption, out IWICBitmap bmp);
        }

        /// <summary>
        /// Sequential layout gives a 2-byte type tag, six reserved bytes, val at offset 8 and eight
        /// more bytes, 24 in total, so native code finds the value at the expected offset. vt says
        /// how val is to be read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PropVariant
        {
            public ushort vt;
            ushort r1, r2, r3;
            public long val;
            long pad;
        }
    }
}
