using System;
using System.Drawing;
using System.IO;
using OCR_APP;

namespace OCR_APP.Tests
{
    /// <summary>
    /// Draws pages into a folder of its own, as the scanner would leave them, and hands them to
    /// OCRResult with the ink counted per column and row; the folder goes when the test ends.
    /// </summary>
    public class TestPages : IDisposable
    {
        public static readonly string NL = Environment.NewLine;
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "ocr_app_" + Guid.NewGuid().ToString("N"));

        public TestPages()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A white page with the given dark areas, saved as name, and its OCRResult.
        /// </summary>
        protected OCRResult Page(string name, int w, int h, bool vertical, params Rectangle[] dark)
        {
            string path = Path.Combine(folder, name);
            int[] pixX = new int[w];
            int[] pixY = new int[h];
            using (Bitmap b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    foreach (Rectangle r in dark)
                    {
                        g.FillRectangle(Brushes.Black, r);
                        for (int x = r.Left; x < r.Right; x++) pixX[x] += r.Height;
                        for (int y = r.Top; y < r.Bottom; y++) pixY[y] += r.Width;
                    }
                }
                b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return new OCRResult(path, w, h, pixX, pixY, vertical);
        }

        /// <summary>
        /// Adds text as read: one square box of size per character, down from (x, y) when
        /// vertical, else to the right.
        /// </summary>
        protected static void Add(OCRResult page, string text, int x, int y, int size = 40, bool vertical = true)
        {
            Rectangle[] boxes = new Rectangle[text.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i] = vertical ? new Rectangle(x, y + i * size, size, size) : new Rectangle(x + i * size, y, size, size);
            }
            page.addLine(text, boxes);
        }

        protected static string Lines(params string[] lines)
        {
            return string.Join(NL, lines) + NL;
        }
    }
}
