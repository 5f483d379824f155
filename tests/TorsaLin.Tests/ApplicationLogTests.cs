/*
 * Exercises ApplicationLog on a real file: the line format, how errors and their inner exceptions
 * are written, and the background check that moves an oversized log to a .bak copy and keeps
 * logging when the size callback or the copy fails.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace TorsaLin.Tests
{
    public class ApplicationLogTests
    {
        /// <summary>
        /// A fresh folder per call keeps each test's log and its .bak apart from the others.
        /// </summary>
        static string NewLogFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "torsalin-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "filelog.txt");
        }

        [Fact]
        public void MessagesAndErrorsWithInnerExceptions()
        {
            var file = NewLogFile();
            var log = new ApplicationLog(file);
            log.WriteMessage("Printer address: 127.0.0.1");
            // Eight writes give six lines, because the empty message and the null exception write
            // nothing.
            log.WriteMessage("");
            // With true the inner exception follows on its own line, outer first.
            log.WriteError(new InvalidOperationException("outer", new ArgumentException("inner")), true);
            log.WriteError((Exception)null);
            log.GetExceptionMessage = ex => "formatted " + ex.Message;
            log.WriteError(new Exception("custom"));
            log.WriteError("plain error");
            // WriteLine writes the text as given, without the level or time prefix.
            log.WriteLine("raw line");
            log.Close();

            var lines = File.ReadAllLines(file);
            Assert.Equal(6, lines.Length);
            Assert.Matches(@"^\[INFO \] TIME:\d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d\.\d{3} MESSAGE:Printer address: 127\.0\.0\.1$", lines[0]);
            Assert.EndsWith("MESSAGE: outer", lines[1]);
            Assert.EndsWith("MESSAGE: inner", lines[2]);
            Assert.EndsWith("MESSAGE: formatted custom", lines[3]);
            Assert.Equal("[ERROR]", lines[4].Substring(0, 7));
            Assert.EndsWith("MESSAGE:plain error", lines[4]);
            Assert.Equal("raw line", lines[5]);
        }

        [Fact]
        public void TimerFlushesAndBacksUpOversizedLog()
        {
            var file = NewLogFile();
            // A limit of 100 against a 200-character line forces a backup at the next check.
            var log = new ApplicationLog(file) { GetLogSize = () => 100 };
            log.WriteMessage(new string('x', 200));
            // The wait must cover at least one run of the log's timer.
            Thread.Sleep(6500);
            log.WriteMessage("after backup", true);
            log.Close();

            Assert.Contains(new string('x', 200), File.ReadAllText(Path.ChangeExtension(file, ".bak")));
            Assert.EndsWith("MESSAGE:after backup", File.ReadAllText(file).TrimEnd());
        }

        [Fact]
        public void LoggingGoesOnWhenTheSizeCallbackOrTheBackupFails()
        {
            var file = NewLogFile();
            var ticks = 0;
            // The first size check throws and later ones return 100, so ticks >= 2 proves that
            // checking went on after the throw.
            var log = new ApplicationLog(file) { GetLogSize = () => ++ticks == 1 ? throw new IOException("disk full") : 100 };
            log.WriteMessage(new string('x', 200));
            // The backup file is held, so the copy fails.
            using (new FileStream(Path.ChangeExtension(file, ".bak"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Twelve seconds allow both a throwing check and a check whose copy fails on the
                // locked .bak.
                Thread.Sleep(12000);
            }
            log.WriteMessage("after failed backup", true);
            log.Close();

            Assert.True(ticks >= 2);
            // A failed backup leaves the old content in the log file.
            Assert.Contains(new string('x', 200), File.ReadAllText(file));
            Assert.EndsWith("MESSAGE:after failed backup", File.ReadAllText(file).TrimEnd());
        }
    }
}
