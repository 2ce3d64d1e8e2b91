/*
 * Appends timestamped lines to BelroVio.log in the user's temp folder through one shared
 * StreamWriter guarded by a lock. Init opens the writer and Close disposes it. Messages logged
 * outside that window are dropped silently. Each level method forwards to Write with its tag.
 */
using System;
using System.IO;
using System.Text;

namespace BelroVio
{
    /// <summary>
    /// 导出日志：临时目录下的 BelroVio.log，每次调用写一行；Init 之前和 Close 之后的调用不写入
    /// </summary>
    public static class LogManager
    {
        private static readonly object s_lock = new object();
        private static StreamWriter s_writer;

        public static void Init()
        {
            lock (s_lock)
            {
                // A repeated Init while the writer is open does nothing.
                if (s_writer == null)
                {
                    // Append keeps lines from earlier runs; FileShare.ReadWrite lets other
                    // processes open the log while it is in use.
                    FileStream fs = new FileStream(Path.Combine(Path.GetTempPath(), "BelroVio.log"),
                                                   FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    s_writer = new StreamWriter(fs, new UTF8Encoding(false));
                    // Each line reaches the file without waiting for Close.
                    s_writer.AutoFlush = true;
                }
            }
        }

        public static void Close()
        {
            lock (s_lock)
            {
                if (s_writer != null)
                {
                    // Closing the writer also closes the underlying FileStream.
                    s_writer.Close();
                    s_writer = null;
                }
            }
        }

        public static void Info(params string[] parts)
        {
            Write("INFO", parts);
        }

        public static void Debug(params string[] parts)
        {
            Write("DEBUG", parts);
        }

        public static void Warning(params string[] parts)
        {
            Write("WARN", parts);
        }

        public static void Error(params string[] parts)
        {
            Write("ERROR", parts);
        }

        private static void Write(string level, string[] parts)
        {
            lock (s_lock)
            {
                if (s_writer != null)
                {
                    // Parts are joined with single spaces, e.g. Info("Export", "done") writes
                    // "<local time with ms> [INFO] Export done".
                    s_writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + string.Join(" ", parts));
                }
            }
        }
    }
}
