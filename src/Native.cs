using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Shimmer
{
    /// <summary>The few Windows calls the app makes outside Media Foundation.</summary>
    internal static class Native
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern int StrCmpLogicalW(string a, string b);

        [DllImport("dwmapi.dll", ExactSpelling = true)]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, [In] ref Guid iid, out IShellItemImageFactory item);

        [DllImport("gdi32.dll", ExactSpelling = true)]
        static extern bool DeleteObject(IntPtr handle);

        [StructLayout(LayoutKind.Sequential)]
        struct SIZE { public int cx, cy; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IShellItemImageFactory
        {
            [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr bitmap);
        }

        /// <summary>
        /// Thumbnail only (no icon in its place), so a file the shell can't picture keeps the
        /// tile's own glyph.
        /// </summary>
        private const int ThumbnailOnly = 0x8;

        /// <summary>
        /// The shell's cached thumbnail of a file, frozen so the thumbnail thread can hand it to
        /// the UI thread; null when the shell has none.
        /// </summary>
        public static BitmapSource ShellThumb(string path, int size)
        {
            Guid iid = typeof(IShellItemImageFactory).GUID;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out IShellItemImageFactory f) < 0 || f == null) return null;
            IntPtr h = IntPtr.Zero;
            try
            {
                if (f.GetImage(new SIZE { cx = size, cy = size }, ThumbnailOnly, out h) < 0 || h == IntPtr.Zero) return null;
                BitmapSource b = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                b.Freeze();
                return b;
            }
            catch { return null; }
            finally
            {
                // The HBITMAP belongs to us once GetImage returns; the BitmapSource holds its own copy.
                if (h != IntPtr.Zero) DeleteObject(h);
                Marshal.ReleaseComObject(f);
            }
        }
    }
}
