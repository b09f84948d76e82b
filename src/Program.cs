using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace lorleLio
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        public static void ShowConsoleWindow()
        {
            IntPtr handle = GetConsoleWindow();

            if (handle == IntPtr.Zero)
            {
                AllocConsole();
            }
            else
            {
                ShowWindow(handle, SW_SHOW);
            }
        }

        public static void HideConsoleWindow()
        {
            IntPtr handle = GetConsoleWindow();

            ShowWindow(handle, SW_HIDE);
        }

        /// <summary>
        /// Calls to this method are compiled only into DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        static void HandleError(string message)
        {
            ShowConsoleWindow();

            Console.WriteLine("Es ist folgender Fehler aufgetreten:");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine(message);

            // Damit der Nutzer ein bisschen Zeit hat, die Meldung zu lesen, „pausieren“ wir eben mal für ein paar Sekunden.
            Thread.Sleep(new TimeSpan(0, 0, 3));
        }

        // Als Argumente übergibt man zunächst die URL des Bildes, danach den Zielordner, die neue Breite und die Höhe
        static int Main(string[] args)
        {
            Uri uri;
            string targetDir;
            int width = 0, height = 0;

            // Short-circuit evaluation checks the argument count before any args element is read.
            if (args == null || args.Length < 4 ||
                (string.IsNullOrEmpty(args[0]) || !Uri.TryCreate(args[0], UriKind.RelativeOrAbsolute, out uri)) ||
                (string.IsNullOrEmpty(args[1]) || !int.TryParse(args[2], out width) || !int.TryParse(args[3], out height)))
            {
                return -1; // in diesem Fall ist eine Änderung erfoderlich
            }

            targetDir = args[1];

            try
            {
                // The file name is the last segment of the address's path, without query and trailing slash.
                string targetPath = Path.Combine(targetDir, Path.GetFileName(uri.AbsolutePath.TrimEnd('/')));

                if (!Directory.Exists(targetDir))
                    Directory.CreateDirectory(targetDir);

                WebRequest request = WebRequest.Create(uri);
                using (WebResponse response = request.GetResponse())
                using (Image bitmap = Image.FromStream(response.GetResponseStream()))
                {
                    // Und jetzt berechnen wir die neue Größe - behalten dabei aber natürlich das Seitenverhältnis bei
                    float widthRatio = (float)width / (float)bitmap.Width;
                    float heightRatio = (float)height / (float)bitmap.Height;

                    // Bild verkleinern?
                    float scaleRatio = heightRatio < widthRatio ? heightRatio : widthRatio;

                    // Nicht Hochskalieren
                    if (scaleRatio > 1.0f)
                    {
                        // Capping the ratio at 1 means smaller sources keep their size and are
                        // only centred on the canvas.
                        scaleRatio = 1.0f;
                    }

                    // Auf ganze Pixel runden, damit eine Seite den Zielrahmen ganz ausfüllt.
                    int newWidth = (int)Math.Round(bitmap.Width * scaleRatio);
                    int newHeight = (int)Math.Round(bitmap.Height * scaleRatio);

                    // Horizontal offset that centres the scaled image; when the image already
                    // fills the width, the margin is 0. With a requested width of 200 and a scaled
                    // width of 150, the offset is 25.
                    int offsetX = newWidth < width ? (width - newWidth) / 2 : 0;
                    // Vertical offset, worked out the same way from the height. A 200x150 image on
                    // a 200x200 canvas starts at y = 25.
                    int offsetY = newHeight < height ? (height - newHeight) / 2 : 0;

                    // Und nun zeichnen wir das Bild neu, speichern es und schließen alles.
                    using (Image newImage = new Bitmap(width, height))
                    {
                        using (Graphics graphics = Graphics.FromImage(newImage))
                        {
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            Brush whiteBg = Brushes.White;
                            // The canvas is filled first so that the margins left by centring are
                            // white.
                            graphics.FillRectangle(whiteBg, 0, 0, newImage.Width, newImage.Height);
                            graphics.DrawImage(bitmap, offsetX, offsetY, newWidth, newHeight);
                        }
                        // The file is saved in the format of the downloaded image.
                        newImage.Save(targetPath, bitmap.RawFormat);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, whether in download, decoding or saving, is reported only through
                // the exit code -1.
                return -1; // in diesem Fall ist eine Änderung erfoderlich
            }

            // Fertig, wir haben das Bild runtergeladen und verkleinert - und die Löschung der alten Datei muss auch nicht in diesem Programm erfolgen, das macht schon das aufrufende Programm
            return 0;
        }
    }
}
