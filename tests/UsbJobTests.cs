/*
 * Tests printing to local spooler queues. Each queue is a folder under WINSPOOL_DIR in which every
 * document sent appears as a file; a queue name the spooler does not know must fail.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DorvoZo.Tests
{
    public class UsbJobTests
    {
        private static string Queue(string name) =>
            Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("WINSPOOL_DIR"), name)).FullName;

        [Fact]
        public void PrintsRawThroughTheSpoolerToTheQueueItsTypeNames()
        {
            // Random queue names keep runs and tests apart.
            string queue = Queue("ZD420-" + Guid.NewGuid().ToString("N")), sdkQueue = Queue("SDK-" + Guid.NewGuid().ToString("N"));
            using (var engine = new Engine())
            {
                engine.AddPrinter("USB", "usb://ZD420", 0, Path.GetFileName(queue));
                engine.AddPrinter("LOCALSDK", "usb://" + Path.GetFileName(sdkQueue), 0, null, false);
                engine.Set("PrintUsingTCP", "false");
                engine.Drop("USB_1.zpl", "^XA^FDOne^FS^XZ\r\n");
                engine.Drop("USB_2.zpl", "^XA^FDTwo^FS^XZ");
                engine.Drop("LOCALSDK_3.zpl", "^XA^FDSdk^FS^XZ");
                engine.Start();

                Engine.WaitFor(() => Directory.GetFiles(queue).Length == 2 && Directory.GetFiles(sdkQueue).Length == 1, "three documents");
                Engine.WaitFor(() => Directory.GetFiles(engine.Jobs).Length == 0, "the jobs to be deleted");
                // Content arrives byte for byte, trailing CRLF included. File order is not fixed,
                // so both sides are sorted.
                Assert.Equal(new[] { "^XA^FDOne^FS^XZ\r\n", "^XA^FDTwo^FS^XZ" }, Directory.GetFiles(queue).Select(File.ReadAllText).OrderBy(s => s));
                Assert.Equal("^XA^FDSdk^FS^XZ", File.ReadAllText(Path.Combine(sdkQueue, "1.prn")));
            }
        }

        [Fact]
        public void LogsAQueueTheSpoolerDoesNotKnowAsAFailure()
        {
            using (var engine = new Engine())
            {
                // The literal is local:\NoSuchQueue. The job must fail twice in the log, stay in
                // the folder and never log success.
                engine.AddPrinter("NOQUEUE", "local:\\NoSuchQueue", 0, "NoSuchQueue");
                engine.Drop("NOQUEUE_1.zpl", "^XA^XZ");
                engine.Start();

                Engine.WaitForSecondTry("PrintFileAsync: .*Could not open printer 'NoSuchQueue'", "the failed job");
                Assert.True(File.Exists(Path.Combine(engine.Jobs, "NOQUEUE_1.zpl")));
                Assert.DoesNotContain("Successfully printed ZPL file: NOQUEUE_1.zpl", Engine.Log());
            }
        }
    }
}
