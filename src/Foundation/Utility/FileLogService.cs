/*
 * One shared instance appends timestamped lines to a single log file beside the program. Every
 * level method funnels into Write, which takes a lock around each append, so lines from concurrent
 * threads in this process do not interleave. The Logs folder is created once, when Instance is
 * first initialized.
 */
using System;
using System.IO;

namespace DorvoZo.Foundation.Utility
{
    /// <summary>
    /// Writes the service's log to Logs/DorvoZo.log beside the program
    /// </summary>
    public class FileLogService
    {
        public static FileLogService Instance { get; } = new FileLogService();

        private readonly object _lock = new object();

        private readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "DorvoZo.log");

        private FileLogService()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
        }

        public void Debug(string message, string method, string className) => Write("DEBUG", message, method, className);

        public void Info(string message, string method, string className) => Write("INFO", message, method, className);

        public void Warning(string message, string method, string className) => Write("WARN", message, method, className);

        /// <summary>
        /// Writing exception.ToString puts the type, message, stack trace and inner exceptions on
        /// the following lines. In the overload below, a null exception leaves only the message.
        /// </summary>
        public void Error(Exception exception, string method, string className) => Write("ERROR", exception.ToString(), method, className);

        public void Error(string message, string method, string className, Exception exception) =>
            Write("ERROR", exception == null ? message : $"{message}{Environment.NewLine}{exception}", method, className);

        private void Write(string level, string message, string method, string className)
        {
            lock (_lock)
            {
                // Each line holds the local time to milliseconds, the level in brackets,
                // className.method and the message. AppendAllText creates a missing file and opens
                // and closes it on every call, so no handle stays open between writes.
                File.AppendAllText(_logFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {className}.{method}: {message}{Environment.NewLine}");
            }
        }
    }
}
