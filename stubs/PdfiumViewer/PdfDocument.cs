// Stand-in for PdfiumViewer (not served by NuGet here): only the members ProfileOutput calls,
// doing the work through pdfium's C API (bblanchon.PDFium.Linux, loaded as x64/pdfium.dll).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer {
  /// <summary>
  /// Opens a PDF through pdfium's C API, which the static constructor initialises once, and reads
  /// every page's size up front. Render loads one page and renders it on white into a 32-bit bitmap
  /// sized to bounds, through a pdfium bitmap that shares the locked pixels. It then draws that
  /// bitmap into graphics. Dispose closes the document handle once.
  /// </summary>
  public sealed class PdfDocument : IDisposable {
    IntPtr document;
    public int PageCount { get; private set; }
    public IList<SizeF> PageSizes { get; private set; }

    static PdfDocument() { FPDF_InitLibrary(); }

    PdfDocument(IntPtr handle) {
      document = handle;
      PageCount = FPDF_GetPageCount(handle);
      var sizes = new List<SizeF>();
      for (int i = 0; i < PageCount; i++) { double width, height; FPDF_GetPageSizeByIndex(handle, i, out width, out height); sizes.Add(new SizeF((float)width, (float)height)); }
      PageSizes = sizes.AsReadOnly();
    }

    public static PdfDocument Load(string path) {
      IntPtr handle = FPDF_LoadDocument(path, null);
      if (handle == IntPtr.Zero) throw new IOException("pdfium could not open the PDF (error " + FPDF_GetLastError() + "): " + path);
      return new PdfDocument(handle);
    }

    // Renders the page into a bitmap of the size of bounds and draws it into graphics there.
    public void Render(int page, Graphics graphics, float dpiX, float dpiY, Rectangle bounds, bool forPrinting) {
      IntPtr handle = FPDF_LoadPage(document, page);
      if (handle == IntPtr.Zero) throw new IOException("pdfium could not load page " + page + ".");
      try {
        using (var image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb)) {
          BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
          try {
            IntPtr target = FPDFBitmap_CreateEx(image.Width, image.Height, 4 /* BGRA */, data.Scan0, data.Stride);
            try {
              FPDFBitmap_FillRect(target, 0, 0, image.Width, image.Height, 0xFFFFFFFF);
              FPDF_RenderPageBitmap(target, handle, 0, 0, image.Width, image.Height, 0, forPrinting ? 0x800 /* FPDF_PRINTING */ : 0);
            } finally { FPDFBitmap_Destroy(target); }
          } finally { image.UnlockBits(data); }
          graphics.DrawImage(image, bounds);
        }
      } finally { FPDF_ClosePage(handle); }
    }

    public void Dispose() {
      if (document != IntPtr.Zero) { FPDF_CloseDocument(document); document = IntPtr.Zero; }
    }

    [DllImport("pdfium.dll")] static extern void FPDF_InitLibrary();
    [DllImport("pdfium.dll", CharSet = CharSet.Ansi)] static extern IntPtr FPDF_LoadDocument(string path, string password);
    [DllImport("pdfium.dll")] static extern uint FPDF_GetLastError();
    [DllImport("pdfium.dll")] static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport("pdfium.dll")] static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport("pdfium.dll")] static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
    [DllImport("pdfium.dll")] static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport("pdfium.dll")] static extern void FPDF_ClosePage(IntPtr page);
    [DllImport("pdfium.dll")] static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
    [DllImport("pdfium.dll")] static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport("pdfium.dll")] static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport("pdfium.dll")] static extern void FPDFBitmap_Destroy(IntPtr bitmap);
  }
}
