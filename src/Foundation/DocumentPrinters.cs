/*
 * Turns a PDF, TIFF or single image file into a list of in-memory page bitmaps and hands them to
 * PagePrinter, which prints them as one job through System.Drawing.Printing. PDFs are rendered
 * page by page with Docnet, TIFFs are split into their page frames, and a PNG or JPG becomes one
 * page. Each page is copied into its own Bitmap, so no source file or reader stays open while
 * printing. After the job, PagePrinter disposes the bitmaps and then calls the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace DorvoZo.Foundation
{
    /// <summary>
    /// Prints page images to a Windows (under Mono: CUPS) printer, one image a page, fitted to the page
    /// </summary>
    internal static class PagePrinter
    {
        /// <summary>
        /// document.Print raises PrintPage once per page, in order, until HasMorePages is false;
        /// the captured page counter walks the list. If printing throws, the images are not
        /// disposed and the callback is not called.
        /// </summary>
        public static void Print(string documentName, IList<Image> pages, string printerName, Action callback)
        {
            using (var document = new PrintDocument { DocumentName = documentName })
            {
                document.PrinterSettings.PrinterName = printerName;

                int page = 0;
                document.PrintPage += (sender, e) =>
                {
                    Image image = pages[page++];
                    Rectangle bounds = e.MarginBounds;
                    // The smaller ratio lets the whole image fit the margin bounds at the top left
                    // with its aspect kept. For example, a 1700x2200 image in a 750x1000 area
                    // gives min(0.441, 0.455) = 0.441 and is drawn at about 750x971.
                    float scale = Math.Min((float)bounds.Width / image.Width, (float)bounds.Height / image.Height);
                    e.Graphics.DrawImage(image, bounds.X, bounds.Y, image.Width * scale, image.Height * scale);
                    e.HasMorePages = page < pages.Count;
                };
                document.Print();
            }
            foreach (var image in pages)
                image.Dispose();
            callback?.Invoke();
        }
    }

    public class PdfPrinter
    {
        /// <summary>
        /// Renders each page of the PDF and prints it, then calls the callback
        /// </summary>
        public void PrintPdfDocument(string fileName, string printerName, Action callback)
        {
            var pages = new List<Image>();
            using (var reader = DocLib.Instance.GetDocReader(fileName, new PageDimensions(2)))
            {
                for (int i = 0; i < reader.GetPageCount(); i++)
                {
                    using (var pageReader = reader.GetPageReader(i))
                    {
                        int width = pageReader.GetPageWidth(), height = pageReader.GetPageHeight();
                        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                        // GetImage gives raw BGRA bytes, four a pixel, the memory order of
                        // Format32bppArgb. A 32-bit row is exactly width*4 bytes, so the whole
                        // buffer can be copied to Scan0 in one call.
                        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
                        byte[] bgra = pageReader.GetImage();
                        Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                        bitmap.UnlockBits(data);
                        pages.Add(bitmap);
                    }
                }
            }
            PagePrinter.Print(fileName, pages, printerName, callback);
        }
    }

    public class ImagePrinter
    {
        /// <summary>
        /// Prints the PNG or JPG image on one page, then calls the callback
        /// </summary>
        public void PrintImageDocument(string fileName, string printerName, Action callback)
        {
            Image image;
            // The file-backed image is copied into a new Bitmap and disposed at once, because
            // Image.FromFile keeps the file locked while that image lives.
            using (var file = Image.FromFile(fileName))
                image = new Bitmap(file);
            PagePrinter.Print(fileName, new List<Image> { image }, printerName, callback);
        }
    }

    public class TiffPrinter
    {
        /// <summary>
        /// Prints every page of the TIFF, then calls the callback
        /// </summary>
        public void PrintTiffDocument(string fileName, string printerName, Action callback)
        {
            var pages = new List<Image>();
            using (var tiff = Image.FromFile(fileName))
            {
                for (int i = 0; i < tiff.GetFrameCount(FrameDimension.Page); i++)
                {
                    // SelectActiveFrame changes which page the same Image shows, so each frame is
                    // copied into its own Bitmap before the next is selected; the copies outlive
                    // the disposed tiff.
                    tiff.SelectActiveFrame(FrameDimension.Page, i);
                    pages.Add(new Bitmap(tiff));
                }
            }
            PagePrinter.Print(fileName, pages, printerName, callback);
        }
    }
}
