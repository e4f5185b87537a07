/*
 * Appends timestamped, level-tagged lines to log.txt beside the executable. Info and Error both
 * route through Write, which serializes appends with one shared lock.
 */
using System;
using System.IO;

namespace xyss_lanucher_54
{
    public class LogMgr
    {
        //日志文件 放在exe旁边
        public static readonly string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt");
        private static readonly object locker = new object();

        public static void Info(string msg)
        {
            Write("INFO", msg);
        }

        public static void Error(string msg)
        {
            Write("ERROR", msg);
        }

        //下载和解压线程也会调用 需要加锁
        private static void Write(string level, string msg)
        {
            lock (locker)
            {
                // Each call opens, appends to and closes the file, creating it if absent; for
                // example, Error("x") adds a line ending "[ERROR] x" plus CRLF.
                File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}\r\n", DateTime.Now, level, msg));
            }
        }
    }
}
