/*
 * Keeps the 30 most recent log entries in a static queue, with LogEntry as the stored record.
 */
using System;
using System.Collections.Generic;

namespace velnoTro
{
    public class LogStorage
    {
        /// <summary>
        /// The constructor argument is only the initial capacity. The limit of 30 is enforced in
        /// StoreLog.
        /// </summary>
        public static Queue<LogEntry> Logs = new Queue<LogEntry>(30);
        public static void StoreLog(string longDate, string level, string logger, string message, string exception)
        {
            // At 30 entries the oldest is dropped first, so the queue never grows past 30.
            if (Logs.Count >= 30)
            {
                Logs.Dequeue();
            }
            Logs.Enqueue(new LogEntry(longDate, level, logger, message, exception));
        }
    }


    public class LogEntry
    {
        public string LongDate = string.Empty;
        public string Level = string.Empty;
        public string Logger = string.Empty;
        public string Message = string.Empty;
        public string Exception = string.Empty;

        /// <summary>
        /// A parameterless constructor, so the type can be created without arguments, for example
        /// by a serializer.
        /// </summary>
        public LogEntry()
        {

        }

        public LogEntry(string longDate, string level, string logger, string message, string exception)
        {
            this.LongDate = longDate;
            this.Level = level;
            this.Logger = logger;
            this.Message = message;
            this.Exception = exception;
        }
    }
}
