/*
 * Tests that non-ZPL jobs (PDF, PNG and TIFF) go to a CUPS queue. Documents binds a DOC printer to
 * the queue, each test writes a job file into the job folder, and PrintedPages starts the engine
 * and counts the pages of the PDF that cups-pdf writes. The output is found as the one new file in
 * ~/PDF, so these tests rely on xUnit running the tests of one class one after another. Each test
 * then checks the job folder for deletion, archiving, or a file left behind for a retry.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using DorvoZo.Foundation.Utility;
using Xunit;

namespace DorvoZo.Tests
{
    /// <summary>
    /// To the cups-pdf queue "Office" that tests/run adds; cups-pdf writes each job to ~/PDF
    /// </summary>
    public class DocumentJobTests
    {
        private static readonly string Output = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

        private static Engine Documents(Engine engine)
        {
            // An empty address, port 0, the queue name as printer type and isZpl false route DOC
            // jobs to the CUPS queue "Office".
            engine.AddPrinter("DOC", "", 0, "Office", false);
            engine.Set("PrintNonZPL", "true");
            return engine;
        }

        /// <summary>
        /// Pages of the next PDF that cups-pdf writes (Mono gives CUPS no document name, so each test here waits for its own)
        /// </summary>
        private static int PrintedPages(Engine engine)
        {
            Directory.CreateDirectory(Output);
            var before = Directory.GetFiles(Output);
            engine.Start();
            // The file list is taken before Start so that a PDF left by an earlier test is not
            // counted for this one. Single fails if more than one new file appears.
            Engine.WaitFor(() => Directory.GetFiles(Output).Length > before.Length, "cups-pdf output", 60);
            string pdf = Directory.GetFiles(Output).Except(before).Single();
            int pages = 0;
            // The file can appear before cups-pdf has finished writing it, so the read is retried
            // until it opens with at least one page; an unreadable file counts as zero pages.
            Engine.WaitFor(() =>
            {
                try
                {
                    using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1)))
                        pages = reader.GetPageCount();
                }
                catch (Exception) { } // still being written
                return pages > 0;
            }, "the PDF to be written");
            return pages;
        }

        private static Bitmap Page()
        {
            var page = new Bitmap(400, 300);
            using (var graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
                // The black bar is 100 wide and 200 high on a 400x300 white page, so the printed
                // page is not blank.
                graphics.FillRectangle(Brushes.Black, 50, 50, 100, 200);
            }
            return page;
        }

        [Fact]
        public void PrintsEveryPageOfAPdfAndDeletesIt()
        {
            using (var engine = Documents(new Engine()))
            {
                // A minimal two-page PDF: object 1 is the catalog, 2 is the page tree with Count
                // 2, 3 and 4 are the pages, and 5 and 6 are their content streams.
                var pdf = new StringBuilder("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 4 0 R]/Count 2>>endobj\n");
                for (int i = 3; i <= 4; i++)
                    pdf.Append($"{i} 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]/Contents {i + 2} 0 R>>endobj\n");
                for (int i = 5; i <= 6; i++)
                    pdf.Append($"{i} 0 obj<</Length 22>>stream\n0 0 0 rg 20 20 {i * 20} 100 re f\nendstream endobj\n");
                pdf.Append("trailer<</Root 1 0 R/Size 7>>\n%%EOF\n");
                engine.Drop("DOC_1.pdf", pdf.ToString());

                Assert.Equal(2, PrintedPages(engine));
                // ArchiveAfter is not set here, so the job is removed from the folder after
                // printing.
                Engine.WaitFor(() => Directory.GetFiles(engine.Jobs).Length == 0, "the PDF to be deleted");
            }
        }

        [Fact]
        public void PrintsAnImageArchivesItAndLogsAnUnknownQueue()
        {
            using (var engine = Documents(new Engine()))
            {
                engine.AddPrinter("NOCUPS", "", 0, "NoSuchQueue", false);
                engine.Set("ArchiveAfter", "true");
                Page().Save(Path.Combine(engine.Jobs, "DOC_2.png"), ImageFormat.Png);
                // The same image under a printer whose queue CUPS does not have: only DOC_2 should
                // reach cups-pdf, which is why one page is expected.
                File.Copy(Path.Combine(engine.Jobs, "DOC_2.png"), Path.Combine(engine.Jobs, "NOCUPS_3.png"));

                Assert.Equal(1, PrintedPages(engine));
                Engine.WaitFor(() => File.Exists(Path.Combine(AppPaths.ArchiveDirectory, "DOC_2.png")), "the archived image");
                // NOCUPS_3 must be logged as being printed twice, stay in the folder and never log
                // success, so a failed image is left for the next poll.
                Engine.WaitForSecondTry("Printing image file: NOCUPS_3.png", "the failed image");
                Assert.Equal(new[] { "NOCUPS_3.png" }, Directory.GetFiles(engine.Jobs).Select(Path.GetFileName));
                Assert.DoesNotContain("Successfully printed image file: NOCUPS_3.png", Engine.Log());
            }
        }

        [Fact]
        public void PrintsEveryPageOfATiff()
        {
            using (var engine = Documents(new Engine()))
            {
                // Two 40x30 8-bit grey pages, uncompressed (libgdiplus writes no multi-page TIFF)
                using (var tiff = new BinaryWriter(File.Create(Path.Combine(engine.Jobs, "DOC_4.tif"))))
                {
                    // The little-endian TIFF header, followed by 8, the offset of the first image
                    // directory, which starts right after it.
                    tiff.Write(0x002A4949);
                    tiff.Write(8);
                    for (int page = 1; page <= 2; page++)
                    {
                        // A directory holds a 2-byte entry count, nine 12-byte entries and a
                        // 4-byte next-directory offset, 114 bytes in all. The pixels therefore
                        // start right after it: at 122 for the first page and at 1436 for the
                        // second.
                        int data = (int)tiff.BaseStream.Position + 114;
                        tiff.Write((short)9);
                        foreach (var (tag, value) in new[] { (256, 40), (257, 30), (258, 8), (259, 1), (262, 1), (273, data), (277, 1), (278, 30), (279, 1200) })
                        {
                            tiff.Write((short)tag);
                            // Type 3 is SHORT with a count of one. The value is written as a
                            // 4-byte int, which in little-endian order puts the short in the
                            // entry's first two bytes.
                            tiff.Write((short)3);
                            tiff.Write(1);
                            tiff.Write(value);
                        }
                        // The first directory points to the second, which starts at 1322, after
                        // the first page's 1200 = 40 x 30 pixel bytes. The second directory ends
                        // the chain with 0.
                        tiff.Write(page == 1 ? data + 1200 : 0);
                        for (int i = 0; i < 1200; i++)
                            tiff.Write((byte)(i % 40 < 15 * page ? 0 : 255));
                    }
                }

                Assert.Equal(2, PrintedPages(engine));
                Engine.WaitFor(() => Directory.GetFiles(engine.Jobs).Length == 0, "the TIFF to be deleted");
            }
        }
    }
}
