/*
 * Checks, one rule at a time, the layout analysis behind the four outputs. The rules are: how a
 * line's direction is chosen, which lines are dropped (duplicates, text inside pictures, page
 * numbers at the edges, small reading aids), how split lines are merged, the order of pictures and
 * text, when a line is marked as running on, and how picture areas are trimmed, widened or
 * dropped. Each test builds pages with TestPages and compares getAllText or the resulting lines.
 */
using System.Drawing;
using System.IO;
using OCR_APP;
using Xunit;

namespace OCR_APP.Tests
{
    /// <summary>
    /// The rules of the layout analysis that the four outputs rest on.
    /// </summary>
    public class RuleTests : TestPages
    {
        /// <summary>
        /// Body has 16 characters, so at the default size it is a column 640 px long.
        /// </summary>
        static readonly string Body = "村の人はみな外に出て空を見上げた";

        public RuleTests()
        {
            // xUnit makes a new instance for every test, so each test starts with this setting
            // turned off, and pictures are written to the IMG folder.
            MySetting.GetInstance().changeUIState(false);
        }

        [Fact]
        public void AddLineTakesDirectionFromTheBoxes()
        {
            // With null ink counts and no image file, this test uses only addLine and addPict.
            OCRResult page = new OCRResult("page.png", 1000, 1000, null, null, false);
            Add(page, "縦書き", 0, 0, 40, true);
            Add(page, "横書き", 0, 0, 40, false);
            Add(page, "一", 0, 0);
            Add(page, "", 0, 0);
            page.addLine("空", new Rectangle[0]);
            page.addPict(new Rectangle(10, 10, 0, 50));
            // Only three lines are kept. A single box counts as not vertical, and empty text, zero
            // boxes and a picture with zero width add nothing.
            Assert.Equal(new[] { true, false, false }, page.lines.ConvertAll(l => l.isVertical).ToArray());
        }

        [Fact]
        public void DuplicatesAndTextInPicturesAreDropped()
        {
            // Kept, 「1」 read again inside the page number would outlive it, and 「説明」 inside
            // the picture would be merged into 「図の中」 above it in the same column.
            Rectangle picture = new Rectangle(100, 600, 400, 400);
            OCRResult page = Page("page.png", 1000, 1400, true, picture);
            Add(page, Body, 600, 100);
            Add(page, Body, 600, 100);
            Add(page, "12", 480, 1330, 20, false);
            // The box of "1" lies inside the box of "12".
            Add(page, "1", 480, 1330, 20);
            Add(page, "図の中", 200, 300);
            page.addPict(picture);
            Add(page, "説明", 200, 700);
            Assert.Equal(Lines(
                "▼" + Body,
                "",
                "図の中",
                "<IMG:page.png_0.jpg width=44% offset=55%>",
                "▲㌻"), page.getAllText());
        }

        [Fact]
        public void PageNumbersAtTheEdgesAreDropped()
        {
            string[] read = { "第一章", Body, "12" };
            // The limits are 1400 / 10 = 140 and 1400 − 140 = 1260. A heading at y 50 and a number
            // at y 1300 fall outside them and are dropped. A heading starting at 140 and a number
            // ending at 1260 are kept, and so is everything when the check is off.
            Assert.Equal(new[] { Body }, PageNumbers(true, 50, 1300));
            Assert.Equal(read, PageNumbers(false, 50, 1300));
            Assert.Equal(read, PageNumbers(true, 140, 1220));
        }

        /// <summary>
        /// The text left on a horizontal page 1400 high with a running head at top and a page
        /// number at foot; pageNoCheckTh 10 puts the limits at 140 and 1260.
        /// </summary>
        string[] PageNumbers(bool check, int top, int foot)
        {
            MySetting setting = MySetting.GetInstance();
            try
            {
                setting.isCheckPageNoText = check;
                OCRResult page = Page("page.png", 1000, 1400, false);
                Add(page, "第一章", 440, top, 40, false);
                Add(page, Body, 100, 600, 40, false);
                Add(page, "12", 480, foot, 40, false);
                // getAllText is called only for its analysis, which sets isValidText on each line.
                page.getAllText();
                return page.lines.FindAll(l => l.isValidText).ConvertAll(l => l.text).ToArray();
            }
            finally
            {
                setting.isCheckPageNoText = true;
            }
        }

        [Fact]
        public void ALineReadInTwoPartsIsMergedWithSpaces()
        {
            OCRResult page = Page("page.png", 1000, 1400, true);
            Add(page, "前の部分", 500, 100);
            // The first part ends at y 260, and the second starts 120 px lower in the same column.
            // The merged line is expected to carry two full-width spaces in the gap.
            Add(page, "後の部分", 500, 380);
            Assert.Equal(Lines("▼前の部分　　後の部分", "▲㌻"), page.getAllText());
        }

        [Fact]
        public void AReadingAidBesideALineIsRemoved()
        {
            OCRResult page = Page("page.png", 1000, 1400, true);
            Add(page, Body, 500, 100);
            // The small 16 px boxes start at x 542, just right of the Body column (x 500 to 540)
            // and within its height, so they are dropped.
            Add(page, "そら", 542, 540, 16);
            Assert.Equal(Lines("▼" + Body, "▲㌻"), page.getAllText());
        }

        [Fact]
        public void BlocksAreReadRightToLeftOrTopToBottom()
        {
            // On a vertical page, a picture to the right of the text comes first. On a horizontal
            // page, a picture above the text comes first.
            Rectangle right = new Rectangle(600, 100, 300, 400), top = new Rectangle(100, 100, 400, 300);
            OCRResult vertical = Page("v.png", 1000, 1400, true, right);
            Add(vertical, Body, 500, 100);
            vertical.addPict(right);
            OCRResult horizontal = Page("h.png", 1400, 1000, false, top);
            Add(horizontal, Body, 100, 500, 40, false);
            horizontal.addPict(top);
            foreach (OCRResult page in new[] { vertical, horizontal })
            {
                page.getAllText();
                Assert.True(page.lines[0].isPicture);
                Assert.Equal(Body, page.lines[1].text);
            }
        }

        [Fact]
        public void LinesRunOnUnlessTheyEndAClauseOrAQuote()
        {
            string run = "人はみな外に出て空を見上げ、子どもは走り回っ";
            OCRResult page = Page("page.png", 300, 1400, true);
            Add(page, run + "た」", 230, 100);
            Add(page, run + "た。", 180, 100);
            Add(page, "「" + run + "た。", 130, 100);
            Add(page, run + "て", 80, 100);
            Add(page, run + "た。", 30, 100);
            // A line ending in 」 or 。 gets no ≫, unless it opened a 「 that it does not close. A
            // line ending in て runs on, and the last line gets no mark.
            Assert.Equal(Lines(
                run + "た」",
                run + "た。",
                "「" + run + "た。≫",
                run + "て≫",
                run + "た。"), page.getAllText());
        }

        [Fact]
        public void PictureAreasAreTrimmedOrDropped()
        {
            Rectangle block = new Rectangle(200, 300, 300, 200);
            OCRResult empty = Page("empty.png", 800, 1000, true, block);
            Assert.Equal(Lines("<IMG:empty.png_0.jpg width=100% offset=0%>", "▲㌻"), empty.getAllText());
            // Although the page has no text and no addPict call, the dark block still comes out as
            // one picture, with area x 195 to 560 and y 300 to 700.
            Assert.Equal(new Rectangle(195, 300, 365, 400), empty.lines[0].fullRect);
            using (Bitmap saved = new Bitmap(Path.Combine(folder, "IMG", "empty.png_0.jpg")))
            {
                Assert.Equal(new Size(365, 400), saved.Size);
            }

            OCRResult pictureOnly = Page("picture.png", 800, 1000, true, block);
            pictureOnly.addPict(new Rectangle(100, 100, 50, 50));
            pictureOnly.getAllText();
            // The result is the union of the added 100,100 to 150,150 and the block's area 195,300
            // to 560,700. That gives x 100 to 560 and y 100 to 700, so 460 × 600.
            Assert.Equal(new Rectangle(100, 100, 460, 600), pictureOnly.lines[0].fullRect);

            // A picture only 40 px wide or 60 px high is dropped, and only the text is left.
            Rectangle narrow = new Rectangle(100, 100, 40, 300), low = new Rectangle(600, 100, 300, 60);
            OCRResult small = Page("small.png", 1000, 1400, true, narrow, low);
            Add(small, Body, 500, 100);
            small.addPict(narrow);
            small.addPict(low);
            Assert.Equal(Lines("▼" + Body, "▲㌻"), small.getAllText());
        }
    }
}
