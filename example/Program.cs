using System;
using System.Drawing;
using System.IO;
using OCR_APP;

namespace Example
{
    /// <summary>
    /// Does the calling program's part: draws a vertical page, hands it to OCRResult line by line
    /// as the recognition would, prints the four texts and saves the settings.
    /// </summary>
    class Program
    {
        const int PageW = 1000, PageH = 1400;

        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
            Directory.CreateDirectory(folder);
            string page = Path.Combine(folder, "page.png");
            Rectangle block = new Rectangle(100, 300, 300, 400);
            int[] pixX = new int[PageW];
            int[] pixY = new int[PageH];
            using (Bitmap b = new Bitmap(PageW, PageH))
            {
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.DarkSlateGray, block);
                }
                b.Save(page, System.Drawing.Imaging.ImageFormat.Png);
                // Ink per column and per row, as the program counts it before recognition.
                for (int x = 0; x < PageW; x++)
                {
                    for (int y = 0; y < PageH; y++)
                    {
                        if (b.GetPixel(x, y).GetBrightness() < 0.5)
                        {
                            pixX[x]++;
                            pixY[y]++;
                        }
                    }
                }
            }

            MySetting setting = MySetting.GetInstance();
            setting.changeUIState(false);
            OCRResult result = new OCRResult(page, PageW, PageH, pixX, pixY, true);
            result.addLine("第一章　朝の光", Column(840, 100, 7, 50));
            result.addLine("山の上に朝の光が差して、村の人はみな外に出て空を", Column(740, 140, 24, 40));
            result.addLine("見上げた。子どもたちは走り回り、年寄りは《あさ》の", Column(690, 100, 25, 40));
            result.addLine("歌を口ずさんだ。", Column(640, 100, 8, 40));
            result.addPict(block);

            Console.WriteLine("== getAllRawText");
            Console.Write(result.getAllRawText());
            Console.WriteLine("== getAllText");
            Console.Write(result.getAllText());
            bool isInLine = false, isAfterNewPage = false;
            Console.WriteLine("== getAozoraText");
            Console.Write(result.getAozoraText(ref isInLine, ref isAfterNewPage));
            isInLine = false;
            isAfterNewPage = false;
            Console.WriteLine("== getEpubText");
            Console.Write(result.getEpubText(ref isInLine, ref isAfterNewPage));

            setting.SaveSetting();
        }

        /// <summary>
        /// One box per character down a vertical column, as the recognition reports them.
        /// </summary>
        static Rectangle[] Column(int x, int y, int count, int size)
        {
            Rectangle[] boxes = new Rectangle[count];
            for (int i = 0; i < count; i++)
            {
                boxes[i] = new Rectangle(x, y + i * size, size, size);
            }
            return boxes;
        }
    }
}
