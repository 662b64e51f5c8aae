/*
 * Logger appends timestamped lines, tagged DETAIL or INFO, to one fixed file in the temp folder,
 * and ignores any write failure so that logging never breaks a check. Util offers a simple ICMP
 * reachability test.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;

namespace Utilities
{
    public class Logger
    {
        /// <summary>
        /// Absolute, so that NetworkRepair changing the current directory does not move the log.
        /// </summary>
        public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "NetworkRepairCore.log");
        /// <summary>
        /// Serializes appends from threads within this process, so lines do not interleave.
        /// </summary>
        private static object s_lock = new object();

        // Detail for support.
        public static void WriteToLog(string message)
        {
            Write("DETAIL", message);
        }

        // Information for the user.
        public static void WriteToFileInfo(string message)
        {
            Write("INFO", message);
        }

        private static void Write(string kind, string message)
        {
            try
            {
                lock (s_lock)
                {
                    // Each line reads, for example, "2024-01-31 09:15:02.123 INFO message"
                    // followed by a newline.
                    File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + kind + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public class Util
    {
        public static bool PingHost(string host)
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // Waits 2000 ms for an echo reply. Any status other than Success, or an
                    // exception such as one for an unknown host name, gives false.
                    return ping.Send(host, 2000).Status == IPStatus.Success;
                }
            }
            catch (Exception e)
            {
                Logger.WriteToLog("PingHost " + host + ": " + e.Message);
            }
            return false;
        }
    }
}
