/*
 * Holds one working image at a time. SetImage decodes a stream and rejects it if its size falls
 * outside the enabled limits. SuoFang redraws it at a size chosen by the resize mode, AddLogo
 * draws the watermark over it, and SaveToStream encodes it. SetConfig must run before SetImage
 * because the size checks read _ibc, and SetLogo must run before AddLogo so that logoImage and
 * _logoScale exist. isUnchanged is set by every accepted SetImage and cleared by resizing or
 * watermarking, and SaveToStream reads it to decide whether to clone the image before a non-JPEG
 * save.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace UpImage
{
    class ImageBatch                     // 内部类ImageBatch，用于处理图像批处理任务
    {
        //1. 设置加载水印（是否需要logo）
        //2. 允许批量进行图片处理
        //3. 缩放图片
        //4. 保存图片
        //5. 检查图片的大小
        private ImageLogoConfig _ilc;        // 私有ImageLogoConfig类型的实例_ilc
        private ImageBatchConfig _ibc;       // 私有ImageBatchConfig类型的实例_ibc
        private Image _runImage;             // 私有Image类型的实例_runImage，当前正在处理的图像
        private Image logoImage;             // 私有Image类型的实例logoImage，水印图像
        /// <summary>
        /// Logo width divided by height, used by AddLogo to keep the logo's proportions; a 200x50
        /// logo gives 4.
        /// </summary>
        private float _logoScale;            // 私有浮点数类型的实例_logoScale，水印的宽高比

        private ImageFormat _runRawFormat;   // 私有ImageFormat类型的实例_runRawFormat，当前图像的原始格式
        ImageCodecInfo jpegCodecInfo;        // 私有ImageCodecInfo类型的实例jpegCodecInfo，JPEG图像编码信息
        /// <summary>
        /// Holds one parameter slot, which SetConfig fills with the JPEG quality value.
        /// </summary>
        EncoderParameters jpegEncoderParameters = new EncoderParameters(1); // 私有类型的实例

        bool isUnchanged = true;             // bool类型的实例变量isUnchanged，默认为true，表示图像尚未经过缩放或添加水印

        public ImageBatch()                  // ImageBatch类的构造函数，用于初始化对象
        {
            // Searches the installed GDI+ encoders for the one described as "JPEG"; if none
            // matches, jpegCodecInfo stays null.
            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < info.Length; ++i)
            {
                if (info[i].FormatDescription.Equals("JPEG"))
                {
                    jpegCodecInfo = info[i];
                    break;
                }
            }
        }
        public void SetConfig(ImageBatchConfig ibc)      // SetConfig方法，用于设置图像批处理的配置信息
        {
            _ibc = ibc;
            _ilc = ibc.ilc;
            // The quality comes from ibc.jpegQty (85 by default) and is used only when
            // SaveToStream writes JPEG.
            jpegEncoderParameters.Param[0] =
                new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, ibc.jpegQty);
        }
        /// <summary>
        /// 添加后张照片，并检查格式等
        /// </summary>
        /// <param name="imgRead">照片数据</param>
        /// <returns>格式是否符合</returns>
        public bool SetImage(Stream imgRead)         // SetImage方法，用于设置输入图像数据，并检查图像格式是否符合要求
        {
            // The previous image is released before the next one is decoded, so on rejection or on
            // a decode exception _runImage is left null.
            if (_runImage != null)
            {
                _runImage.Dispose();
                _runImage = null;
            }
            // A stream that is not an image makes FromStream throw; the exception reaches the
            // caller, which reports it and moves to the next file.
            Image img = Image.FromStream(imgRead);
            _runRawFormat = img.RawFormat;

            // Each limit applies only when its flag is set, and the bounds are inclusive: with
            // minImgW 800, a width of exactly 800 passes.
            if (_ibc.isMinImgW && img.Width < _ibc.minImgW)  //最小宽度
                return false;
            if (_ibc.isMaxImgW && img.Width > _ibc.maxImgW)  //最大宽度
                return false;
            if (_ibc.isMinImgH && img.Height < _ibc.minImgH)  //最小高度
                return false;
            if (_ibc.isMaxImgH && img.Height > _ibc.maxImgH)  //最大高度
                return false;
            _runImage = img;
            isUnchanged = true;
            return true;
        }
        public void SetLogo(Stream imgLogoRead)           // SetLogo方法，用于设置水印图像数据，并计算水印的宽高比
        {
            if (logoImage != null)
            {
                logoImage.Dispose();
                logoImage = null;
            }
            logoImage = Image.FromStream(imgLogoRead);
            // The clone no longer depends on imgLogoRead, so the caller may dispose the logo
            // stream right after this call.
            logoImage = (Image)logoImage.Clone();
            //流必须维持到整个引用期间。 从 Stream 构造 Image 时，必须将流的生存期至少延长到创建 Image 为止。
            _logoScale = (float)logoImage.Width / logoImage.Height;
        }
        /// <summary>
        /// 缩小图片尺寸，根据配置
        /// </summary>
        /// <returns>是否成功</returns>
        public bool SuoFang()                              // SuoFang方法，用于缩小输入图像的尺寸，并替换为修改后的图像
        {
            int width;
            int height;
            // Example for mode 1 with outWidth 800: a 1600x1200 image gives height (1200/1600)*800
            // = 600. For mode 3 with outBian 900: a 1000x2000 image is portrait, so height is 900
            // and width is 450. A square image takes the else branch.
            switch (_ibc.outBianType)
            {
                case 0:
                    width = _ibc.outWidth;
                    height = _ibc.outHeight;
                    break;
                case 1:
                    width = _ibc.outWidth;
                    height = (int)
                        (((double)_runImage.Height / _runImage.Width) * _ibc.outWidth);
                    break;
                case 2:
                    width = (int)
                        (((double)_runImage.Width / _runImage.Height) * _ibc.outHeight);
                    height = _ibc.outHeight;
                    break;
                case 3:
                    if (_runImage.Width > _runImage.Height)
                    {
                        width = _ibc.outBian;
                        height = (int)
                            (((double)_runImage.Height / _runImage.Width) * width);
                    }
                    else
                    {
                        height = _ibc.outBian;
                        width = (int)
                            (((double)_runImage.Width / _runImage.Height) * height);
                    }
                    break;
                default:
                    // The controller only calls this when outBianType >= 0, so only values above 3
                    // reach this branch, and the image is left as it was.
                    return false;
            }
            // The image is stretched to fill the rectangle, so it can be enlarged as well as
            // shrunk.
            Bitmap newImage = new Bitmap(width, height);
            Graphics g = Graphics.FromImage(newImage);
            Rectangle r = new Rectangle(0, 0, width, height);
            g.DrawImage(_runImage, r);
            g.Dispose();
            // The new bitmap does not depend on the source stream, which is why isUnchanged is
            // cleared.
            _runImage.Dispose();
            _runImage = newImage;
            isUnchanged = false;
            return true;
        }
        public bool AddLogo()                              // AddLogo方法，用于在输入图像上添加水印，并返回是否成功
        {
            Image img;
            // Graphics.FromImage cannot draw on indexed formats, so such images are first replaced
            // by a 32bpp ARGB copy.
            if (IsPixelFormatIndexed(_runImage.PixelFormat))
            {
                img = CopyImage(_runImage);
                _runImage.Dispose();
                _runImage = img;
            }
                Graphics g = Graphics.FromImage(_runImage);

            double height, width;
            // Example with isDaxiaoBi set: an 800x600 image with logaodaxiao 0.15 and a 4:1 logo
            // gives height 90 and width 360, based on the shorter side.
            if (!_ilc.isDaxiaoBi)
            {
                height = logoImage.Height;
                width = logoImage.Width;
            }
            else if (_runImage.Width < _runImage.Height)
            {
                //宽比高小
                width = (_runImage.Width) * _ilc.logaodaxiao;
                height = width / _logoScale;
            }
            else
            {
                //宽比高大
                height = (_runImage.Height) * _ilc.logaodaxiao;
                width = height * _logoScale;
            }
            // If the logo exceeds the image in either dimension, nothing is drawn and false is
            // returned.
            if (height > _runImage.Height || width > _runImage.Width)
                return false;


            // The sizes are truncated to whole pixels before positioning and drawing.
            int x = getPos(_runImage.Width, _ilc.fangxiangX, _ilc.posScaleX, (int)width);
            int y = getPos(_runImage.Height, _ilc.fangxiangY, _ilc.posScaleY, (int)height);

            Rectangle r = new Rectangle(x, y, (int)width, (int)height);
            g.DrawImage(logoImage, r );
            g.Dispose();
            isUnchanged = false;
            return true;
        }
        /// <summary>
        /// A scale above 1 is taken as a pixel offset; otherwise it is a fraction of the side. When
        /// fangxiang is false, the offset is measured from the far edge. Example: side 800, scale
        /// 0.005 and logo 360 give 4 when fangxiang is true, and 800-4-360 = 436 when false. The
        /// result is then clamped to the range 0 to side minus logo.
        /// </summary>
        private int getPos(int bianchang, bool fangxiang, float scale, int bianchang_logo)
        {
            double a;
            if (scale > 1)
            {
                a = scale;
            }
            else
            {
                a = bianchang * scale;
            }
            if (!fangxiang)
            {
                a = bianchang - a - bianchang_logo;
            }
            if (a < 0)
            {
                a = 0;
            }
            if (a > bianchang - bianchang_logo)
            {
                a = bianchang - bianchang_logo;
            }
            return (int)a;
        }
        /// <summary>
        /// These formats, including Undefined and 16bpp ARGB1555, are the ones AddLogo converts to
        /// 32bpp before drawing.
        /// </summary>
        private static PixelFormat[] indexedPixelFormats = 
            {PixelFormat.Undefined,
                   PixelFormat.Format16bppArgb1555, PixelFormat.Format1bppIndexed,
                   PixelFormat.Format4bppIndexed, PixelFormat.Format8bppIndexed};
        /// <summary>
        /// 检查像素格式是否索引式的，我们不支持处理索引式图片
        /// </summary>
        private static bool IsPixelFormatIndexed(PixelFormat imgPixelFormat)
        {
            foreach (PixelFormat pf in indexedPixelFormats)
            {
                if (pf.Equals(imgPixelFormat)) return true;
            }
            return false;
        }
        private Bitmap CopyImage(Image img)
        {
            // The copy has the same pixel size as the source and is drawn at the origin with
            // high-quality settings.
            Bitmap bitmap = new Bitmap(img.Width, img.Height,
                PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.DrawImage(img, 0, 0);
            }
            return bitmap;
        }
        public void SaveToStream(Stream imgStream)
        {
            // A null outFormat keeps the format the source was decoded from.
            ImageFormat outformat = (_ibc.outFormat == null ? _runRawFormat : _ibc.outFormat);
            if (outformat.Equals(ImageFormat.Jpeg))
            {
                //如果启用Jpeg质量优化，其他格式是无损的
                _runImage.Save(imgStream, jpegCodecInfo, jpegEncoderParameters);
                return;
            }
            else
            {
                // Only an image never redrawn still reads from the source stream, so it is cloned
                // before saving; redrawn images are saved directly.
                if (isUnchanged)
                    _runImage = (Image)_runImage.Clone();
                //未经处理的图片仍依赖源图片流，需要克隆一份再保存
            }
            _runImage.Save(imgStream, outformat);
        }
    }
}
