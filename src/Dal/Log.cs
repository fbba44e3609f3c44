/*
 * Writes log entries to a per-day file, and both overloads end in the same append; an exception is
 * written as its ToString text, stack trace included.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// Appends timestamped entries to a daily file Log/yyyy-MM-dd.log under the program's base
    /// directory.
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        public void SaveLog(string title, string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            // The time is read once, so the file name and the entry's timestamp agree even when
            // the call crosses midnight.
            DateTime now = DateTime.Now;
            // Every Log object locks the one shared Instance, so concurrent appends don't
            // interleave within a file.
            lock (Instance)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, now.ToString("yyyy-MM-dd") + ".log"),
                    now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + title + Environment.NewLine + message + Environment.NewLine);
            }
        }
        public void SaveLog(string title, Exception ex)
        {
            SaveLog(title, ex.ToString());
        }
    }
}
