/*
 * These tests run lorleLio.exe inside the test process with a URL, a target folder, a width and a
 * height, while a background thread serves in-memory images from a loopback HttpListener. Each
 * test puts bytes into the shared files dictionary, either through Serve or directly. It then
 * checks the exit code and whatever was written under a random temp folder. The constructor starts
 * the listener before any Run call. Dispose closes it, which makes GetContext throw and ends the
 * serving thread, and then deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace lorleLio.Tests
{
    // Startet lorleLio.exe wie das aufrufende Programm und liefert die Bilder über einen HttpListener auf 127.0.0.1.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Keys are URL paths without the leading slash. Tests write them before calling Run, and
        /// the serving thread reads them.
        /// </summary>
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        readonly HttpListener listener = new HttpListener();
        readonly string baseUrl;
        /// <summary>
        /// Only the name is generated here and the folder is not created.
        /// RefusesUnusableArgumentsWithoutWriting relies on it not existing.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so the
            // HttpListener can take that port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            baseUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body;
                    // AbsolutePath excludes the query, so "query.png?v=2" looks up "query.png". A
                    // trailing slash is kept, so "slash.png/" matches only the key registered with
                    // that slash.
                    if (files.TryGetValue(context.Request.Url.AbsolutePath.Substring(1), out body))
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    else
                        context.Response.StatusCode = 404;
                    // Closing sends the response: the body for known files, or an empty 404
                    // otherwise.
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Der Listener wurde geschlossen.
            }
        }

        public void Dispose()
        {
            listener.Close();
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }

        static int Run(params string[] args)
        {
            // The exe must sit next to the test assembly. Its entry point's int return value
            // becomes the exit code the tests assert on.
            return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lorleLio.exe"), args);
        }

        string Serve(string name, int width, int height, Color color, ImageFormat format)
        {
            // Produces a bitmap filled with one colour, encoded in the requested format and stored
            // under the given name.
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                    graphics.Clear(color);
                bitmap.Save(stream, format);
                files[name] = stream.ToArray();
            }
            return baseUrl + name;
        }

        static void AssertColour(Color expected, Bitmap bitmap, int x, int y)
        {
            // ARGB integers are compared because Color equality also compares names, so Color.Red
            // would not equal the unnamed pixel colour.
            Assert.Equal(expected.ToArgb(), bitmap.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void FitsPictureCentredOnWhiteCanvasInSourceFormat()
        {
            string target = Path.Combine(dir, "new", "sub");

            // 400x300 scaled by 0.5 gives 200x150, centred with 25 rows above. Red then spans rows
            // 25 to 174, and rows 24 and 176 stay white.
            Assert.Equal(0, Run(Serve("pics/wide.png", 400, 300, Color.Red, ImageFormat.Png), target, "200", "200"));
            using (var result = new Bitmap(Path.Combine(target, "wide.png")))
            {
                Assert.Equal(new Size(200, 200), result.Size);
                Assert.Equal(ImageFormat.Png, result.RawFormat);
                AssertColour(Color.Red, result, 100, 100);
                AssertColour(Color.White, result, 100, 24);
                // Zeile 175 färbt der bikubische Filter von libgdiplus noch leicht ein.
                AssertColour(Color.White, result, 100, 176);
            }

            // Kleinere Bilder werden nicht vergrößert, nur zentriert.
            Assert.Equal(0, Run(Serve("small.png", 50, 100, Color.Blue, ImageFormat.Png), target, "200", "200"));
            using (var result = new Bitmap(Path.Combine(target, "small.png")))
            {
                // 50x100 stays unscaled at x 75 to 124 and y 50 to 149, so x 74 and y 49 are
                // canvas.
                AssertColour(Color.Blue, result, 100, 100);
                AssertColour(Color.White, result, 74, 100);
                AssertColour(Color.White, result, 100, 49);
            }

            // 171 * 100 / 171 muss bis an den rechten Rand reichen, nicht einen Pixel davor enden.
            Assert.Equal(0, Run(Serve("green.jpg", 171, 50, Color.FromArgb(0, 128, 0), ImageFormat.Jpeg), target, "100", "100"));
            using (var result = new Bitmap(Path.Combine(target, "green.jpg")))
            {
                Assert.Equal(new Size(100, 100), result.Size);
                Assert.Equal(ImageFormat.Jpeg, result.RawFormat);
                // 171x50 scales to 100 wide and about 29 high. Green has R 0 while white has 255,
                // so R below 128 proves the last column is picture.
                Assert.True(result.GetPixel(99, 50).R < 128, "x = 99 ist weiß: " + result.GetPixel(99, 50));
            }

            // Query und abschließender Schrägstrich gehören nicht zum Dateinamen.
            Assert.Equal(0, Run(Serve("query.png", 40, 30, Color.Red, ImageFormat.Png) + "?v=2", target, "20", "20"));
            Assert.Equal(0, Run(Serve("slash.png/", 40, 30, Color.Red, ImageFormat.Png), target, "20", "20"));
            Assert.True(File.Exists(Path.Combine(target, "query.png")) && File.Exists(Path.Combine(target, "slash.png")));
        }

        [Fact]
        public void RefusesUnusableArgumentsWithoutWriting()
        {
            string url = Serve("pic.png", 40, 30, Color.Red, ImageFormat.Png);
            // Each entry has too few arguments, an empty value, or a non-numeric size.
            var unusable = new List<string[]>
            {
                new[] { url, dir, "20" },
                new[] { "", dir, "20", "20" },
                new[] { url, "", "20", "20" },
                new[] { url, dir, "2x", "20" },
                new[] { url, dir, "20", "" },
            };

            foreach (string[] args in unusable)
            {
                Assert.Equal(-1, Run(args));
                // The target folder still being absent shows nothing was created before the
                // refusal.
                Assert.False(Directory.Exists(dir), string.Join(" ", args));
            }
        }

        [Fact]
        public void ReportsFailedDownloadDecodeAndSave()
        {
            // These two bytes are not a decodable image, so the download succeeds but decoding
            // fails.
            files["text.png"] = new byte[] { 110, 111 };
            Directory.CreateDirectory(Path.Combine(dir, "pic.png"));

            // No file is registered under this name, so the listener answers 404.
            Assert.Equal(-1, Run(baseUrl + "missing.png", dir, "20", "20"));
            Assert.Equal(-1, Run(baseUrl + "text.png", dir, "20", "20"));
            // Am Zielpfad liegt ein Ordner, also schlägt das Speichern fehl.
            Assert.Equal(-1, Run(Serve("pic.png", 40, 30, Color.Red, ImageFormat.Png), dir, "20", "20"));
        }
    }
}
