/*
 * Tests for the output side: the save-destination dialog, PDF merging, free-name numbering and
 * window caption matching. Real PDFs are built with PdfSharp in temp folders from AppTests.Folder,
 * and merged pages are told apart by their widths.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

public class OutputTests
{
    /// <summary>
    /// One page per width, in points; the widths let a test read back page order after merging.
    /// </summary>
    static string Pdf(string folder, string name, params int[] widths)
    {
        string path = Path.Combine(folder, name);
        using (var document = new PdfDocument())
        {
            foreach (int width in widths) document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            document.Save(path);
        }
        return path;
    }

    [Fact]
    public void CombinedSaveDestinationNamesAFreePdfInTheChosenFolder()
    {
        string dir = AppTests.Folder();
        // The second pass writes the first result to disk, so the same name must come back with a
        // full-width numbered suffix. The read-only box holds the folder and the editable one the
        // base name, with .pdf added.
        foreach (string expected in new[] { "結合図面.pdf", "結合図面（1）.pdf" })
            using (var options = new OutputOptions(true))
            {
                options.Show();
                TextBox[] boxes = AppTests.All<TextBox>(options);
                boxes.Single(t => t.ReadOnly).Text = dir;
                boxes.Single(t => !t.ReadOnly).Text = "結合図面";
                AppTests.Button(options, "OK・実行").PerformClick();
                Assert.Equal(DialogResult.OK, options.DialogResult);
                Assert.Equal(Path.Combine(dir, expected), options.MergedPath);
                File.WriteAllText(options.MergedPath, "");
            }
    }

    [Fact]
    public void MergeKeepsInputOrderAndRefusesBadRequests()
    {
        string dir = AppTests.Folder();
        string first = Pdf(dir, "1.pdf", 100), second = Pdf(dir, "2.pdf", 200, 300), merged = Path.Combine(dir, "merged.pdf");
        // One page plus two pages gives a count of 3; widths 100, 200, 300 read back in that order
        // show that input order is kept.
        Assert.Equal(3, MergeEngine.Merge(new[] { first, second }, merged));
        using (var document = PdfReader.Open(merged, PdfDocumentOpenMode.Import))
            Assert.Equal(new[] { 100.0, 200.0, 300.0 }, document.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
        // Merging onto an existing file must throw, and must leave no .tmp files behind.
        Assert.Throws<IOException>(() => MergeEngine.Merge(new[] { first }, merged));
        Assert.Empty(Directory.GetFiles(dir, "*.tmp"));
        Assert.Throws<ArgumentException>(() => MergeEngine.Merge(new string[0], Path.Combine(dir, "none.pdf")));
    }

    [Fact]
    public void AvailableNameNumbersTakenFilesAndFolders()
    {
        string dir = AppTests.Folder("taken.pdf");
        Assert.Equal(Path.Combine(dir, "free.pdf"), OutputNames.Available(Path.Combine(dir, "free.pdf")));
        Assert.Equal(Path.Combine(dir, "taken（1）.pdf"), OutputNames.Available(Path.Combine(dir, "taken.pdf")));
        // A folder with the numbered name also counts as taken, so numbering moves on to 2.
        Directory.CreateDirectory(Path.Combine(dir, "taken（1）.pdf"));
        Assert.Equal(Path.Combine(dir, "taken（2）.pdf"), OutputNames.Available(Path.Combine(dir, "taken.pdf")));
    }

    [Fact]
    public void CaptionMatchesOnlyTheLoadedDrawing()
    {
        // Accepted: the file name with or without extension, a leading asterisk, and any letter
        // case of the suffix. A different drawing name is rejected.
        foreach (string title in new[] { "a.jww - jw_win", "*a - Jw_win", "a" }) Assert.True(JwBatchSession.CaptionMatches(title, "/drawings/a.jww"), title);
        Assert.False(JwBatchSession.CaptionMatches("b.jww - jw_win", "/drawings/a.jww"));
    }
}
