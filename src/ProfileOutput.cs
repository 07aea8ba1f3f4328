/*
 * Prints every page of a PDF to a printer set up from a driver profile, or, when a destination is
 * given, through "Microsoft Print to PDF" into a hidden temporary file that is then renamed to the
 * destination. Printing runs synchronously, after which PDF mode polls until the temporary file
 * stops growing and begins with a PDF header. Cancellation is checked before each page and each
 * poll, and the finally block deletes any leftover temporary file.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using System.Threading;
using PdfiumViewer;

public static class ProfileOutput {
  public static void Print(string input, DriverProfile profile, string pdfDestination, CancellationToken token) {
    if (profile == null) throw new ArgumentNullException("profile");
    var pdfMode = pdfDestination != null;
    string generatedPdf = null;
    if (pdfMode) {
      if (profile.PrinterName != "Microsoft Print to PDF") throw new IOException("PDF保存用の出力先が違います。");
      if (File.Exists(pdfDestination)) throw new IOException("同名PDFがあります。");
      // The temporary file sits in the destination's directory, so the later File.Move stays on
      // the same volume.
      generatedPdf = Path.Combine(Path.GetDirectoryName(pdfDestination),
        ".printing-" + Guid.NewGuid().ToString("N") + ".pdf");
    }
    try {
      using (var pdf = PdfDocument.Load(input))
      using (var doc = new PrintDocument()) {
        doc.PrinterSettings = profile.Settings();
        doc.DefaultPageSettings = new PageSettings(doc.PrinterSettings);
        profile.ApplyPage(doc.DefaultPageSettings);
        doc.PrintController = new StandardPrintController();
        doc.DocumentName = pdfMode ? Path.GetFileNameWithoutExtension(pdfDestination) : "JWW 一括印刷";
        if (pdfMode) {
          doc.PrinterSettings.PrintToFile = true;
          doc.PrinterSettings.PrintFileName = generatedPdf;
        }
        // Shared with the PrintPage handler as the index of the next PDF page to render.
        int page = 0;
        doc.QueryPageSettings += delegate(object s,QueryPageSettingsEventArgs e) {
          token.ThrowIfCancellationRequested();
        };
        doc.PrintPage += delegate(object s,PrintPageEventArgs e) {
          token.ThrowIfCancellationRequested();
          var size = pdf.PageSizes[page];
          var dpiX = e.Graphics.DpiX;
          var dpiY = e.Graphics.DpiY;
          // HardMargin values are hundredths of an inch and PDF sizes are points; a 595-point
          // width at 600 dpi gives 4958 pixels. The negative offset cancels the unprintable margin
          // so the page lines up with the paper edge.
          var bounds = new Rectangle(
            (int)Math.Round(-e.PageSettings.HardMarginX * dpiX / 100.0f),
            (int)Math.Round(-e.PageSettings.HardMarginY * dpiY / 100.0f),
            (int)Math.Round(size.Width * dpiX / 72.0f),
            (int)Math.Round(size.Height * dpiY / 72.0f));
          pdf.Render(page, e.Graphics, dpiX, dpiY, bounds, true);
          page += 1;
          e.HasMorePages = page < pdf.PageCount;
        };
        doc.Print();
      }
      if (pdfMode) {
        var measured = Stopwatch.StartNew();
        long previousLength = -1;
        var stableCount = 0;
        while (measured.Elapsed.TotalSeconds < 60.0) {
          token.ThrowIfCancellationRequested();
          Thread.Sleep(250);
          if (!File.Exists(generatedPdf)) continue;
          var length = new FileInfo(generatedPdf).Length;
          // Four consecutive 250 ms polls with the same nonzero length, about one second, are
          // required before the header is checked.
          if (length > 0 && length == previousLength) stableCount++;
          else stableCount = 0;
          previousLength = length;
          if (stableCount < 4) continue;
          try {
            // FileShare.None throws IOException while the driver still holds the file, which leads
            // to another poll.
            using (var stream = File.Open(generatedPdf, FileMode.Open, FileAccess.Read, FileShare.None)) {
              var header = new byte[5];
              if (stream.Read(header, 0, 5) != 5 || Encoding.ASCII.GetString(header) != "%PDF-") continue;
            }
            File.Move(generatedPdf, pdfDestination);
            // Cleared so the finally block does not delete the moved file.
            generatedPdf = null;
            return;
          }
          catch (IOException) {
            // Rethrows only if the destination now exists; otherwise polling continues until the
            // 60 seconds run out.
            if (File.Exists(pdfDestination)) throw;
          }
        }
        throw new IOException("設定を適用したPDFの完成を確認できませんでした。");
      }
    }
    finally {
      if (generatedPdf != null && File.Exists(generatedPdf)) {
        try { File.Delete(generatedPdf); } catch (IOException) {}
      }
    }
  }
}
