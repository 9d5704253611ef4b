// Stand-in for the Zebra Link-OS SDK (Zebra.Sdk.Comm), which no registry here serves.
// Only what DorvoZo.Foundation.PrintController calls: a "host:port" descriptor opens a real
// TCP connection; USB_DIRECT://NAME and LOCAL://NAME write each document to its own file in
// the folder of that printer under WINSPOOL_DIR, as the spooler stand-in (stubs/winspool) does.
using System;
using System.IO;
using System.Net.Sockets;

namespace Zebra.Sdk.Comm
{
    public interface Connection
    {
        void Open();
        void Write(byte[] data, int offset, int length);
        void Close();
    }

    public class ConnectionException : Exception
    {
        public ConnectionException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class TcpConnection : Connection
    {
        public const int DEFAULT_ZPL_TCP_PORT = 9100;

        private readonly string _address;
        private readonly int _port;
        private TcpClient _client;

        public TcpConnection(string address, int port)
        {
            _address = address;
            _port = port;
        }

        public void Open()
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(_address, _port);
            }
            catch (SocketException ex)
            {
                throw new ConnectionException($"Could not connect to {_address}:{_port}: {ex.Message}", ex);
            }
        }

        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _client.GetStream().Write(data, offset, length);
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                throw new ConnectionException(ex.Message, ex);
            }
        }

        public void Close()
        {
            _client?.Close();
        }
    }

    public class DriverPrinterConnection : Connection
    {
        private readonly string _folder;

        public DriverPrinterConnection(string printerName)
        {
            _folder = Path.Combine(Environment.GetEnvironmentVariable("WINSPOOL_DIR") ?? "", printerName);
        }

        public void Open()
        {
            if (!Directory.Exists(_folder))
                throw new ConnectionException($"Printer not found: {_folder}");
        }

        /// <summary>
        /// Each write goes to the next unused numbered file (1.prn, 2.prn and so on) in a folder
        /// named after the printer under WINSPOOL_DIR. The Zebra SDK's DriverPrinterConnection
        /// instead sends the data to the installed Windows printer through its driver.
        /// </summary>
        public void Write(byte[] data, int offset, int length)
        {
            int n = 1;
            while (File.Exists(Path.Combine(_folder, $"{n}.prn")))
                n++;
            using (var file = File.Create(Path.Combine(_folder, $"{n}.prn")))
                file.Write(data, offset, length);
        }

        public void Close() { }
    }

    public static class ConnectionBuilder
    {
        public static Connection Build(string descriptor)
        {
            int scheme = descriptor.IndexOf("://", StringComparison.Ordinal);
            if (scheme > 0)
            {
                string kind = descriptor.Substring(0, scheme).ToUpperInvariant();
                if (kind == "USB_DIRECT" || kind == "LOCAL")
                    return new DriverPrinterConnection(descriptor.Substring(scheme + 3));
                throw new ConnectionException($"Unsupported connection: {descriptor}");
            }
            int colon = descriptor.LastIndexOf(':');
            if (colon > 0 && int.TryParse(descriptor.Substring(colon + 1), out int port))
                return new TcpConnection(descriptor.Substring(0, colon), port);
            return new TcpConnection(descriptor, TcpConnection.DEFAULT_ZPL_TCP_PORT);
        }
    }
}
