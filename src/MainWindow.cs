/*
 * Builds a WPF media library and player window in code, with button styles looked up from
 * application resources. A sidebar lists views and folders, a tile grid is filled from a
 * background folder scan, and a player overlay shows videos through VideoEngine or photos through
 * a transformed Image. Clicking a tile builds a queue, and Load switches the player between video
 * and photo modes. A 200 ms timer keeps the seek bar, A-B loop and subtitles in step, or polls a
 * DLNA renderer while casting. Slow work such as scanning, thumbnails, reels, clips and
 * transcription runs on background threads and reports back through the dispatcher, each job under
 * its own status key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FormsBrowser = System.Windows.Forms.FolderBrowserDialog;
using FormsDialog = System.Windows.Forms.DialogResult;
using Microsoft.Win32;

namespace Shimmer
{
    // The whole app: a streaming-service style library on the left and a player on top.
    internal class MainWindow : Window
    {
        /// <summary>
        /// Shared brushes are built once through B, which freezes them; a frozen brush can be read
        /// from any thread and shared by many controls.
        /// </summary>
        static readonly SolidColorBrush Danger = B("#E5484D");
        static readonly SolidColorBrush Good = B("#30A46C");

        private const string Hint = "Drop videos, photos or folders anywhere. Press F1 in the player for shortcuts.";
        private const float BlurLimit = 0.7f; // how sharp a photo has to be to count as "in focus"
        private const string AllowHelp = "To let Shimmer save there, open Windows Security > Virus & threat protection > Ransomware protection > Allow an app through Controlled folder access, and add Shimmer.exe.";

        /// <summary>
        /// KindOf matches file extensions against these lists after lowercasing them, and
        /// OpenDialog turns them into its file filters. A file whose extension is in neither list
        /// is ignored by the scan, by open and by drop.
        /// </summary>
        static readonly string[] VideoExt = { ".mp4", ".m4v", ".mkv", ".mov", ".avi", ".wmv", ".webm",
            ".mpg", ".mpeg", ".m2ts", ".mts", ".ts", ".3gp", ".flv", ".asf", ".vob" };
        static readonly string[] PhotoExt = { ".jpg", ".jpeg", ".jpe", ".png", ".gif", ".bmp",
            ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif", ".jxr", ".wdp", ".ico", ".dng" };

        // Theme
        static readonly SolidColorBrush Bg = B("#121317");
        static readonly SolidColorBrush SideBg = B("#191B20");
        static readonly SolidColorBrush Card = B("#23262D");
        static readonly SolidColorBrush CardHover = B("#1E2128");
        static readonly SolidColorBrush Sel = B("#2A2E37");
        static readonly SolidColorBrush Fg = B("#EDEFF3");
        static readonly SolidColorBrush Dim = B("#8E95A1");
        static readonly SolidColorBrush Faint = B("#4A505C");
        static readonly SolidColorBrush Accent = B("#2E8BFF");
        const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
        /// <summary>
        /// TileW sets both the sidebar column width and the thumbnail width of library tiles;
        /// ThumbH is the thumbnail height.
        /// </summary>
        private const double TileW = 232, ThumbH = 130;
        private const int MaxTiles = 1000; // keeps the grid responsive in big libraries; search narrows it down

        /// <summary>
        /// Parses an inline XAML drawing laid out on a 64-unit canvas, and the Viewbox scales it to
        /// size pixels square, so one drawing serves any icon size. Each call builds a new element,
        /// which can be placed in a different parent.
        /// </summary>
        static FrameworkElement Logo(int size)
        {
            return (FrameworkElement)System.Windows.Markup.XamlReader.Parse(
                "<Viewbox xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                "Width='" + size + "' Height='" + size + "'>" +
                "<Canvas Width='64' Height='64'>" +
                // gradient squircle
                "<Rectangle Width='64' Height='64' RadiusX='15' RadiusY='15'><Rectangle.Fill>" +
                "<LinearGradientBrush StartPoint='0,0' EndPoint='1,1'>" +
                "<GradientStop Offset='0' Color='#22D3EE'/><GradientStop Offset='0.5' Color='#6366F1'/>" +
                "<GradientStop Offset='1' Color='#D946EF'/></LinearGradientBrush>" +
                "</Rectangle.Fill></Rectangle>" +
                // glossy highlight, like a toy marble
                "<Rectangle Width='64' Height='64' RadiusX='15' RadiusY='15'><Rectangle.Fill>" +
                "<RadialGradientBrush Center='0.3,0.2' GradientOrigin='0.3,0.2' RadiusX='0.8' RadiusY='0.8'>" +
                "<GradientStop Offset='0' Color='#59FFFFFF'/><GradientStop Offset='0.6' Color='#00FFFFFF'/>" +
                "</RadialGradientBrush></Rectangle.Fill></Rectangle>" +
                // play triangle
                "<Path Data='M24 21 L24 45 L44 33 Z' Fill='White' Stroke='White' StrokeThickness='7' " +
                "StrokeLineJoin='Round'/>" +
                // sparkle
                "<Path Data='M48 7 C48.9 13.2 50.8 15.1 57 16 C50.8 16.9 48.9 18.8 48 25 C47.1 18.8 45.2 16.9 " +
                "39 16 C45.2 15.1 47.1 13.2 48 7 Z' Fill='White'/>" +
                "<Path Data='M15 46 C15.4 48.7 16.3 49.6 19 50 C16.3 50.4 15.4 51.3 15 54 C14.6 51.3 13.7 50.4 " +
                "11 50 C13.7 49.6 14.6 48.7 15 46 Z' Fill='White' Opacity='0.85'/>" +
                "</Canvas></Viewbox>");
        }

        /// <summary>
        /// Per-photo analysis store (text, sharpness, hash, pixel size) used by search, cleanup and
        /// reel picking. It is created in the constructor once settingsFile is known, and Rescan
        /// feeds it each new photo list.
        /// </summary>
        private PhotoIndex index;
        private Button navCleanup;
        // Short actions kept at the top of the library, just left of the search box.
        // Deleting leads off, because it's the one that actually changes your files.
        private Button castBtn, miniBtn;
        private Button reelBtn, speechBtn, deleteBtn;
        private TextBlock statusText;
        /// <summary>
        /// The items of the last library view after search and sorting, including those past
        /// MaxTiles. The reel and speech actions work from this list, not from the tiles on screen.
        /// </summary>
        private List<MediaItem> shown = new List<MediaItem>();

        /// <summary>
        /// Maps a job key ("index", "reel", "speech", "clip") to its status text.
        /// </summary>
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();

        void SetStatus(string key, string text)
        {
            // Several jobs can run at once (an index rebuild plus a reel, say), so each reports under
            // its own key and the sidebar lists them instead of one clobbering the other.
            if (text == null) statuses.Remove(key);
            else statuses[key] = text;
            // Example: with "index" and "reel" both set, the sidebar shows two lines in the bright
            // brush; removing both brings back Hint in the dim brush.
            statusText.Text = statuses.Count == 0 ? Hint : string.Join("\n", statuses.Values);
            statusText.Foreground = statuses.Count == 0 ? Dim : Fg;
        }

        TextBlock abText;
        /// <summary>
        /// A-B loop points in seconds, with -1 meaning unset. The states run: both -1 (off), A set
        /// with B at -1 (waiting), then B greater than A (looping). OnTick and PollCast enforce the
        /// loop.
        /// </summary>
        double loopA = -1, loopB = -1;

        /// <summary>
        /// Paths chosen for deletion in the cleanup view, compared case-insensitively. ShowCleanup
        /// refills it, tiles toggle it and DeleteMarked works through it.
        /// </summary>
        readonly HashSet<string> marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        double pendingStart = -1; // seconds, set when a tile is clicked

        // ---------- DLNA casting ----------
        bool mini;
        /// <summary>
        /// ToggleMini saves these on entering the mini player and puts them back on leaving it.
        /// </summary>
        Rect normalBounds;
        WindowState normalState;
        Renderer cast;
        CastServer castServer;
        /// <summary>
        /// castPolling blocks a new position query while one is still out.
        /// </summary>
        bool castPolling;
        /// <summary>
        /// Counts timer ticks while casting, so PollCast queries the TV only on every fifth one.
        /// </summary>
        int castTicks;

        // ---------- Highlight reel ----------
        bool reelBusy;

        // ---------- Speech to text ----------
        private readonly Queue<MediaItem> speechQueue = new Queue<MediaItem>();
        /// <summary>
        /// Says that a worker owns the speech queue. QueueTranscripts and TranscribeLoop read and
        /// change it under the speechQueue lock, so exactly one of them decides whether a new
        /// worker starts.
        /// </summary>
        private bool transcribing;
        /// <summary>
        /// speechTotal counts the items queued in the current run and speechDone those handled,
        /// which gives the n/total shown in the status line. Failures are counted in speechFailed
        /// and also in speechDone. All three go back to zero when the worker stops.
        /// </summary>
        private int speechTotal, speechDone, speechFailed;
        /// <summary>
        /// Set once the user agrees to download the speech engine, so later requests in this
        /// session skip the prompt. It is not written to the settings file.
        /// </summary>
        private bool speechConsent;

        // ---------- settings ----------
        readonly string settingsFile;
        /// <summary>
        /// Library root folders in the order they were added, kept free of case-insensitive
        /// duplicates by AddFolder and LoadSettings. Rescan walks each one.
        /// </summary>
        readonly List<string> folders = new List<string>();
        /// <summary>
        /// Recently played paths, newest first. Load moves a reopened path to the front and caps
        /// the list at 60.
        /// </summary>
        readonly List<string> recent = new List<string>();
        /// <summary>
        /// Maps a video path to {position, duration} in seconds. SaveResume only keeps positions
        /// past 10 s and more than 15 s before the end. The entries drive the resume seek and the
        /// progress bars on tiles.
        /// </summary>
        readonly Dictionary<string, double[]> resume = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
        double volume = 0.7;
        bool sortByName;

        // ---------- library ----------
        List<MediaItem> library = new List<MediaItem>();
        /// <summary>
        /// Current view key: "Videos", "Photos", "Recent", "Cleanup", or "Folder|" followed by the
        /// folder path. ShowView, HighlightNav and UpdateDeleteBtn compare against these exact
        /// strings.
        /// </summary>
        string view = "Videos";
        Grid root;
        Button navVideos, navPhotos, navRecent, sortBtn;
        StackPanel folderList;
        /// <summary>
        /// The sidebar button for each folder path, rebuilt by RefreshFolders and used only to
        /// highlight the selected folder.
        /// </summary>
        readonly Dictionary<string, Button> folderBtns = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        TextBlock header, subHeader, emptyText, placeholder;
        TextBox search;
        WrapPanel tiles;
        ScrollViewer tileScroll;

        // ---------- thumbnails ----------
        readonly object jobLock = new object();
        /// <summary>
        /// Pending thumbnail requests as (target Image, file path), served first in, first out and
        /// guarded by jobLock. A view clears the list when it replaces its tiles, so requests for
        /// tiles no longer shown are dropped.
        /// </summary>
        readonly List<KeyValuePair<Image, string>> jobs = new List<KeyValuePair<Image, string>>();
        /// <summary>
        /// Wakes ThumbLoop when jobs are added. The loop checks the list again after every wake, so
        /// a Set that comes while it is busy is not lost.
        /// </summary>
        readonly AutoResetEvent jobSignal = new AutoResetEvent(false);
        /// <summary>
        /// Cache of decoded thumbnails by path, touched only on the UI thread. ThumbLoop empties it
        /// entirely once it holds more than 1500 entries, instead of removing single entries.
        /// </summary>
        readonly Dictionary<string, BitmapSource> thumbCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);

        // ---------- player ----------
        Grid player;
        Grid photoArea;
        VideoEngine media;
        Border photoHost, topBar, bottomBar, subtitleBox, toast;
        Image photo;
        ScaleTransform zoom;
        TranslateTransform pan;
        RotateTransform rot;
        TextBlock titleText, infoText, subtitleText, toastText, timeText, durText, speedText;
        Grid seekRow;
        StackPanel videoLeft, photoLeft, volPanel;
        Slider seek, vol;
        Button playBtn, slideBtn, muteBtn, ccBtn, repeatBtn, aspectBtn, fsBtn;
        DispatcherTimer tick, hideTimer, slideTimer, toastTimer;

        /// <summary>
        /// The items the player steps through, all of the opened item's kind; qIndex is the current
        /// position in it.
        /// </summary>
        List<MediaItem> queue = new List<MediaItem>();
        int qIndex = -1;
        /// <summary>
        /// Generation counter for photo loads. Each new load, and each switch away from a photo,
        /// increments it. A finished background decode applies its bitmap only if the value it
        /// captured still matches.
        /// </summary>
        int photoGen;
        MediaItem current;
        bool playing, seeking, fullscreen;
        bool repeatOne;
        bool subsOn = true;
        bool barsVisible = true;

        /// <summary>
        /// Playback rates for the speed button and the [ and ] keys; speedIdx 3 selects 1.0, normal
        /// speed.
        /// </summary>
        readonly double[] speeds = { 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0 };
        int speedIdx = 3;

        bool panning;
        WindowState prevState;
        Point lastMouse, panStart;
        double panX0, panY0;

        List<Sub> subs = new List<Sub>();

        // ---------- startup & search ----------

        void Ui(Action a)
        {
            // Queues the action on the UI thread and returns at once; background workers send
            // their UI changes through it.
            Dispatcher.BeginInvoke(a);
        }

        /// <summary>
        /// Returns a progress callback that clamps p to 0..1, turns it into a whole percent, and
        /// posts a status line only when that percent changes. For example, 0.421 and 0.428 both
        /// give 42, so only the first of the two posts.
        /// </summary>
        Action<double> Progress(string key, string prefix)
        {
            // Each callback returned gets its own last value, so separate jobs, or two steps of
            // one job, don't suppress each other's updates.
            int last = -1;
            return delegate (double p)
            {
                int pct = (int)(Math.Max(0, Math.Min(1, p)) * 100);
                if (pct == last) return;
                last = pct;
                Ui(delegate { SetStatus(key, prefix + pct + "%"); });
            };
        }

        // Runs work off the UI thread. Everything that touches a video goes through here, because
        // it can take a while and the whole library should stay responsive while it works.
        static void RunInBackground(Action a)
        {
            Thread t = new Thread(delegate () { a(); });
            // Background threads don't keep the process running once the app shuts down, so a job
            // still working at close is cut off.
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.SetApartmentState(ApartmentState.STA); // WIC wants this for decoding thumbnails
            t.Start();
        }

        static string SafeName(string s)
        {
            // Splitting on the invalid file name characters and joining the pieces drops those
            // characters. For example, "Trip: day 2?" becomes "Trip day 2".
            return string.Concat(s.Split(Path.GetInvalidFileNameChars()));
        }

        // Reel clips go to Videos and screenshots to Pictures, in a Shimmer subfolder of each.
        // Writing straight into those folders gets blocked by Windows' ransomware protection
        // (Defender's Controlled folder access), which silently breaks reels, clips and
        // screenshots. When that happens we fall back to a folder that's always writable and say
        // where everything went, instead of just failing.
        string OutputDir(Environment.SpecialFolder root)
        {
            // Checks that the folder is writable by creating and deleting an empty probe file,
            // because creating the folder can succeed while writing into it is refused. Any
            // exception moves the output to the fallback folder.
            string dir = Path.Combine(Environment.GetFolderPath(root), "Shimmer");
            try
            {
                Directory.CreateDirectory(dir);
                string probe = Path.Combine(dir, ".write-test");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return dir;
            }
            catch
            {
                // The fallback folder is under the user profile, with a Pictures subfolder for
                // MyPictures and a Videos subfolder for any other root. An exception here is not
                // caught and reaches the caller.
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Shimmer", root == Environment.SpecialFolder.MyPictures ? "Pictures" : "Videos");
                Directory.CreateDirectory(fallback);
                // Posted through the dispatcher rather than shown directly, so the notice also
                // works when this runs off the UI thread. It stays up for 10 seconds.
                Dispatcher.BeginInvoke(new Action(() => Toast("Windows blocked saving to " + Path.GetDirectoryName(dir) + ", so it went to "
                    + fallback + " instead. " + AllowHelp, 10)));
                return fallback;
            }
        }

        // The library panel's headline: the actions you reach for on purpose, grouped at the left
        // of the search box rather than hidden in a panel.
        UIElement BuildLibraryActions()
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Deleting leads, because it's the one that changes your files. Then the reel, then
            // making speech searchable; casting sits with the player controls instead.
            reelBtn = Pill("\uE734", "Highlight reel", "Make a short video from the best photos and clips in this view", MakeReel);
            // The lambda reads shown when the button is clicked, so the action works on the view
            // as it is at that moment.
            speechBtn = Pill("\uE720", "Make searchable", "Turn what's said in these videos into searchable text and subtitles", () => QueueTranscripts(shown));
            // The delete pill starts with empty text; UpdateDeleteBtn fills in the count and
            // controls whether it is visible.
            deleteBtn = Pill("\uE74D", "", "Moves the selected photos to the Recycle Bin, where you can restore them", DeleteMarked);
            deleteBtn.Background = Danger;
            row.Children.Add(deleteBtn);
            row.Children.Add(reelBtn);
            row.Children.Add(speechBtn);
            return row;
        }

        /// <summary>
        /// Reuses the nav button layout (glyph, then label), which lets SetPillText find the label
        /// as the second child of the content panel.
        /// </summary>
        static Button Pill(string glyph, string text, string tip, Action click)
        {
            Button b = NavBtn(glyph, text, click);
            b.Height = 36;
            b.Background = Card;
            b.Margin = new Thickness(0, 0, 8, 0);
            b.ToolTip = tip;
            return b;
        }

        /// <summary>
        /// Precondition: b was built by NavBtn or Pill; any other content makes these casts throw.
        /// </summary>
        static void SetPillText(Button b, string text)
        {
            ((TextBlock)((StackPanel)b.Content).Children[1]).Text = text;
        }

        // Reels and search only work over photos and videos, so those actions only show there.
        void UpdateActions(string v)
        {
            // Cleanup replaces the tile grid and has nothing to sort, so the reel and sort buttons
            // hide there.
            bool cleanup = v == "Cleanup";
            reelBtn.Visibility = cleanup ? Visibility.Collapsed : Visibility.Visible;
            // Speech shows only in Videos, Recent and folder views, the views that can hold
            // videos; Photos and Cleanup hide it.
            speechBtn.Visibility = v == "Videos" || v == "Recent" || v.StartsWith("Folder|")
                ? Visibility.Visible : Visibility.Collapsed;
            sortBtn.Visibility = cleanup ? Visibility.Collapsed : Visibility.Visible;
            if (!cleanup) tileScroll.Content = tiles; // cleanup swaps in its own layout
            UpdateDeleteBtn();
        }

        // Searching matches what's actually in the video, not just its file name.
        TextHit FindText(MediaItem x, string q)
        {
            // For a photo, looks up the text the photo index holds and returns a snippet around
            // the first case-insensitive match. It returns null when there is no index entry or no
            // match.
            if (x.Kind == Kind.Photo)
            {
                PhotoInfo info = index.Get(x.Path);
                int i = info == null ? -1 : info.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase);
                return i < 0 ? null : new TextHit { Snippet = Snip(info.Text, i, q.Length) };
            }
            // For a video, scans the saved transcript cues in order and returns the first one
            // containing q, with that cue's start time so the tile can jump there. It returns null
            // when there is no transcript.
            List<Sub> ss = Transcripts.Get(x.Path);
            if (ss == null) return null;
            foreach (Sub s in ss)
            {
                // A cue can span several lines; joining them with spaces lets a phrase split
                // across two lines still match.
                string t = s.T.Replace('\n', ' ');
                int i = t.IndexOf(q, StringComparison.OrdinalIgnoreCase);
                if (i >= 0) return new TextHit { Snippet = Snip(t, i, q.Length), Time = s.S };
            }
            return null;
        }

        /// <summary>
        /// Keeps up to 28 characters on each side of the match and marks a cut end with an
        /// ellipsis. Example: a match at 40 of length 5 in a 100-character text gives a = 12 and b
        /// = 73, so the result is "…", then characters 12 to 72 trimmed, then "…".
        /// </summary>
        static string Snip(string t, int i, int len)
        {
            int a = Math.Max(0, i - 28), b = Math.Min(t.Length, i + len + 28);
            return (a > 0 ? "…" : "") + t.Substring(a, b - a).Trim() + (b < t.Length ? "…" : "");
        }

        // ---------- cleanup ----------

        void ShowCleanup()
        {
            // Builds the cleanup view from scratch on each call. It gathers analyzed photos,
            // groups near-duplicates, lists the remaining blurry ones and pre-marks every set
            // member except the best-scoring one. DeleteMarked calls it again to redraw after
            // deleting.
            UpdateActions("Cleanup");
            header.Text = "Clean up photos";
            lock (jobLock) jobs.Clear(); // stop loading thumbnails for a view that's changing
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 20, 30) };
            tileScroll.Content = panel;
            tileScroll.ScrollToTop();

            // Only photos that have an index entry with Sharp of 0 or more take part; photos still
            // waiting for analysis appear on a later call.
            List<KeyValuePair<MediaItem, PhotoInfo>> photos = library.Where(x => x.Kind == Kind.Photo)
                .Select(x => new KeyValuePair<MediaItem, PhotoInfo>(x, index.Get(x.Path)))
                .Where(x => x.Value != null && x.Value.Sharp >= 0).ToList();
            int scanned = photos.Count;

            // Each photo's text becomes a set of lowercase words longer than two characters, split
            // on spaces and punctuation, for the text check below.
            List<HashSet<string>> words = photos.Select(x => new HashSet<string>(
                x.Value.Text.ToLowerInvariant().Split(" .,:;()[]|/\\-\"'".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)
                      .Where(w => w.Length > 2))).ToList();
            // When both photos have fewer than 8 words, text is ignored and the pair counts as the
            // same. Otherwise the shared words must be at least 85% of all distinct words.
            // Example: 20 words each with 19 shared gives a union of 21; 19 ≥ 17.85, so they
            // match.
            Func<int, int, bool> sameText = (i, j) =>
            {
                if (words[i].Count < 8 && words[j].Count < 8) return true;
                int inter = words[i].Count(w => words[j].Contains(w));
                return inter >= 0.85 * (words[i].Count + words[j].Count - inter);
            };

            // Merge photos into near-duplicate sets (union-find). Quick dHash gate first, then the
            // more careful gist comparison decides whether two visually-close photos really show the
            // same thing. OCR text rides along so menus/slides/documents still group together.
            int[] parent = Enumerable.Range(0, scanned).ToArray();
            // Finds a set's root with path halving: each visited node is pointed at its
            // grandparent, so later lookups get shorter.
            Func<int, int> root = i => { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; };
            for (int i = 0; i < scanned; i++)
            {
                ulong hi = photos[i].Value.Hash;
                // Photos whose Hash is 0 are skipped as either side of a pair, so they never join
                // a set.
                if (hi == 0) continue;
                for (int j = i + 1; j < scanned; j++)
                {
                    ulong hj = photos[j].Value.Hash;
                    if (hj == 0) continue;
                    // The gate keeps pairs at distance 3 or less. Pairs at 4 to 8 are kept only
                    // when their modified times are less than 30 minutes apart. Pairs above 8 are
                    // dropped.
                    int dist = PhotoIndex.Distance(hi, hj);
                    // Burst shots (same scene, two seconds apart) get a looser threshold.
                    if (dist > 3 && (dist > 8 || Math.Abs((photos[i].Key.Modified - photos[j].Key.Modified).TotalMinutes) >= 30)) continue;
                    // Joining the roots rather than the two photos merges whole sets, so A~B and
                    // B~C put A, B and C together even when A and C would not match directly.
                    if (sameText(i, j)) parent[root(i)] = root(j);
                }
            }

            // A set is all indices sharing a root, kept only with more than one member. Each set
            // is sorted best Score first, and sets are ordered largest first.
            List<List<KeyValuePair<MediaItem, PhotoInfo>>> groups = Enumerable.Range(0, scanned)
                .GroupBy(root)
                .Where(g => g.Count() > 1)
                .Select(g => g.Select(i => photos[i]).OrderByDescending(Score).ToList())
                .OrderByDescending(g => g.Count)
                .ToList();
            // The blurry list takes only photos outside every set whose Sharp is under BlurLimit,
            // blurriest first, so no photo appears in both sections.
            HashSet<string> grouped = new HashSet<string>(groups.SelectMany(g => g.Select(x => x.Key.Path)), StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<MediaItem, PhotoInfo>> blurry = photos
                .Where(x => !grouped.Contains(x.Key.Path) && x.Value.Sharp < BlurLimit)
                .OrderBy(x => x.Value.Sharp).ToList();

            // Pre-select the duplicates; the first shot of each set is kept by default.
            marked.Clear();
            foreach (List<KeyValuePair<MediaItem, PhotoInfo>> g in groups)
                foreach (KeyValuePair<MediaItem, PhotoInfo> x in g.Skip(1)) marked.Add(x.Key.Path);

            // While the index is still busy, the header and the empty text say more may appear,
            // because unanalyzed photos were left out above.
            subHeader.Text = string.Format("{0} sets of similar photos · {1} blurry{2}", groups.Count, blurry.Count,
                index.Busy ? " · still analyzing your photos, more may appear" : "");
            emptyText.Text = (groups.Count + blurry.Count == 0)
                ? (index.Busy ? "Still looking through your photos…" : "Nothing to clean up. Your photos look tidy!")
                : "";

            foreach (List<KeyValuePair<MediaItem, PhotoInfo>> g in groups)
            {
                TextBlock hdr = T(g.Count + " similar photos  ·  the sharpest is kept, the rest are selected",
                    13.5, Fg, FontWeights.SemiBold);
                hdr.Margin = new Thickness(0, 16, 0, 8);
                panel.Children.Add(hdr);
                WrapPanel row = new WrapPanel();
                // The first tile of each set has the best Score and gets the green frame and the
                // Best badge.
                for (int i = 0; i < g.Count; i++) row.Children.Add(CleanTile(g[i].Key, i == 0));
                panel.Children.Add(row);
            }
            if (blurry.Count > 0)
            {
                TextBlock hdr = T("Blurry photos  ·  click any you don't want", 13.5, Fg, FontWeights.SemiBold);
                hdr.Margin = new Thickness(0, 22, 0, 8);
                panel.Children.Add(hdr);
                WrapPanel row = new WrapPanel();
                // Only the 300 blurriest photos get tiles; the header count still covers the whole
                // list.
                foreach (KeyValuePair<MediaItem, PhotoInfo> x in blurry.Take(300)) row.Children.Add(CleanTile(x.Key, false));
                panel.Children.Add(row);
            }
            UpdateDeleteBtn();
        }

        // Higher is better: sharper and bigger usually wins. Used to pick which shot of a set survives.
        static double Score(KeyValuePair<MediaItem, PhotoInfo> x)
        {
            // Sharpness times the natural log of the pixel count, with a floor of 2. Example:
            // Sharp 0.9 at 4000 × 3000 gives ln(12,000,000) ≈ 16.3 and a score of about 14.7. The
            // same sharpness at 1000 × 750 gives 0.9 × 13.5 ≈ 12.2.
            return x.Value.Sharp * Math.Log(Math.Max(2, (double)x.Value.W * x.Value.H));
        }

        // A cleanup tile: click it to mark it for deletion, shown with a red border. Right-click to view it.
        FrameworkElement CleanTile(MediaItem it, bool best)
        {
            Grid outer = new Grid
            {
                Width = 170,
                Height = 120,
                Margin = new Thickness(0, 0, 10, 10),
                Cursor = Cursors.Hand,
                Background = Card,
                Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 170, 120), 8, 8),
                ToolTip = it.Name
            };
            Image img = new Image { Stretch = Stretch.UniformToFill };
            outer.Children.Add(img);
            Border frame = new Border { BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(8) };
            TextBlock label = T("", 11, Brushes.White, FontWeights.SemiBold);
            Border badge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 1),
                Child = label
            };
            outer.Children.Add(frame);
            outer.Children.Add(badge);
            // Marked takes priority over best. A marked tile gets the red frame, a Remove badge
            // and half opacity. An unmarked best tile gets green. Any other tile has no frame, and
            // its badge is Hidden, so it still takes up its space.
            Action refresh = delegate
            {
                bool m = marked.Contains(it.Path);
                frame.BorderBrush = m ? Danger : (best ? Good : Brushes.Transparent);
                badge.Background = m ? Danger : Good;
                label.Text = m ? "Remove" : "Best"; // only the best of a set gets the label
                badge.Visibility = m || best ? Visibility.Visible : Visibility.Hidden;
                img.Opacity = m ? 0.5 : 1;
            };
            refresh();
            outer.MouseLeftButtonUp += delegate
            {
                // HashSet.Add returns false when the path is already present, so one call both
                // adds it and detects the case where it has to be removed.
                if (!marked.Add(it.Path)) marked.Remove(it.Path);
                refresh();
                UpdateDeleteBtn();
            };
            ContextMenu cm = new ContextMenu();
            MenuItem view = new MenuItem { Header = "View" };
            view.Click += delegate { OpenAt(new List<MediaItem> { it }, it); };
            cm.Items.Add(view);
            outer.ContextMenu = cm;
            BitmapSource cached;
            // A cached thumbnail is used at once; otherwise the tile queues a job, and ThumbLoop
            // fills the Image in later.
            if (thumbCache.TryGetValue(it.Path, out cached)) img.Source = cached;
            else
            {
                lock (jobLock) jobs.Add(new KeyValuePair<Image, string>(img, it.Path));
                jobSignal.Set();
            }
            return outer;
        }

        void UpdateDeleteBtn()
        {
            // Returns early until the action row has been built.
            if (deleteBtn == null) return;
            // The button shows only in Cleanup with at least one photo marked, with a label such
            // as "Move 3 to Recycle Bin".
            deleteBtn.Visibility = (view == "Cleanup" && marked.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
            SetPillText(deleteBtn, "Move " + marked.Count + " to Recycle Bin");
        }

        void DeleteMarked()
        {
            // Sends each marked file to the Recycle Bin one at a time. A file that fails stays on
            // disk and in the library, and the number of failures decides whether the longer
            // warning toast appears.
            int done = 0;
            // Works through a copy of marked; ShowCleanup rebuilds the set itself at the end.
            foreach (string p in marked.ToList())
            {
                try
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(p, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                    // An item leaves the library and the index only after its move succeeds, so a
                    // file that failed stays visible in the view.
                    library.RemoveAll(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase));
                    index.Forget(p);
                    done++;
                }
                catch { }
            }
            // The index is saved once after the loop rather than after each file.
            index.Save();
            // Failures are the marked count minus the moved count. For example, 10 marked and 7
            // moved leaves 3, which adds AllowHelp and keeps the toast up for 12 seconds.
            int skipped = marked.Count - done;
            string msg = "Moved " + done + " photo" + (done == 1 ? "" : "s") + " to the Recycle Bin. You can restore them from there." + (skipped > 0 ? "\n" + skipped + " couldn't be moved, probably because Windows' ransomware protection blocked it. " + AllowHelp : "");
            Toast(msg, skipped > 0 ? 12 : 5);
            ShowCleanup();
        }

        // ---------- highlight reel ----------

        void MakeReel()
        {
            // Only one reel runs at a time; reelBusy is cleared on the UI thread when the worker
            // finishes or fails.
            if (reelBusy) { Toast("A highlight reel is already being made.", 2.5); return; }
            // Copies the current view now, so switching views while the menu is open doesn't
            // change what goes into the reel.
            List<MediaItem> src = shown.ToList();
            if (src.Count == 0) { Toast("Open a view with some photos or videos first.", 2.5); return; }
            // Asking "with music?" plainly gets a no even from people who'd say yes here, because they
            // don't have music files lying around and don't know a song to give. This menu makes the
            // option real: they can browse to a track, and there's always "just do it" right below.
            Menu(reelBtn,
                "Make a reel without music", (Action)(() => StartReel(src, null)),
                "Make a reel with music…", (Action)delegate
                {
                    OpenFileDialog dlg = new OpenFileDialog { Title = "Choose a song",
                        Filter = "Music|*.mp3;*.m4a;*.aac;*.wav;*.wma;*.flac|All files|*.*" };
                    if (dlg.ShowDialog(this) == true) StartReel(src, dlg.FileName);
                });
        }

        // A small menu under the button, for choosing between a couple of ways to do something.
        void Menu(FrameworkElement anchor, params object[] items)
        {
            // Two at a time: the label of a row, and what it does when chosen.
            ContextMenu m = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
            // Items come in label/action pairs. A pair whose second item isn't an Action becomes a
            // disabled row, which QueueTranscripts uses as a caption. An odd item left over at the
            // end is ignored.
            for (int i = 0; i + 1 < items.Length; i += 2)
            {
                Action act = items[i + 1] as Action;
                MenuItem it = new MenuItem { Header = items[i], IsEnabled = act != null };
                if (act != null) it.Click += delegate { act(); };
                m.Items.Add(it);
            }
            // The menu opens right away under the anchor; nothing runs until a row is clicked.
            m.IsOpen = true;
        }

        void StartReel(List<MediaItem> src, string music)
        {
            // The file name carries the local date and time down to the second, so reels made at
            // different times get different names.
            string dst = Path.Combine(OutputDir(Environment.SpecialFolder.MyVideos),
                "Highlights " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".mp4");
            reelBusy = true;
            SetStatus("reel", "Picking the best moments…");
            // The progress callback is created here on the UI thread and posts status updates back
            // through Ui while the worker runs.
            Action<double> progress = Progress("reel", "Making highlight reel ");

            RunInBackground(delegate
            {
                try
                {
                    // Picking items opens media files, so it runs on the worker too. An empty pick
                    // list becomes an exception that the catch below reports like any other
                    // failure.
                    List<MediaTools.ReelItem> picks = PickReel(src);
                    if (picks.Count == 0) throw new IOException("there's nothing usable in this view");
                    MediaTools.MakeReel(picks, music, dst, progress);
                    Ui(delegate
                    {
                        reelBusy = false;
                        SetStatus("reel", null);
                        Toast("Your highlight reel is ready. It's saved in " + Path.GetDirectoryName(dst) + ".", 5);
                        OpenPath(dst);
                    });
                }
                catch (Exception ex)
                {
                    // A failed or partly written output file is deleted before the error toast.
                    try { File.Delete(dst); } catch { }
                    Ui(delegate
                    {
                        reelBusy = false;
                        SetStatus("reel", null);
                        Toast("Couldn't make the reel: " + ex.Message, 6);
                    });
                }
            });
        }

        List<MediaTools.ReelItem> PickReel(List<MediaItem> src)
        {
            // Drop the blurry and the near-duplicates first.
            List<MediaItem> photos = new List<MediaItem>();
            // Hashes of the photos kept so far; a candidate within distance 10 of any of them is
            // skipped as a near-duplicate.
            List<ulong> sofar = new List<ulong>();
            // Candidates are ordered sharpest first, with unknown sharpness counted as 0, so of
            // two near-duplicates the sharper one is kept.
            foreach (MediaItem x in src.Where(x => x.Kind == Kind.Photo)
                .OrderByDescending(x => { PhotoInfo i = index.Get(x.Path); return i != null ? i.Sharp : 0f; }))
            {
                PhotoInfo info = index.Get(x.Path);
                // Photos with a known sharpness (0 or more) under BlurLimit are dropped; photos
                // with no index entry, or a negative sharpness, pass.
                if (info != null && info.Sharp >= 0 && info.Sharp < BlurLimit) continue;
                if (info != null && info.Hash != 0 && sofar.Any(h => PhotoIndex.Distance(h, info.Hash) <= 10)) continue;
                photos.Add(x);
                // Only photos that have index info add their hash to the comparison list.
                if (info != null) sofar.Add(info.Hash);
            }

            // Photos (2.8s each) and video snippets (up to 4s), put in date order.
            List<KeyValuePair<DateTime, MediaTools.ReelItem>> order = new List<KeyValuePair<DateTime, MediaTools.ReelItem>>();
            // Up to 16 photos, spread across their date order, each shown for 2.8 s and turned
            // upright through ExifRotation.
            foreach (MediaItem it in Spread(photos.OrderBy(x => x.Modified).ToList(), 16))
                order.Add(new KeyValuePair<DateTime, MediaTools.ReelItem>(it.Modified,
                    new MediaTools.ReelItem { Path = it.Path, Length = 2.8, Rotation = ExifRotation(it.Path) }));
            // Up to 6 videos, spread the same way. Each is opened to read its duration, and a
            // video that can't be opened, has no video stream or is shorter than a second is left
            // out.
            foreach (MediaItem it in Spread(src.Where(x => x.Kind == Kind.Video).OrderBy(x => x.Modified).ToList(), 6))
            {
                double dur;
                try { using (MediaReader r = new MediaReader(it.Path, true, false, 0, 0)) dur = r.HasVideo ? r.Duration : 0; }
                catch { continue; }
                if (dur < 1) continue;
                // The snippet is up to 4 s long, centred near 40% of the video and kept inside it.
                // Example: 60 s gives len 4 and start max(0, min(56, 22)) = 22. A 3 s video gives
                // len 3, and the start of -0.3 is clamped to 0.
                double len = Math.Min(4, dur);
                order.Add(new KeyValuePair<DateTime, MediaTools.ReelItem>(it.Modified,
                    new MediaTools.ReelItem { Path = it.Path, IsVideo = true, Length = len,
                        Start = Math.Max(0, Math.Min(dur - len, dur * 0.4 - len / 2)) }));
            }
            // Photos and clips are merged and sorted by modified time, so the reel runs in date
            // order.
            return order.OrderBy(x => x.Key).Select(x => x.Value).ToList();
        }

        // Keeps every item if there are few; otherwise spreads n evenly across the whole range.
        static List<T> Spread<T>(List<T> l, int n)
        {
            // Picks indices i × Count / n with integer division. Example: 40 items with n = 16
            // takes items 0, 2, 5, 7, 10, 12, 15, … and ends at 37.
            return l.Count <= n ? l :
                Enumerable.Range(0, n).Select(i => l[i * l.Count / n]).ToList();
        }

        // ---------- speech to text ----------

        void QueueTranscripts(List<MediaItem> items, FrameworkElement anchor = null)
        {
            // Keeps only videos that have no saved transcript and are not already waiting in
            // speechQueue.
            List<MediaItem> todo = items.Where(x => x.Kind == Kind.Video && Transcripts.Get(x.Path) == null).ToList();
            lock (speechQueue) todo = todo.Where(x => !speechQueue.Any(q => q.Path == x.Path)).ToList();
            // When nothing new is left, the toast says whether the list held videos at all.
            if (todo.Count == 0)
            {
                Toast(items.Any(x => x.Kind == Kind.Video) ? "These videos are already searchable." : "There are no videos here.", 2.5);
                return;
            }
            // Speech to text means running a whole-speech model over every minute of the file
            // (about 160 MB). Ask before downloading anything heavy, and tell them plainly that
            // nothing is uploaded because that worry stops people cold.
            if (!Whisper.Installed && !speechConsent)
            {
                // The first row has a null action, so Menu shows it as disabled explanatory text.
                Menu(anchor != null ? anchor : speechBtn,
                    "Speech to text runs on this PC (nothing is uploaded) using the free whisper.cpp engine.", null,
                    "Download it once (about 160 MB) and start", (Action)(() => { speechConsent = true; QueueTranscripts(items, anchor); }),
                    "Not now", (Action)(() => { }));
                return;
            }
            bool running;
            lock (speechQueue)
            {
                foreach (MediaItem x in todo) speechQueue.Enqueue(x);
                speechTotal += todo.Count;
                // This flag is read and set under the lock the worker holds when it finds the
                // queue empty and clears it, so either that worker picks these up or a new one
                // starts. While a worker runs, it also picks up items queued after it started.
                running = transcribing;
                transcribing = true;
            }
            // The toast goes up even when an existing worker will pick these items up.
            Toast(todo.Count == 1 ? "Generating subtitles from speech. This runs in the background."
                : "Making " + todo.Count + " videos searchable in the background. Progress shows in the sidebar.", 4);
            if (running) return; // the worker drains whatever's queued, including these
            // A worker is started only when none was running at the moment the items were queued.
            RunInBackground(TranscribeLoop);
        }

        void TranscribeLoop()
        {
            // Installs the speech engine first if it isn't there, with the install messages shown
            // under the "speech" status key.
            try
            {
                if (!Whisper.Installed) Whisper.Install(s => Ui(delegate { SetStatus("speech", s); }));
            }
            catch (Exception ex)
            {
                // Without the engine, transcription is impossible, so drop whatever was queued.
                lock (speechQueue) { speechQueue.Clear(); speechTotal = speechDone = 0; transcribing = false; }
                Ui(delegate { SetStatus("speech", null); Toast("Couldn't download the speech engine: " + ex.Message, 6); });
                return;
            }
            // Keeps only the most recent failure, which the final toast quotes as its example.
            string lastError = null;
            int failed, finished;
            for (; ; )
            {
                MediaItem it;
                int n, total;
                lock (speechQueue)
                {
                    // The loop ends only when it finds the queue empty under the lock, so items
                    // added mid-run are still processed. The counts are reset and the flag cleared
                    // under the same lock, so items queued after this start a new worker.
                    if (speechQueue.Count == 0)
                    {
                        // Copies the totals out before the reset, for the summary toast after the
                        // loop.
                        failed = speechFailed; finished = speechDone;
                        speechTotal = speechDone = speechFailed = 0;
                        transcribing = false;
                        break;
                    }
                    it = speechQueue.Dequeue();
                    // n is this item's 1-based number in the run; the third of five shows "Speech
                    // to text 3/5: " followed by the name.
                    n = speechDone + 1;
                    total = speechTotal;
                }
                string prefix = (total > 1 ? "Speech to text " + n + "/" + total + ": " : "Speech to text: ") + it.Name + " ";
                // Each item gets its own uniquely named temporary WAV, which the finally block
                // deletes whether or not the item succeeded.
                string wav = Path.Combine(Path.GetTempPath(), "shimmer-" + Guid.NewGuid().ToString("N") + ".wav");
                try
                {
                    // Each video takes two steps: extract the audio to the WAV, then transcribe it
                    // into the transcript file for its path. Each step reports its own progress.
                    MediaTools.ExtractSpeechWav(it.Path, wav, Progress("speech", prefix + "reading sound "));
                    Whisper.Transcribe(wav, Transcripts.FileFor(it.Path), Progress("speech", prefix));
                    Transcripts.Forget(it.Path); // re-read the caption for anything already on screen
                    Ui(delegate
                    {
                        // Only the video open in the player gets its subtitles reloaded and
                        // switched on; other finished videos show up through search.
                        if (current != null && current.Path == it.Path)
                        {
                            LoadSubs(it.Path);
                            subsOn = true;     // show them as soon as they exist
                            UpdateCc();
                            Toast(subs.Count > 0 ? "Subtitles ready" : "No speech was found in this video.", 3);
                        }
                    });
                }
                catch (Exception ex) { lastError = it.Name + ": " + ex.Message; speechFailed++; }
                finally { try { File.Delete(wav); } catch { } }
                // speechDone also counts failures, so n keeps advancing after an error.
                lock (speechQueue) speechDone++;
            }
            Ui(delegate
            {
                SetStatus("speech", null);
                // Example: 5 finished with 2 failed gives "3 videos done; 2 couldn't be
                // transcribed (for example name: message)". When every item failed, only the last
                // error is shown.
                if (failed == 0) Toast(finished > 1 ? "Done. Search now finds words spoken in your videos." : "Speech to text finished.", 4);
                else Toast(failed == finished ? "Couldn't transcribe " + lastError
                    : (finished - failed) + " videos done; " + failed + " couldn't be transcribed (for example " + lastError + ")", 7);
                if (player.Visibility != Visibility.Visible) ShowView(view); // so the badges appear
            });
        }

        // ---------- ab loop, screenshots & clips ----------

        void NextAB()
        {
            // Reads the position from the seek bar while casting, because the local player sits
            // paused then.
            if (current == null || current.Kind != Kind.Video) return;
            double p = cast != null ? seek.Value : media.Position;
            // The first press sets A and clears B.
            if (loopA < 0) { loopA = p; loopB = -1; Toast("A set at " + Fmt(p) + ". Press B again at the end point.", 3); }
            else if (loopB < 0)
            {
                // B must come more than 0.3 s after A; otherwise B stays unset and A is kept.
                if (p <= loopA + 0.3) { Toast("The end point has to be after " + Fmt(loopA) + ".", 2.5); return; }
                loopB = p;
                SetPos(loopA);
                Toast("Repeating " + Fmt(loopA) + " to " + Fmt(loopB) + "  ·  Ctrl+S saves it as a clip", 3);
            }
            else { ClearAB(); Toast("A-B repeat off", 1.2); }
            UpdateAB();
        }

        void ClearAB()
        {
            // Skips the label update while abText doesn't exist yet.
            loopA = loopB = -1;
            if (abText != null) UpdateAB();
        }

        void UpdateAB()
        {
            // Shows "A…" while waiting for B and "A-B" otherwise, in the accent colour whenever A
            // is set.
            abText.Text = loopA >= 0 && loopB < 0 ? "A…" : "A-B";
            abText.Foreground = loopA < 0 ? Dim : Accent;
        }

        void SaveScreenshot()
        {
            // Takes the frame the video engine shows right now and saves it as a PNG named after
            // the video and position. At 1:02:05 the name is "Trip 1.02.05.png", because colons
            // aren't allowed in file names.
            BitmapSource frame = media.CurrentFrame;
            if (current == null || frame == null) { Toast("Nothing to capture yet.", 2.5); return; }
            try
            {
                string outPath = Path.Combine(OutputDir(Environment.SpecialFolder.MyPictures),
                    SafeName(current.Name) + " " + Fmt(media.Position).Replace(':', '.') + ".png");
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(frame));
                using (FileStream fs = File.Create(outPath)) enc.Save(fs);
                Toast("Frame saved to Pictures\\Shimmer", 2);
            }
            catch (Exception ex) { Toast("Couldn't save the frame: " + ex.Message, 5); }
        }

        void SaveClip()
        {
            if (current == null || current.Kind != Kind.Video) return;
            // The negated comparison also rejects the unset states: with B at -1 it is never
            // greater than A.
            if (!(loopB > loopA))
            {
                Toast("First mark the clip: press B (or the A-B button) at the start, then again at the end.", 4);
                return;
            }
            string src = current.Path;
            // Copies the path and loop points now, so the clip stays the same if the user moves on
            // while it saves.
            double a = loopA, b = loopB;
            string outPath = Path.Combine(OutputDir(Environment.SpecialFolder.MyVideos),
                SafeName(current.Name) + " clip " + Fmt(a).Replace(':', '.') + "-" + Fmt(b).Replace(':', '.') + ".mp4");
            Action<double> progress = Progress("clip", "Saving clip ");
            Toast("Saving the clip in the background…", 2);

            RunInBackground(delegate
            {
                try
                {
                    MediaTools.SaveClip(src, a, b, outPath, progress);
                    Ui(delegate { SetStatus("clip", null); Toast("Clip saved to Videos\\Shimmer", 4); });
                }
                catch (Exception ex) { try { File.Delete(outPath); } catch { } Ui(delegate { SetStatus("clip", null); Toast("Couldn't save the clip: " + ex.Message, 6); }); }
            });
        }

        // ---------- player ----------

        void KeepFocus()
        {
            // Moves keyboard focus to the player grid when it is showing, otherwise to the window,
            // taking it away from controls such as the search box.
            if (player.Visibility == Visibility.Visible) player.Focus();
            else Focus();
        }

        void SetPos(double t)
        {
            // Sends the seek to the TV while casting and moves the local player otherwise. In both
            // cases the slider and time label change at once instead of waiting for the next tick
            // or poll.
            if (cast != null) CastCommand(r => Dlna.Seek(r, t));
            else media.Position = t;
            seek.Value = t;
            timeText.Text = Fmt(t);
        }

        // ---------- mini player & cast ----------

        void ToggleMini()
        {
            if (!mini)
            {
                // Entering needs something open. Fullscreen is left first, so the saved state is
                // the ordinary window.
                if (current == null) return;
                if (fullscreen) ToggleFullscreen();
                normalState = WindowState;
                // A maximized window is restored first, so the bounds read next are its normal
                // size and the explicit position and size below take effect.
                if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
                normalBounds = new Rect(Left, Top, Width, Height);
                MinWidth = 240;
                MinHeight = 135;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.CanResizeWithGrip;
                Topmost = true;

                double w = 480, h = 270;
                if (current.Kind == Kind.Video && media.NaturalVideoWidth > 0)
                    h = Math.Max(160, Math.Min(480, Math.Round(w * media.NaturalVideoHeight / media.NaturalVideoWidth)));
                Rect wa = SystemParameters.WorkArea;
                Width = w;
                Height = h;
                // Placed 16 px in from the bottom-right corner of the work area, which leaves out
                // the taskbar.
                Left = wa.Right - w - 16;
                Top = wa.Bottom - h - 16;
                mini = true;
            }
            else
            {
                mini = false;
                Topmost = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                MinWidth = 820;
                MinHeight = 520;
                Left = normalBounds.Left;
                Top = normalBounds.Top;
                Width = normalBounds.Width;
                Height = normalBounds.Height;
                WindowState = normalState;
            }
            // These rows, the info line and the cast button hide in the mini player and come back
            // on leaving it.
            Visibility ui = mini ? Visibility.Collapsed : Visibility.Visible;
            ((FrameworkElement)videoLeft.Parent).Visibility = ui;  // the speed/CC/screenshot row
            ((FrameworkElement)volPanel.Parent).Visibility = ui;   // the volume/fit/fullscreen row
            infoText.Visibility = castBtn.Visibility = ui;
            topBar.Padding = mini ? new Thickness(4, 2, 6, 18) : new Thickness(14, 12, 16, 46);
            bottomBar.Padding = mini ? new Thickness(10, 26, 10, 4) : new Thickness(22, 60, 22, 16);
            subtitleText.FontSize = mini ? 14 : 26;
            miniBtn.Content = mini ? "\uE73F" : "\uE8A7";
            miniBtn.ToolTip = mini ? "Back to the full window (I)" : "Mini player: a small window that stays on top (I)";
            ShowBars();
            KeepFocus();
        }

        void CastClicked()
        {
            // The same button stops a cast that is running.
            if (cast != null) { StopCasting(); Toast("Stopped casting", 2.5); return; }
            Toast("Looking for TVs on your network…", 4);
            // Discovery runs on the thread pool. A failure counts as no TVs found, and the menu of
            // results is built back on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Renderer> found;
                try { found = Dlna.Discover(); }
                catch { found = new List<Renderer>(); }
                Ui(delegate
                {
                    if (found.Count == 0)
                    {
                        Toast("No TVs found. Check that the TV is on, on the same Wi-Fi, and has media sharing (DLNA) turned on.", 7);
                        return;
                    }
                    ContextMenu menu = new ContextMenu { PlacementTarget = castBtn, Placement = PlacementMode.Bottom };
                    foreach (Renderer r in found)
                    {
                        MenuItem mi = new MenuItem { Header = "Cast to " + r.Name };
                        mi.Click += (s, e) => StartCasting(r);
                        menu.Items.Add(mi);
                    }
                    menu.IsOpen = true;
                });
            });
        }

        void StartCasting(Renderer r)
        {
            // One cast server is created when first needed and reused until StopCasting drops it.
            // If Start throws, nothing else changes and casting doesn't begin.
            if (castServer == null) castServer = new CastServer();
            try { castServer.Start(); }
            catch (Exception ex) { Toast("Couldn't start sharing: " + ex.Message, 6); return; }
            cast = r;
            castBtn.Foreground = Accent;
            castBtn.ToolTip = "Casting to " + r.Name + ". Click to stop.";
            // Marks playback as running and gives the play button its playing glyph before
            // CastCurrent sends the item.
            playing = true;
            playBtn.Content = "\uE769";
            CastCurrent();
        }

        // Points the TV at the current item. The HTTP work is done off the UI thread.
        void CastCurrent()
        {
            // Copies cast and current into locals so the worker uses this moment's values even if
            // they change while it runs.
            if (cast == null || current == null) return;
            Renderer r = cast;
            MediaItem it = current;
            bool photo = it.Kind == Kind.Photo;
            // A local video is paused so the computer and the TV don't play it at the same time.
            if (!photo) media.Pause();

            CastServer server = castServer; // the window may close before the work finishes
            RunInBackground(delegate
            {
                try
                {
                    // A photo is served with its EXIF rotation so it arrives upright; a video
                    // passes 0. The URL uses this PC's address on the network that reaches the
                    // renderer.
                    string url = server.Serve(it.Path, photo, photo ? ExifRotation(it.Path) : 0, Dlna.LocalAddressFor(r.Host));
                    Dlna.Load(r, url, it.Name, server.Mime, photo);
                    Ui(delegate { Toast("Playing on " + r.Name, 2); });
                }
                catch (Exception ex) { Ui(delegate { Toast("The TV didn't accept it: " + ex.Message, 6); }); }
            });
        }

        /// <summary>
        /// Runs a renderer command on the thread pool against the renderer at the time of the call.
        /// Nothing happens when not casting, and an error comes back as a toast.
        /// </summary>
        void CastCommand(Action<Renderer> a)
        {
            Renderer r = cast;
            if (r == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { a(r); }
                catch (Exception ex) { Ui(delegate { Toast("The TV didn't respond: " + ex.Message, 4); }); }
            });
        }

        // While casting, the window keeps the slider and A-B loop in step with the TV instead of
        // reading from the local player, which is sitting paused underneath.
        void PollCast()
        {
            if (current == null || current.Kind != Kind.Video || castPolling) return;
            // With the 200 ms tick, only every fifth tick sends a query, about once a second, and
            // castPolling skips ticks while a query is still out.
            if (++castTicks % 5 != 0) return;
            castPolling = true;
            Renderer r = cast;
            ThreadPool.QueueUserWorkItem(delegate
            {
                double pos, dur;
                bool ok;
                try { ok = Dlna.Position(r, out pos, out dur); }
                catch { ok = false; pos = dur = 0; }
                Ui(delegate
                {
                    castPolling = false;
                    // A result is dropped if the query failed, casting stopped or moved to another
                    // TV meanwhile, or the user is dragging the slider.
                    if (!ok || cast != r || seeking) return;
                    if (dur > 0) { seek.Maximum = dur; durText.Text = Fmt(dur); }
                    seek.Value = pos;
                    timeText.Text = Fmt(pos);
                    // While casting, the A-B loop is enforced here by seeking the TV back to A.
                    if (loopB > loopA && pos >= loopB) SetPos(loopA);
                    UpdateSubs(pos);
                });
            });
        }

        void StopCasting()
        {
            if (cast == null) return;
            Renderer r = cast;
            // cast is cleared first, so polls and commands still in flight stop applying their
            // results. The stop request goes to the TV on the thread pool, and its errors are
            // ignored.
            cast = null;
            ThreadPool.QueueUserWorkItem(delegate { try { Dlna.Stop(r); } catch { } });
            if (castServer != null) castServer.Stop();
            castServer = null;
            castBtn.Foreground = Fg;
            castBtn.ToolTip = "Cast to TV";

            // The picture goes back to the computer, so play it from where the TV ended up.
            if (current != null && current.Kind == Kind.Video)
            { media.Position = seek.Value; playing = false; playBtn.Content = "\uE768"; }
        }

        public static Kind? KindOf(string p)
        {
            // The extension is lowercased, so matching ignores case. A null path, or a name with
            // no extension, yields null, which callers treat as not media.
            string ext = Path.GetExtension(p ?? "").ToLowerInvariant();
            if (Array.IndexOf(VideoExt, ext) >= 0) return Kind.Video;
            if (Array.IndexOf(PhotoExt, ext) >= 0) return Kind.Photo;
            return null;
        }

        static SolidColorBrush B(string hex)
        {
            // Parses a #RRGGBB or #AARRGGBB string; a malformed one throws while the static fields
            // are being set up.
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        public MainWindow(string startPath)
        {
            Title = "Shimmer"; Width = 1280; Height = 800;
            MinWidth = 820; MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Bg; Foreground = Fg;
            FontFamily = new FontFamily("Segoe UI");
            AllowDrop = true;
            UseLayoutRounding = true;

            settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shimmer", "settings.txt");
            // Older builds kept their settings (and photo index) under their original name.
            string oldSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReelView", "settings.txt");
            // Copies a settings file from the other AppData folder only when this app has none
            // yet. A failed copy is ignored, and the app starts with defaults.
            if (!File.Exists(settingsFile) && File.Exists(oldSettings))
            {
                try { Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)); File.Copy(oldSettings, settingsFile); }
                catch { }
            }
            // Checked after that copy, so copied settings don't count as a first run. On a real
            // first run, the default folders are added after LoadSettings has found nothing.
            bool firstRun = !File.Exists(settingsFile);
            LoadSettings();
            if (firstRun)
            {
                // first run: start with the user's Videos and Pictures folders
                foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.MyVideos, Environment.SpecialFolder.MyPictures })
                {
                    string d = Environment.GetFolderPath(f);
                    if (Directory.Exists(d)) folders.Add(d);
                }
            }

            // Column 0 holds the sidebar and column 1 the library. The player and toast span both
            // columns in the same cells; the toast is added last so it draws above everything
            // else.
            root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TileW) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.Children.Add(BuildSidebar());
            UIElement lib = BuildLibrary();
            Grid.SetColumn(lib, 1);
            root.Children.Add(lib);
            player = BuildPlayer();
            Grid.SetColumnSpan(player, 2);
            player.Visibility = Visibility.Collapsed;
            root.Children.Add(player);
            toastText = new TextBlock { FontSize = 13.5, Foreground = Fg, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
            toast = new Border
            {
                Child = toastText, Background = B("#F0202329"), BorderBrush = B("#33FFFFFF"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 10, 16, 10),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 70, 0, 0), Opacity = 0, IsHitTestVisible = false
            };
            Grid.SetColumnSpan(toast, 2);
            root.Children.Add(toast);
            Content = root;

            // A single 200 ms tick drives position, A-B and subtitle updates, or cast polling
            // while casting.
            tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            tick.Tick += delegate { OnTick(); };
            tick.Start();
            hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            hideTimer.Tick += delegate { HideBars(); };
            slideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            slideTimer.Tick += delegate { Step(1); };
            // Has no fixed interval; Toast sets it for each message.
            toastTimer = new DispatcherTimer();
            toastTimer.Tick += delegate { toastTimer.Stop(); Fade(toast, 0); };

            // A single thumbnail thread serves every view for the whole session and sleeps on
            // jobSignal when it has nothing to do.
            Thread thumbs = new Thread(ThumbLoop);
            thumbs.IsBackground = true;
            thumbs.Priority = ThreadPriority.BelowNormal;
            thumbs.SetApartmentState(ApartmentState.STA);
            thumbs.Start();

            SourceInitialized += delegate
            {
                int dark = 1;
                // Passes the value in dark for a DWM window attribute; the native handle only
                // exists from SourceInitialized on.
                Native.DwmSetWindowAttribute(new System.Windows.Interop.WindowInteropHelper(this).Handle, 20, ref dark, 4);
            };

            // The photo index file sits next to the settings file.
            index = new PhotoIndex(Path.Combine(Path.GetDirectoryName(settingsFile), "photos2.tsv"));
            index.Progress += delegate (int done, int total)
            {
                // Progress can arrive from other threads, so the status update is posted to the
                // dispatcher. Reaching the total clears the line.
                Dispatcher.BeginInvoke(new Action(delegate { SetStatus("index", done < total ? "Reading text in photos " + done + " / " + total : null); }));
            };

            PreviewKeyDown += OnKey;
            Drop += OnDrop;
            Closing += delegate
            {
                // Saves the open video's position first, then the settings that include it, then
                // the photo index, and stops any cast.
                SaveResume(); SaveSettings(); index.Save();
                StopCasting();
            };
            Loaded += delegate
            {
                // Runs after the window has been laid out: it lists the folders, starts the scan,
                // and opens a path passed in at startup.
                RefreshFolders();
                Rescan();
                if (startPath != null) OpenPath(startPath);
                KeepFocus();
            };
            // keyboard shortcuts only land on this window when it has focus, so grab it
            // whenever the user hasn't clicked into the search box
            Activated += delegate { if (!IsKeyboardFocusWithin) KeepFocus(); };
        }

        // ---------- small ui helpers ----------

        static TextBlock T(string text, double size, Brush fg, FontWeight? w = null)
        {
            TextBlock t = new TextBlock { Text = text, FontSize = size, Foreground = fg, VerticalAlignment = VerticalAlignment.Center };
            if (w != null) t.FontWeight = w.Value;
            return t;
        }

        static TextBlock G(string glyph, double size, Brush fg)
        {
            // The icon font is a fallback list: the second family is used where the first isn't
            // installed.
            return new TextBlock
            {
                Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = size, Foreground = fg,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// Looks up a named Style in application resources; a missing key gives null, and the
        /// control keeps its default look.
        /// </summary>
        static Style S(string key) { return (Style)System.Windows.Application.Current.Resources[key]; }

        static Button IconBtn(string glyph, string tip, Action click, string style = "Icon")
        {
            Button b = new Button { Content = glyph, ToolTip = tip, Style = S(style) };
            b.Click += delegate { click(); };
            return b;
        }

        static Button NavBtn(string glyph, string text, Action click)
        {
            // The content is a StackPanel of glyph, then label; SetSel and SetPillText reach into
            // Children[0] and Children[1] by position.
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(G(glyph, 15, Fg));
            TextBlock t = T(text, 14, Fg);
            t.Margin = new Thickness(12, 0, 0, 0);
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            sp.Children.Add(t);
            Button b = new Button { Content = sp, Style = S("Nav") };
            b.Click += delegate { click(); };
            return b;
        }

        static TextBlock Section(string text)
        {
            TextBlock t = T(text, 11, Dim, FontWeights.SemiBold);
            t.Margin = new Thickness(12, 14, 0, 6);
            return t;
        }

        static void Fade(UIElement e, double to)
        {
            // Animates opacity from its current value to the target over 200 ms. A new call
            // replaces the running animation, so a quick fade-in right after a fade-out doesn't
            // stack.
            e.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(200)));
        }

        static string Fmt(double sec)
        {
            // NaN and negative values show as 0:00.
            if (double.IsNaN(sec) || sec < 0) sec = 0;
            TimeSpan t = TimeSpan.FromSeconds(sec);
            // Hours appear only from an hour up: 125 s gives "2:05", and 3725 s gives "1:02:05".
            return t.TotalHours >= 1
                ? string.Format("{0}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds)
                : string.Format("{0}:{1:00}", t.Minutes, t.Seconds);
        }

        static string FmtSize(long bytes)
        {
            // Uses binary units with one decimal for MB and GB. For example, 1,500,000 bytes gives
            // "1.4 MB", and anything under 1 MB shows as whole KB.
            if (bytes >= 1024L * 1024 * 1024) return (bytes / 1073741824.0).ToString("0.0") + " GB";
            if (bytes >= 1024 * 1024) return (bytes / 1048576.0).ToString("0.0") + " MB";
            return (bytes / 1024.0).ToString("0") + " KB";
        }

        public void Toast(string msg, double secs = 2.5)
        {
            // Each toast replaces the previous text and restarts the timer, so the newest message
            // gets its full time on screen.
            toastText.Text = msg;
            Fade(toast, 1);
            toastTimer.Stop();
            toastTimer.Interval = TimeSpan.FromSeconds(secs);
            toastTimer.Start();
        }

        // ---------- sidebar ----------

        UIElement BuildSidebar()
        {
            // The DockPanel fills in order: logo, open button and nav at the top, the status line
            // at the bottom, and the folder list, added last, takes the space left with its own
            // scroll bar.
            Border side = new Border { Background = SideBg, BorderBrush = B("#24272E"), BorderThickness = new Thickness(0, 0, 1, 0) };
            DockPanel dock = new DockPanel { Margin = new Thickness(14, 20, 14, 14) };
            side.Child = dock;

            StackPanel logo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 24) };
            logo.Children.Add(Logo(32));
            TextBlock wordmark = T("Shimmer", 20, Fg, FontWeights.SemiBold);
            wordmark.Margin = new Thickness(11, 0, 0, 0);
            logo.Children.Add(wordmark);
            DockPanel.SetDock(logo, Dock.Top);
            dock.Children.Add(logo);

            Button open = NavBtn("\uE8E5", "Open file…", OpenDialog);
            open.Background = Accent;  // the app's one accent, so it doesn't read as just another nav row
            open.Margin = new Thickness(0, 0, 0, 8);
            DockPanel.SetDock(open, Dock.Top);
            dock.Children.Add(open);

            StackPanel nav = new StackPanel();
            nav.Children.Add(Section("LIBRARY"));
            navVideos = NavBtn("\uE714", "Videos", () => ShowView("Videos"));
            navPhotos = NavBtn("\uEB9F", "Photos", () => ShowView("Photos"));
            navRecent = NavBtn("\uE823", "Recently played", () => ShowView("Recent"));
            nav.Children.Add(navVideos);
            nav.Children.Add(navPhotos);
            nav.Children.Add(navRecent);
            navCleanup = NavBtn("\uE74D", "Clean up photos", () => ShowView("Cleanup"));
            nav.Children.Add(navCleanup);

            Grid folderHead = new Grid();
            folderHead.Children.Add(Section("FOLDERS"));
            Button add = IconBtn("\uE710", "Add a folder to the library", AddFolderDialog);
            add.Width = 28; add.Height = 28; add.FontSize = 12;
            add.HorizontalAlignment = HorizontalAlignment.Right;
            add.Margin = new Thickness(0, 8, 2, 0);
            folderHead.Children.Add(add);
            nav.Children.Add(folderHead);
            DockPanel.SetDock(nav, Dock.Top);
            dock.Children.Add(nav);

            statusText = T(Hint, 11.5, Dim);
            statusText.TextWrapping = TextWrapping.Wrap;
            statusText.Margin = new Thickness(10, 12, 6, 0);
            DockPanel.SetDock(statusText, Dock.Bottom);
            dock.Children.Add(statusText);

            folderList = new StackPanel();
            dock.Children.Add(new ScrollViewer { Content = folderList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
            return side;
        }

        // ---------- library panel ----------

        UIElement BuildLibrary()
        {
            // Header columns: the titles take the spare width, then the actions, the search box
            // and the sort button size to their content.
            DockPanel dock = new DockPanel { Margin = new Thickness(30, 22, 10, 0) };
            Grid head = new Grid { Margin = new Thickness(0, 0, 20, 16) };
            head.ColumnDefinitions.Add(new ColumnDefinition());
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titles = new StackPanel();
            header = T("Videos", 28, Fg, FontWeights.SemiBold);
            subHeader = T("Scanning…", 13, Dim);
            subHeader.Margin = new Thickness(1, 2, 0, 0);
            titles.Children.Add(header);
            titles.Children.Add(subHeader);
            head.Children.Add(titles);

            Grid searchBox = new Grid { Width = 260, Height = 36, VerticalAlignment = VerticalAlignment.Center };
            search = new TextBox { Padding = new Thickness(34, 0, 10, 0) };
            TextBlock icon = G("\uE721", 13, Dim);
            icon.HorizontalAlignment = HorizontalAlignment.Left;
            icon.Margin = new Thickness(12, 0, 0, 0);
            icon.IsHitTestVisible = false;
            placeholder = T("Search", 13, Dim);
            placeholder.Margin = new Thickness(36, 0, 0, 0);
            placeholder.IsHitTestVisible = false;
            searchBox.Children.Add(search);
            searchBox.Children.Add(icon);
            searchBox.Children.Add(placeholder);
            // Every keystroke reruns ShowView for the current view, so the filter is live.
            search.TextChanged += delegate
            {
                placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                ShowView(view);
            };
            Grid.SetColumn(searchBox, 2);

            UIElement actions = BuildLibraryActions();
            Grid.SetColumn(actions, 1);
            head.Children.Add(actions);
            head.Children.Add(searchBox);

            sortBtn = IconBtn("\uE8CB", "", ToggleSort);
            sortBtn.Margin = new Thickness(8, 0, 0, 0);
            sortBtn.VerticalAlignment = VerticalAlignment.Center;
            UpdateSortTip();
            Grid.SetColumn(sortBtn, 3);
            head.Children.Add(sortBtn);
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);

            tiles = new WrapPanel { Margin = new Thickness(0, 0, 0, 30) };
            tileScroll = new ScrollViewer { Content = tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            // emptyText shares a Grid cell with the scroller and shows a message when the view has
            // no items.
            emptyText = T("", 15, Dim);
            emptyText.HorizontalAlignment = HorizontalAlignment.Center;
            emptyText.TextAlignment = TextAlignment.Center;
            emptyText.Margin = new Thickness(0, 0, 0, 80);
            Grid body = new Grid();
            body.Children.Add(tileScroll);
            body.Children.Add(emptyText);
            dock.Children.Add(body);
            return dock;
        }

        void RefreshFolders()
        {
            folderList.Children.Clear();
            folderBtns.Clear();
            foreach (string path in folders)
            {
                // Uses the last path segment as the label; a drive root such as D:\ has none, so
                // the full path shows instead.
                string label = System.IO.Path.GetFileName(path.TrimEnd('\\'));
                Button b = NavBtn("\uE8B7", string.IsNullOrEmpty(label) ? path : label, () => ShowView("Folder|" + path));
                b.Height = 36;
                b.ToolTip = path;
                ContextMenu menu = new ContextMenu();
                MenuItem open = new MenuItem { Header = "Open in File Explorer" };
                // The path is quoted so folders with spaces open correctly.
                open.Click += delegate { Process.Start("explorer.exe", "\"" + path + "\""); };
                MenuItem remove = new MenuItem { Header = "Remove from library" };
                remove.Click += delegate { RemoveFolder(path); };
                menu.Items.Add(open);
                menu.Items.Add(remove);
                b.ContextMenu = menu;
                folderBtns[path] = b;
                folderList.Children.Add(b);
            }
            HighlightNav();
        }

        void HighlightNav()
        {
            SetSel(navVideos, view == "Videos");
            SetSel(navPhotos, view == "Photos");
            SetSel(navRecent, view == "Recent");
            SetSel(navCleanup, view == "Cleanup");
            // A folder button is selected when the view key is "Folder|" followed by exactly that
            // path.
            foreach (KeyValuePair<string, Button> kv in folderBtns)
                SetSel(kv.Value, view == "Folder|" + kv.Key);
        }

        static void SetSel(Button b, bool on)
        {
            b.Background = on ? Sel : Brushes.Transparent;
            ((TextBlock)((StackPanel)b.Content).Children[0]).Foreground = on ? Accent : Fg;
        }

        void AddFolderDialog()
        {
            using (FormsBrowser dlg = new FormsBrowser { Description = "Choose a folder of videos or photos" })
                if (dlg.ShowDialog() == FormsDialog.OK) AddFolder(dlg.SelectedPath);
        }

        void AddFolder(string path)
        {
            // A folder already present (ignoring case) is neither added again nor rescanned, but
            // the toast still appears.
            if (!folders.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                folders.Add(path);
                SaveSettings();
                RefreshFolders();
                Rescan();
            }
            Toast("Added " + path + " to your library", 2.5);
        }

        void RemoveFolder(string path)
        {
            folders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            // If the removed folder was on screen, the view falls back to Videos before the rescan
            // redraws it.
            if (view == "Folder|" + path) view = "Videos";
            RefreshFolders();
            Rescan();
        }

        // ---------- library ----------

        void Rescan()
        {
            subHeader.Text = "Scanning…";
            // Copies the folder list on the UI thread, scans on the thread pool, and swaps in the
            // result back on the UI thread. The old library stays in place until the new scan
            // finishes.
            List<string> dirs = folders.ToList();
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<MediaItem> found = new List<MediaItem>();
                // Shared across all roots, so a file under two listed folders, such as a parent
                // and its subfolder, is listed once.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string d in dirs) Scan(d, found, seen, 0);
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    library = found;
                    // The index gets only the photos and works out for itself what still needs
                    // analysis.
                    index.Update(found.Where(x => x.Kind == Kind.Photo).ToList());
                    ShowView(view);
                }));
            });
        }

        static void Scan(string dir, List<MediaItem> found, HashSet<string> seen, int depth)
        {
            if (depth > 12 || found.Count > 100000) return; // safety net for symlink loops and huge libraries
            try
            {
                foreach (string path in Directory.EnumerateFiles(dir))
                {
                    // Files with non-media extensions, or paths already seen, are skipped before
                    // MediaItem.From; a null result from it is skipped too.
                    if (KindOf(path) == null || !seen.Add(path)) continue;
                    MediaItem it = MediaItem.From(path);
                    if (it != null) found.Add(it);
                }
            }
            catch { }
            try
            {
                foreach (string sub in Directory.EnumerateDirectories(dir))
                {
                    FileAttributes a = File.GetAttributes(sub);
                    // Hidden, system and reparse-point folders such as junctions and symlinks are
                    // not entered.
                    if ((a & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    Scan(sub, found, seen, depth + 1);
                }
            }
            catch { }
        }

        void ShowView(string v)
        {
            view = v;
            HighlightNav();
            if (v == "Cleanup") { ShowCleanup(); return; }
            UpdateActions(v);
            IEnumerable<MediaItem> s;
            string noun = "items";
            if (v == "Recent")
            {
                // Recent rebuilds its items from the saved paths, dropping files that no longer
                // exist, so it doesn't depend on the scanned library.
                s = recent.Where(File.Exists).Select(MediaItem.From).Where(x => x != null);
                header.Text = "Recently played";
            }
            else if (v.StartsWith("Folder|"))
            {
                // A trailing backslash is added so D:\Clips matches D:\Clips\a.mp4 but not
                // D:\Clips2\a.mp4; "Folder|" is 7 characters long.
                string dir = v.Substring(7).TrimEnd('\\') + "\\";
                s = library.Where(x => x.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase));
                header.Text = System.IO.Path.GetFileName(dir.TrimEnd('\\'));
            }
            else
            {
                Kind k = v == "Photos" ? Kind.Photo : Kind.Video;
                s = library.Where(x => x.Kind == k);
                header.Text = v;
                noun = v.ToLowerInvariant();
            }

            string q = search.Text.Trim();
            Dictionary<MediaItem, TextHit> hits = new Dictionary<MediaItem, TextHit>();
            if (q.Length > 0)
                s = s.Where(x =>
                {
                    // A name match returns at once; only otherwise are photo text and transcripts
                    // searched, and a found snippet is kept for the tile.
                    if (x.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                    TextHit h = FindText(x, q);
                    if (h != null) hits[x] = h;
                    return h != null;
                });

            if (v != "Recent") // recently played keeps its own order
                s = sortByName ? s.OrderBy(x => x.Name, new NaturalComparer()) : s.OrderByDescending(x => x.Modified);

            // Search and sort run here, when the lazy query is materialized, once per call.
            List<MediaItem> list = s.ToList();
            shown = list;
            // Example: 2,500 videos shows "Showing 1,000 of 2,500 videos — search to narrow it
            // down"; a single one shows "1 video", with the trailing s trimmed.
            subHeader.Text = list.Count > MaxTiles
                ? string.Format("Showing {0:N0} of {1:N0} {2} — search to narrow it down", MaxTiles, list.Count, noun)
                : string.Format("{0:N0} {1}", list.Count, list.Count == 1 ? noun.TrimEnd('s') : noun);
            lock (jobLock) jobs.Clear(); // stop loading thumbnails for items that are no longer shown
            tiles.Children.Clear();
            for (int i = 0; i < list.Count && i < MaxTiles; i++)
            {
                TextHit h;
                hits.TryGetValue(list[i], out h);
                tiles.Children.Add(MakeTile(list[i], list, h));
            }
            tileScroll.ScrollToTop();
            emptyText.Text = list.Count > 0 ? ""
                : (q.Length > 0 ? "Nothing matches \"" + q + "\""
                   : (v == "Recent" ? "Nothing played yet."
                      : "No " + (v == "Photos" ? "photos" : v == "Videos" ? "videos" : "media") + " found.\nAdd a folder with + under Folders, or drop files here."));
        }

        FrameworkElement MakeTile(MediaItem it, List<MediaItem> list, TextHit hit = null)
        {
            Border outer = new Border
            {
                Width = 244, Padding = new Thickness(6), Margin = new Thickness(0, 0, 6, 8),
                CornerRadius = new CornerRadius(12), Background = Brushes.Transparent, Cursor = Cursors.Hand
            };
            StackPanel sp = new StackPanel();
            outer.Child = sp;

            Grid thumb = new Grid { Width = TileW, Height = ThumbH, Background = Card, Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, TileW, ThumbH), 8, 8) };
            thumb.Children.Add(G(it.Kind == Kind.Video ? "\uE714" : "\uEB9F", 30, Faint));
            Image img = new Image { Stretch = Stretch.UniformToFill };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            thumb.Children.Add(img);
            Border hover = new Border { Background = B("#59000000"), Visibility = Visibility.Collapsed };
            if (it.Kind == Kind.Video)
            {
                hover.Child = new Border
                {
                    Width = 46, Height = 46, CornerRadius = new CornerRadius(23), Background = Accent,
                    Child = G("\uE768", 18, Brushes.White)
                };
            }
            thumb.Children.Add(hover);

            double[] rp;
            // A video with a saved resume point gets a bar for position over duration; 30 s of 120
            // s fills a quarter of the width.
            if (it.Kind == Kind.Video && resume.TryGetValue(it.Path, out rp) && rp[1] > 0)
            {
                thumb.Children.Add(new Border { Height = 4, VerticalAlignment = VerticalAlignment.Bottom, Background = B("#66000000") });
                thumb.Children.Add(new Border { Height = 4, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Left,
                    Width = TileW * Math.Min(1, rp[0] / rp[1]), Background = Accent });
            }
            sp.Children.Add(thumb);

            TextBlock name = T(it.Name, 13, Fg);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.Margin = new Thickness(2, 8, 2, 0);
            name.ToolTip = it.Name;
            sp.Children.Add(name);
            TextBlock when = T(it.Modified.ToString("MMM d, yyyy"), 11.5, Dim);
            when.Margin = new Thickness(2, 2, 2, 2);
            sp.Children.Add(when);

            // When searching matched the inside of a video, say what was said and jump to it.
            if (hit != null)
            {
                TextBlock why = T((hit.Time >= 0 ? Fmt(hit.Time) + "  " : "") + "“" + hit.Snippet + "”", 11.5, Accent);
                why.TextWrapping = TextWrapping.Wrap;
                why.MaxHeight = 34;
                why.Margin = new Thickness(2, 0, 2, 2);
                sp.Children.Add(why);
            }
            // A search hit's time becomes the start point for both left-click and Play; without a
            // hit, -1 means no start point.
            double startAt = hit != null ? hit.Time : -1;

            outer.MouseEnter += delegate { outer.Background = CardHover; hover.Visibility = Visibility.Visible; };
            outer.MouseLeave += delegate { outer.Background = Brushes.Transparent; hover.Visibility = Visibility.Collapsed; };
            // Opening passes the whole view list, so the player can step through the same items.
            outer.MouseLeftButtonUp += delegate { OpenAt(list, it, startAt); };
            ContextMenu cm = new ContextMenu();
            MenuItem play = new MenuItem { Header = "Play" };
            play.Click += delegate { OpenAt(list, it, startAt); };
            MenuItem show = new MenuItem { Header = "Show in folder" };
            show.Click += delegate { Process.Start("explorer.exe", "/select,\"" + it.Path + "\""); };
            cm.Items.Add(play);
            cm.Items.Add(show);
            outer.ContextMenu = cm;

            BitmapSource cached;
            if (thumbCache.TryGetValue(it.Path, out cached)) img.Source = cached;
            else
            {
                lock (jobLock) jobs.Add(new KeyValuePair<Image, string>(img, it.Path));
                jobSignal.Set();
            }
            return outer;
        }

        void ThumbLoop()
        {
            for (;;)
            {
                // Takes the oldest job under the lock and decodes outside it, so views can add or
                // clear jobs while a thumbnail is being made.
                KeyValuePair<Image, string> job = default(KeyValuePair<Image, string>);
                lock (jobLock)
                {
                    if (jobs.Count > 0) { job = jobs[0]; jobs.RemoveAt(0); }
                }
                // With no job waiting, blocks on jobSignal, then loops back to check the list.
                if (job.Key == null) { jobSignal.WaitOne(); continue; }
                // Asks the shell for a 256-pixel thumbnail; on null, the tile keeps its
                // placeholder glyph.
                BitmapSource bmp = Native.ShellThumb(job.Value, 256);
                if (bmp != null)
                {
                    // Posted at Background priority, so thumbnails wait behind input and layout
                    // work on the UI thread.
                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        job.Key.Source = bmp;
                        if (thumbCache.Count > 1500) thumbCache.Clear();
                        thumbCache[job.Value] = bmp;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        void ToggleSort()
        {
            // The new order is saved at once and the view is redrawn.
            sortByName = !sortByName;
            UpdateSortTip();
            SaveSettings();
            ShowView(view);
        }

        void UpdateSortTip()
        {
            sortBtn.ToolTip = sortByName ? "Sorted by name (click for newest first)" : "Sorted newest first (click for name)";
        }

        // ---------- open & play ----------

        void OpenDialog()
        {
            // Turns an extension list into a filter pattern such as "*.mp4;*.m4v;…".
            Func<IEnumerable<string>, string> join = exts => string.Join(";", exts.Select(x => "*" + x));
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Open a video or photo",
                Filter = "Videos and photos|" + join(VideoExt.Concat(PhotoExt)) +
                         "|Videos|" + join(VideoExt) +
                         "|Photos|" + join(PhotoExt) +
                         "|All files|*.*"
            };
            if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName);
        }

        void OpenPath(string path)
        {
            // A folder is added to the library instead of opened.
            if (Directory.Exists(path)) { AddFolder(path); return; }
            Kind? kind = KindOf(path);
            if (kind == null || !File.Exists(path)) { Toast("Shimmer can't open that file type.", 2.5); return; }
            string[] all;
            // Builds the queue from files of the same kind in the same folder, in natural name
            // order. If the folder can't be listed, the file plays alone.
            try { all = Directory.GetFiles(Path.GetDirectoryName(path)); }
            catch { all = new[] { path }; }
            List<MediaItem> list = all
                .Where(f => KindOf(f) == kind)
                .OrderBy(f => f, new NaturalComparer())
                .Select(MediaItem.From).Where(x => x != null).ToList();
            // Falls back to a fresh item when the file itself is missing from the listing.
            MediaItem it = list.FirstOrDefault(x => string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) ?? MediaItem.From(path);
            OpenAt(list, it);
        }

        void OpenAt(List<MediaItem> list, MediaItem item, double startAt = -1)
        {
            // The requested start time (-1 for none) waits in pendingStart until the video reports
            // it has opened.
            pendingStart = startAt;
            queue = list.Where(x => x.Kind == item.Kind).ToList();
            qIndex = queue.FindIndex(x => x.Path == item.Path);
            // An item not in the list, such as a photo of a different kind, goes at the front so
            // the queue always holds what is being opened.
            if (qIndex < 0) { queue.Insert(0, item); qIndex = 0; }
            player.Visibility = Visibility.Visible;
            Load(queue[qIndex]);
        }

        void Load(MediaItem it)
        {
            // Saves the outgoing video's position before current changes; after the change, the
            // position would be filed under the new item.
            SaveResume();
            current = it;
            titleText.Text = it.Name;
            // Moves the path to the front of recent without making a duplicate, then trims the
            // list to 60.
            recent.RemoveAll(p => string.Equals(p, it.Path, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, it.Path);
            if (recent.Count > 60) recent.RemoveRange(60, recent.Count - 60);

            bool video = it.Kind == Kind.Video;
            Visibility vis = video ? Visibility.Visible : Visibility.Collapsed;
            Visibility pic = video ? Visibility.Collapsed : Visibility.Visible;
            seekRow.Visibility = videoLeft.Visibility = playBtn.Visibility = volPanel.Visibility = aspectBtn.Visibility = vis;
            photoLeft.Visibility = slideBtn.Visibility = pic;

            if (video)
            {
                // Bumping photoGen makes any photo decode still running discard its result.
                photoGen++;
                photo.Source = null; // free the previous photo instead of keeping it around
                photoArea.Visibility = Visibility.Collapsed;
                media.Visibility = Visibility.Visible;
                LoadSubs(it.Path);
                seek.Value = 0; timeText.Text = "0:00"; durText.Text = "--:--";
                infoText.Text = Counter() + Path.GetDirectoryName(it.Path);
                ClearAB();
                media.Open(it.Path);
                if (cast == null) media.Play(); // while casting, the TV plays it instead
                playing = true;
                playBtn.Content = "\uE769";
            }
            else
            {
                media.Stop();
                playing = false;
                subs = new List<Sub>();
                subtitleBox.Visibility = Visibility.Collapsed;
                media.Visibility = Visibility.Collapsed;
                photoArea.Visibility = Visibility.Visible;
                LoadPhoto(it);
            }
            // While casting, every newly loaded item is also sent to the TV.
            if (cast != null) CastCurrent();
            ShowBars();
            KeepFocus();
        }

        /// <summary>
        /// Gives a prefix such as "3 of 12  ·  " when the queue holds more than one item, and an
        /// empty string otherwise.
        /// </summary>
        string Counter() { return queue.Count > 1 ? (qIndex + 1) + " of " + queue.Count + "  ·  " : ""; }

        void ShowLibrary()
        {
            // Saves position and settings before stopping media, because SaveResume needs the
            // video still open to read its position.
            SaveResume();
            SaveSettings();
            media.Stop();
            photoGen++;
            photo.Source = null;
            playing = false;
            slideTimer.Stop();
            UpdateSlideBtn();
            // Leaves the mini player and fullscreen first, so the library comes back in the normal
            // window.
            if (mini) ToggleMini();
            if (fullscreen) ToggleFullscreen();
            player.Visibility = Visibility.Collapsed;
            player.Cursor = null;
            current = null;
            ShowView(view);
            KeepFocus();
        }

        void Step(int d)
        {
            if (current == null || queue.Count == 0) return;
            if (current.Kind == Kind.Video && d < 0 && media.Position > 3) { media.Position = 0; return; } // like a CD player
            int i = qIndex + d;
            // Photos wrap around: at index 0 of 5, going back gives ((-1 % 5) + 5) % 5 = 4.
            if (current.Kind == Kind.Photo) i = ((i % queue.Count) + queue.Count) % queue.Count; // loop slideshow
            else if (i < 0 || i >= queue.Count) return;
            qIndex = i;
            Load(queue[i]);
        }

        // ---------- player chrome ----------

        Grid BuildPlayer()
        {
            // Layers share one Grid cell and draw in the order added: video, photo area,
            // subtitles, top bar, bottom bar.
            Grid g = new Grid { Background = Brushes.Black, ClipToBounds = true, Focusable = true, FocusVisualStyle = null };

            media = new VideoEngine { Volume = volume };
            media.MediaOpened += OnMediaOpened;
            media.MediaEnded += OnMediaEnded;
            // A failed open shows the engine's message for 7 seconds and resets the play state.
            media.MediaFailed += delegate (string msg) { playing = false; playBtn.Content = "\uE768"; Toast(msg, 7); };
            g.Children.Add(media.View);

            photoArea = new Grid { ClipToBounds = true, Background = Brushes.Transparent, Visibility = Visibility.Collapsed };
            photo = new Image { Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
            rot = new RotateTransform();
            // Rotation is a LayoutTransform, so layout refits the turned photo. Zoom and pan are a
            // RenderTransform on the host, applied after layout, so ZoomAt works in the host's
            // unscaled coordinates.
            photo.LayoutTransform = rot;
            zoom = new ScaleTransform(1, 1);
            pan = new TranslateTransform();
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(zoom);
            tg.Children.Add(pan);
            photoHost = new Border { Child = photo, RenderTransform = tg };
            photoArea.Children.Add(photoHost);
            g.Children.Add(photoArea);

            subtitleText = new TextBlock
            {
                FontSize = 26, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            subtitleBox = new Border
            {
                Child = subtitleText, Background = B("#A6000000"), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(60, 0, 60, 140),
                Visibility = Visibility.Collapsed, IsHitTestVisible = false
            };
            g.Children.Add(subtitleBox);

            topBar = new Border
            {
                VerticalAlignment = VerticalAlignment.Top, Padding = new Thickness(14, 12, 16, 46),
                Background = new LinearGradientBrush(Color.FromArgb(210, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90)
            };
            DockPanel topDock = new DockPanel();
            Button back = IconBtn("\uE72B", "Back to library (Esc)", ShowLibrary);
            DockPanel.SetDock(back, Dock.Left);
            topDock.Children.Add(back);
            Button help = IconBtn("\uE897", "Keyboard shortcuts (F1)", ShowHelp);
            DockPanel.SetDock(help, Dock.Right);
            topDock.Children.Add(help);
            castBtn = IconBtn("\uEC15", "Cast to TV", CastClicked);
            DockPanel.SetDock(castBtn, Dock.Right);
            topDock.Children.Add(castBtn);
            miniBtn = IconBtn("\uE8A7", "Mini player: a small window that stays on top", ToggleMini);
            DockPanel.SetDock(miniBtn, Dock.Right);
            topDock.Children.Add(miniBtn);
            StackPanel titles = new StackPanel { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            titleText = T("", 16, Brushes.White, FontWeights.SemiBold);
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            infoText = T("", 12, B("#B8BEC8"));
            infoText.TextTrimming = TextTrimming.CharacterEllipsis;
            titles.Children.Add(titleText);
            titles.Children.Add(infoText);
            topDock.Children.Add(titles);
            topBar.Child = topDock;
            g.Children.Add(topBar);

            bottomBar = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom, Padding = new Thickness(22, 60, 22, 16),
                Background = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(225, 0, 0, 0), 90)
            };
            StackPanel rows = new StackPanel();

            seekRow = new Grid();
            seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            seekRow.ColumnDefinitions.Add(new ColumnDefinition());
            seekRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            timeText = T("0:00", 13, Fg);
            timeText.Margin = new Thickness(0, 0, 14, 0);
            timeText.MinWidth = 44;
            seek = new Slider { Minimum = 0, Maximum = 1 };
            Grid.SetColumn(seek, 1);
            durText = T("--:--", 13, Dim);
            durText.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(durText, 2);
            seekRow.Children.Add(timeText);
            seekRow.Children.Add(seek);
            seekRow.Children.Add(durText);
            // While the thumb is held, seeking keeps OnTick and PollCast from overwriting the
            // slider. A local video follows the drag live, and the TV only gets the final position
            // on release.
            seek.PreviewMouseLeftButtonDown += delegate { seeking = true; };
            seek.PreviewMouseLeftButtonUp += delegate { if (seeking) { SetPos(seek.Value); seeking = false; } };
            seek.ValueChanged += delegate { if (seeking) { timeText.Text = Fmt(seek.Value); if (cast == null) media.Position = seek.Value; UpdateSubs(seek.Value); } };
            rows.Children.Add(seekRow);

            Grid ctl = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            ctl.ColumnDefinitions.Add(new ColumnDefinition());
            ctl.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ctl.ColumnDefinitions.Add(new ColumnDefinition());

            Grid left = new Grid { VerticalAlignment = VerticalAlignment.Center };
            videoLeft = new StackPanel { Orientation = Orientation.Horizontal };
            speedText = new TextBlock { Text = "1×", FontFamily = new FontFamily("Segoe UI"), FontSize = 13, FontWeight = FontWeights.SemiBold };
            Button speedBtn = new Button { Content = speedText, Style = S("Icon"), Width = 52,
                ToolTip = "Playback speed ( [ and ] )" };
            // The speed button wraps from the fastest speed back to the slowest; the keys clamp
            // instead.
            speedBtn.Click += delegate { SetSpeed(speedIdx == speeds.Length - 1 ? 0 : speedIdx + 1); };
            ccBtn = IconBtn("\uE7F0", "Subtitles (C)", ToggleSubs);
            repeatBtn = IconBtn("\uE8EE", "Repeat this video (L)", ToggleRepeat);
            repeatBtn.Foreground = Dim;
            videoLeft.Children.Add(speedBtn);
            videoLeft.Children.Add(ccBtn);
            videoLeft.Children.Add(repeatBtn);
            abText = new TextBlock { Text = "A-B", FontFamily = new FontFamily("Segoe UI"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Dim };
            Button abBtn = new Button { Content = abText, Style = S("Icon"), Width = 52, ToolTip = "A-B repeat: click to set A, again to set B, again to clear (B)" };
            abBtn.Click += delegate { NextAB(); };
            videoLeft.Children.Add(abBtn);
            videoLeft.Children.Add(IconBtn("\uE722", "Save this frame as a photo (S)", SaveScreenshot));
            videoLeft.Children.Add(IconBtn("\uE8C6", "Save a clip: set A and B first, then click (Ctrl+S)", SaveClip));

            photoLeft = new StackPanel { Orientation = Orientation.Horizontal };
            photoLeft.Children.Add(IconBtn("\uE7AD", "Rotate (R)", () => Rotate(90)));
            photoLeft.Children.Add(IconBtn("\uE71F", "Zoom out (-)", () => ZoomCenter(1 / 1.25)));
            photoLeft.Children.Add(IconBtn("\uE9A6", "Fit to screen (0)", ResetZoom));
            photoLeft.Children.Add(IconBtn("\uE8A3", "Zoom in (+)", () => ZoomCenter(1.25)));

            left.Children.Add(videoLeft);
            left.Children.Add(photoLeft);
            ctl.Children.Add(left);

            StackPanel center = new StackPanel { Orientation = Orientation.Horizontal };
            center.Children.Add(IconBtn("\uE892", "Previous (PgUp)", () => Step(-1)));
            playBtn = IconBtn("\uE768", "Play / pause (Space)", TogglePlay, "Play");
            slideBtn = IconBtn("\uE786", "Slideshow (Space)", ToggleSlideshow, "Play");
            center.Children.Add(playBtn);
            center.Children.Add(slideBtn);
            center.Children.Add(IconBtn("\uE893", "Next (PgDn)", () => Step(1)));
            Grid.SetColumn(center, 1);
            ctl.Children.Add(center);

            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            volPanel = new StackPanel { Orientation = Orientation.Horizontal };
            muteBtn = IconBtn("\uE767", "Mute (M)", ToggleMute);
            vol = new Slider { Minimum = 0, Maximum = 1, Width = 100, Value = volume, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0) };
            vol.ValueChanged += delegate
            {
                volume = vol.Value;
                media.Volume = volume;
                // Raising the volume above 0 also unmutes.
                if (media.IsMuted && volume > 0) media.IsMuted = false;
                UpdateMute();
            };
            volPanel.Children.Add(muteBtn);
            volPanel.Children.Add(vol);
            right.Children.Add(volPanel);
            aspectBtn = IconBtn("\uE799", "Fit / fill screen (A)", ToggleAspect);
            right.Children.Add(aspectBtn);
            fsBtn = IconBtn("\uE740", "Fullscreen (F)", ToggleFullscreen);
            right.Children.Add(fsBtn);
            Grid.SetColumn(right, 2);
            ctl.Children.Add(right);

            rows.Children.Add(ctl);
            bottomBar.Child = rows;
            g.Children.Add(bottomBar);

            g.MouseMove += OnPlayerMouseMove;
            g.MouseLeftButtonDown += OnPlayerMouseDown;
            g.MouseLeftButtonUp += delegate
            {
                // Ends a pan by releasing the mouse capture taken in OnPlayerMouseDown.
                if (panning) { panning = false; player.ReleaseMouseCapture(); player.Cursor = null; }
            };
            g.MouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                if (current == null) return;
                // The wheel zooms photos around the pointer by 1.25 per notch and changes video
                // volume by 5%.
                if (current.Kind == Kind.Photo) ZoomAt(e.GetPosition(photoHost), e.Delta > 0 ? 1.25 : 1 / 1.25);
                else NudgeVolume(e.Delta > 0 ? 0.05 : -0.05);
                ShowBars();
            };
            return g;
        }

        void OnPlayerMouseMove(object s, MouseEventArgs e)
        {
            Point p = e.GetPosition(player);
            if (panning)
            {
                // Pans by the mouse's offset from where the drag began, added to the pan at that
                // moment.
                pan.X = panX0 + (p.X - panStart.X);
                pan.Y = panY0 + (p.Y - panStart.Y);
                return;
            }
            // Movements totalling 3 px or less across x and y are ignored, so small mouse jitter
            // doesn't keep the bars up.
            if (Math.Abs(p.X - lastMouse.X) + Math.Abs(p.Y - lastMouse.Y) > 3) { lastMouse = p; ShowBars(); }
        }

        void OnPlayerMouseDown(object s, MouseButtonEventArgs e)
        {
            // A double-click leaves the mini player, or otherwise toggles fullscreen, and is
            // marked handled so no pan starts.
            if (e.ClickCount == 2) { if (mini) ToggleMini(); else ToggleFullscreen(); e.Handled = true; return; }
            // Treated as zoomed only above 1.001, which leaves room for floating-point error after
            // zooming back in steps.
            bool zoomedPhoto = current != null && current.Kind == Kind.Photo && zoom.ScaleX > 1.001;
            // In the small always-on-top window only the buttons should respond, so drag it from
            // the artwork instead of fighting the photo pan underneath.
            if (mini && !zoomedPhoto) { DragMove(); return; }
            if (zoomedPhoto)
            {
                panning = true;
                panStart = e.GetPosition(player);
                panX0 = pan.X; panY0 = pan.Y;
                player.CaptureMouse();
                player.Cursor = Cursors.SizeAll;
            }
        }

        void OnMediaOpened()
        {
            // The chosen speed is applied to each newly opened file.
            media.SpeedRatio = speeds[speedIdx];
            if (!media.HasDuration) return;
            double dur = media.Duration;
            // A floor of 1 keeps the slider usable for very short files.
            seek.Maximum = Math.Max(1, dur);
            durText.Text = Fmt(dur);
            infoText.Text = Counter() + media.NaturalVideoWidth + " × " + media.NaturalVideoHeight +
                            "  ·  " + Fmt(dur) + "  ·  " + Path.GetDirectoryName(current.Path);
            // A search start time plays from 1 s earlier, so 12 s starts at 11 s, and it takes
            // priority over the resume point.
            if (pendingStart >= 0) { media.Position = Math.Max(0, pendingStart - 1); pendingStart = -1; return; }
            double[] r;
            // Resumes only between 10 s and 15 s before the end, matching the window SaveResume
            // keeps.
            if (resume.TryGetValue(current.Path, out r) && r[0] > 10 && r[0] < dur - 15)
            {
                media.Position = r[0];
                Toast("Resumed at " + Fmt(r[0]) + "  ·  press Home to start over", 4);
            }
        }

        void OnMediaEnded()
        {
            // Repeat-one restarts the same file and keeps its resume entry.
            if (repeatOne) { media.Position = 0; media.Play(); return; }
            // A video that plays to the end loses its resume point.
            resume.Remove(current.Path);
            // Moves on to the next video in the queue; after the last one it rewinds and stops.
            if (qIndex < queue.Count - 1) { Step(1); return; }
            media.Pause();
            media.Position = 0;
            playing = false;
            playBtn.Content = "\uE768";
            ShowBars();
        }

        void OnTick()
        {
            // While casting, the tick only polls the TV; the local player is left alone.
            if (cast != null) { PollCast(); return; }
            if (current == null || current.Kind != Kind.Video || !media.IsOpen || !media.HasDuration) return;
            double pos = media.Position;
            // When playback passes B, it jumps back to A.
            if (loopB > loopA && pos >= loopB) { media.Position = loopA; pos = loopA; }
            if (!seeking)
            {
                seek.Value = pos;
                timeText.Text = Fmt(pos);
            }
            UpdateSubs(pos);
        }

        void ShowBars()
        {
            if (!barsVisible)
            {
                barsVisible = true;
                Fade(topBar, 1);
                Fade(bottomBar, 1);
                subtitleBox.Margin = new Thickness(60, 0, 60, 140);
                if (!panning) player.Cursor = null;
            }
            // Each call restarts the hide countdown, so the bars stay while there is activity.
            hideTimer.Stop();
            hideTimer.Start();
        }

        void HideBars()
        {
            hideTimer.Stop();
            if (current == null) return;
            // The bars stay while the mouse is over a visible bar.
            if ((bottomBar.IsMouseOver && bottomBar.Opacity > 0.5) || (topBar.IsMouseOver && topBar.Opacity > 0.5)) return;
            // A paused video keeps its bars and cursor showing.
            if (current.Kind == Kind.Video && !playing) return;
            barsVisible = false;
            Fade(topBar, 0);
            Fade(bottomBar, 0);
            subtitleBox.Margin = new Thickness(60, 0, 60, 56);
            player.Cursor = Cursors.None;
        }

        void TogglePlay()
        {
            if (current == null) return;
            if (current.Kind == Kind.Photo) { ToggleSlideshow(); return; }
            if (cast != null)
                CastCommand(playing ? (Action<Renderer>)Dlna.Pause : Dlna.Play);
            else
            {
                if (playing) media.Pause();
                else media.Play();
            }
            playing = !playing;
            playBtn.Content = playing ? "\uE769" : "\uE768";
        }

        void SeekBy(double secs)
        {
            if (!media.HasDuration) return;
            // Clamped between 0 and half a second before the end; at 118 s of 120, +5 gives
            // min(119.5, 123) = 119.5.
            double t = Math.Max(0, Math.Min(media.Duration - 0.5, (cast != null ? seek.Value : media.Position) + secs));
            SetPos(t);
            seek.Value = t;
            timeText.Text = Fmt(t);
        }

        void SetSpeed(int i)
        {
            // Keys clamp the index to the range, so [ at the slowest speed does nothing.
            speedIdx = Math.Max(0, Math.Min(speeds.Length - 1, i));
            media.SpeedRatio = speeds[speedIdx];
            speedText.Text = speeds[speedIdx].ToString("0.##", CultureInfo.InvariantCulture) + "×";
            // The label takes the accent colour at any speed other than 1×.
            speedText.Foreground = speedIdx == 3 ? Fg : Accent;
            Toast("Speed " + speedText.Text, 1.2);
        }

        void ToggleMute()
        {
            media.IsMuted = !media.IsMuted;
            UpdateMute();
            Toast(media.IsMuted ? "Muted" : "Sound on", 1.2);
        }

        void UpdateMute()
        {
            // Shows the muted glyph when muted or when volume is 0.
            muteBtn.Content = media.IsMuted || volume == 0 ? "\uE74F" : "\uE767";
        }

        void NudgeVolume(double d)
        {
            // Sets the slider, whose ValueChanged handler applies the volume and unmutes.
            vol.Value = Math.Max(0, Math.Min(1, vol.Value + d));
            Toast("Volume " + Math.Round(vol.Value * 100) + "%", 1);
        }

        void ToggleAspect()
        {
            media.Stretch = media.Stretch == System.Windows.Media.Stretch.Uniform ? System.Windows.Media.Stretch.UniformToFill : System.Windows.Media.Stretch.Uniform;
            Toast(media.Stretch == System.Windows.Media.Stretch.Uniform ? "Fit to screen" : "Fill screen (edges cropped)", 1.5);
        }

        void ToggleRepeat()
        {
            repeatOne = !repeatOne;
            repeatBtn.Content = repeatOne ? "\uE8ED" : "\uE8EE";
            repeatBtn.Foreground = repeatOne ? Accent : Dim;
            Toast(repeatOne ? "Repeating this video" : "Repeat off", 1.5);
        }

        void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                prevState = WindowState;
                WindowStyle = WindowStyle.None;
                // A maximized window is set to Normal and back, so it maximizes again under the
                // borderless style.
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else { WindowStyle = WindowStyle.SingleBorderWindow; WindowState = prevState; }
            fullscreen = !fullscreen;
            fsBtn.Content = fullscreen ? "\uE73F" : "\uE740";
            KeepFocus();
        }

        // ---------- subtitles ----------

        void LoadSubs(string video)
        {
            subs = new List<Sub>();
            subtitleBox.Visibility = Visibility.Collapsed;
            try
            {
                string baseName = Path.GetFileNameWithoutExtension(video);
                // Looks for .srt or .vtt files whose names start with the video's name and takes
                // the shortest path. For Trip.mp4 with Trip.srt and Trip.en.srt, Trip.srt wins.
                string[] hits = Directory.GetFiles(Path.GetDirectoryName(video), baseName + "*")
                    .Where(x => { string e = Path.GetExtension(x).ToLowerInvariant(); return e == ".srt" || e == ".vtt"; })
                    .OrderBy(x => x.Length).ToArray();
                if (hits.Length > 0) subs = ParseSubs(hits[0]);
            }
            catch { }
            // No caption file next to the video, so use the words the speech model heard (an earlier
            // run of this app) instead of leaving the CC button dead.
            if (subs.Count == 0) subs = Transcripts.Get(video) ?? new List<Sub>();
            UpdateCc();
        }

        void ToggleSubs()
        {
            // With no subtitles, the button offers a menu to generate them from speech or load a
            // file, instead of toggling.
            if (subs.Count == 0)
            {
                ContextMenu menu = new ContextMenu { PlacementTarget = ccBtn, Placement = PlacementMode.Top };
                MenuItem make = new MenuItem { Header = "Generate subtitles from speech" };
                make.Click += delegate { if (current != null) QueueTranscripts(new List<MediaItem> { current }, ccBtn); };
                MenuItem load = new MenuItem { Header = "Load a subtitle file…" };
                load.Click += delegate { LoadSubtitleFile(); };
                menu.Items.Add(make);
                menu.Items.Add(load);
                menu.IsOpen = true;
                return;
            }
            subsOn = !subsOn;
            Toast(subsOn ? "Subtitles on" : "Subtitles off", 1.2);
            UpdateCc();
            UpdateSubs(media.Position);
        }

        void LoadSubtitleFile()
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = "Load subtitles", Filter = "Subtitles|*.srt;*.vtt" };
            if (current != null) dlg.InitialDirectory = Path.GetDirectoryName(current.Path);
            if (dlg.ShowDialog(this) != true) return;
            // The chosen file replaces the current subtitles even when it parses to nothing.
            subs = ParseSubs(dlg.FileName);
            subsOn = true;
            Toast(subs.Count > 0 ? "Subtitles loaded" : "Couldn't read any subtitles from that file");
            UpdateCc();
        }

        void UpdateCc()
        {
            // Dim means none loaded, accent means showing, and the normal colour means loaded but
            // hidden.
            ccBtn.Foreground = subs.Count == 0 ? Dim : (subsOn ? Accent : Fg);
            ccBtn.ToolTip = subs.Count == 0 ? "No subtitles yet: click to generate them from speech or load a file" : "Subtitles (C)";
        }

        void UpdateSubs(double t)
        {
            string text = null;
            // Scans cues in order and shows the first whose range includes t, ends inclusive;
            // overlapping cues show only the earlier one.
            if (subsOn)
                foreach (Sub s in subs)
                    if (t >= s.S && t <= s.E) { text = s.T; break; }
            if (text == null) { subtitleBox.Visibility = Visibility.Collapsed; return; }
            subtitleText.Text = text;
            subtitleBox.Visibility = Visibility.Visible;
        }

        internal static List<Sub> ParseSubs(string file)
        {
            List<Sub> result = new List<Sub>();
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch { return result; }
            for (int i = 0; i < lines.Length; i++)
            {
                // Any line holding --> starts a cue, so SRT numbers, VTT headers and blank lines
                // are passed over without special handling.
                int arrow = lines[i].IndexOf("-->");
                if (arrow < 0) continue;
                double start, end;
                if (!ParseTs(lines[i].Substring(0, arrow), out start) || !ParseTs(lines[i].Substring(arrow + 3), out end)) continue;
                StringBuilder txt = new StringBuilder();
                i++;
                // Cue text runs until the next blank line or the end of the file, joined with
                // newlines.
                while (i < lines.Length && lines[i].Trim().Length > 0)
                {
                    if (txt.Length > 0) txt.Append('\n');
                    // Removes markup tags such as <i> and brace blocks from the text.
                    txt.Append(Regex.Replace(lines[i], "<[^>]+>|\\{[^}]+\\}", ""));
                    i++;
                }
                result.Add(new Sub { S = start, E = end, T = txt.ToString() });
            }
            return result;
        }

        static bool ParseTs(string t, out double sec)
        {
            sec = 0;
            t = t.Trim();
            // Drops anything after the first space, such as VTT cue settings after the end time.
            int sp = t.IndexOf(' ');
            if (sp > 0) t = t.Substring(0, sp);
            // Commas become dots, so the SRT "00:01:02,500" and the VTT "00:01:02.500" both give
            // 62.5; "01:02.5" with two parts gives 62.5 too.
            string[] p = t.Replace(',', '.').Split(':');
            double h = 0, m, s;
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (p.Length == 3 && double.TryParse(p[0], NumberStyles.Float, inv, out h) &&
                double.TryParse(p[1], NumberStyles.Float, inv, out m) &&
                double.TryParse(p[2], NumberStyles.Float, inv, out s)) { }
            else if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, inv, out m) &&
                     double.TryParse(p[1], NumberStyles.Float, inv, out s)) { }
            else return false;
            sec = h * 3600 + m * 60 + s;
            return true;
        }

        // ---------- photo ----------

        void LoadPhoto(MediaItem it)
        {
            // Resets zoom and rotation before the new photo arrives, so it never shows with the
            // previous photo's view.
            ResetZoom();
            rot.Angle = 0;
            int gen = ++photoGen;
            infoText.Text = Counter() + "Loading…";
            string p = it.Path;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BitmapImage bmp = null;
                // The EXIF rotation is read on the worker too, so the bitmap and its angle are
                // applied together.
                int angle = ExifRotation(p);
                long size = 0;
                try
                {
                    size = new FileInfo(p).Length;
                    bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole file during EndInit, so the file isn't held open
                    // afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.UriSource = new Uri(p);
                    bmp.EndInit();
                    // Freezing lets the UI thread use a bitmap created on this worker.
                    bmp.Freeze();
                }
                catch { bmp = null; }
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // A newer load or leaving the photo has changed photoGen, so this result is
                    // discarded.
                    if (gen != photoGen) return;
                    photo.Source = bmp;
                    rot.Angle = angle;
                    infoText.Text = bmp == null
                        ? Counter() + "Can't open this photo. Windows may need an extension for this format (e.g. \"HEIF Image Extensions\")."
                        : Counter() + bmp.PixelWidth + " × " + bmp.PixelHeight + "  ·  " + FmtSize(size) + "  ·  " + it.Modified.ToString("MMM d, yyyy h:mm tt");
                }));
            });
        }

        static int ExifRotation(string p)
        {
            try
            {
                using (FileStream fs = File.OpenRead(p))
                {
                    // DelayCreation reads the metadata without decoding the pixels.
                    BitmapMetadata md = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Metadata as BitmapMetadata;
                    object o = md == null ? null : md.GetQuery("System.Photo.Orientation");
                    if (o == null) return 0;
                    // Maps the EXIF orientation to a clockwise angle: 6 is 90, 3 is 180 and 8 is
                    // 270. Any other value, including mirrored ones, gives 0, and so does any read
                    // error.
                    switch (Convert.ToInt32(o)) { case 8: return 270; case 6: return 90; case 3: return 180; default: return 0; }
                }
            }
            catch { return 0; }
        }

        void ResetZoom() { zoom.ScaleX = zoom.ScaleY = 1; pan.X = pan.Y = 0; }

        void ZoomAt(Point x, double f)
        {
            double cur = zoom.ScaleX;
            // Zoom stays within 1..25; reaching 1 resets both zoom and pan, so the photo fits
            // again.
            double next = Math.Max(1, Math.Min(25, cur * f));
            if (next <= 1.001) { ResetZoom(); return; }
            // Keeps the point under the cursor still: its screen position is pan plus x times
            // scale. Example: x = 400 and 1 → 1.25 shifts pan by -100.
            pan.X += x.X * (cur - next);
            pan.Y += x.Y * (cur - next);
            zoom.ScaleX = zoom.ScaleY = next;
        }

        void ZoomCenter(double f)
        {
            Point c = new Point(photoArea.ActualWidth / 2, photoArea.ActualHeight / 2);
            // Converts the centre of the visible area into unscaled host coordinates, then zooms
            // around that point.
            ZoomAt(new Point((c.X - pan.X) / zoom.ScaleX, (c.Y - pan.Y) / zoom.ScaleY), f);
        }

        void Rotate(double deg)
        {
            // Keeps the angle in 0..359; -90 from 0 gives ((-90 % 360) + 360) % 360 = 270.
            rot.Angle = ((rot.Angle + deg) % 360 + 360) % 360;
            ResetZoom();
        }

        void ToggleSlideshow()
        {
            // The slideshow timer calls Step(1) every 4 seconds, and photos wrap, so it loops
            // until stopped.
            if (slideTimer.IsEnabled) slideTimer.Stop(); else slideTimer.Start();
            UpdateSlideBtn();
            Toast(slideTimer.IsEnabled ? "Slideshow started" : "Slideshow paused", 1.5);
        }

        void UpdateSlideBtn() { slideBtn.Content = slideTimer.IsEnabled ? "\uE769" : "\uE786"; }

        // ---------- keyboard ----------

        void OnKey(object sender, KeyEventArgs e)
        {
            ModifierKeys mods = Keyboard.Modifiers;
            // In the library only Ctrl+F, Ctrl+O and Escape (with text to clear) are taken,
            // exactly as listed; other keys reach the focused control.
            if (player.Visibility != Visibility.Visible)
            {
                if (e.Key == Key.F && mods == ModifierKeys.Control) { search.Focus(); e.Handled = true; }
                else if (e.Key == Key.O && mods == ModifierKeys.Control) { OpenDialog(); e.Handled = true; }
                else if (e.Key == Key.Escape && search.Text.Length > 0) { search.Text = ""; e.Handled = true; }
                return;
            }
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
            // combinations map to the same actions; Alt+Enter toggles fullscreen.
            Key k = e.Key == Key.System ? e.SystemKey : e.Key;
            bool video = current != null && current.Kind == Kind.Video;
            bool ctrl = (mods & ModifierKeys.Control) != 0;
            bool shift = (mods & ModifierKeys.Shift) != 0;
            switch (k)
            {
                case Key.Space: case Key.K: case Key.MediaPlayPause: TogglePlay(); break;
                case Key.Left: if (video) SeekBy(ctrl ? -30 : -5); else Step(-1); break;
                case Key.Right: if (video) SeekBy(ctrl ? 30 : 5); else Step(1); break;
                case Key.J: if (video) SeekBy(-10); break;
                case Key.L: if (video) ToggleRepeat(); break;
                case Key.Up: NudgeVolume(0.05); break;
                case Key.Down: NudgeVolume(-0.05); break;
                case Key.PageUp: case Key.P: case Key.MediaPreviousTrack: Step(-1); break;
                case Key.PageDown: case Key.N: case Key.MediaNextTrack: Step(1); break;
                case Key.F: case Key.F11: case Key.Enter: ToggleFullscreen(); break;
                case Key.Escape:
                    if (mini) ToggleMini();
                    else if (fullscreen) ToggleFullscreen();
                    else ShowLibrary();
                    break;
                case Key.Back: ShowLibrary(); break;
                case Key.M: ToggleMute(); break;
                case Key.C: if (video) ToggleSubs(); break;
                case Key.A: if (video) ToggleAspect(); break;
                case Key.Home: if (video) { SetPos(0); seek.Value = 0; } break;
                case Key.Add: case Key.OemPlus: if (!video) ZoomCenter(1.25); break;
                case Key.Subtract: case Key.OemMinus: if (!video) ZoomCenter(1 / 1.25); break;
                case Key.D0: case Key.NumPad0: if (!video) ResetZoom(); break;
                case Key.R: if (!video) Rotate(shift ? -90 : 90); break;
                case Key.Oem4: if (video) SetSpeed(speedIdx - 1); break; // [
                case Key.Oem6: if (video) SetSpeed(speedIdx + 1); break; // ]
                case Key.OemComma: if (video) { media.FrameStep(false); playing = false; playBtn.Content = "\uE768"; } break; // , frame back
                case Key.OemPeriod: if (video) { media.FrameStep(true); playing = false; playBtn.Content = "\uE768"; } break; // . frame forward
                case Key.B: if (video) NextAB(); break;
                case Key.S: if (video) { if (ctrl) SaveClip(); else SaveScreenshot(); } break;
                case Key.I: ToggleMini(); break;
                case Key.Oem2: case Key.F1: ShowHelp(); break;
                // Keys that aren't handled are left for other controls and don't show the bars.
                default: return;
            }
            e.Handled = true;
            ShowBars();
        }

        void ShowHelp()
        {
            Toast("Space   Play / pause  (photos: slideshow)\n← →   Seek 5 s  (Ctrl: 30 s)  ·  photos: previous / next\n↑ ↓   Volume        M   Mute\nPgUp / PgDn   Previous / next file\nF or double-click   Fullscreen        Esc   Exit / back\nC   Subtitles    [ ]   Speed    L   Repeat    A   Fit/fill    Home   Restart\n, .   Frame back / forward    B   A-B repeat    S   Save frame    Ctrl+S   Save A-B clip\nI   Mini player (drag to move, double-click to restore)\nPhotos:  + − 0  Zoom    R  Rotate    mouse wheel zoom, drag to pan", 10);
        }

        // ---------- drop & resume ----------

        void OnDrop(object sender, DragEventArgs e)
        {
            string[] drop = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (drop == null || drop.Length == 0) return;
            // Every dropped folder is added to the library.
            foreach (string p in drop.Where(System.IO.Directory.Exists)) AddFolder(p);
            // Only the first openable media file is opened; its siblings come in through OpenPath.
            string first = drop.FirstOrDefault(x => File.Exists(x) && KindOf(x) != null);
            if (first != null) OpenPath(first);
            else if (!drop.Any(System.IO.Directory.Exists)) Toast("Shimmer can't open that file type.");
        }

        void SaveResume()
        {
            if (current == null || current.Kind != Kind.Video || !media.IsOpen || !media.HasDuration) return;
            double pos = media.Position, dur = media.Duration;
            // Keeps positions between 10 s and 15 s before the end. For a 100 s video, 50 s is
            // kept, while 5 s or 90 s removes the entry.
            if (pos > 10 && pos < dur - 15) resume[current.Path] = new[] { pos, dur };
            else resume.Remove(current.Path);
        }

        // ---------- settings ----------

        void LoadSettings()
        {
            try
            {
                if (!File.Exists(settingsFile)) return;
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach (string line in File.ReadAllLines(settingsFile))
                {
                    // Each line is "key|value", with resume lines "p|path|position|duration";
                    // lines with no separator are skipped.
                    string[] p = line.Split('|');
                    if (p.Length < 2) continue;
                    double d;
                    switch (p[0])
                    {
                        case "v":
                            if (double.TryParse(p[1], NumberStyles.Float, inv, out d)) volume = Math.Max(0, Math.Min(1, d));
                            break;
                        case "s": sortByName = p[1] == "name"; break;
                        // Folder lines are deduplicated ignoring case; recent lines are added as
                        // they come.
                        case "f": if (!folders.Contains(p[1], StringComparer.OrdinalIgnoreCase)) folders.Add(p[1]); break;
                        case "r": recent.Add(p[1]); break;
                        case "p":
                            double a, b;
                            // A resume line with a missing or unparsable number is dropped.
                            if (p.Length >= 4 && double.TryParse(p[2], NumberStyles.Float, inv, out a)
                                && double.TryParse(p[3], NumberStyles.Float, inv, out b)) resume[p[1]] = new[] { a, b };
                            break;
                    }
                }
            }
            catch { }
        }

        void SaveSettings()
        {
            try
            {
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Volume and sort order come first, then folders, recent files and resume entries,
                // in the order LoadSettings reads them back.
                List<string> lines = new List<string>
                {
                    "v|" + volume.ToString(inv),
                    "s|" + (sortByName ? "name" : "date")
                };
                lines.AddRange(folders.Select(f => "f|" + f));
                lines.AddRange(recent.Select(r => "r|" + r));
                // At most 500 resume entries are written, the newest, which are added last.
                // Numbers use the invariant culture, so the file reads back the same on any locale.
                lines.AddRange(resume.Skip(Math.Max(0, resume.Count - 500)).Select(kv => "p|" + kv.Key + "|" + kv.Value[0].ToString("0.#", inv) + "|" + kv.Value[1].ToString("0.#", inv)));
                Directory.CreateDirectory(Path.GetDirectoryName(settingsFile));
                File.WriteAllLines(settingsFile, lines);
            }
            catch { }
        }
    }
}
