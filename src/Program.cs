/*
 * Runs as a command-line entry point with two modes: a self-test in a folder, or a batch job. For
 * a batch job, it reads the input and output folders and flag/value pairs into an ImageJobSettings
 * and passes them to ImageProcessor.Run. Exit code 0 means everything succeeded, 1 means a
 * self-test failed or some item did not succeed, and 2 means bad arguments or a folder I/O error.
 */
using System;
using System.Globalization;
using System.IO;

namespace Sydabex.ProductImageFactory
{
    internal static class Program
    {
        private const string Usage = "用法：ProductImageFactory.exe <输入文件夹> <输出文件夹> [--max-width N] [--max-height N] [--quality N] [--watermark 文字] [--prefix 文字] [--start N] [--format jpeg|png] [--flatten true|false]\r\n      ProductImageFactory.exe --self-test [文件夹]";

        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test")
            {
                // With no folder argument, the self-test uses a "self-test" folder beside the
                // executable.
                string folder = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test");
                try
                {
                    int code = SelfTestRunner.Run(folder);
                    Console.WriteLine((code == 0 ? "PASS" : "FAIL") + "：结果文件 self-test-result.txt 位于 " + folder + " 下最新的 self-test-* 文件夹");
                    return code;
                }
                catch (Exception ex)
                {
                    // Any exception escaping the runner is recorded in an emergency file inside
                    // the folder and returns exit code 1.
                    SelfTestRunner.TryWriteEmergencyFailure(folder, ex);
                    Console.WriteLine("FAIL：见 " + Path.Combine(folder, "self-test-emergency-failure.txt"));
                    return 1;
                }
            }
            return RunBatch(args);
        }

        private static int RunBatch(string[] args)
        {
            ImageJobSettings settings = new ImageJobSettings();
            try
            {
                // Both folders must come first and must not start with "--"; otherwise the usage
                // text is printed and 2 is returned.
                if (args.Length < 2 || args[0].StartsWith("--") || args[1].StartsWith("--")) throw new FormatException();
                settings.InputDirectory = args[0];
                settings.OutputDirectory = args[1];
                // Options are read in pairs from index 2, so a trailing flag with no value, an
                // unknown flag or a format other than "png"/"jpeg" throws FormatException. A
                // number too large for int throws OverflowException, and both exceptions end in
                // the usage text.
                for (int i = 2; i < args.Length; i += 2)
                {
                    if (i + 1 >= args.Length) throw new FormatException();
                    string value = args[i + 1];
                    switch (args[i])
                    {
                        case "--max-width": settings.MaxWidth = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--max-height": settings.MaxHeight = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--quality": settings.JpegQuality = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--watermark": settings.WatermarkText = value; break;
                        case "--prefix": settings.FilePrefix = value; break;
                        case "--start": settings.StartNumber = int.Parse(value, CultureInfo.InvariantCulture); break;
                        case "--format": settings.OutputFormat = value == "png" ? OutputImageFormat.Png : value == "jpeg" ? OutputImageFormat.Jpeg : throw new FormatException(); break;
                        case "--flatten": settings.FlattenTransparencyToWhite = bool.Parse(value); break;
                        default: throw new FormatException();
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            bool cancelled = false;
            // Setting e.Cancel keeps Ctrl+C from ending the process; the flag is only seen by the
            // processor through the lambda passed to Run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancelled = true; };
            try
            {
                ProcessingSummary summary = new ImageProcessor().Run(settings, () => cancelled, (place, total, name) => Console.WriteLine("[" + place + "/" + total + "] " + name));
                Console.WriteLine("总数：" + summary.Total + "，成功：" + summary.Succeeded + "，失败：" + summary.Failed);
                // Returns 1 as soon as any counted item did not succeed.
                return summary.Succeeded == summary.Total ? 0 : 1;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors map to exit code 2; other exceptions propagate.
                Console.Error.WriteLine("无法读取或写入文件夹：" + ex.Message);
                return 2;
            }
        }
    }
}
