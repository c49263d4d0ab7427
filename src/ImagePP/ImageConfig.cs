/*
 * Plain data holders for the pipeline: ImageIoConfig for folders and naming, ImageLogoConfig for
 * watermark size and placement, and ImageBatchConfig for size limits, resize mode and JPEG
 * quality. ImageBatchConfig carries its watermark settings in ilc, which must not be null because
 * the controller and AddLogo read it.
 */
using System.Drawing.Imaging;

namespace UpImage
{
    public enum SaveEnum : uint
    {
        undef = 0,
        ID
    }
    public enum FormatEnum : uint
    {
        NO = 0,
        jpeg,
        png,
        gif
    }

    //输入输出配置
    public class ImageIoConfig          // 公有类ImageIoConfig，用于存储图像集合输入输出的配置信息
    {
        public string inPath;           // 输入目录（含子目录）
        public string outPath;          // 输出目录，保持输入的子目录结构
        public SaveEnum saveType;       // 命名方式：undef保留原名，ID按保存顺序编号1、2、3…
        public FormatEnum formatType;   // 输出格式：NO保留原格式
    }
    //logo和水印配置
    public class ImageLogoConfig         // 公有类ImageLogoConfig，用于存储图像水印的配置信息
    {
        //1. 获取或设置是否添加水印
        //2. 获取或设置水印的位置（x、y坐标）
        //3. 获取或设置水印大小缩放比例
        //4. 获取或设置水印文件path
        public bool isTianjia;           // 是否需要加水印
        /// <summary>
        /// Values of 1 or less are fractions of the image width; larger values are pixel offsets,
        /// as getPos reads them.
        /// </summary>
        public float posScaleX = 0.005f; // 水印(x)坐标
        public float posScaleY = 0.03f;  // 水印(y)坐标
        /// <summary>
        /// Fraction of the image's shorter side, used only when isDaxiaoBi is set.
        /// </summary>
        public float logaodaxiao = 0.15f;// 水印缩放比例（1时等于源水印大小）
        public string logopath = "";     // 水印文件path

        /// <summary>
        /// When false, getPos measures the position back from the right edge; fangxiangY does the
        /// same from the bottom.
        /// </summary>
        public bool fangxiangX;          // (x)坐标方向，逆向直接放置，正向从（最右边 - 我们水印的大小）放置
        public bool fangxiangY;          // (y)坐标方向，逆向直接放置，正向从（最下边 - 我们水印的大小）放置
        public bool isDaxiaoBi;          // 同时修改大小水印的大小，大小水印的比例会相同
    }
    //输出配置
    public class ImageBatchConfig       // 公有ImageBatchConfig类，表示图像批处理的配置
    {
        //1. 获取或设置水印配置、输出格式
        //2. 是否最小宽度/最大宽度/最小高度/最大高度
        //3. 缩放方式/输出尺寸/Jpeg画质
        //4. 宽度/高度如果比指定的最小宽度（最大宽度）小（大）则无法转换
        public ImageLogoConfig ilc;

        /// <summary>
        /// Null keeps each image's source format.
        /// </summary>
        public ImageFormat outFormat;

        public bool isMinImgW;
        public bool isMinImgH;
        public bool isMaxImgW;
        public bool isMaxImgH;
        public int minImgW;
        public int minImgH;
        public int maxImgW;
        public int maxImgH;
        /// <summary>
        /// Values above 3 make SuoFang return false and leave the image unresized.
        /// </summary>
        public int outBianType = -1; // -1不缩小、0指定宽高、1宽度相对、2高度相对、3最长边
        public int outWidth = 800;
        public int outHeight = 600;
        public int outBian = 900;
        public int jpegQty = 85;
    }
}
