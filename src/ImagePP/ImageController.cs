/*
 * Runs the batch. SetIoConfig and SetBatchConfig must be called before start, which takes paths
 * from imgIO until it returns null. Each image is passed through ImageBatch for validation,
 * optional resizing and an optional watermark, then written to the path given by GetSavePath, with
 * missing folders created. Progress goes out only through eventXiaoxi: "ok" at the end, or a
 * message for each open or save failure. Images rejected by the size limits are skipped silently.
 * Because the event is raised without a null check, a handler must be subscribed before start.
 */
using System;
using System.IO;

namespace UpImage
{
    class ImageController                                // 内部类ImageController的定义
    {
        ImageBatch imgBatch = new ImageBatch();          // imgBatch对象，用于处理图像集合
        ImageIO imgIO = new ImageIO();                   // imgIO对象，用于处理输入和输出操作

        bool isSuofang = false;                          // isSuofang标志，用于确定是否需要进行图像缩放
        bool isLogo = false;                             // isLogo标志，用于确定是否需要在输出图像中添加水印
        int count = 0;                                   // count计数器，用于记录成功处理的图片数量
        public int Count { get { return count; } }       // Count属性，用于读取count计数器的值

        public delegate void delegateXiaoxi(string msg); // delegateXiaoxi委托类型的定义
        public event delegateXiaoxi eventXiaoxi;         // eventXiaoxi事件委托对象，用于通知订阅方有新消息到达

        public void SetIoConfig(ImageIoConfig iic)       // SetIoConfig方法，用于设置图像集合输入输出的配置
        {
            imgIO.SetConfig(iic);
        }
        public bool SetBatchConfig(ImageBatchConfig ibc) // SetBatchConfig方法，用于设置图像批处理的配置信息
        {
            // The logo stream is disposed after loading because SetLogo keeps a clone, not the
            // stream-backed image.
            Stream imgLogoRead = null;
            try
            {
                if (ibc.ilc.isTianjia) 
                {
                    imgLogoRead = File.Open(ibc.ilc.logopath, FileMode.Open, FileAccess.Read);
                    imgBatch.SetLogo(imgLogoRead);
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening or decoding the logo is rethrown as an IOException
                // with the original message appended.
                throw new IOException("Logo加载失败。" + ex.Message);
            }
            if (imgLogoRead != null)
                imgLogoRead.Dispose(); //流必须维持到整个引用期间。 从 Stream 构造 Image 时，必须将流的生存期至少延长到创建 Image 为止。 
            imgBatch.SetConfig(ibc);
            // The default of -1 disables resizing.
            isSuofang = ibc.outBianType >= 0;
            isLogo = ibc.ilc.isTianjia;
            return true;
        }
        public void start()                                   // start方法，用于开始输入输出操作
        {
            count = 0;
            while (true)
            {
                string imgPath = imgIO.GetNextFlie();         // imgPath变量，用于存储读取文件的路径
                if (imgPath == null)
                {
                    eventXiaoxi("ok");                        // 如果没有更多的文件，通知订阅方输入输出完成
                    break;
                }

                Stream imgRead = null;                        // imgRead变量，用于存储读取文件的流对象
                try
                {
                    // The stream stays open until after saving, because an image that was not
                    // redrawn still reads from it.
                    imgRead = File.Open(imgPath, FileMode.Open, FileAccess.Read);
                    if (!imgBatch.SetImage(imgRead))          // imgPath不符合图像批处理的要求时跳过
                    {
                        if (imgRead != null)
                            imgRead.Dispose();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    eventXiaoxi("打开图片错误。路径：" + imgPath +"。"+ ex.Message);
                    if (imgRead != null)
                        imgRead.Dispose();
                    continue;
                }
                if (isSuofang)
                    imgBatch.SuoFang();        //缩放
                if (isLogo)
                    imgBatch.AddLogo();        //加水印

                string savePath = imgIO.GetSavePath(imgPath);
                Stream imgStream = null;
                try
                {
                    string pa = Path.GetDirectoryName(savePath);
                    if (!Directory.Exists(pa))
                    {
                        Directory.CreateDirectory(pa);
                    }
                    // FileMode.Create overwrites an existing file at the save path.
                    imgStream = File.Open(savePath, FileMode.Create, FileAccess.ReadWrite);
                    imgBatch.SaveToStream(imgStream);
                    // count rises only when the save completes without an exception.
                    count++;
                }
                catch (Exception ex)
                {
                    eventXiaoxi("保存图片错误。路径：" + savePath + "。"+ex.Message);
                }
                if (imgStream != null)
                    imgStream.Dispose();
                if (imgRead != null)
                    imgRead.Dispose();
            }
        }
    }
}
