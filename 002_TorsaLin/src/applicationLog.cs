/*
 * Writes timestamped info and error lines to a text log under one lock. Lines are flushed on
 * request or by a one-shot timer that re-arms itself every five seconds. Each tick also asks the
 * GetLogSize callback for a size limit; when the file has grown past it, the file is copied to a
 * .bak beside it and a new empty file is started. Every writer swallows its own exceptions, so
 * logging never throws to callers. Close must be the last call, because it stops the timer and
 * closes the writer that the other methods share.
 */
using System;
using System.IO;
using System.Threading;

namespace TorsaLin
{

    public class ApplicationLog
    {

        public string FileName { get; private set; }
        /// <summary>
        /// The file stream and its writer are replaced together by CreateBackup, so every use of
        /// them goes through locker.
        /// </summary>
        private FileStream file;
        private StreamWriter stream;
        /// <summary>
        /// A period of -1 makes the timer fire once; FlushFile disposes it and creates the next
        /// one, so ticks do not overlap.
        /// </summary>
        private Timer timer;
        private object locker = new object();
        /// <summary>
        /// Optional formatter for exception text; when it is null, WriteError uses
        /// Exception.Message.
        /// </summary>
        public ExceptionMessageHandler GetExceptionMessage;
        /// <summary>
        /// Optional size limit in bytes; a null callback or a result of zero or less turns rotation
        /// off.
        /// </summary>
        public LogSizeHandler GetLogSize;
        public bool CreateFileBackup { get; set; }
        public delegate string ExceptionMessageHandler(Exception exp);
        public delegate int LogSizeHandler();

        public ApplicationLog(string filename)
        {
            this.FileName = filename;
            this.CreateFileBackup = true;
            // Append mode keeps earlier entries, and FileShare.Read lets other programs read the
            // log while it is open.
            this.file = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read);
            this.stream = new StreamWriter(this.file);
            this.timer = new Timer(new TimerCallback(this.FlushFile), null, 5000, -1);
        }

        public void WriteMessage(string message)
        {
            this.WriteMessage(message, false);
        }

        public void WriteMessage(string message, bool flush)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                lock (locker)
                {
                    // The line stays in the writer's buffer until Flush runs, either here when
                    // flush is true or on the next timer tick.
                    this.stream.WriteLine("[INFO ] TIME:" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " MESSAGE:" + message);
                    if (flush)
                    {
                        this.stream.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void WriteError(Exception exp)
        {
            this.WriteError(exp, false);
        }

        public void WriteError(Exception exp, bool flush)
        {
            // A null exception or a ThreadAbortException writes nothing.
            if (exp == null || exp is ThreadAbortException)
            {
                return;
            }
            try
            {
                lock (locker)
                {
                    string m = GetExceptionMessage != null ? GetExceptionMessage(exp) : exp.Message;
                    this.stream.WriteLine("[ERROR] TIME:" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " MESSAGE: " + m);
                    if (!string.IsNullOrEmpty(exp.StackTrace))
                    {
                        this.stream.WriteLine("STACKTRACE:" + exp.StackTrace);
                    }
                    if (flush)
                    {
                        this.stream.Flush();
                    }
                    if (exp.InnerException != null)
                    {
                        // Inner exceptions are logged by recursion while locker is still held; a
                        // C# lock is re-entrant on the same thread, so each level adds its own
                        // ERROR and STACKTRACE lines without deadlocking.
                        this.WriteError(exp.InnerException, flush);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void WriteError(string message)
        {
            this.WriteError(message, false);
        }

        public void WriteError(string message, bool flush)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                lock (locker)
                {
                    this.stream.WriteLine("[ERROR] TIME:" + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " MESSAGE:" + message);
                    if (flush)
                    {
                        this.stream.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void WriteLine(string message)
        {
            this.WriteLine(message, false);
        }

        public void WriteLine(string message, bool flush)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }
            try
            {
                lock (locker)
                {
                    this.stream.WriteLine(message);
                    if (flush)
                    {
                        this.stream.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            if (this.file != null)
            {
                // The timer is disposed before the final flush, so no further tick is scheduled
                // from it.
                this.timer.Dispose();
                lock (locker)
                {
                    this.stream.Flush();
                    this.stream.Close();
                }
            }
        }

        private void FlushFile(object state)
        {
            this.timer.Dispose();
            lock (locker)
            {
                // After Close the writer's BaseStream is null, so a late tick neither flushes nor
                // re-arms the timer.
                if (this.stream.BaseStream != null)
                {
                    try
                    {
                        this.stream.Flush();
                        int sizeLog = GetLogSize != null ? GetLogSize() : 0;
                        // Example: GetLogSize returns 1048576 and the file holds 1200000 bytes, so a
                        // backup is made and the log restarts; the flush just above means buffered
                        // text is included in Length.
                        if (sizeLog > 0 && this.file.Length > sizeLog)
                        {
                            this.CreateBackup();
                        }
                    }
                    catch (Exception)
                    {
                        // A failed flush or size callback is dropped, and the timer is re-armed.
                    }
                    this.timer = new Timer(new TimerCallback(this.FlushFile), null, 5000, -1);
                }
            }
        }

        private void CreateBackup()
        {
            try
            {
                this.stream.Close();
                if (this.CreateFileBackup)
                {
                    // Path.ChangeExtension turns app.log into app.bak, and overwrite true replaces
                    // the previous backup, so only one is kept.
                    File.Copy(this.FileName, Path.ChangeExtension(this.FileName, ".bak"), true);
                }
                // FileMode.Create truncates the existing file, so logging continues in an empty
                // file.
                this.file = new FileStream(this.FileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                this.stream = new StreamWriter(this.file);
            }
            catch (Exception)
            {
                // Without a backup the log is reopened as it is, and the next tick tries again.
                this.file = new FileStream(this.FileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                this.stream = new StreamWriter(this.file);
            }
        }
    }
}
