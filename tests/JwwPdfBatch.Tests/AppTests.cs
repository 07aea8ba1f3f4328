/*
 * UI tests that drive the App form through its real controls, finding them by type and caption and
 * clicking buttons as a user would. A few static helpers build temp folders of empty files and
 * search the control tree; OutputTests reuses them. Private members that no screen exposes, the
 * folder loader and the log path, are reached by reflection. Each test shows or builds a fresh App
 * inside a using block, so the form is disposed afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppTests
{
    /// <summary>
    /// Each call makes a new folder under a GUID name, so tests never see each other's files; every
    /// listed file is created empty.
    /// </summary>
    internal static string Folder(params string[] files)
    {
        string path = Path.Combine(Path.GetTempPath(), "JwwPdfBatchTests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        foreach (string file in files) File.WriteAllText(Path.Combine(path, file), "");
        return path;
    }
    /// <summary>
    /// Depth-first walk that puts a parent before its children, in Controls order; tests rely on
    /// this order, e.g. index 0 being the source list and 1 the processing list.
    /// </summary>
    internal static T[] All<T>(Control root) where T : Control
    {
        return root.Controls.Cast<Control>().SelectMany(c => (c is T ? new[] { (T)c } : new T[0]).Concat(All<T>(c))).ToArray();
    }
    /// <summary>
    /// Single throws when no button or more than one button has this caption, so a renamed or
    /// duplicated caption fails the test here.
    /// </summary>
    internal static Button Button(Control root, string text) { return All<Button>(root).Single(b => b.Text == text); }
    static string[] Names(ListBox list) { return list.Items.Cast<object>().Select(x => x.ToString()).ToArray(); }
    // 「フォルダ選択」は閉じないモーダルの FolderBrowserDialog を開くため、その先の LoadFolder を直接呼ぶ。
    static void LoadFolder(App app, string path) { typeof(App).GetMethod("LoadFolder", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { path }); }

    /// <summary>
    /// Only .jww files appear, sorted by name even though b.jww is created first. After a.jww is
    /// added to the processing list, reloading the same folder leaves out a.jww.
    /// </summary>
    [Fact]
    public void FolderListsJwwFilesInNameOrderExceptThoseAlreadyListed()
    {
        string dir = Folder("b.jww", "a.jww", "note.txt");
        using (var app = new App())
        {
            app.Show();
            LoadFolder(app, dir);
            ListBox left = All<ListBox>(app)[0];
            Assert.Equal(new[] { "a.jww", "b.jww" }, Names(left));
            left.SetSelected(0, true);
            Button(app, "追加 →").PerformClick();
            LoadFolder(app, dir);
            Assert.Equal(new[] { "b.jww" }, Names(left));
        }
    }

    [Fact]
    public void ProcessingListAddsReordersAndRemoves()
    {
        using (var app = new App())
        {
            app.Show();
            LoadFolder(app, Folder("a.jww", "b.jww", "c.jww"));
            ListBox left = All<ListBox>(app)[0], right = All<ListBox>(app)[1];
            // Clearing the selection first makes only the given row selected, so each button acts
            // on exactly one item.
            Action<string, int> click = (text, selected) => { right.ClearSelected(); right.SetSelected(selected, true); Button(app, text).PerformClick(); };
            Button(app, "すべて追加 →").PerformClick();
            Assert.Equal(new[] { "a.jww", "b.jww", "c.jww" }, Names(right));
            Assert.Empty(Names(left));
            // Moving index 1 up swaps the first two rows: a,b,c becomes b,a,c.
            click("↑ 上へ", 1);
            Assert.Equal(new[] { "b.jww", "a.jww", "c.jww" }, Names(right));
            // Moving the top row up and the bottom row down are edge cases that must leave the
            // order unchanged.
            click("↑ 上へ", 0);
            click("↓ 下へ", 2);
            Assert.Equal(new[] { "b.jww", "a.jww", "c.jww" }, Names(right));
            // Removing index 1 (a.jww) takes it off the processing list and returns it to the
            // source list.
            click("← 解除", 1);
            Assert.Equal(new[] { "b.jww", "c.jww" }, Names(right));
            Assert.Equal(new[] { "a.jww" }, Names(left));
        }
    }

    [Fact]
    public void PrinterOutputDisablesPdfModesAndRenamesButtons()
    {
        using (var app = new App())
        {
            app.Show();
            Button go = Button(app, "OK・保存先へ"), options = Button(app, "PDF出力設定");
            // Every radio button on the form counts as a PDF-only control, together with the label
            // naming the PDF save method.
            Control[] pdfOnly = All<RadioButton>(app).Cast<Control>().Concat(All<Label>(app).Where(l => l.Text == "PDF保存方法：")).ToArray();
            ComboBox device = All<ComboBox>(app).Single();
            device.SelectedItem = "プリンターに印刷";
            Assert.All(pdfOnly, c => Assert.False(c.Enabled));
            Assert.Equal(new[] { "OK", "印刷設定" }, new[] { go.Text, options.Text });
            device.SelectedItem = "PDFに保存";
            Assert.All(pdfOnly, c => Assert.True(c.Enabled));
            Assert.Equal(new[] { "OK・保存先へ", "PDF出力設定" }, new[] { go.Text, options.Text });
        }
    }

    [Fact]
    public void StartMessageGoesToLogBoxAndLogFile()
    {
        const string start = "各図面に保存された印刷範囲を使います。";
        using (var app = new App())
        {
            // Checked before Show, so the message must already be written while the form is being
            // constructed.
            Assert.Contains(start, All<TextBox>(app).Single(t => t.Multiline).Text);
            // ログファイルの場所を示す画面はないため、フィールドから読む。
            string logPath = (string)typeof(App).GetField("logPath", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JwwPdfBatch", "logs"), Path.GetDirectoryName(logPath));
            Assert.Contains(start, File.ReadAllText(logPath));
        }
    }
}
