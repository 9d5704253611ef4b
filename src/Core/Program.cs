using System;
using System.Threading;

namespace DorvoZo.Core
{
    public static class Program
    {
        /// <summary>
        /// Runs the print service on the database given on the command line until Ctrl+C
        /// </summary>
        public static void Main(string[] args)
        {
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopped.Set();
            };

            using (var engine = new PrintJobEngine(args[0]))
            {
                engine.Start();
                stopped.WaitOne();
            }
        }
    }
}
