/*
 * Writes timestamped lines to one text file per run, and can post messages to the Windows
 * Application event log.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace PrematureUpdateBlocker
{
    public class Logger
    {
        private const string UpdateBlockerLogPath = @"C:\Users\Public\Documents\Brimerel_InstrumentAgent\Logs\installer";
        /// <summary>
        /// The name is fixed once per process, so every Logger instance shares the same file.
        /// </summary>
        private static readonly string LogFilePath = $"{UpdateBlockerLogPath}\\Almanac_PrematureUpdateBlocker_{DateTime.Now:yyyyMMddHHmmss}.txt";

        public Logger()
        {
            // Creates or empties the file and throws if the folder is missing, which makes Main
            // fall back to AddEventLog.
            using (File.CreateText(LogFilePath)) { }
        }

        public void WriteLog(string logEntry)
        {
            // Reopens the file in append mode on each call.
            using (var logFile = new StreamWriter(LogFilePath, true))
            {
                logFile.WriteLine($"[{DateTime.Now:HH:mm:ss}]: {logEntry}");
            }
        }

        public static void AddEventLog(string message)
        {
            using (var log = new EventLog("Application"))
            {
                log.Source = "Application";
                log.WriteEntry(message, EventLogEntryType.Information, 101, 1);
            }
        }
    }
}
