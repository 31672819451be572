// Stand-in for the PdfiumViewer package, which is not served here: only what RaldeFen calls,
// with PDFium (libpdfium.so from bblanchon.PDFium.Linux) loading and rendering the pages.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    public class PdfDocument
    {
        private readonly IntPtr document;

        private PdfDocument(IntPtr document)
        {
            this.document = document;
        }

        /// <summary>
        /// Throws when the path is null, empty, absent or not a PDF.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("PDF file not found.", path);
            }
            FPDF_InitLibrary();
            var document = FPDF_LoadDocument(path, null);
            if (document == IntPtr.Zero)
            {
                throw new IOException("Not a PDF file: " + path);
            }
            return new PdfDocument(document);
        }

        /// <summary>
        /// Prints each page on its own sheet, in order, rendered at the printer's resolution and
        /// drawn whole into the page, keeping its proportions.
        /// </summary>
        public PrintDocument CreatePrintDocument()
        {
            var printDocument = new PrintDocument();
            int pageIndex = 0;
            printDocument.BeginPrint += (sender, e) =>
            {
                pageIndex = 0;
                // Mono draws a landscape page on a turned sheet and then has CUPS turn it again,
                // which cairo's PostScript undoes on the first page only: printing the turned
                // paper upright gives every page the same landscape sheet.
                var settings = printDocument.DefaultPageSettings;
                if (settings.Landscape)
                {
                    var paper = settings.PaperSize;
                    settings.PaperSize = new PaperSize(paper.PaperName, paper.Height, paper.Width);
                    settings.Landscape = false;
                }
            };
            printDocument.PrintPage += (sender, e) =>
            {
                printPage(pageIndex++, e);
                e.HasMorePages = pageIndex < FPDF_GetPageCount(document);
            };
            return printDocument;
        }

        private void printPage(int index, PrintPageEventArgs e)
        {
            var page = FPDF_LoadPage(document, index);
            try
            {
                // Page bounds are in hundredths of an inch and PDF pages in points (1/72 inch).
                double pageWidth = FPDF_GetPageWidth(page), pageHeight = FPDF_GetPageHeight(page);
                var bounds = e.PageBounds;
                double scale = Math.Min(bounds.Width / pageWidth, bounds.Height / pageHeight);
                var target = new RectangleF(
                    (float)(bounds.X + (bounds.Width - pageWidth * scale) / 2),
                    (float)(bounds.Y + (bounds.Height - pageHeight * scale) / 2),
                    (float)(pageWidth * scale), (float)(pageHeight * scale));
                var resolution = e.PageSettings.PrinterResolution;
                int dpiX = resolution.X > 0 ? resolution.X : (int)e.Graphics.DpiX;
                int dpiY = resolution.Y > 0 ? resolution.Y : dpiX;
                int width = Math.Max(1, (int)(target.Width * dpiX / 100));
                int height = Math.Max(1, (int)(target.Height * dpiY / 100));

                var bitmap = FPDFBitmap_Create(width, height, 0);
                try
                {
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, FPDF_ANNOT | FPDF_PRINTING);
                    using (var image = new Bitmap(width, height, FPDFBitmap_GetStride(bitmap),
                        PixelFormat.Format32bppRgb, FPDFBitmap_GetBuffer(bitmap)))
                    {
                        e.Graphics.DrawImage(image, target);
                    }
                }
                finally
                {
                    FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }

        private const int FPDF_ANNOT = 0x01;
        private const int FPDF_PRINTING = 0x800;

        [DllImport("pdfium")]
        private static extern void FPDF_InitLibrary();

        [DllImport("pdfium")]
        private static extern IntPtr FPDF_LoadDocument(string path, string password);

        [DllImport("pdfium")]
        private static extern int FPDF_GetPageCount(IntPtr document);

        [DllImport("pdfium")]
        private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);

        [DllImport("pdfium")]
        private static extern void FPDF_ClosePage(IntPtr page);

        [DllImport("pdfium")]
        private static extern double FPDF_GetPageWidth(IntPtr page);

        [DllImport("pdfium")]
        private static extern double FPDF_GetPageHeight(IntPtr page);

        [DllImport("pdfium")]
        private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

        [DllImport("pdfium")]
        private static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

        [DllImport("pdfium")]
        private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        [DllImport("pdfium")]
        private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

        [DllImport("pdfium")]
        private static extern int FPDFBitmap_GetStride(IntPtr bitmap);

        [DllImport("pdfium")]
        private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    }
}
