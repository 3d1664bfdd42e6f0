using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Shimmer
{
    /// <summary>
    /// Where the words heard in a video are kept: one .srt a video under the app's own folder,
    /// so no video folder is ever written to.
    /// </summary>
    internal static class Transcripts
    {
        static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Shimmer", "transcripts");
        // Search asks for every video on every keystroke, so what was read (or found missing)
        // is kept until Forget.
        static readonly Dictionary<string, List<Sub>> cache = new Dictionary<string, List<Sub>>(StringComparer.OrdinalIgnoreCase);

        public static string FileFor(string video)
        {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(video).ToLowerInvariant()));
            return Path.Combine(Folder, Convert.ToHexString(hash) + ".srt");
        }

        /// <summary>The transcript's cues, or null when the video has none.</summary>
        public static List<Sub> Get(string video)
        {
            lock (cache)
            {
                if (cache.TryGetValue(video, out List<Sub> subs)) return subs;
                string file = FileFor(video);
                subs = File.Exists(file) ? MainWindow.ParseSubs(file) : null;
                cache[video] = subs;
                return subs;
            }
        }

        public static void Forget(string video)
        {
            lock (cache) cache.Remove(video);
        }
    }

    /// <summary>
    /// The whisper.cpp engine, downloaded once into the user's local app data and run on this PC.
    /// </summary>
    internal static class Whisper
    {
        internal static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Shimmer", "whisper");
        internal static string EngineUrl = "https://github.com/ggml-org/whisper.cpp/releases/latest/download/whisper-bin-x64.zip";
        internal static string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin";

        static string Cli => Path.Combine(Folder, "whisper-cli.exe");
        static string Model => Path.Combine(Folder, "ggml-base.bin");

        public static bool Installed => File.Exists(Cli) && File.Exists(Model);

        /// <summary>
        /// Downloads the engine and the model. Each file is written under a temporary name and
        /// moved into place only when complete, so a broken download never counts as installed.
        /// </summary>
        public static void Install(Action<string> status)
        {
            Directory.CreateDirectory(Folder);
            string zip = Path.Combine(Folder, "engine.zip.part"), model = Model + ".part";
            using (WebClient engineClient = new WebClient())
            using (WebClient modelClient = new WebClient())
            using (Stream engine = engineClient.OpenRead(EngineUrl))
            using (Stream weights = modelClient.OpenRead(ModelUrl))
            {
                // Both answers are open before either is read, so the percentage covers the
                // whole download.
                long total = Length(engineClient) + Length(modelClient), done = 0;
                int shown = -1;
                Action<int> copied = n =>
                {
                    done += n;
                    int pct = total > 0 ? (int)(done * 100 / total) : 0;
                    if (pct != shown) status("Downloading the speech engine… " + (shown = pct) + "%");
                };
                Copy(engine, zip, copied);
                Copy(weights, model, copied);
            }
            using (ZipArchive archive = ZipFile.OpenRead(zip))
                foreach (ZipArchiveEntry e in archive.Entries)
                {
                    // The release keeps its program and libraries under Release/.
                    if (!e.FullName.StartsWith("Release/", StringComparison.OrdinalIgnoreCase) || e.Name.Length == 0) continue;
                    string dst = Path.Combine(Folder, e.Name);
                    e.ExtractToFile(dst + ".part", true);
                    File.Move(dst + ".part", dst, true);
                }
            File.Delete(zip);
            File.Move(model, Model, true);
        }

        static long Length(WebClient wc)
        {
            long n;
            return long.TryParse(wc.ResponseHeaders?["Content-Length"], out n) ? n : 0;
        }

        static void Copy(Stream from, string file, Action<int> copied)
        {
            using (FileStream to = File.Create(file))
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = from.Read(buf, 0, buf.Length)) > 0) { to.Write(buf, 0, n); copied(n); }
            }
        }

        /// <summary>
        /// Runs whisper-cli on a 16 kHz mono WAV and writes its words as SRT to srt; progress
        /// goes from 0 to 1.
        /// </summary>
        public static void Transcribe(string wav, string srt, Action<double> progress)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(srt));
            // Deleted first, so a file left from an earlier run can't pass for this one's.
            File.Delete(srt);
            ProcessStartInfo psi = new ProcessStartInfo(Cli)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Folder
            };
            // -of takes the output path without its extension; whisper adds .srt.
            foreach (string a in new[] { "-m", Model, "-f", wav, "-l", "auto", "-osrt", "-of", Path.ChangeExtension(srt, null), "-pp" })
                psi.ArgumentList.Add(a);
            string lastError = null;
            using (Process p = Process.Start(psi))
            {
                // Both streams are drained as they come, so neither fills and stalls whisper.
                p.ErrorDataReceived += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(e.Data)) return;
                    Match m = Regex.Match(e.Data, @"progress\s*=\s*(\d+)%");
                    if (m.Success) progress(int.Parse(m.Groups[1].Value) / 100.0);
                    else lastError = e.Data.Trim();
                };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();
                if (p.ExitCode != 0 || !File.Exists(srt))
                    throw new IOException("The speech engine failed" + (lastError != null ? ": " + lastError : "."));
            }
        }
    }
}
