/*
 * Reads the input and output folders, then name=value options that set public fields on the IO,
 * batch and logo configs by reflection. It maps the chosen format to an ImageFormat, runs the
 * batch through ImageController, and prints each controller message followed by the saved count.
 * It returns 1 for too few arguments, a rejected option or an IOException while applying the
 * configs, and 0 otherwise.
 */
using System;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UpImage
{
    static class Program                                 // 程序入口：UpImage <输入目录> <输出目录> [名称=值 ...]
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法：UpImage <输入目录> <输出目录> [名称=值 ...]");
                return 1;
            }
            ImageIoConfig iic = new ImageIoConfig { inPath = args[0], outPath = args[1] };
            ImageBatchConfig ibc = new ImageBatchConfig { ilc = new ImageLogoConfig() };
            for (int i = 2; i < args.Length; i++)
            {
                // The split is limited to two parts, so "a=b=c" gives name "a" and value "b=c". An
                // argument without '=' gives one part and is rejected.
                string[] nv = args[i].Split(new[] { '=' }, 2);
                // The configs are tried in the order IO, batch, logo, and the first one that has a
                // matching field takes the value.
                if (nv.Length < 2 || !SetField(nv[0], nv[1], iic, ibc, ibc.ilc))
                {
                    Console.WriteLine("参数错误：" + args[i]);
                    return 1;
                }
            }
            //NO时outFormat为null，保留原格式
            ibc.outFormat = new ImageFormat[] { null, ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif }[(int)iic.formatType];

            ImageController ic = new ImageController();
            ic.eventXiaoxi += Console.WriteLine;
            // Applying the configs can throw, for example when the input folder is missing
            // (DirectoryNotFoundException is an IOException). The message is printed and the
            // program exits before any image is processed.
            try
            {
                ic.SetIoConfig(iic);
                ic.SetBatchConfig(ibc);
            }
            catch (IOException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            ic.start();
            Console.WriteLine(ic.Count);
            return 0;
        }
        // 在各配置中按名称设置简单类型（bool、int、float、string、枚举名）的公有字段，名称不存在或值无法解析时返回false
        private static bool SetField(string name, string value, params object[] configs)
        {
            foreach (object config in configs)
            {
                // GetField matches public fields by exact, case-sensitive name.
                FieldInfo f = config.GetType().GetField(name);
                // Fields of other types, such as the nested ilc config object, are passed over, so
                // "ilc=x" ends up returning false.
                if (f == null || !(f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)))
                    continue;
                try
                {
                    // The invariant culture makes "0.5" parse the same under any locale.
                    // Enum.Parse also accepts numeric strings, which the next check handles.
                    object v = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, value)
                        : Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture);
                    // A numeric value with no member, such as "formatType=7", parses without error
                    // but is refused here.
                    if (f.FieldType.IsEnum && !Enum.IsDefined(f.FieldType, v))
                        return false;
                    f.SetValue(config, v);
                    return true;
                }
                catch (Exception)
                {
                    // A value that fails to parse, e.g. "outBian=abc", returns false at once
                    // instead of trying the remaining configs.
                    return false;
                }
            }
            return false;
        }
    }
}
