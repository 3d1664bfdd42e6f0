/*
 * Finds UPnP media renderers on the local network with an SSDP search, then drives them through
 * SOAP AVTransport actions while a small HTTP server hands them the chosen video or photo.
 * Discover collects LOCATION URLs from multicast replies, fetches each device description and
 * keeps one Renderer per control URL. CastServer must be started before Serve, because Serve
 * builds its URL from the listener's port. That URL and the Mime value are what Dlna.Load passes
 * to a renderer. The server shares file, mime and image across request threads under one lock and
 * answers only paths that carry its random token, honouring byte ranges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml;

namespace Shimmer
{
    /// <summary>
    /// Control holds the absolute SOAP control URL every action is posted to, and Host holds the
    /// host of the device's base URI.
    /// </summary>
    internal class Renderer { public string Name, Control, Host; }

    // ---------- UPnP / DLNA : SSDP discovery + AVTransport ----------
    internal static class Dlna
    {
        /// <summary>
        /// One constant serves as the SSDP search target, the SOAP body namespace and the prefix of
        /// the SOAPAction header.
        /// </summary>
        const string Service = "urn:schemas-upnp-org:service:AVTransport:1";
        /// <summary>Where the search goes: the SSDP multicast group, unless a test points it elsewhere.</summary>
        internal static IPEndPoint Ssdp = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

        /// <summary>
        /// Blocks for about three seconds of listening plus one description download per replying
        /// device. Devices whose description fails to download or parse are skipped without error.
        /// </summary>
        public static List<Renderer> Discover()
        {
            var found = new List<Renderer>();
            var seen = new HashSet<string>();
            // MX: 2 lets devices delay their reply by up to two seconds, which still lands inside
            // the three-second listening window below.
            byte[] req = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + Service + "\r\n\r\n");
            using (var u = new UdpClient(0))
            {
                // The search goes out twice because a UDP datagram can be lost; repeated replies
                // collapse in the seen set.
                u.Send(req, req.Length, Ssdp); u.Send(req, req.Length, Ssdp);
                var until = DateTime.Now.AddSeconds(3);
                while (DateTime.Now < until)
                {
                    // Polling Available instead of blocking in Receive lets the loop end on time
                    // even when nobody answers.
                    if (u.Available == 0) { Thread.Sleep(50); continue; }
                    var rep = new IPEndPoint(IPAddress.Any, 0);
                    string txt = Encoding.ASCII.GetString(u.Receive(ref rep));
                    // Multiline makes ^ match at each header line, so LOCATION is found wherever
                    // it sits in the reply.
                    var m = Regex.Match(txt, @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (m.Success) seen.Add(m.Groups[1].Value);
                }
            }
            foreach (string loc in seen)
                try
                {
                    // A null XmlResolver stops the parser from fetching any external DTD or entity
                    // the description refers to.
                    var doc = new XmlDocument { XmlResolver = null };
                    using (var wc = new WebClient { Encoding = Encoding.UTF8 }) doc.LoadXml(wc.DownloadString(loc));
                    var urlBase = doc.GetElementsByTagName("URLBase");
                    Uri baseUri = new Uri(urlBase.Count > 0 && urlBase[0].InnerText.Trim().Length > 0 ? urlBase[0].InnerText.Trim() : loc);
                    foreach (XmlElement svc in doc.GetElementsByTagName("service"))
                    {
                        string st = Child(svc, "serviceType");
                        if (st == null || !st.Contains("AVTransport")) continue;
                        // Takes the first friendlyName anywhere in the document, falling back to
                        // the host when there is none.
                        var names = doc.GetElementsByTagName("friendlyName");
                        found.Add(new Renderer
                        {
                            Name = names.Count > 0 ? names[0].InnerText.Trim() : baseUri.Host,
                            Control = new Uri(baseUri, Child(svc, "controlURL")).ToString(),
                            Host = baseUri.Host
                        });
                        // Only the first AVTransport service of each description becomes a
                        // Renderer.
                        break;
                    }
                }
                catch { }
            // Two LOCATION URLs for the same device yield the same Control; grouping keeps the
            // first, then the list is sorted by name.
            return found.GroupBy(r => r.Control).Select(g => g.First()).OrderBy(r => r.Name).ToList();
        }

        /// <summary>
        /// Matches direct children by local name, so any namespace prefix is ignored; returns null
        /// when no such child exists.
        /// </summary>
        static string Child(XmlElement e, string name)
        { foreach (XmlNode n in e.ChildNodes) if (n.LocalName == name) return n.InnerText.Trim(); return null; }

        /// <summary>
        /// Action and args are spliced in unescaped, so callers escape their values. InstanceID is
        /// always 0. Returns the response body, while an HTTP error status surfaces as a
        /// WebException.
        /// </summary>
        static string Soap(Renderer r, string action, string args)
        {
            string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + Service + "\"><InstanceID>0</InstanceID>" + args + "</u:" + action + "></s:Body></s:Envelope>";
            using (var wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers["Content-Type"] = "text/xml; charset=\"utf-8\"";
                wc.Headers["SOAPAction"] = "\"" + Service + "#" + action + "\"";
                return wc.UploadString(r.Control, body);
            }
        }

        /// <summary>
        /// Title and URL are escaped inside the DIDL, and the whole DIDL is escaped again because
        /// it travels as text inside CurrentURIMetaData.
        /// </summary>
        public static void Load(Renderer r, string url, string title, string mime, bool image)
        {
            string didl = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
                "<item id=\"0\" parentID=\"-1\" restricted=\"1\"><dc:title>" + SecurityElement.Escape(title) + "</dc:title>" +
                "<upnp:class>object.item." + (image ? "imageItem.photo" : "videoItem") + "</upnp:class>" +
                "<res protocolInfo=\"http-get:*:" + mime + ":DLNA.ORG_OP=01;DLNA.ORG_FLAGS=01700000000000000000000000000000\">" + SecurityElement.Escape(url) + "</res></item></DIDL-Lite>";
            // A failing Stop is ignored, so a renderer that refuses it still receives the new URI;
            // failures of the next two calls reach the caller.
            try { Soap(r, "Stop", ""); } catch { }
            Soap(r, "SetAVTransportURI", "<CurrentURI>" + SecurityElement.Escape(url) + "</CurrentURI><CurrentURIMetaData>" + SecurityElement.Escape(didl) + "</CurrentURIMetaData>");
            Soap(r, "Play", "<Speed>1</Speed>");
        }
        public static void Play(Renderer r) { Soap(r, "Play", "<Speed>1</Speed>"); }
        public static void Pause(Renderer r) { Soap(r, "Pause", ""); }
        public static void Stop(Renderer r) { Soap(r, "Stop", ""); }
        /// <summary>
        /// Negative targets clamp to zero and hours do not wrap at 24. For example, 3725.9 seconds
        /// sends 1:02:05, dropping the fraction.
        /// </summary>
        public static void Seek(Renderer r, double seconds)
        {
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0, seconds));
            Soap(r, "Seek", "<Unit>REL_TIME</Unit><Target>" + (int)ts.TotalHours + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00") + "</Target>");
        }
        /// <summary>
        /// Returns false when the reply has no parsable RelTime. dur stays 0 when TrackDuration is
        /// missing or unreadable.
        /// </summary>
        public static bool Position(Renderer r, out double pos, out double dur)
        {
            pos = dur = 0;
            string x = Soap(r, "GetPositionInfo", "");
            // The character class admits only digits, colons and dots, so a non-numeric value is
            // treated as absent.
            var a = Regex.Match(x, @"<RelTime>([\d:.]+)</RelTime>");
            var b = Regex.Match(x, @"<TrackDuration>([\d:.]+)</TrackDuration>");
            if (!a.Success) return false;
            pos = Seconds(a.Groups[1].Value);
            if (b.Success) dur = Seconds(b.Groups[1].Value);
            return true;
        }
        /// <summary>
        /// "0:01:30" parses as h:m:s and gives 90; unparsable text gives 0 rather than throwing.
        /// </summary>
        static double Seconds(string hms)
        { TimeSpan t; return TimeSpan.TryParse(hms, out t) ? t.TotalSeconds : 0; }

        /// <summary>
        /// Connecting a UDP socket sends nothing; it only makes the OS choose the route and local
        /// interface toward host, whose address is returned.
        /// </summary>
        public static string LocalAddressFor(string host)
        {
            using (var u = new UdpClient())
            { u.Connect(host, 1900); return ((IPEndPoint)u.Client.LocalEndPoint).Address.ToString(); }
        }

        /// <summary>
        /// Case-insensitive by extension; a missing or unknown extension falls back to video/mp4.
        /// </summary>
        public static string Mime(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".mkv": return "video/x-matroska";
                case ".webm": return "video/webm";
                case ".mov": return "video/quicktime";
                case ".avi": return "video/x-msvideo";
                case ".wmv": case ".asf": return "video/x-ms-wmv";
                case ".mpg": case ".mpeg": case ".vob": return "video/mpeg";
                case ".ts": case ".m2ts": case ".mts": return "video/mp2t";
                case ".3gp": return "video/3gpp";
                case ".flv": return "video/x-flv";
                default: return "video/mp4";
            }
        }
    }

    // ---------- HTTP media server with Range support ----------
    internal class CastServer
    {
        /// <summary>
        /// Null before Start and after Stop; Port throws while it is null.
        /// </summary>
        private TcpListener listener;
        private string file, mime;
        private byte[] image;
        // Serve sets file, mime and image together under this lock, and each request reads them
        // together under it, so a request never sees half of a switch to the next item.
        private readonly object gate = new object();
        /// <summary>
        /// A random 32-hex-digit path segment; requests whose path does not begin with it get 404.
        /// </summary>
        private readonly string token = Guid.NewGuid().ToString("N");

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Port 0 lets the OS pick a free port. The accept thread exits once Stop makes
        /// AcceptTcpClient throw, and each connection runs on the thread pool.
        /// </summary>
        public void Start()
        {
            if (listener != null) return;
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = listener.AcceptTcpClient(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(c));
                }
            }) { IsBackground = true }.Start();
        }
        public void Stop()
        {
            if (listener != null) listener.Stop();
            listener = null;
        }

        public string Serve(string path, bool photo, int rotation, string localIp)
        {
            lock (gate)
            {
                if (photo)
                {
                    BitmapSource b = MediaTools.LoadPhoto(path, rotation);
                    var enc = new JpegBitmapEncoder { QualityLevel = 90 };
                    enc.Frames.Add(BitmapFrame.Create(b));
                    using (var ms = new MemoryStream())
                    { enc.Save(ms); image = ms.ToArray(); mime = "image/jpeg"; }
                }
                else { image = null; mime = Dlna.Mime(path); }
                file = path;
                return "http://" + localIp + ":" + Port + "/" + token + "/" + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(path)) + (photo ? ".jpg" : Path.GetExtension(path));
            }
        }
        public string Mime { get { return mime; } }

        private void Handle(TcpClient c)
        {
            try
            {
                using (c)
                using (var st = c.GetStream())
                {
                    // A stalled client times out after 15 seconds; the resulting exception is
                    // swallowed below and the connection closes.
                    st.ReadTimeout = 15000;
                    var hdr = new StringBuilder();
                    int b;
                    while ((b = st.ReadByte()) >= 0)
                    {
                        hdr.Append((char)b);
                        // Header blocks over 16384 characters are dropped without a reply.
                        if (hdr.Length > 16384) return;
                        // Stops at the blank line ending the headers; if the stream ends first,
                        // whatever arrived is parsed.
                        if (hdr.Length >= 4 && hdr.ToString(hdr.Length - 4, 4) == "\r\n\r\n") break;
                    }
                    var lines = hdr.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    string[] req = lines[0].Split(' ');
                    string file, mime; byte[] image;
                    // A local snapshot keeps this request on one item even if Serve switches items
                    // while the body is being sent.
                    lock (gate) { file = this.file; mime = this.mime; image = this.image; }
                    if (req.Length < 2 || !req[1].StartsWith("/" + token + "/") || file == null)
                    { byte[] nf = Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); st.Write(nf, 0, nf.Length); return; }
                    using (Stream src = image != null ? new MemoryStream(image) : File.OpenRead(file))
                    {
                        // An empty source gives end -1, so a plain request answers with
                        // Content-Length 0.
                        long total = src.Length, start = 0, end = total - 1;
                        bool partial = false;
                        // Only the first Range header is used, and for "bytes=0-99,200-299" only
                        // 0-99 is served.
                        var m = lines.Select(l => Regex.Match(l, @"^Range:\s*bytes=(\d*)-(\d*)", RegexOptions.IgnoreCase)).FirstOrDefault(x => x.Success);
                        if (m != null)
                        {
                            partial = true;
                            // With total 1000: "100-" gives 100..999, "100-5000" gives 100..999,
                            // "-200" gives 800..999, "-5000" gives 0..999. A number too large for
                            // long throws and the connection closes.
                            if (m.Groups[1].Value.Length > 0) start = long.Parse(m.Groups[1].Value);
                            if (m.Groups[2].Value.Length > 0) end = Math.Min(end, long.Parse(m.Groups[2].Value));
                            if (m.Groups[1].Value.Length == 0 && m.Groups[2].Value.Length > 0) { start = Math.Max(0, total - long.Parse(m.Groups[2].Value)); end = total - 1; }
                            // A start at or past the end of the file leaves nothing to send, so the
                            // answer is 416 with the real size rather than a span that runs backwards.
                            if (start > end)
                            { byte[] rn = Encoding.ASCII.GetBytes("HTTP/1.1 416 Range Not Satisfiable\r\nContent-Range: bytes */" + total + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"); st.Write(rn, 0, rn.Length); return; }
                        }
                        var h = new StringBuilder();
                        h.Append(partial ? "HTTP/1.1 206 Partial Content\r\n" : "HTTP/1.1 200 OK\r\n");
                        h.Append("Content-Type: " + mime + "\r\nContent-Length: " + (end - start + 1) + "\r\nAccept-Ranges: bytes\r\n");
                        if (partial) h.Append("Content-Range: bytes " + start + "-" + end + "/" + total + "\r\n");
                        // Photos are labelled Interactive and video Streaming.
                        h.Append("transferMode.dlna.org: " + (image != null ? "Interactive" : "Streaming") + "\r\n");
                        h.Append("contentFeatures.dlna.org: DLNA.ORG_OP=01;DLNA.ORG_FLAGS=01700000000000000000000000000000\r\nConnection: close\r\n\r\n");
                        byte[] hb = Encoding.ASCII.GetBytes(h.ToString());
                        st.Write(hb, 0, hb.Length);
                        // HEAD gets the same headers but no body.
                        if (req[0] == "HEAD") return;
                        src.Seek(start, SeekOrigin.Begin);
                        var buf = new byte[65536];
                        long left = end - start + 1;
                        int n;
                        // Each read is capped by what remains, so no more than Content-Length
                        // bytes go out; a short source ends the loop early.
                        while (left > 0 && (n = src.Read(buf, 0, (int)Math.Min(buf.Length, left))) > 0) { st.Write(buf, 0, n); left -= n; }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Time starts at -1 unless a value is assigned.
    /// </summary>
    internal class TextHit { public string Snippet; public double Time = -1; }
}
