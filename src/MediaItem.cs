/*
 * Turns file paths into library entries with a kind, a display name and a last-write time,
 * skipping paths MainWindow.KindOf doesn't classify; NaturalComparer orders names with Windows'
 * number-aware comparison.
 */
using System;
using System.IO;

namespace Shimmer
{
    internal enum Kind { Video, Photo }

    /// <summary>One file in the library: its path, its name, and how it's shown.</summary>
    internal class MediaItem
    {
        public string Path, Name;
        public Kind Kind;
        public DateTime Modified;

        public static MediaItem From(string path)
        {
            var kind = MainWindow.KindOf(path);
            if (kind == null) return null;
            DateTime mod;
            // An unreadable timestamp becomes DateTime.MinValue rather than dropping the file.
            try { mod = File.GetLastWriteTime(path); } catch { mod = DateTime.MinValue; }
            return new MediaItem { Path = path, Name = System.IO.Path.GetFileNameWithoutExtension(path), Kind = kind.Value, Modified = mod };
        }
    }

    /// <summary>One subtitle cue.</summary>
    internal class Sub { public double S, E; public string T; }

    internal class NaturalComparer : System.Collections.Generic.IComparer<string>
    {
        public int Compare(string a, string b) => Native.StrCmpLogicalW(a, b);
    }
}
