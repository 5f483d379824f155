using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorsaLin.Tests
{
    /// <summary>
    /// Runs the example, which plays 1C:Enterprise, once for each call: Mono's CUPS printer
    /// settings go stale after the first lookup of a printer in a process, which the Windows
    /// spooler doesn't do.
    /// </summary>
    static class Host
    {
        public const string JobFolder = "/tmp/ZD500R-jobs";
        public const string OfficeDevice = "/tmp/Office-printer.ps";

        /// <summary>
        /// Calls a method of a component and returns what it printed after the host's start-up lines.
        /// </summary>
        public static string Call(params string[] args)
        {
            var (exitCode, output, error) = Run(args);
            Assert.True(exitCode == 0, error);
            return string.Join("\n", output.Split('\n').Skip(2));
        }

        /// <summary>
        /// Calls a method that must refuse, and returns its message.
        /// </summary>
        public static string Refusal(params string[] args)
        {
            var (exitCode, _, error) = Run(args);
            Assert.Equal(1, exitCode);
            return error;
        }

        static (int, string, string) Run(string[] args)
        {
            var start = new ProcessStartInfo("mono")
            {
                Arguments = "Example.exe " + string.Join(" ", args.Select(arg => "\"" + arg.Replace("\"", "\\\"") + "\"")),
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// Runs a print and returns the jobs that the ZD500R stand-in saved meanwhile, waiting
        /// for the expected number.
        /// </summary>
        public static string[] ZebraJobs(int expected, Action print)
        {
            var before = Directory.GetFiles(JobFolder, "job*.zpl").Length;
            print();
            for (var i = 0; i < 50 && Directory.GetFiles(JobFolder, "job*.zpl").Length < before + expected; i++)
            {
                Thread.Sleep(100);
            }
            return Directory.GetFiles(JobFolder, "job*.zpl").OrderBy(f => f).Skip(before).Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Runs a print and returns the page that CUPS wrote into the Office queue's device file.
        /// </summary>
        public static string OfficePage(Action print)
        {
            File.Delete(OfficeDevice);
            print();
            for (var i = 0; i < 100 && !(File.Exists(OfficeDevice) && File.ReadAllText(OfficeDevice).Contains("%%EOF")); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(OfficeDevice) ? File.ReadAllText(OfficeDevice) : string.Empty;
        }

        public static string Image(int width, int height)
        {
            var path = Path.Combine(Path.GetTempPath(), "torsalin-test-" + width + "x" + height + ".png");
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.White);
                    graphics.FillRectangle(System.Drawing.Brushes.Black, 0, 0, width / 2, height / 2);
                }
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }
    }
}
