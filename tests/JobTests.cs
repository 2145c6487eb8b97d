/*
 * Checks the jobs the program gives MySetting and OCRResult: saving and loading settings, cutting
 * pictures out of a page, and building the four texts. Pages come from TestPages, where Page draws
 * dark areas and counts their ink, and Add gives each character one square box. getAozoraText and
 * getEpubText carry two ref flags from page to page, so a run must call pages in reading order and
 * pass the same two variables each time. MySetting is one shared instance, so any setting a test
 * changes is put back in a finally block.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using OCR_APP;
using Xunit;

namespace OCR_APP.Tests
{
    /// <summary>
    /// One test for each job that the program asks of MySetting and OCRResult.
    /// </summary>
    public class JobTests : TestPages
    {
        /// <summary>
        /// Story1 has 24 characters and Story2 has 25. At 40 px a character, Story1 runs from y 140
        /// to 1100 and Story2 from y 100 to 1100. Story1 therefore starts one character lower,
        /// which is the indent the outputs show as a leading full-width space.
        /// </summary>
        static readonly string Story1 = "山の上に朝の光が差して、村の人はみな外に出て空を";
        static readonly string Story2 = "見上げた。子どもたちは走り回り、年寄りは《あさ》の";

        /// <summary>
        /// A vertical page: a heading at the top right, a paragraph whose first line is indented
        /// and runs on, a wide gap before a picture, and a page number across the foot.
        /// </summary>
        OCRResult StoryPage(string extra = "")
        {
            Rectangle picture = new Rectangle(100, 300, 300, 400);
            OCRResult page = Page("page.png", 1000, 1400, true, picture);
            // The heading has 7 characters at size 50, so it covers y 100 to 450.
            Add(page, "第一章　朝の光", 840, 100, 50);
            Add(page, Story1, 740, 140);
            Add(page, Story2, 690, 100);
            Add(page, "歌を口ずさんだ。" + extra, 640, 100);
            page.addPict(picture);
            // The page number is laid out across the page, 40 px wide and 20 px high at the foot.
            // getAllRawText keeps "12", but none of the other outputs expected below contain it.
            Add(page, "12", 480, 1330, 20, false);
            return page;
        }

        /// <summary>
        /// Two narrow vertical pages: a chapter whose last line runs on to the next page, and that
        /// page's end with a picture taller than imageMaxH. An analysed page gives the same text
        /// again, so a page can stand twice in a run.
        /// </summary>
        OCRResult[] ChapterPages()
        {
            OCRResult first = Page("p1.png", 400, 1400, true);
            Add(first, "第二章", 300, 100, 50);
            Add(first, Story1, 190, 140);
            Add(first, Story2, 80, 100);
            // The picture is 1200 px high and is expected to be scaled to 1024. The width becomes
            // 240 × 1024 / 1200 = 204.8, which is cut to the 204 in the Aozora tag.
            Rectangle picture = new Rectangle(40, 100, 240, 1200);
            OCRResult second = Page("p2.png", 400, 1400, true, picture);
            // Story2 ends without closing its sentence. The expected Aozora and EPUB texts join
            // this page's first line onto it, across the page break.
            Add(second, "歌った。", 320, 100);
            second.addPict(picture);
            return new[] { first, second };
        }

        [Fact]
        public void SettingsAreSavedBesideTheProgramAndLoadedBack()
        {
            MySetting setting = MySetting.GetInstance();
            // GetInstance must hand back the same object each time.
            Assert.Same(setting, MySetting.GetInstance());
            string entry = Assembly.GetEntryAssembly().Location;
            // The settings file is named after the entry assembly, with the extension .INI, and
            // lies in the same folder.
            string file = Path.Combine(Path.GetDirectoryName(entry), Path.GetFileNameWithoutExtension(entry) + ".INI");
            // The values are kept here so the finally block can restore the shared instance for
            // the other tests.
            string jsonFile = setting.jsonFile;
            int imageMaxW = setting.imageMaxW;
            try
            {
                setting.jsonFile = "/keys/vision.json";
                setting.imageMaxW = 640;
                setting.SaveSetting();
                Assert.Equal("MySetting", XDocument.Load(file).Root.Name.LocalName);
                // The variable is cleared so that the check below shows LoadSetting itself sets it
                // from jsonFile.
                Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", null);

                MySetting loaded = MySetting.LoadSetting();
                Assert.Equal("/keys/vision.json", loaded.jsonFile);
                Assert.Equal(640, loaded.imageMaxW);
                Assert.Equal("/keys/vision.json", Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS"));
            }
            finally
            {
                File.Delete(file);
                setting.jsonFile = jsonFile;
                setting.imageMaxW = imageMaxW;
            }
        }

        [Fact]
        public void SaveImageCropsAndScalesIntoTheImageFolder()
        {
            MySetting setting = MySetting.GetInstance();
            Rectangle r = new Rectangle(100, 900, 300, 300);
            Page("page.png", 1000, 1400, true, r);
            string page = Path.Combine(folder, "page.png");
            string img = Path.Combine(folder, "IMG");
            string jpg = Path.Combine(img, "page.png_0.jpg");
            try
            {
                // With changeUIState(true), saveImage still returns the path, but no file is
                // written.
                setting.changeUIState(true);
                // The crop keeps the rectangle's 300×300 size, and its centre lies inside the dark
                // area drawn by Page.
                Assert.Equal(jpg, setting.saveImage(page, ref r, 0));
                Assert.False(File.Exists(jpg));

                setting.changeUIState(false);
                Assert.Equal(jpg, setting.saveImage(page, ref r, 0));
                using (Bitmap crop = new Bitmap(jpg))
                {
                    Assert.Equal(new Size(300, 300), crop.Size);
                    Assert.True(crop.GetPixel(150, 150).GetBrightness() < 0.2);
                }

                // imageFormat 0 gives a .png name, and the default 1 gives .jpg. The last argument
                // becomes the _1 suffix.
                setting.imageFormat = 0;
                // An empty rectangle makes saveImage use the whole page and report it back through
                // the ref parameter.
                Rectangle whole = Rectangle.Empty;
                Assert.Equal(Path.Combine(img, "page.png_1.png"), setting.saveImage(page, ref whole, 1));
                Assert.Equal(new Rectangle(0, 0, 1000, 1400), whole);
                using (Bitmap scaled = new Bitmap(Path.Combine(img, "page.png_1.png")))
                {
                    // The whole 1000×1400 page is scaled to a height of 1024: 1000 × 1024 / 1400 =
                    // 731.4, which is cut to 731.
                    Assert.Equal(new Size(731, 1024), scaled.Size);
                }
            }
            finally
            {
                setting.imageFormat = 1;
                setting.changeUIState(true);
            }
        }

        [Fact]
        public void AllTextMarksTheLayout()
        {
            MySetting.GetInstance().changeUIState(false);
            OCRResult page = StoryPage();
            // The expected text puts ≫ after lines that run on and a blank line before the picture
            // tag.
            Assert.Equal(Lines(
                "▼第一章　朝の光",
                "　" + Story1 + "≫",
                Story2 + "≫",
                "歌を口ずさんだ。",
                "",
                "<IMG:page.png_0.jpg width=40% offset=20%>",
                "▲㌻"), page.getAllText());
            Assert.True(File.Exists(Path.Combine(folder, "IMG", "page.png_0.jpg")));
        }

        [Fact]
        public void AozoraTextJoinsPagesAndMarksPageBreaks()
        {
            bool isInLine = false, isAfterNewPage = false;
            string text = "";
            OCRResult[] pages = ChapterPages();
            // pages[0] comes again after pages[1], since an analysed page must give the same text
            // a second time.
            foreach (OCRResult page in new[] { pages[0], pages[1], pages[0] })
            {
                text += page.getAozoraText(ref isInLine, ref isAfterNewPage);
            }
            // Inside Aozora text, 《》 in the read text is changed to ≪≫, so it is not taken for
            // ruby markup.
            string chapter = "　" + Story1 + Story2.Replace("《あさ》", "≪あさ≫");
            // The run starts with a page break, and another follows the page that ends in a
            // picture. The repeated page has no trailing newline, because its last line runs on.
            Assert.Equal(Lines(
                "［＃改ページ］",
                "第二章",
                chapter + "歌った。",
                "［＃p2.png_0.jpg（\\IMG\\p2.png_0.jpg、横204×縦1024）入る］",
                "［＃改ページ］",
                "第二章") + chapter, text);
            Assert.True(isInLine);
            Assert.False(isAfterNewPage);
        }

        [Fact]
        public void EpubTextWritesParagraphsPicturesAndPageBreaks()
        {
            bool isInLine = false, isAfterNewPage = false;
            string text = "";
            OCRResult[] pages = ChapterPages();
            // The "<&>" added to the last line checks that EPUB output escapes HTML characters.
            foreach (OCRResult page in new[] { pages[0], pages[1], StoryPage("<&>") })
            {
                text += page.getEpubText(ref isInLine, ref isAfterNewPage);
            }
            // Run-on lines join into one <p>, even across the page break. The blank line becomes
            // an empty full-width paragraph, and the picture's 40% width and 20% offset become the
            // classes w40 and m20.
            Assert.Equal(Lines(
                "<hr class=\"pagebreak\"/>",
                "<p>第二章</p>",
                "<p>　" + Story1 + Story2 + "歌った。</p>",
                "<img src=\"./IMG/p2.png_0.jpg\" />",
                "<hr class=\"pagebreak\"/>",
                "<p>第一章　朝の光</p>",
                "<p>　" + Story1 + Story2 + "歌を口ずさんだ。&lt;&amp;&gt;</p>",
                "<p>　</p>",
                "<img class=\"w40 m20\" src=\"./IMG/page.png_0.jpg\" />",
                "<hr class=\"pagebreak\"/>"), text);
        }

        [Fact]
        public void RawTextIsEveryLineAsRead()
        {
            OCRResult page = StoryPage();
            Assert.Equal(Lines("第一章　朝の光", Story1, Story2, "歌を口ずさんだ。", "12"), page.getAllRawText());
            // Raw text is built without running the layout analysis.
            Assert.False(page.isAnalyzed);
        }
    }
}
