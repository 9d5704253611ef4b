/*
 * Table tests of two pure rules on the print path: how an address and port become a printer
 * descriptor, and how ZPL is scaled. A loopback test also checks how SendZplOverRaw applies an X/Y
 * offset.
 */
using DorvoZo.Foundation;
using DorvoZo.Foundation.Utility;
using Xunit;

namespace DorvoZo.Tests
{
    public class RuleTests
    {
        [Theory]
        [InlineData("10.0.0.5", 0, "10.0.0.5:9100")]
        [InlineData(" printer.local ", 6101, "printer.local:6101")]
        [InlineData("usb://ZD420", 0, "USB_DIRECT://ZD420")]
        [InlineData("usb\\\\ZD420", 0, "USB_DIRECT://usbZD420")]
        [InlineData("local://usb001", 0, "USB_DIRECT://usb001")]
        [InlineData("local://Zebra ZT410", 0, "LOCAL://Zebra ZT410")]
        [InlineData("local:\\\\Zebra ZT410", 0, "LOCAL://Zebra ZT410")]
        [InlineData("local:\\\\USB001", 0, "USB_DIRECT://USB001")]
        [InlineData("tcp://10.0.0.5:9100", 0, "tcp://10.0.0.5:9100")]
        [InlineData("usb://", 0, null)]
        [InlineData(" ", 9100, null)]
        public void BuildsPrinterDescriptors(string address, int port, string descriptor)
        {
            Assert.Equal(descriptor, PrintController.BuildPrinterDescriptor(address, port));
        }

        [Theory]
        [InlineData(1.5f, "^XA^PW812^LL1218^LH0,0^FO10,20^ADN,36,20^FDField 100,200^FS^XZ", "^XA^PW1218^LL1827^LH0,0^FO15,30^ADN,54,30^FDField 100,200^FS^XZ")]
        [InlineData(3f, "^XA^CF0,30\n^BY2,3,100^FT5,6^BCN,80,Y^FD123^FS\n^GB10,20,1,B,0^PQ2^XZ", "^XA^CF0,90\n^BY6,3,300^FT15,18^BCN,240,Y^FD123^FS\n^GB30,60,3,B,0^PQ2^XZ")]
        [InlineData(1.5f, "^XA^A0N,,25^FO,5^XZ", "^XA^A0N,,38^FO,8^XZ")]
        public void ScalesDotParametersOnly(float factor, string zpl, string scaled)
        {
            Assert.Equal(scaled, ZPLUtilities.ScaleZPL(zpl, factor));
        }

        [Theory]
        [InlineData("^XA^FO10,20^FDHi^FS^XZ", "5", "6", "^XA^FO5,6^FDHi^FS^XZ")]
        [InlineData("^XA^FO10,20^FDHi^FS^FO30,40^FS^XZ", "5", "6", "^XA^FO5,6^FDHi^FS^FO30,40^FS^XZ")]
        [InlineData("^XA^FT10,20^FDHi^FS^XZ", "5", "6", "^XA^FT10,20^FDHi^FS^XZ")]
        [InlineData("^XA^FO10,20^FDHi^FS^XZ", "0", "6", "^XA^FO0,6^FDHi^FS^XZ")]
        [InlineData("^XA^FO10,20^FDHi^FS^XZ", "0", "0", "^XA^FO10,20^FDHi^FS^XZ")]
        public void OffsetReplacesTheFirstFieldOrigin(string zpl, string x, string y, string sent)
        {
            using (var printer = new PrinterListener())
            {
                PrintController.SendZplOverRaw("127.0.0.1", zpl, printer.Port, x, y);
                Assert.Equal(sent, printer.Labels(1)[0]);
            }
        }
    }
}
