/*
 * End-to-end tests of ZPL jobs sent over raw TCP or through the Zebra SDK to a PrinterListener.
 * They cover stopping, routing by the printer name before the file name's underscore, refused
 * connections, DPI scaling, offsets and archiving.
 */
using System.IO;
using System.Linq;
using System.Threading;
using DorvoZo.Foundation.Utility;
using Xunit;

namespace DorvoZo.Tests
{
    public class ZplJobTests
    {
        [Fact]
        public void StartsAndStopsOnItsDatabase()
        {
            using (var printer = new PrinterListener())
            using (var engine = new Engine())
            {
                engine.AddPrinter("STOP", "127.0.0.1", printer.Port);
                // Started and disposed at once: a job dropped after the stop must be neither sent
                // nor removed within three seconds.
                engine.Start().Dispose();
                engine.Drop("STOP_1.zpl", "^XA^XZ");
                Thread.Sleep(3000);
                Assert.Empty(printer.Received);
                Assert.True(File.Exists(Path.Combine(engine.Jobs, "STOP_1.zpl")));
            }
        }

        [Fact]
        public void PrintsOverRawTcpToThePrinterItsNameGives()
        {
            using (var printer = new PrinterListener())
            using (var engine = new Engine())
            {
                engine.Set("PrintUsingTCP", "true");
                engine.AddPrinter("RAW1", "127.0.0.1", printer.Port);
                engine.AddPrinter("RAW2", "127.0.0.1", printer.Port);
                engine.Drop("RAW1_1.zpl", "^XA^FO10,10^FDOne^FS^XZ");
                engine.Drop("RAW2_2.zpl", "^XA^FO20,20^FDTwo^FS^XZ");
                // A prefix that names no printer is skipped, retried and left in place. A .txt
                // file for a known printer is not taken as a job.
                engine.Drop("UNKNOWNRAW_3.zpl", "^XA^FDNobody^FS^XZ");
                engine.Drop("RAW1_4.txt", "not a label");
                engine.Start();

                Assert.Equal(new[] { "^XA^FO10,10^FDOne^FS^XZ", "^XA^FO20,20^FDTwo^FS^XZ" }, printer.Labels(2));
                Engine.WaitForSecondTry("Printer 'UNKNOWNRAW' not found in database, skipping file: UNKNOWNRAW_3.zpl", "the skipped job");
                Assert.Equal(new[] { "RAW1_4.txt", "UNKNOWNRAW_3.zpl" }, Directory.GetFiles(engine.Jobs).Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void PrintsThroughTheZebraSdkAndLogsARefusedConnection()
        {
            using (var printer = new PrinterListener())
            using (var engine = new Engine())
            {
                // With TCP off, jobs go through the SDK. SDKOFF on port 1 is refused, retried and
                // left in the folder.
                engine.Set("PrintUsingTCP", "false");
                engine.AddPrinter("SDK", "127.0.0.1", printer.Port);
                engine.AddPrinter("SDKOFF", "127.0.0.1", 1);
                engine.Drop("SDK_1.zpl", "^XA^FDSdk^FS^XZ");
                engine.Drop("SDKOFF_2.zpl", "^XA^FDOff^FS^XZ");
                engine.Start();

                Assert.Equal(new[] { "^XA^FDSdk^FS^XZ" }, printer.Labels(1));
                Engine.WaitForSecondTry("PrintFileAsync: .*Could not connect to 127.0.0.1:1:", "the refused job");
                Assert.Equal(new[] { "SDKOFF_2.zpl" }, Directory.GetFiles(engine.Jobs).Select(Path.GetFileName));
                Assert.DoesNotContain("Successfully printed ZPL file: SDKOFF_2.zpl", Engine.Log());
            }
        }

        [Fact]
        public void ScalesTo300DpiOffsetsAndArchives()
        {
            using (var printer = new PrinterListener())
            using (var engine = new Engine())
            {
                engine.Set("PrintUsingTCP", "true");
                // ScalingDpi "1" scales by 1.5: ^FO100,50 becomes 150,75, ^A0N,20,30 becomes
                // 30,45, ^GB200,100,2 becomes 300,150,3 and ^FT10,10 becomes 15,15, while ^FD12,34
                // is untouched.
                engine.Set("ScalingDpi", "1");
                engine.Set("ArchiveAfter", "true");
                engine.AddPrinter("DPI", "127.0.0.1", printer.Port);
                engine.Drop("DPI_1.zpl", "^XA^FO100,50^A0N,20,30^GB200,100,2^FD12,34^FS^FT10,10^FS^XZ");
                engine.Start();

                Assert.Equal("^XA^FO150,75^A0N,30,45^GB300,150,3^FD12,34^FS^FT15,15^FS^XZ", printer.Labels(1)[0]);
                // With ArchiveAfter, the job moves into the Archive folder beside the program and
                // the job folder ends up empty.
                Engine.WaitFor(() => File.Exists(Path.Combine(AppPaths.ArchiveDirectory, "DPI_1.zpl")), "the archived job");
                Assert.Empty(Directory.GetFiles(engine.Jobs));

                // These settings change while the engine runs. ScalingDpi "2" scales by 3, so the
                // second ^FO1,1 becomes 3,3, while the first ^FO is replaced by XPos,YPos 7,9
                // without scaling. Labels sorts "^XA^FO150" before "^XA^FO7", so index 1 is the
                // new label.
                engine.Set("XPos", "7");
                engine.Set("YPos", "9");
                engine.Set("ScalingDpi", "2");
                engine.Drop("DPI_2.zpl", "^XA^FO100,50^FDX^FS^FO1,1^FS^XZ");
                Assert.Equal("^XA^FO7,9^FDX^FS^FO3,3^FS^XZ", printer.Labels(2)[1]);
            }
        }
    }
}
