/*
 * Appends timestamped lines to daily files in the log folder under the program directory.
 * WriteLog2 writes to yyyyMMdd.log and WritewcfLog to wcfyyyyMMdd.log.
 */
using System;
using System.IO;

namespace PosServer.BLL
{
    public static class GLog
    {
        private static readonly object mLock = new object();

        public static void WriteLog2(string log)
        {
            Write("", log);
        }

        public static void WritewcfLog(string log)
        {
            Write("wcf", log);
        }

        // 每天一个文件, 放在程序目录的 log 文件夹下
        private static void Write(string prefix, string log)
        {
            // The file name and the line stamp share this one value, so a line written at midnight
            // lands in the file matching its own timestamp.
            DateTime now = DateTime.Now;
            // The static lock serializes appends from all threads in this process.
            lock (mLock)
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, prefix + now.ToString("yyyyMMdd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + log + Environment.NewLine);
            }
        }
    }
}
