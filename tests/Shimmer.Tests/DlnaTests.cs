using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Shimmer;
using Xunit;

// A fake TV on 127.0.0.1: an SSDP responder, and an HTTP server with a device description and
// an AVTransport control point that records the SOAP calls it gets.
public class DlnaTests : IDisposable
{
    readonly HttpListener http = new HttpListener();
    readonly UdpClient ssdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
    readonly List<KeyValuePair<string, string>> calls = new List<KeyValuePair<string, string>>();
    readonly string root;
    string position = "<RelTime>0:01:02</RelTime><TrackDuration>1:00:00.5</TrackDuration>";

    public DlnaTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        http.Prefixes.Add(root);
        http.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        new Thread(Answer) { IsBackground = true }.Start();
        Dlna.Ssdp = (IPEndPoint)ssdp.Client.LocalEndPoint;
    }

    public void Dispose() { http.Close(); ssdp.Close(); }

    void Answer()
    {
        try
        {
            for (;;)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                string req = Encoding.ASCII.GetString(ssdp.Receive(ref from));
                if (!req.StartsWith("M-SEARCH")) continue;
                byte[] rep = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:service:AVTransport:1\r\nLOCATION: " + root + "desc.xml\r\n\r\n");
                ssdp.Send(rep, rep.Length, from);
            }
        }
        catch { }
    }

    void Serve()
    {
        try
        {
            for (;;)
            {
                HttpListenerContext c = http.GetContext();
                string reply;
                if (c.Request.Url.AbsolutePath == "/desc.xml")
                    reply = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><URLBase>" + root + "base/</URLBase>" +
                        "<device><friendlyName>Living Room TV</friendlyName><serviceList>" +
                        "<service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>rc</controlURL></service>" +
                        "<service><serviceType>urn:schemas-upnp-org:service:AVTransport:1</serviceType><controlURL>ctl/av</controlURL></service>" +
                        "</serviceList></device></root>";
                else
                {
                    string action = c.Request.Headers["SOAPAction"].Trim('"').Split('#')[1];
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    lock (calls) calls.Add(new KeyValuePair<string, string>(action, body));
                    reply = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><u:" + action + "Response>" +
                        (action == "GetPositionInfo" ? position : "") + "</u:" + action + "Response></s:Body></s:Envelope>";
                }
                byte[] b = Encoding.UTF8.GetBytes(reply);
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }
        catch { }
    }

    Renderer Tv => new Renderer { Name = "TV", Control = root + "base/ctl/av", Host = "127.0.0.1" };

    [Fact]
    public void Discover_finds_the_renderer_with_its_name_and_control_url()
    {
        List<Renderer> found = Dlna.Discover();
        Renderer r = Assert.Single(found);
        Assert.Equal("Living Room TV", r.Name);
        Assert.Equal(root + "base/ctl/av", r.Control);
    }

    [Fact]
    public void Load_stops_sets_the_uri_and_plays()
    {
        Dlna.Load(Tv, "http://127.0.0.1:9/t/clip.mp4?a=1&b=2", "Clip", "video/mp4", false);
        Assert.Equal(new[] { "Stop", "SetAVTransportURI", "Play" }, calls.ConvertAll(x => x.Key));
        Assert.Contains("<CurrentURI>http://127.0.0.1:9/t/clip.mp4?a=1&amp;b=2</CurrentURI>", calls[1].Value);
    }

    [Fact]
    public void Seek_and_position_speak_hours_minutes_seconds()
    {
        Dlna.Seek(Tv, 3725);
        Assert.Contains("<Target>1:02:05</Target>", calls[0].Value);

        Assert.True(Dlna.Position(Tv, out double pos, out double dur));
        Assert.Equal(62, pos);
        Assert.Equal(3600.5, dur);

        position = "<TrackDuration>1:00:00</TrackDuration>";
        Assert.False(Dlna.Position(Tv, out pos, out dur));
    }
}
