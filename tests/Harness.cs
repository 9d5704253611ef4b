/*
 * Fixtures shared by the integration tests. Engine gives each test its own temporary job folder
 * and SQLite database. It writes settings and printers through short-lived connections that the
 * running PrintJobEngine reads, starts that engine on the same connection string, and reads the
 * service log. WaitFor and WaitForSecondTry poll a condition until a timeout. PrinterListener
 * stands in for a network label printer and records the text of each connection for Labels to
 * return in sorted order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DorvoZo.Core;
using DorvoZo.Foundation.Data;
using Xunit;

namespace DorvoZo.Tests
{
    /// <summary>
    /// A job folder, a SQLite database and PrintJobEngine started on it as Program.Main starts it
    /// </summary>
    public sealed class Engine : IDisposable
    {
        /// <summary>
        /// The Guid gives every Engine its own job folder and database, so tests that run at the
        /// same time never share them.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "dorvozo-" + Guid.NewGuid().ToString("N"));
        public string Jobs => Path.Combine(Folder, "jobs");
        private string ConnectionString => $"Data Source={Path.Combine(Folder, "dorvozo.db")}";
        private PrintJobEngine _engine;
        private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "DorvoZo.log");

        /// <summary>
        /// The log file is common to every test in the process and is deleted once, when the type
        /// is first used.
        /// </summary>
        static Engine() => File.Delete(LogFile); // the counts of log lines below are of this run only

        public Engine()
        {
            Directory.CreateDirectory(Jobs);
            // Every test starts from these settings and overrides them with Set as it needs.
            Set("ZPLFolderPath", Jobs);
            Set("PollingDelay", "1");
            Set("PrintDelay", "0");
        }

        /// <summary>
        /// INSERT OR REPLACE replaces a row that conflicts on a unique column, so calling Set again
        /// for the same key can change a setting, even while the engine runs.
        /// </summary>
        public void Set(string key, string value) => Sql("INSERT OR REPLACE INTO Settings VALUES ($a, $b)", key, value);

        public void AddPrinter(string name, string address, int port, string printerType = null, bool isZpl = true, bool isDefault = false) =>
            Sql("INSERT INTO Printers VALUES ($a, $b, $c, $d, $e, $f)", name, address, port, printerType, isZpl, isDefault);

        private void Sql(string sql, params object[] values)
        {
            using (var context = new ZPLDataContext(ConnectionString))
            using (var command = context.Connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("$" + (char)('a' + i), values[i] ?? DBNull.Value);
                command.ExecuteNonQuery();
            }
        }

        public string Drop(string name, string content)
        {
            File.WriteAllText(Path.Combine(Jobs, name), content);
            return Path.Combine(Jobs, name);
        }

        public Engine Start()
        {
            // Start returns this so that a test can chain Start().Dispose().
            _engine = new PrintJobEngine(ConnectionString);
            _engine.Start();
            return this;
        }

        public void Dispose() => _engine?.Dispose();

        public static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that already holds returns at
            // once. Otherwise it is polled every 200 ms, and once the seconds run out the test
            // fails with "Timed out waiting for " plus what.
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Waits until a log line matching the pattern has been written twice, i.e. a failed job was tried again
        /// </summary>
        public static void WaitForSecondTry(string logPattern, string what) =>
            WaitFor(() => Regex.Matches(Log(), logPattern).Count > 1, what + " to be tried again");

        public static string Log()
        {
            // FileShare.ReadWrite lets the log be opened while the service still has it open for
            // writing.
            using (var file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(file).ReadToEnd();
        }
    }

    /// <summary>
    /// A network label printer on 127.0.0.1: keeps what each connection sent
    /// </summary>
    public sealed class PrinterListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Received = new List<string>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public PrinterListener()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    using (var client = await _listener.AcceptTcpClientAsync())
                    {
                        // Reads until the engine closes the connection, so each entry holds one
                        // whole job.
                        string data = await new StreamReader(client.GetStream()).ReadToEndAsync();
                        lock (Received)
                            Received.Add(data);
                    }
                }
            });
        }

        public string[] Labels(int count)
        {
            // The count is read without the lock only to wait; the copy is taken under the lock.
            // Sorting removes the effect of arrival order: "^XA^FO150..." sorts before
            // "^XA^FO7...".
            Engine.WaitFor(() => Received.Count >= count, count + " labels");
            lock (Received)
            {
                var labels = Received.ToArray();
                Array.Sort(labels);
                return labels;
            }
        }

        /// <summary>
        /// Stop makes the pending accept throw, which ends the accept loop.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
