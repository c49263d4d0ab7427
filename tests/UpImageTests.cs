/*
 * Tests the batch end to end. Each test draws its own images, then runs either Program.Main with
 * console output captured or ImageController directly. It then checks the saved files' sizes,
 * formats, names, watermark placement and error messages. xUnit builds a new instance for each
 * test, so every test gets an empty input folder from the constructor, and Dispose deletes the
 * whole temporary tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace UpImage
{
    // 图片由测试自己画在临时目录中
    public class UpImageTests : IDisposable
    {
        /// <summary>
        /// A new Guid folder for each instance keeps tests that run at the same time from sharing
        /// files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "UpImageTests", Guid.NewGuid().ToString());
        string In => Path.Combine(dir, "in");
        string Out => Path.Combine(dir, "out");
        readonly List<string> msgs = new List<string>();

        public UpImageTests() { Directory.CreateDirectory(In); }
        public void Dispose() { Directory.Delete(dir, true); }

        /// <summary>
        /// Fills a w×h bitmap with one colour and saves it at a path relative to dir, creating any
        /// parent folders. "in/..." names go into the input folder; other names stay outside it.
        /// </summary>
        string Draw(string name, int w, int h, Color c, ImageFormat f)
        {
            string p = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using (Bitmap b = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(c);
                b.Save(p, f);
            }
            return p;
        }
        static ImageBatchConfig Batch() => new ImageBatchConfig { ilc = new ImageLogoConfig() };

        /// <summary>
        /// Every run must end with the controller's "ok" message. The returned count is the number
        /// of images saved.
        /// </summary>
        int Run(ImageBatchConfig ibc, ImageIoConfig iic = null)
        {
            ImageController ic = new ImageController();
            ic.eventXiaoxi += msgs.Add;
            ic.SetIoConfig(iic ?? new ImageIoConfig { inPath = In, outPath = Out });
            ic.SetBatchConfig(ibc);
            ic.start();
            Assert.Equal("ok", msgs.Last());
            return ic.Count;
        }
        (int, string[]) Main(params string[] args)
        {
            TextWriter stdout = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            // Standard output is restored in finally, even if Main throws. Empty entries are
            // dropped, so the trailing newline adds no line.
            try { return (Program.Main(args), sw.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)); }
            finally { Console.SetOut(stdout); }
        }
        /// <summary>
        /// The image is disposed at once, so the file is not left locked when Dispose deletes the
        /// folder.
        /// </summary>
        static Size SizeOf(string path) { using (Image img = Image.FromFile(path)) return img.Size; }

        [Fact]
        public void Start_BatchesFolderWithSubfolders()
        {
            Draw("in/a.png", 40, 30, Color.Red, ImageFormat.Png);
            Draw("in/sub/b.JPG", 30, 40, Color.Green, ImageFormat.Jpeg);
            // Not an image, so it is skipped; only two files are expected in the output.
            File.WriteAllText(Path.Combine(In, "notes.txt"), "x");

            var (rc, lines) = Main(In, Out);

            Assert.Equal(0, rc);
            // The controller's "ok" message comes first, followed by the saved count printed by
            // Main.
            Assert.Equal(new[] { "ok", "2" }, lines);
            Assert.Equal(new Size(40, 30), SizeOf(Path.Combine(Out, "a.png")));
            Assert.Equal(new Size(30, 40), SizeOf(Path.Combine(Out, "sub", "b.JPG")));
            Assert.Equal(2, Directory.GetFiles(Out, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void Start_SetsNamedValuesOfEveryConfig()
        {
            Draw("in/a.jpg", 400, 200, Color.Red, ImageFormat.Jpeg);

            // These options reach all three configs: outBianType and outBian the batch config,
            // formatType and saveType the IO config, isTianjia and logaodaxiao the logo config.
            // Mode 3 with outBian 50 turns 400×200 into 50×25.
            var (rc, lines) = Main(In, Out, "outBianType=3", "outBian=50", "formatType=png", "saveType=ID", "isTianjia=false", "logaodaxiao=0.5");

            Assert.Equal(0, rc);
            Assert.Equal("1", lines.Last());
            using (Image img = Image.FromFile(Path.Combine(Out, "1.png")))
            {
                Assert.Equal(ImageFormat.Png, img.RawFormat);
                Assert.Equal(new Size(50, 25), img.Size);
            }
        }

        [Theory]
        [InlineData("", "用法：")]
        [InlineData("bogus=1", "参数错误：bogus=1")]
        [InlineData("ilc=x", "参数错误：ilc=x")]
        [InlineData("outBian=abc", "参数错误：outBian=abc")]
        [InlineData("formatType=7", "参数错误：formatType=7")]
        [InlineData("isTianjia=true logopath=missing.png", "Logo加载失败。")]
        public void Start_RejectsItsOwnMistakes(string options, string message)
        {
            // An empty option string passes only one folder, which triggers the usage message;
            // otherwise the options are split on spaces and follow both folders.
            string[] args = options == "" ? new[] { In } : new[] { In, Out }.Concat(options.Split(' ')).ToArray();

            var (rc, lines) = Main(args);

            Assert.Equal(1, rc);
            Assert.StartsWith(message, Assert.Single(lines));
            // No rejection may create the output folder.
            Assert.False(Directory.Exists(Out));
        }

        [Theory]
        [InlineData(-1, 400, 200, 400, 200)]
        [InlineData(0, 400, 200, 100, 80)]
        [InlineData(1, 400, 200, 100, 50)]
        [InlineData(2, 400, 200, 160, 80)]
        [InlineData(3, 400, 200, 50, 25)]
        [InlineData(3, 200, 400, 25, 50)]
        public void Resize_FollowsOutBianType(int type, int w, int h, int outW, int outH)
        {
            Draw("in/a.png", w, h, Color.Red, ImageFormat.Png);
            ImageBatchConfig ibc = Batch();
            ibc.outBianType = type;
            ibc.outWidth = 100;
            ibc.outHeight = 80;
            ibc.outBian = 50;

            Assert.Equal(1, Run(ibc));
            Assert.Equal(new Size(outW, outH), SizeOf(Path.Combine(Out, "a.png")));
        }

        // 水印的外接矩形：蓝色像素所在的范围
        static Rectangle BlueBounds(string path)
        {
            using (Bitmap b = new Bitmap(path))
            {
                // Keeps only strongly blue, weakly red pixels, so the red background is ignored.
                var blue = (from x in Enumerable.Range(0, b.Width) from y in Enumerable.Range(0, b.Height)
                            let p = b.GetPixel(x, y) where p.B > 128 && p.R < 128 select new Point(x, y)).ToList();
                // One is added because FromLTRB treats right and bottom as exclusive.
                return Rectangle.FromLTRB(blue.Min(p => p.X), blue.Min(p => p.Y), blue.Max(p => p.X) + 1, blue.Max(p => p.Y) + 1);
            }
        }
        ImageBatchConfig LogoBatch(int w, int h)
        {
            ImageBatchConfig ibc = Batch();
            ibc.ilc.isTianjia = true;
            // The logo is drawn at the root of dir, outside the input folder, so it is not batched
            // as an image itself.
            ibc.ilc.logopath = Draw("logo.png", w, h, Color.Blue, ImageFormat.Png);
            return ibc;
        }

        [Theory]
        [InlineData(true, 10f, true, 0.5f, false, 10, 50, 20, 10)]     // 正向：像素、比例
        [InlineData(false, 0.1f, false, 0.1f, false, 160, 80, 20, 10)] // 逆向：从右下方算起
        [InlineData(true, 500f, true, 0f, false, 180, 0, 20, 10)]      // 超出时靠边
        [InlineData(true, 0f, true, 0f, true, 0, 0, 40, 20)]           // 大小随图片：高100×0.2
        public void Watermark_IsPlacedAndSized(bool fx, float px, bool fy, float py, bool daxiao, int x, int y, int w, int h)
        {
            Draw("in/a.png", 200, 100, Color.Red, ImageFormat.Png);
            ImageBatchConfig ibc = LogoBatch(20, 10);
            ibc.ilc.fangxiangX = fx;
            ibc.ilc.posScaleX = px;
            ibc.ilc.fangxiangY = fy;
            ibc.ilc.posScaleY = py;
            ibc.ilc.isDaxiaoBi = daxiao;
            ibc.ilc.logaodaxiao = 0.2f;

            Assert.Equal(1, Run(ibc));
            Assert.Equal(new Rectangle(x, y, w, h), BlueBounds(Path.Combine(Out, "a.png")));
        }

        [Fact]
        public void Watermark_IndexedGifIsConvertedBeforeDrawing()
        {
            // A GIF is saved with an indexed palette, and GDI+ cannot create a Graphics on indexed
            // pixel formats.
            Draw("in/a.gif", 200, 100, Color.Red, ImageFormat.Gif);
            ImageBatchConfig ibc = LogoBatch(20, 10);
            ibc.ilc.fangxiangX = ibc.ilc.fangxiangY = true;
            ibc.ilc.posScaleX = ibc.ilc.posScaleY = 0;
            // PNG output is lossless, so the blue bounds stay exact, while the saved name keeps
            // ".gif", as checked below.
            ibc.outFormat = ImageFormat.Png;

            Assert.Equal(1, Run(ibc));
            Assert.Equal(new Rectangle(0, 0, 20, 10), BlueBounds(Path.Combine(Out, "a.gif")));
        }

        [Theory]
        [InlineData(201, 0, 0, 0, 0)]
        [InlineData(0, 199, 0, 0, 0)]
        [InlineData(0, 0, 101, 0, 0)]
        [InlineData(0, 0, 0, 99, 0)]
        [InlineData(200, 200, 100, 100, 1)] // 等于边界时保留
        public void SizeFilter_SkipsImagesOutOfBounds(int minW, int maxW, int minH, int maxH, int saved)
        {
            Draw("in/a.png", 200, 100, Color.Red, ImageFormat.Png);
            ImageBatchConfig ibc = Batch();
            ibc.isMinImgW = minW > 0; ibc.minImgW = minW;
            ibc.isMaxImgW = maxW > 0; ibc.maxImgW = maxW;
            ibc.isMinImgH = minH > 0; ibc.minImgH = minH;
            ibc.isMaxImgH = maxH > 0; ibc.maxImgH = maxH;

            Assert.Equal(saved, Run(ibc));
            Assert.Equal(saved == 1, File.Exists(Path.Combine(Out, "a.png")));
        }

        [Theory]
        [InlineData(FormatEnum.NO, "a.bmp")]
        [InlineData(FormatEnum.jpeg, "a.jpeg")]
        [InlineData(FormatEnum.png, "a.png")]
        [InlineData(FormatEnum.gif, "a.gif")]
        public void Format_ConvertsAndGivesItsExtension(FormatEnum type, string saved)
        {
            Draw("in/a.bmp", 20, 10, Color.Red, ImageFormat.Bmp);
            // The expected format is picked by the enum's value; NO keeps the source BMP.
            ImageFormat format = new[] { ImageFormat.Bmp, ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif }[(int)type];
            ImageBatchConfig ibc = Batch();
            ibc.outFormat = type == FormatEnum.NO ? null : format;

            // The extension comes from formatType: NO keeps ".bmp", and the others use the member
            // name.
            Assert.Equal(1, Run(ibc, new ImageIoConfig { inPath = In, outPath = Out, formatType = type }));
            using (Image img = Image.FromFile(Path.Combine(Out, saved)))
                Assert.Equal(format, img.RawFormat);
        }

        [Fact]
        public void Format_LowerJpegQualityGivesSmallerFile()
        {
            string p = Path.Combine(In, "a.png");
            // Seeded random noise compresses poorly, so quality visibly changes the size, and the
            // fixed seed makes the sizes repeat from run to run.
            Random r = new Random(1);
            using (Bitmap b = new Bitmap(64, 64))
            {
                for (int x = 0; x < 64; x++)
                    for (int y = 0; y < 64; y++)
                        b.SetPixel(x, y, Color.FromArgb(r.Next(256), r.Next(256), r.Next(256)));
                b.Save(p, ImageFormat.Png);
            }
            long[] sizes = new long[2];
            foreach (int i in new[] { 0, 1 })
            {
                ImageBatchConfig ibc = Batch();
                ibc.outFormat = ImageFormat.Jpeg;
                ibc.jpegQty = i == 0 ? 90 : 20;
                // Each quality gets its own output folder, so both files exist to be compared.
                Run(ibc, new ImageIoConfig { inPath = In, outPath = Path.Combine(dir, "q" + i), formatType = FormatEnum.jpeg });
                sizes[i] = new FileInfo(Path.Combine(dir, "q" + i, "a.jpeg")).Length;
            }
            Assert.True(sizes[1] < sizes[0], string.Join(" ", sizes));
        }

        [Fact]
        public void Naming_IdNumbersSavedFilesAndOutputInsideInputIsNotReadBack()
        {
            Draw("in/a.png", 10, 10, Color.Red, ImageFormat.Png);
            Draw("in/b.png", 10, 10, Color.Red, ImageFormat.Png);
            Draw("in/c.png", 10, 10, Color.Red, ImageFormat.Png);
            // The output lies inside the input. Because the files are listed once before saving,
            // the saved copies are never read back, giving 3 saves, not more.
            string outDir = Path.Combine(In, "out");

            Assert.Equal(3, Run(Batch(), new ImageIoConfig { inPath = In, outPath = outDir, saveType = SaveEnum.ID }));
            // The names are sorted because the order in which files got their IDs is not checked.
            Assert.Equal(new[] { "1.png", "2.png", "3.png" }, Directory.GetFiles(outDir).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Errors_UnreadableImageAndUnwritablePathGoOn()
        {
            Draw("in/a.png", 10, 10, Color.Red, ImageFormat.Png);
            Draw("in/b.png", 10, 10, Color.Red, ImageFormat.Png);
            File.WriteAllText(Path.Combine(In, "broken.jpg"), "not an image");
            // A folder named a.png blocks saving a.png. broken.jpg fails to open, so only b.png is
            // saved, yet the run goes on and still ends with "ok".
            Directory.CreateDirectory(Path.Combine(Out, "a.png"));

            Assert.Equal(1, Run(Batch()));
            Assert.Contains(msgs, m => m.StartsWith("打开图片错误。路径：" + Path.Combine(In, "broken.jpg")));
            Assert.Contains(msgs, m => m.StartsWith("保存图片错误。路径：" + Path.Combine(Out, "a.png")));
            Assert.True(File.Exists(Path.Combine(Out, "b.png")));
        }
    }
}
