/*
 * Tests for the Whisper class, run against a loopback HTTP server that serves an engine archive
 * and a model file. The constructor builds the archive in memory, starts a background thread that
 * answers each request from a path-to-bytes map, and points Whisper's static folder and URLs at a
 * fresh temp directory. xUnit makes a new instance for each test, so every test gets its own
 * server, folder and settings. Dispose stops the server and removes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Shimmer;
using Xunit;

// The engine's download and run, against a loopback server that serves a release archive
// holding the stand-in whisper-cli and a small model file.
public class WhisperTests : IDisposable
{
    readonly HttpListener http = new HttpListener();
    readonly string dir = Path.Combine(Path.GetTempPath(), "shimmer-" + Guid.NewGuid().ToString("N"));

    public WhisperTests()
    {
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // then take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        http.Prefixes.Add(root);
        http.Start();

        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            ZipArchiveEntry cli = archive.CreateEntry("Release/whisper-cli.exe");
            // A regular file with its run bit, as Unix zip tools record it.
            cli.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            // The archived executable is copied from the whisper-cli file in the test output
            // folder.
            using (Stream s = cli.Open()) s.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "whisper-cli")));
            using (var w = new StreamWriter(archive.CreateEntry("Release/whisper.dll").Open())) w.Write("library");
        }
        // The model is 300000 zero bytes, large enough for several progress reports during the
        // download.
        var files = new Dictionary<string, byte[]> { ["/engine.zip"] = zip.ToArray(), ["/model.bin"] = new byte[300000] };
        new Thread(() =>
        {
            try
            {
                for (;;)
                {
                    // When Dispose closes the listener, GetContext throws, and the empty catch
                    // ends the thread quietly.
                    HttpListenerContext c = http.GetContext();
                    byte[] b = files[c.Request.Url.AbsolutePath];
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { }
        }) { IsBackground = true }.Start();

        // These statics are shared by every Whisper call, so they must be set before either test
        // installs.
        Whisper.Folder = Path.Combine(dir, "whisper");
        Whisper.EngineUrl = root + "engine.zip";
        Whisper.ModelUrl = root + "model.bin";
    }

    public void Dispose()
    {
        http.Close();
        Directory.Delete(dir, true);
    }

    // One second of a 440 Hz tone, 16 kHz mono, as ExtractSpeechWav writes it.
    string Tone()
    {
        string wav = Path.Combine(dir, "speech.wav");
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            // The two size fields use a data length of 32000: 16000 samples of two bytes each. The
            // RIFF size adds the 36 header bytes that follow it.
            w.Write(0x46464952); w.Write(36 + 32000); w.Write(0x45564157); w.Write(0x20746D66);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000);
            w.Write((short)2); w.Write((short)16);
            w.Write(0x61746164); w.Write(32000);
            for (int i = 0; i < 16000; i++) w.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        }
        return wav;
    }

    [Fact]
    public void Install_then_transcribe_writes_one_cue_for_the_whole_wav()
    {
        var status = new List<string>();
        Assert.False(Whisper.Installed);
        Whisper.Install(status.Add);
        Assert.True(Whisper.Installed);
        // The last status must report completion, and no partial download files may be left
        // behind.
        Assert.Equal("Downloading the speech engine… 100%", status.Last());
        Assert.Empty(Directory.GetFiles(Whisper.Folder, "*.part"));

        string srt = Path.Combine(dir, "transcripts", "clip.srt");
        var progress = new List<double>();
        Whisper.Transcribe(Tone(), srt, progress.Add);
        // Only the end time of each cue is kept, so a single cue ending at one second matches the
        // one-second tone.
        string[] cues = Regex.Matches(File.ReadAllText(srt), @"(\S+) --> (\S+)").Select(m => m.Groups[2].Value).ToArray();
        Assert.Equal(new[] { "00:00:01,000" }, cues);
        Assert.Equal(1.0, progress.Max());
    }

    [Fact]
    public void Transcribe_throws_when_the_model_is_gone()
    {
        Whisper.Install(_ => { });
        // Removing only the model while the engine stays installed forces the engine itself to
        // fail at load time.
        File.Delete(Path.Combine(Whisper.Folder, "ggml-base.bin"));
        string srt = Path.Combine(dir, "clip.srt");
        var e = Assert.Throws<IOException>(() => Whisper.Transcribe(Tone(), srt, _ => { }));
        Assert.Contains("failed to load model", e.Message);
        // A failed run must not leave an SRT behind.
        Assert.False(File.Exists(srt));
    }
}
