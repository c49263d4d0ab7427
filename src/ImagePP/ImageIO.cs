/*
 * Collects every image file under the configured input folder once, hands the files out one at a
 * time, and builds an output path for each that keeps its subfolder under the output folder.
 * SetConfig must run before GetNextFlie or GetSavePath, because it stores the config, resets the
 * ID counter and refills the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UpImage
{
    class ImageIO                                        // 内部类ImageIO，列出输入的图片文件并生成保存路径
    {
        private static string[] imgExts = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };
        private ImageIoConfig _iic;                      // 输入输出配置
        private Queue<string> imgFiles = new Queue<string>(); // 待处理的图片路径
        private int id;                                  // 已编号的图片数量（saveType为ID时）

        public void SetConfig(ImageIoConfig iic)         // SetConfig方法，保存配置并一次列出输入目录（含子目录）中的图片
        {
            _iic = iic;
            id = 0;
            imgFiles.Clear();
            //只在这里列出一次，输出在输入目录中时也不会被再次读取
            foreach (string f in Directory.GetFiles(iic.inPath, "*", SearchOption.AllDirectories))
            {
                // The extension is lower-cased before the lookup, so "b.JPG" matches ".jpg", while
                // files such as "notes.txt" are never queued.
                if (Array.IndexOf(imgExts, Path.GetExtension(f).ToLowerInvariant()) >= 0)
                    imgFiles.Enqueue(f);
            }
        }
        public string GetNextFlie()                      // GetNextFlie方法，返回下一张图片的路径，没有时返回null
        {
            return imgFiles.Count > 0 ? imgFiles.Dequeue() : null;
        }
        public string GetSavePath(string imgPath)        // GetSavePath方法，输出目录 + 相对输入目录的子目录 + 文件名 + 扩展名
        {
            // Example: inPath "in" and imgPath "in/sub/b.JPG" give "/sub/b.JPG", then "sub/b.JPG"
            // after trimming, then subDir "sub". A file directly in inPath gives an empty subDir.
            // The method relies on imgPath starting with inPath.
            string subDir = Path.GetDirectoryName(imgPath.Substring(_iic.inPath.Length).TrimStart('/', '\\'));
            // The counter goes up on every call, so the first path asked for is named 1, the
            // second 2, and so on.
            string name = _iic.saveType == SaveEnum.ID ? (++id).ToString() : Path.GetFileNameWithoutExtension(imgPath);
            // The enum member's name becomes the extension, e.g. png gives ".png" and jpeg gives
            // ".jpeg".
            string ext = _iic.formatType == FormatEnum.NO ? Path.GetExtension(imgPath) : "." + _iic.formatType;
            return Path.Combine(_iic.outPath, subDir, name + ext);
        }
    }
}
