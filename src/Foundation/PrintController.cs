/*
 * Sends ZPL text to a printer by one of three routes: a USB spooler call, a plain TCP socket, or
 * an SDK connection built from a descriptor string. Before sending, each route can rewrite the
 * first field-origin command to the X/Y offset. It does this by splitting the ZPL on '^',
 * replacing the first segment that starts with FO and joining the parts again.
 * BuildPrinterDescriptor turns stored printer addresses into SDK connection strings. Caught send
 * errors are logged and rethrown, so failures reach the caller. USBDeviceInfo holds three device
 * identifier strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using DorvoZo.Foundation.Data;
using DorvoZo.Foundation.Utility;
using Zebra.Sdk.Comm;

namespace DorvoZo.Foundation
{
    /// <summary>
    /// Controller for sending ZPL data to printers via USB, TCP/IP, or Zebra SDK
    /// </summary>
    public class PrintController
    {
        /// <summary>
        /// Reads the singleton on every access instead of caching it.
        /// </summary>
        private static FileLogService _log => FileLogService.Instance;

        /// <summary>
        /// "^XA^FO10,20^FDHi^XZ" gives "", "XA", "FO10,20", "FDHi", "XZ"; joining them with '^'
        /// restores the original text.
        /// </summary>
        public static List<string> GetZplParts(string ZPLData)
        {
            return ZPLData.Split('^').ToList();
        }

        /// <summary>
        /// Send ZPL to USB printer
        /// </summary>
        public static void SendZplUSB(string printerName, string ZPLData, string XPos = "0", string YPos = "0")
        {
            _log.Info($"SendZplUSB: Sending to USB printer '{printerName}'", "SendZplUSB", "PrintController");
            _log.Debug($"ZPL data size: {ZPLData.Length} characters, Offset: ({XPos}, {YPos})", "SendZplUSB", "PrintController");

            try
            {
                // Only the exact string "0" counts as no offset, so "00" or " 0" still trigger the
                // rewrite.
                bool useOffset = XPos != "0" || YPos != "0";

                if (useOffset)
                {
                    string fo = $"FO{XPos},{YPos}";
                    var zplParts = GetZplParts(ZPLData);
                    // Only the first FO segment changes, and the whole segment is overwritten:
                    // ^FO10,20 becomes ^FO50,60 for XPos 50 and YPos 60, and any extra parameters
                    // in that segment are lost. ZPL with no FO passes through unchanged.
                    int index = zplParts.FindIndex(c => c.StartsWith("FO"));
                    if (index > -1)
                    {
                        zplParts[index] = fo;
                    }
                    ZPLData = string.Join("^", zplParts);
                    _log.Debug("Applied position offset to ZPL data", "SendZplUSB", "PrintController");
                }

                // ASCII encoding replaces any non-ASCII character with '?'.
                var bytes = Encoding.ASCII.GetBytes(ZPLData);
                _log.Debug($"Sending {bytes.Length} bytes to USB printer", "SendZplUSB", "PrintController");
                USBDirectPrinter.SendBytesToPrinter(printerName, bytes, bytes.Length);
                _log.Info("USB print job sent successfully", "SendZplUSB", "PrintController");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "SendZplUSB", "PrintController");
                throw;
            }
        }

        /// <summary>
        /// Send ZPL over raw TCP
        /// </summary>
        public static void SendZplOverRaw(string theIpAddress, string ZPLData, int port = -1, string XPos = "0", string YPos = "0")
        {
            _log.Info($"SendZplOverRaw: Sending to {theIpAddress}:{(port == -1 ? "default" : port.ToString())}", "SendZplOverRaw", "PrintController");
            _log.Debug($"ZPL data size: {ZPLData.Length} characters, Offset: ({XPos}, {YPos})", "SendZplOverRaw", "PrintController");

            bool useOffset = XPos != "0" || YPos != "0";

            if (useOffset)
            {
                string fo = $"FO{XPos},{YPos}";
                var zplParts = GetZplParts(ZPLData);
                int index = zplParts.FindIndex(c => c.StartsWith("FO"));
                if (index > -1)
                {
                    zplParts[index] = fo;
                }
                ZPLData = string.Join("^", zplParts);
                _log.Debug("Applied position offset to ZPL data", "SendZplOverRaw", "PrintController");
            }

            // -1 means the SDK default ZPL port.
            if (port == -1)
            {
                port = TcpConnection.DEFAULT_ZPL_TCP_PORT;
            }

            try
            {
                _log.Debug($"Opening TCP connection to {theIpAddress}:{port}", "SendZplOverRaw", "PrintController");
                var client = new TcpClient();
                client.Connect(theIpAddress, port);
                _log.Debug("TCP connection established", "SendZplOverRaw", "PrintController");

                // StreamWriter writes UTF-8 without a byte-order mark, so non-ASCII text is sent
                // as multi-byte sequences, unlike the USB route.
                var writer = new StreamWriter(client.GetStream());
                writer.Write(ZPLData);
                writer.Flush();
                _log.Debug($"Sent {ZPLData.Length} characters to printer", "SendZplOverRaw", "PrintController");
                writer.Close();
                client.Close();
                _log.Info("Raw TCP print job sent successfully", "SendZplOverRaw", "PrintController");
            }
            catch (Exception ex)
            {
                _log.Error(ex, "SendZplOverRaw", "PrintController");
                throw;
            }
        }

        /// <summary>
        /// Send ZPL over Zebra SDK TCP connection
        /// </summary>
        public static void SendZplOverTcp(string theIpAddress, string ZPLData, int port = -1, string XPos = "0", string YPos = "0")
        {
            _log.Info($"SendZplOverTcp: Sending via Zebra SDK to {theIpAddress}:{(port == -1 ? "default" : port.ToString())}", "SendZplOverTcp", "PrintController");
            _log.Debug($"ZPL data size: {ZPLData.Length} characters, Offset: ({XPos}, {YPos})", "SendZplOverTcp", "PrintController");

            bool useOffset = XPos != "0" || YPos != "0";

            if (useOffset)
            {
                string fo = $"FO{XPos},{YPos}";
                var zplParts = GetZplParts(ZPLData);
                int index = zplParts.FindIndex(c => c.StartsWith("FO"));
                if (index > -1)
                {
                    zplParts[index] = fo;
                }
                ZPLData = string.Join("^", zplParts);
                _log.Debug("Applied position offset to ZPL data", "SendZplOverTcp", "PrintController");
            }

            if (port == -1)
            {
                port = TcpConnection.DEFAULT_ZPL_TCP_PORT;
            }

            Connection connection = null;

            try
            {
                string printerDescriptor = BuildPrinterDescriptor(theIpAddress, port);
                _log.Debug($"Printer descriptor: {printerDescriptor}", "SendZplOverTcp", "PrintController");

                // A blank address, or a USB address with nothing after its prefix, yields null;
                // the method then returns without sending or throwing, so the caller still logs
                // success.
                if (string.IsNullOrEmpty(printerDescriptor))
                {
                    _log.Warning("Empty printer descriptor, aborting print", "SendZplOverTcp", "PrintController");
                    return;
                }

                connection = ConnectionBuilder.Build(printerDescriptor);
                _log.Debug("Opening Zebra SDK connection", "SendZplOverTcp", "PrintController");
                connection.Open();
                _log.Debug("Connection opened, sending data", "SendZplOverTcp", "PrintController");

                // UTF-8 is used here, as on the raw socket route.
                byte[] bytes = Encoding.UTF8.GetBytes(ZPLData);
                connection.Write(bytes, 0, bytes.Length);
                _log.Info("Zebra SDK TCP print job sent successfully", "SendZplOverTcp", "PrintController");
            }
            catch (ConnectionException ex)
            {
                // Only ConnectionException is logged here; other exceptions pass through unlogged,
                // and the finally block still closes the connection.
                _log.Error(ex, "SendZplOverTcp", "PrintController");
                throw;
            }
            finally
            {
                // The null-conditional covers failures that happen before Build returns a
                // connection.
                connection?.Close();
                _log.Debug("Connection closed", "SendZplOverTcp", "PrintController");
            }
        }

        /// <summary>
        /// Builds Zebra SDK connection descriptor.
        /// Supports values from the printer setup UI:
        /// - usb://PRINTER_NAME
        /// - local://USBPRINTER_NAME (displayed as local:\\USBPRINTER_NAME in DB/UI)
        /// - IP address / host (optional port default to Zebra SDK default)
        /// </summary>
        public static string BuildPrinterDescriptor(string printerAddress, int port)
        {
            // Null tells SendZplOverTcp to skip the print.
            if (string.IsNullOrWhiteSpace(printerAddress))
            {
                return null;
            }

            var value = printerAddress.Trim();
            var lower = value.ToLowerInvariant();

            string NormalizeUsb(string raw)
            {
                var normalized = raw
                    .Replace("\\\\", string.Empty)
                    .Replace("\\", string.Empty)
                    .Trim('/', '\\');

                return string.IsNullOrWhiteSpace(normalized)
                    ? null
                    : $"USB_DIRECT://{normalized}";
            }

            // Prefix checks use the lowercase copy, but substrings are taken from the original, so
            // the printer name keeps its case.
            if (lower.StartsWith("usb://"))
            {
                return NormalizeUsb(value.Substring("usb://".Length));
            }

            if (lower.StartsWith("local://"))
            {
                var tail = value.Substring("local://".Length);
                return tail.Trim().StartsWith("usb", StringComparison.OrdinalIgnoreCase)
                    ? NormalizeUsb(tail)
                    : $"LOCAL://{tail.Trim('/', '\\')}";
            }

            if (lower.StartsWith("local:\\"))
            {
                var tail = value.Substring("local:\\".Length).TrimStart('\\');
                return tail.Trim().StartsWith("usb", StringComparison.OrdinalIgnoreCase)
                    ? NormalizeUsb(tail)
                    : $"LOCAL://{tail.Trim('/', '\\')}";
            }

            if (lower.StartsWith("usb"))
            {
                return NormalizeUsb(value);
            }

            // A value that already has a scheme passes through unchanged, and the port argument is
            // ignored.
            if (value.Contains("://"))
            {
                return value;
            }

            var resolvedPort = port <= 0 ? TcpConnection.DEFAULT_ZPL_TCP_PORT : port;
            return $"{value}:{resolvedPort}";
        }
    }

    /// <summary>
    /// USB device information structure
    /// </summary>
    public class USBDeviceInfo
    {
        /// <summary>
        /// The properties are set only in this constructor, so an instance keeps its values after
        /// construction.
        /// </summary>
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }

        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
}
