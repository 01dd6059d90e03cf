// Stands in for the gPodder directory (gpodder.net's public web API: top list, search, devices, OPML subscriptions)
// and for the podcast publishers' hosts (RSS feeds, enclosures, logos), on 127.0.0.1, from data/catalog.json and data/accounts.json.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace GPodderServer
{
    public class Podcast
    {
        public string Slug { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Subscribers { get; set; }
        public string Type { get; set; }
        public int Episodes { get; set; }
        public int EveryDays { get; set; }
        public string Color { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public int Error { get; set; }
    }

    public class Account
    {
        public string User { get; set; }
        public string Password { get; set; }
        public List<Device> Devices { get; set; }
    }

    public class Device
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string Type { get; set; }
        public List<string> Subscriptions { get; set; }
    }

    public sealed class Server : IDisposable
    {
        private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

        private readonly WebApplication _app;
        private readonly List<Podcast> _catalog;
        private readonly List<Account> _accounts;
        // "user/device" -> the OPML last uploaded for that device
        private readonly ConcurrentDictionary<string, string> _uploads = new ConcurrentDictionary<string, string>();
        // slug -> publication dates of episodes published after the catalog's own
        private readonly ConcurrentDictionary<string, List<DateTime>> _published = new ConcurrentDictionary<string, List<DateTime>>();
        private readonly ConcurrentDictionary<string, byte[]> _logos = new ConcurrentDictionary<string, byte[]>();

        public string BaseAddress { get; }
        public int Port { get; }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GPodderServer <port>");
                return;
            }
            using (var server = Start(int.Parse(args[0])))
            {
                Console.WriteLine("GPodderServer listening on " + server.BaseAddress);
                server._app.WaitForShutdown();
            }
        }

        // Port 0 picks a free port; BaseAddress and Port give the one bound.
        public static Server Start(int port)
        {
            return new Server(port);
        }

        private Server(int port)
        {
            string dataDir = Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "data");
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            _catalog = JsonSerializer.Deserialize<List<Podcast>>(File.ReadAllText(Path.Combine(dataDir, "catalog.json")), options);
            _accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(Path.Combine(dataDir, "accounts.json")), options);

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = dataDir });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            _app = builder.Build();
            Map(_app);
            _app.Start();
            BaseAddress = _app.Urls.First();
            Port = new Uri(BaseAddress).Port;
        }

        public void Stop()
        {
            _app.StopAsync().Wait();
        }

        public void Dispose()
        {
            Stop();
            ((IDisposable)_app).Dispose();
        }

        private void Map(WebApplication app)
        {
            // The directory
            app.MapGet("/toplist/{n:int}.json", (HttpRequest req, int n) =>
                Results.Json(_catalog.OrderByDescending(p => p.Subscribers).Take(n).Select(p => Entry(req, p))));

            app.MapGet("/search.json", (HttpRequest req) =>
            {
                string[] words = ((string)req.Query["q"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return Results.Json(_catalog
                    .Where(p => words.Length > 0 && words.All(w => (p.Title + " " + p.Description).Contains(w, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(p => p.Subscribers)
                    .Select(p => Entry(req, p)));
            });

            app.MapGet("/api/2/devices/{user}.json", (HttpContext ctx, string user) =>
            {
                var account = _accounts.FirstOrDefault(a => a.User == user);
                if (account == null || !BasicAuth(ctx.Request, account.User, account.Password))
                    return Challenge(ctx, "gpodder");
                return Results.Json(account.Devices.Select(d => new
                {
                    id = d.Id,
                    caption = d.Caption,
                    type = d.Type,
                    subscriptions = XDocument.Parse(Opml(ctx.Request, user, d)).Descendants("outline").Count(o => o.Attribute("xmlUrl") != null)
                }));
            });

            app.MapGet("/subscriptions/{user}/{device}.opml", (HttpContext ctx, string user, string device) =>
            {
                var account = _accounts.FirstOrDefault(a => a.User == user);
                if (account == null || !BasicAuth(ctx.Request, account.User, account.Password))
                    return Challenge(ctx, "gpodder");
                var d = account.Devices.FirstOrDefault(x => x.Id == device);
                return d == null ? Results.NotFound() : Results.Text(Opml(ctx.Request, user, d), "text/x-opml");
            });

            app.MapPut("/subscriptions/{user}/{device}.opml", async (HttpContext ctx, string user, string device) =>
            {
                var account = _accounts.FirstOrDefault(a => a.User == user);
                if (account == null || !BasicAuth(ctx.Request, account.User, account.Password))
                    return Challenge(ctx, "gpodder");
                if (!account.Devices.Any(x => x.Id == device))
                    return Results.NotFound();
                string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                try
                {
                    XDocument.Parse(body);
                }
                catch (System.Xml.XmlException e)
                {
                    return Results.Text("Not OPML: " + e.Message, statusCode: 400);
                }
                // The stored body is later served byte for byte, and it only has to be well-formed
                // XML, not OPML. gpodder.net instead reads an uploaded OPML into the device's
                // subscription list and builds the OPML it returns from that list.
                _uploads[user + "/" + device] = body;
                return Results.Ok();
            });

            // The publishers
            app.MapGet("/feeds/{slug}.xml", (HttpContext ctx, string slug) =>
            {
                var p = Find(slug);
                if (p == null)
                    return Results.NotFound();
                if (p.Error != 0)
                    return Results.Text("The feed host failed.", statusCode: p.Error);
                if (p.User != null && !BasicAuth(ctx.Request, p.User, p.Password))
                    return Challenge(ctx, p.Title);
                return Results.Text(Xml(Rss(ctx.Request, p)), "application/rss+xml");
            });

            // A new episode, as the publisher would release one; answers its number.
            app.MapPost("/feeds/{slug}/episodes", (string slug) =>
            {
                var p = Find(slug);
                if (p == null)
                    return Results.NotFound();
                var dates = _published.GetOrAdd(slug, _ => new List<DateTime>());
                lock (dates)
                {
                    dates.Add(DateTime.UtcNow);
                    return Results.Json(new { episode = p.Episodes + dates.Count });
                }
            });

            app.MapGet("/media/{slug}/{file}", (string slug, string file) =>
            {
                var p = Find(slug);
                int n;
                if (p == null || !int.TryParse(Path.GetFileNameWithoutExtension(file), out n) || n < 1 || n > Count(p)
                    || Path.GetExtension(file) != "." + Kind(p).Ext)
                    return Results.NotFound();
                return Results.Bytes(Media(p, n), Kind(p).Mime, enableRangeProcessing: true);
            });

            app.MapGet("/logos/{slug}.png", (string slug) =>
            {
                var p = Find(slug);
                return p == null ? Results.NotFound() : Results.Bytes(_logos.GetOrAdd(slug, _ => Logo(p.Color)), "image/png");
            });

            app.MapGet("/podcasts/{slug}.html", (string slug) =>
            {
                var p = Find(slug);
                return p == null ? Results.NotFound() : Results.Content("<html><head><title>" + WebUtility.HtmlEncode(p.Title)
                    + "</title></head><body><h1>" + WebUtility.HtmlEncode(p.Title) + "</h1><p>"
                    + WebUtility.HtmlEncode(p.Description) + "</p></body></html>", "text/html");
            });
        }

        private Podcast Find(string slug)
        {
            return _catalog.FirstOrDefault(p => p.Slug == slug);
        }

        private static string Base(HttpRequest req)
        {
            return req.Scheme + "://" + req.Host.Value;
        }

        private static object Entry(HttpRequest req, Podcast p)
        {
            // Here mygpo_link is the podcast's own web page, the same as website. On gpodder.net
            // it links to the podcast's page on the directory site instead.
            return new
            {
                url = Base(req) + "/feeds/" + p.Slug + ".xml",
                title = p.Title,
                description = p.Description,
                subscribers = p.Subscribers,
                logo_url = Base(req) + "/logos/" + p.Slug + ".png",
                website = Base(req) + "/podcasts/" + p.Slug + ".html",
                mygpo_link = Base(req) + "/podcasts/" + p.Slug + ".html"
            };
        }

        private static bool BasicAuth(HttpRequest req, string user, string password)
        {
            string header = req.Headers.Authorization;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())) == user + ":" + password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static IResult Challenge(HttpContext ctx, string realm)
        {
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"" + realm.Replace("\"", "") + "\"";
            return Results.Text("Unauthorized", statusCode: 401);
        }

        private static string Xml(XDocument doc)
        {
            return doc.Declaration + "\n" + doc;
        }

        // The device's uploaded OPML, else the one its catalog subscriptions make.
        private string Opml(HttpRequest req, string user, Device d)
        {
            string uploaded;
            if (_uploads.TryGetValue(user + "/" + d.Id, out uploaded))
                return uploaded;
            return Xml(new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("opml", new XAttribute("version", "2.0"),
                    new XElement("head", new XElement("title", d.Caption)),
                    new XElement("body", d.Subscriptions.Select(Find).Select(p => new XElement("outline",
                        new XAttribute("type", "rss"),
                        new XAttribute("text", p.Title),
                        new XAttribute("title", p.Title),
                        new XAttribute("xmlUrl", Base(req) + "/feeds/" + p.Slug + ".xml")))))));
        }

        private int Count(Podcast p)
        {
            List<DateTime> dates;
            if (!_published.TryGetValue(p.Slug, out dates))
                return p.Episodes;
            lock (dates)
                return p.Episodes + dates.Count;
        }

        // The catalog's episodes are spread back from yesterday morning, EveryDays apart; later ones carry their publication time.
        private DateTime Published(Podcast p, int n)
        {
            // Catalog dates come from the current UTC date on every request, so each one moves a
            // day later at every UTC midnight, which a published feed's fixed dates do not. For
            // example, with Episodes 10 and EveryDays 7, episode 10 is yesterday at 06:00 and
            // episode 9 is eight days ago at 06:00.
            if (n <= p.Episodes)
                return DateTime.UtcNow.Date.AddDays(-1 - (p.Episodes - n) * p.EveryDays).AddHours(6);
            var dates = _published[p.Slug];
            lock (dates)
                return dates[n - p.Episodes - 1];
        }

        private static int Seconds(Podcast p, int n)
        {
            return 4 + (n * 11 + p.Slug.Length) % 27;
        }

        private static (string Ext, string Mime) Kind(Podcast p)
        {
            switch (p.Type)
            {
                case "video": return ("mp4", "video/mp4");
                case "other": return ("pdf", "application/pdf");
                default: return ("mp3", "audio/mpeg");
            }
        }

        private XDocument Rss(HttpRequest req, Podcast p)
        {
            string site = Base(req) + "/podcasts/" + p.Slug + ".html";
            string logo = Base(req) + "/logos/" + p.Slug + ".png";
            var channel = new XElement("channel",
                new XElement("title", p.Title),
                new XElement("link", site),
                new XElement("description", p.Description),
                new XElement("language", "en"),
                new XElement("image", new XElement("url", logo), new XElement("title", p.Title), new XElement("link", site)),
                new XElement(Itunes + "image", new XAttribute("href", logo)),
                new XElement(Itunes + "summary", p.Description));
            for (int n = Count(p); n >= 1; n--)
            {
                channel.Add(new XElement("item",
                    new XElement("guid", new XAttribute("isPermaLink", "false"), p.Slug + "/" + n),
                    new XElement("title", p.Title + ", episode " + n),
                    new XElement("pubDate", Published(p, n).ToString("r")),
                    new XElement("link", site + "#episode-" + n),
                    new XElement("description", "Episode " + n + " of " + p.Title + ". " + p.Description),
                    new XElement("enclosure",
                        new XAttribute("url", Base(req) + "/media/" + p.Slug + "/" + n + "." + Kind(p).Ext),
                        new XAttribute("type", Kind(p).Mime),
                        new XAttribute("length", MediaLength(p, n))),
                    new XElement(Itunes + "duration", TimeSpan.FromSeconds(Seconds(p, n)).ToString(@"hh\:mm\:ss"))));
            }
            return new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("rss", new XAttribute("version", "2.0"), new XAttribute(XNamespace.Xmlns + "itunes", Itunes.NamespaceName), channel));
        }

        private static long MediaLength(Podcast p, int n)
        {
            return Kind(p).Ext == "mp3" ? FrameStart(Frames(Seconds(p, n))) : Media(p, n).Length;
        }

        private static byte[] Media(Podcast p, int n)
        {
            switch (Kind(p).Ext)
            {
                case "mp4": return Mp4(Seconds(p, n));
                case "pdf": return Pdf(p.Title + ", episode " + n);
                default: return Mp3(Seconds(p, n));
            }
        }

        // MPEG-1 Layer III, 128 kbit/s, 44100 Hz, joint stereo: 1152 samples a frame, 144 * 128000 / 44100 = 417.96 bytes a
        // frame, so a frame is 418 bytes (padding bit set) where the running total needs it. Zero side info and main data is silence.
        private static int Frames(int seconds)
        {
            return (seconds * 44100 + 1151) / 1152;
        }

        private static long FrameStart(long frame)
        {
            return frame * 144 * 128000 / 44100;
        }

        private static byte[] Mp3(int seconds)
        {
            int frames = Frames(seconds);
            var data = new byte[FrameStart(frames)];
            for (int i = 0; i < frames; i++)
            {
                long start = FrameStart(i);
                bool padded = FrameStart(i + 1) - start == 418;
                data[start] = 0xFF;
                data[start + 1] = 0xFB;
                data[start + 2] = (byte)(padded ? 0x92 : 0x90);
                data[start + 3] = 0x64;
            }
            return data;
        }

        // An ISO media file's boxes: ftyp, then an mdat of 1000 bytes a second.
        private static byte[] Mp4(int seconds)
        {
            var data = new byte[32 + seconds * 1000];
            BinaryPrimitives.WriteInt32BigEndian(data, 24);
            Encoding.ASCII.GetBytes("ftypisom").CopyTo(data, 4);
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(12), 0x200);
            Encoding.ASCII.GetBytes("isommp41").CopyTo(data, 16);
            BinaryPrimitives.WriteInt32BigEndian(data.AsSpan(24), data.Length - 24);
            Encoding.ASCII.GetBytes("mdat").CopyTo(data, 28);
            return data;
        }

        // A one-page PDF showing the text.
        private static byte[] Pdf(string text)
        {
            string content = "BT /F1 14 Tf 30 100 Td (" + text.Replace("\\", "").Replace("(", "").Replace(")", "") + ") Tj ET";
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 200] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        // A 300x300 square in the podcast's colour with a white disc.
        private static byte[] Logo(string color)
        {
            using (var bitmap = new SKBitmap(300, 300))
            {
                using (var canvas = new SKCanvas(bitmap))
                using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
                {
                    canvas.Clear(SKColor.Parse(color));
                    canvas.DrawCircle(150, 150, 90, paint);
                }
                using (var image = SKImage.FromBitmap(bitmap))
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                    return png.ToArray();
            }
        }
    }
}
