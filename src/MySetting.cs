/*
 * Keeps the application's settings in one shared instance, which is built by LoadSetting when the
 * class is first used and read by callers through GetInstance. The settings persist as XML in a
 * file beside the entry assembly, written by SaveSetting. Both loading and saving copy jsonFile
 * into the GOOGLE_APPLICATION_CREDENTIALS environment variable of the current process, where
 * Google Cloud clients read their credentials. saveImage crops a region of an image, shrinks it to
 * fit the size limits and stores it as PNG or JPEG in a folder beside the input; while uiState is
 * true it only builds and returns the path.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Xml.Serialization;
using System.Reflection;
using Google.Cloud.Vision.V1;

namespace OCR_APP
{
    /// <summary>
    /// 設定を記憶する。シリアライズを使った実装
    /// シングルトンで。
    /// </summary>
    public class MySetting
    {
        private const string jsonPath = "";
        private static MySetting ms = LoadSetting();    //唯一のインスタンスオブジェクト
        public int verticalType = 0;

        /// <summary>
        /// When state is true, saveImage computes the output path but writes no file; only false
        /// makes it save.
        /// </summary>
        public void changeUIState(bool state)
        {
            uiState = state;
        }
        //コンストラクタ。普段はLoadSettingを利用するので見えないようにしておく。
        private bool uiState = true;
        private MySetting() { }

        public static MySetting GetInstance()
        {
            return ms;
        }
        public string jsonFile = "";
        public int outputType = 1;
        public int imageFormat = 1;
        public int imageMaxW = 768;
        public int imageMaxH = 1024;
        public int imageQuality = 80;

        public bool isCheckPageNoText = true;   //ページ番号チェックの有無
        public int pageNoCheckTh = 10;  //ページ番号チェック行数
        public int textBlkCharSizeTh = 30;  //ブロック最大文字サイズ
        public int textBlkTopPosTh = 3;     //ブロック先頭項目位置許容毎
        public int textBlkIntervalTh = 2;   // 次項目との許容間隔
        public int maxAngle = 25;           // 傾き補正最大角度
        public int blankLineTh = 180;       // 空白行密度判定規定値
        public int blankEndTh = 10;         // 物語終端判定許容行数
        public int connectLineTh = 3;       // 前行接続許容行数
        public int connectLineTh2 = 70;     // 接続と見なす重なり判定基準値

        public bool isSetCover1stPict = true;   // 先頭画像をカバーに設定
        public int rubiSizeTh = 60;             // ルビ文字サイズ閾値
        public int pictGrayTh = 40;             // 画像白黒判定閾値
        public int pictNoizeTh = 5;             // 画像ノイズ除去数
        public int pictShrinkMax = 30;          // 画像収縮最大数
        public byte pictImageColTh = 192;       // 画像濃さ判定閾値
        public int pictImageSpaceTh = 10;       //画像密度判定閾値
        public int pictImageMinSizeTh = 5;      // 画像文字混在判定閾値
        public int pictCharMinSizeTh = 10;      // 抽出する文字の最小サイズ閾値

        public string imgFolder = @"\IMG\";
        public string dataFolder = @"\G_DATA\";
        public string objDataExt = @"_OBJResult.xml";
        public string ocrDataExt = @"_OCRResult.xml";
        public string epubTmpFolder = @"\EPUB-TEMP\";
        public string epubMainFolder = "OEBPS";

        /// <summary>
        /// 設定ファイルPath取得
        /// </summary>
        /// <returns>パス</returns>
        private static string getSettingFilePath()
        {
            string path = Assembly.GetEntryAssembly().Location;
            // Swaps the extension after the last dot, so "C:\App\OCR_APP.exe" gives
            // "C:\App\OCR_APP.INI".
            path = path.Substring(0, path.LastIndexOf(".")) + ".INI";
            return path;
        }

        /// <summary>
        /// 設定ファイルを保存する
        /// </summary>
        public void SaveSetting()
        {
            // The false argument overwrites any existing file, and UTF8Encoding(false) writes no
            // byte order mark. XmlSerializer writes only public fields, so uiState is never
            // stored.
            StreamWriter sw = new StreamWriter(getSettingFilePath(), false, new System.Text.UTF8Encoding(false));
            XmlSerializer serializer = new XmlSerializer(typeof(MySetting));
            serializer.Serialize(sw, this);
            sw.Close();
            // The variable is set for this process only.
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", jsonFile);
        }

        /// <summary>
        /// 設定ファイルを読み込む
        /// </summary>
        public static MySetting LoadSetting()
        {
            string filePath = getSettingFilePath();
            // With no settings file, the defaults from the field initializers are used.
            if (File.Exists(filePath))
            {
                StreamReader sr = new StreamReader(filePath, new System.Text.UTF8Encoding(false));
                XmlSerializer serializer = new XmlSerializer(typeof(MySetting));
                // Private fields are not filled, so uiState starts as true after loading.
                MySetting ret = (MySetting)serializer.Deserialize(sr);
                sr.Close();
                Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", ret.jsonFile);
                return ret;
            }
            else
            {
                return new MySetting();
            }
        }

        /// <summary>
        /// r is passed by ref because an empty rectangle is replaced by the whole image, and the
        /// caller sees that change.
        /// </summary>
        public string saveImage(string inFile, ref Rectangle r, int num)
        {
            string outFile = "";
            // GetFullPath lets Mono map the backslashes of imgFolder, so the file is written at the
            // path returned; Windows leaves such a path as it is.
            string imgFolder = Path.GetFullPath(Path.GetDirectoryName(inFile) + this.imgFolder);
            string fileName = Path.GetFileName(inFile);
            Bitmap b = new Bitmap(inFile);

            if (!Directory.Exists(imgFolder))
            {
                Directory.CreateDirectory(imgFolder);
            }
            //trimming
            int w = r.Width;
            int h = r.Height;
            // A zero width or height means "no region chosen", so the full bitmap is used.
            if (w == 0 || h == 0)
            {
                w = b.Width;
                h = b.Height;
                r = new Rectangle(0, 0, b.Width, b.Height);
            }
            //scaling
            if (w > imageMaxW)
            {
                // Integer math keeps the aspect ratio only roughly: for 1000x3000 this gives h =
                // 3000*768/1000 = 2304 and w = 768. Then the height check gives w = 768*1024/2304
                // = 341 (truncated) and h = 1024. Images already inside the limits are not
                // enlarged.
                h = h * imageMaxW / w;
                w = imageMaxW;
            }
            if (h > imageMaxH)
            {
                w = w * imageMaxH / h;
                h = imageMaxH;
            }
            // The crop uses the original rectangle, and the next line resamples it to the scaled
            // size.
            Bitmap crop = b.Clone(r, b.PixelFormat);
            Bitmap img = new Bitmap(crop, w, h);
            crop.Dispose();
            //save
            if (imageFormat == 0)
            {
                // The input's own extension is kept, so "page.jpg" with num 3 becomes
                // "page.jpg_3.png". imageFormat 0 selects PNG and every other value selects JPEG.
                outFile = imgFolder + fileName + "_" + num.ToString() + ".png";
                if (!uiState)
                {
                    img.Save(outFile, ImageFormat.Png);
                }
            }
            else
            {
                ImageCodecInfo ici = null;
                // Finds the installed JPEG encoder by its format GUID, because the Save overload
                // that takes quality parameters needs an ImageCodecInfo.
                foreach (ImageCodecInfo item in ImageCodecInfo.GetImageEncoders())
                {
                    if (item.FormatID == ImageFormat.Jpeg.Guid)
                    {
                        ici = item;
                        break;
                    }
                }
                // The quality parameter is passed as a long, with imageQuality on the JPEG 0–100
                // scale.
                long quality = imageQuality;
                EncoderParameters eps = new EncoderParameters(1);
                eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

                outFile = imgFolder + fileName + "_" + num.ToString() + ".jpg";
                if (!uiState)
                {
                    img.Save(outFile, ici, eps);
                }

            }
            // Both bitmaps are disposed after saving to release the source file and the image
            // memory.
            img.Dispose();
            b.Dispose();
            return outFile;
        }

    }
}
