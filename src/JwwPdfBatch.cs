/*
 * A Windows Forms tool that lets the user pick .jww drawings from a folder into an ordered list
 * and drives the Jw_cad executable to print each one through Microsoft Print to PDF. The results
 * are then saved as one PDF per drawing, merged into a single PDF, or merged and sent to a chosen
 * printer. Run and RunPaper share form state: the busy and stop flags, activeCancellation and the
 * two driver profiles. Both set this state and lock the UI before a batch, and restore everything
 * in their finally blocks. Each drawing is staged by ConvertOne on a worker thread through
 * RunWithReview, inside a JwBatchSession opened with Begin and closed with End. Staged files then
 * pass through MergeEngine.Merge when combining, and through ProfileOutput.Print with the chosen
 * DriverProfile.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
class App : Form
{
    /// <summary>
    /// ToString returns only the file name, so both list boxes show names while PathName keeps the
    /// full path for comparisons and processing.
    /// </summary>
    class Item { public string PathName; public override string ToString() { return Path.GetFileName(PathName); } }
    ComboBox outputDevice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 155 };
    Button printerOptions = new Button { Text = "PDF出力設定", Width = 120 };
    /// <summary>
    /// When true, ConfirmOutputProfile opens the driver property dialog before each PDF batch; it
    /// starts false, while the printer counterpart reviewPrint starts true.
    /// </summary>
    bool reviewPdf;
    Label pdfModeLabel = new Label { Text = "PDF保存方法：", AutoSize = true, Padding = new Padding(0, 3, 0, 0) };
    string selectedPrinter = "";
    /// <summary>
    /// Passed to DriverProfile.Default for a new paper profile, and overwritten with the copy count
    /// of the confirmed paper profile.
    /// </summary>
    int printCopies = 1;
    bool reviewPrint = true;
    /// <summary>
    /// Set only when the printer dialog is accepted; RunPaper opens that dialog first while this is
    /// still false.
    /// </summary>
    bool printerConfigured;
    /// <summary>
    /// Both stay null until edited in a settings dialog or filled with a default by
    /// ConfirmOutputProfile.
    /// </summary>
    DriverProfile pdfProfile; DriverProfile paperProfile;
    RadioButton modeIndividual = new RadioButton { Text = "ファイルごとにPDFを保存", Checked = true, AutoSize = true };
    RadioButton modeCombined = new RadioButton { Text = "すべてを1つのPDFに結合", AutoSize = true };
    ListBox left = new ListBox(), right = new ListBox();
    TextBox folder = new TextBox(), log = new TextBox();
    Button browse = new Button(), add = new Button(), remove = new Button(), all = new Button(), up = new Button(), down = new Button(), go = new Button(), cancel = new Button();
    /// <summary>
    /// The loops check stop between files, while activeCancellation reaches waits already in
    /// progress; busy blocks closing the form. The log path is fixed per launch from the start time
    /// and process id.
    /// </summary>
    bool stop = false; bool busy = false; System.Threading.CancellationTokenSource activeCancellation; readonly string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JwwPdfBatch", "logs", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Process.GetCurrentProcess().Id + ".log");

    [STAThread]
    static void Main()
    {
        // The PDF libraries must sit next to the executable, with pdfium.dll in the x64 or x86
        // subfolder matching the process bitness. If either is missing, only a message is shown
        // and the form never opens.
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        if (!File.Exists(Path.Combine(dir, "PdfiumViewer.dll")) || !File.Exists(Path.Combine(dir, Environment.Is64BitProcess ? "x64" : "x86", "pdfium.dll")))
        {
            MessageBox.Show("ZIPをすべて展開し、同梱のDLLとx64・x86フォルダを実行ファイルと一緒に置いてください。");
            return;
        }
        Application.EnableVisualStyles();
        Application.Run(new App());
    }

    public App()
    {
        Text = "JWW 一括印刷・PDF変換 v16"; Size = new Size(1000, 700); MinimumSize = new Size(850, 600);
        Font = new Font("Yu Gothic UI", 10f);
        // Three columns hold the source list, a fixed 120-pixel button column and the target list.
        // The five rows hold the folder, the captions, the lists, the go and cancel buttons, and
        // the log.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 5, Padding = new Padding(12) };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        // The outer grid gives a fixed 90-pixel top row to the output device selector and the rest
        // to the main panel.
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 90));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(outer);
        var outputRow = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 0, 0) };
        outputDevice.Items.AddRange(new object[] { "PDFに保存", "プリンターに印刷" });
        outputDevice.SelectedIndex = 0;
        outputRow.Controls.Add(outputDevice);
        outputRow.Controls.Add(printerOptions);
        // Index 0 of outputDevice means PDF and index 1 means printer, so this button opens
        // whichever settings dialog fits the current choice.
        printerOptions.Click += delegate { if (outputDevice.SelectedIndex == 0) EditPdfSettings(); else EditPrinterSettings(); };
        // The PDF save-mode radios and their label only apply to PDF output, so they are disabled
        // while the printer is selected.
        outputDevice.SelectedIndexChanged += delegate
        {
            bool pdf = outputDevice.SelectedIndex == 0;
            modeIndividual.Enabled = modeCombined.Enabled = pdf;
            go.Text = pdf ? "OK・保存先へ" : "OK";
            printerOptions.Text = pdf ? "PDF出力設定" : "印刷設定";
            pdfModeLabel.Enabled = pdf;
        };
        outputRow.Controls.Add(pdfModeLabel); outputRow.Controls.Add(modeIndividual); outputRow.Controls.Add(modeCombined);
        outer.Controls.Add(outputRow, 0, 0);
        outer.Controls.Add(panel, 0, 1);
        folder.Dock = DockStyle.Fill; folder.ReadOnly = true; browse.Text = "フォルダ選択"; browse.Dock = DockStyle.Fill;
        panel.Controls.Add(folder, 0, 0); panel.SetColumnSpan(folder, 2); panel.Controls.Add(browse, 2, 0);
        panel.Controls.Add(new Label { Text = "フォルダ内のJWWファイル", AutoSize = true }, 0, 1);
        panel.Controls.Add(new Label { Text = "PDF・印刷を行う一覧（この順に処理）", AutoSize = true }, 2, 1);
        left.Dock = right.Dock = DockStyle.Fill; left.SelectionMode = right.SelectionMode = SelectionMode.MultiExtended;
        left.HorizontalScrollbar = right.HorizontalScrollbar = true;
        panel.Controls.Add(left, 0, 2); panel.Controls.Add(right, 2, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown }; panel.Controls.Add(buttons, 1, 2);
        foreach (Button b in new[] { add, all, remove, up, down }) { b.Width = 108; b.Height = 36; buttons.Controls.Add(b); }
        add.Text = "追加 →"; all.Text = "すべて追加 →"; remove.Text = "← 解除"; up.Text = "↑ 上へ"; down.Text = "↓ 下へ";
        go.Text = "OK・保存先へ"; go.Dock = DockStyle.Fill; cancel.Text = "中止"; cancel.Dock = DockStyle.Fill; cancel.Enabled = false;
        panel.Controls.Add(go, 2, 3); panel.Controls.Add(cancel, 1, 3);
        log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical; log.Dock = DockStyle.Fill;
        panel.Controls.Add(log, 0, 4); panel.SetColumnSpan(log, 3);
        browse.Click += delegate
        {
            using (var dialog = new FolderBrowserDialog { Description = "JWWファイルのフォルダ" })
                if (dialog.ShowDialog() == DialogResult.OK) LoadFolder(dialog.SelectedPath);
        };
        add.Click += delegate { MoveItems(left, right, false); };
        all.Click += delegate { MoveItems(left, right, true); };
        remove.Click += delegate { MoveItems(right, left, false); };
        left.DoubleClick += delegate { MoveItems(left, right, false); };
        right.DoubleClick += delegate { MoveItems(right, left, false); };
        up.Click += delegate { Reorder(-1); };
        down.Click += delegate { Reorder(1); };
        // Cancelling sets stop, which the batch loops check between files, and cancels the token
        // that ConvertOne and ProfileOutput.Print receive; jobs already sent are not withdrawn.
        cancel.Click += delegate { stop = true; if (activeCancellation != null) activeCancellation.Cancel(); Say("中止を要求しました。既に送信した印刷は取り消しません。"); };
        // The handler is async void, so Run catches its own batch errors and reports them through
        // Say.
        go.Click += async delegate { await Run(); };
        // While a batch runs, closing is refused, so the finally blocks in Run and RunPaper can
        // always end the session and restore the UI.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) { e.Cancel = true; MessageBox.Show("処理中です。「中止」を押し、終了するまでお待ちください。"); } };
        LoadFolder(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        Say("各図面に保存された印刷範囲を使います。まず1件で出力内容をご確認ください。");
    }

    /// <summary>
    /// Clears the left list and fills it with the folder's .jww files, top level only, in sorted
    /// order. Errors such as a missing or unreadable folder are shown in a message box after the
    /// list has already been cleared.
    /// </summary>
    void LoadFolder(string path)
    {
        try
        {
            left.Items.Clear(); folder.Text = path;
            foreach (string file in Directory.GetFiles(path, "*.jww").OrderBy(x => x))
            {
                // Files already queued on the right are skipped, compared case-insensitively, so
                // changing folders never offers a queued path twice.
                if (right.Items.Cast<Item>().Any(x => x.PathName.Equals(file, System.StringComparison.OrdinalIgnoreCase))) continue;
                left.Items.Add(new Item { PathName = file });
            }
        }
        catch (Exception e) { MessageBox.Show(e.Message); }
    }
    /// <summary>
    /// Snapshots the items first, because removing entries while enumerating SelectedItems would
    /// break the enumeration. An item whose path already exists in the target, compared with exact
    /// case here, is removed from the source without being added.
    /// </summary>
    void MoveItems(ListBox source, ListBox target, bool allItems)
    {
        Item[] moving = allItems ? source.Items.Cast<Item>().ToArray() : source.SelectedItems.Cast<Item>().ToArray();
        foreach (Item x in moving)
        {
            source.Items.Remove(x);
            if (!target.Items.Cast<Item>().Any(y => y.PathName == x.PathName)) target.Items.Add(x);
        }
    }
    /// <summary>
    /// Works only with exactly one selection. For example, moving index 0 by -1 gives target -1, so
    /// nothing changes; moving index 2 by +1 in a list of 4 puts the item at index 3 and keeps it
    /// selected.
    /// </summary>
    void Reorder(int delta)
    {
        if (right.SelectedIndices.Count != 1) return;
        int index = right.SelectedIndex, target = index + delta;
        if (target < 0 || target >= right.Items.Count) return;
        object item = right.Items[index];
        right.Items.RemoveAt(index); right.Items.Insert(target, item); right.SelectedIndex = target;
    }
    void Say(string s)
    {
        // JwBatchSession.Trace points here during a batch, so calls from worker threads are
        // re-posted to the UI thread before touching the text box.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Say), s); return; }
        string line = DateTime.Now.ToString("HH:mm:ss") + " " + s + Environment.NewLine;
        log.AppendText(line);
        // IO and access errors on the log file are swallowed so that logging cannot abort a batch;
        // the on-screen log is still updated.
        try { Directory.CreateDirectory(Path.GetDirectoryName(logPath)); File.AppendAllText(logPath, line, System.Text.Encoding.UTF8); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Refuses to start with an empty list or with Jw_cad windows open, and asks for Jw_win.exe
    /// when it is not at the default path. Printer output is handed off to RunPaper; PDF output
    /// first takes a folder and merge path from OutputOptions, then a confirmed profile.
    /// </summary>
    async System.Threading.Tasks.Task Run()
    {
        if (right.Items.Count == 0) { MessageBox.Show("右側に対象ファイルを追加してください。"); return; }
        if (JwWindowGuard.VisibleWindows().Count > 0) { MessageBox.Show(this, "次のJw_cad画面が開いています。必要な図面を保存して閉じてください。\r\n\r\n" + string.Join("\r\n", JwWindowGuard.VisibleWindows().ToArray()), "Jw_cad画面の確認"); return; }
        string exe = "C:\\JWW\\Jw_win.exe";
        if (!File.Exists(exe)) using (var dialog = new OpenFileDialog { Filter = "Jw_win.exe|Jw_win.exe", Title = "Jw_cadの実行ファイルを選択" })
        { if (dialog.ShowDialog() != DialogResult.OK) return; exe = dialog.FileName; }
        if (outputDevice.SelectedIndex == 1) { await RunPaper(exe); return; }
        bool combine = modeCombined.Checked;
        string outputFolder, merged = null;
        using (OutputOptions options = new OutputOptions(combine))
        {
            if (options.ShowDialog(this) != DialogResult.OK) return;
            outputFolder = options.OutputFolder;
            merged = options.MergedPath;
        }
        if (!ConfirmOutputProfile(true)) return;
        string[] sources = right.Items.Cast<Item>().Select(x => x.PathName).ToArray();
        busy = true; stop = false; activeCancellation = new System.Threading.CancellationTokenSource();
        JwBatchSession.Trace = Say;
        foreach (Control b in new Control[] { browse, add, all, remove, up, down, go }) b.Enabled = false; left.Enabled = right.Enabled = false; cancel.Enabled = true;
        outputDevice.Enabled = modeIndividual.Enabled = modeCombined.Enabled = printerOptions.Enabled = false;
        Say(combine ? "保存方法: 1つのPDFに結合（一覧順）" : "保存方法: ファイルごとにPDFを保存");
        if (combine) Say("結合先: " + merged);
        // ok counts drawings converted; parts holds either the final PDFs in individual mode or
        // the staged PDFs waiting to be merged.
        int ok = 0; bool failed = false; var parts = new List<string>(); string tempFolder = null;
        // Whatever happens inside, the finally block ends the session, disposes the token source
        // and re-enables every control.
        try
        {
            JwBatchSession.Begin(true);
            // pdfProfile cannot be null here, because ConfirmOutputProfile(true) just returned
            // true after assigning it.
            JwBatchSession.FirstPaper = pdfProfile.Layout();
            JwBatchSession.ApplyRequestedPaper = true;
            // A GUID-named work folder inside the output folder keeps the staged files of
            // different runs apart; it is not deleted in this method.
            tempFolder = Path.Combine(outputFolder, "JwwPdf作業_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempFolder);
            Say("作業用PDF: " + tempFolder);
            Say("共通プロパティ設定ID: " + pdfProfile.Fingerprint);
            for (int n = 0; n < sources.Length && !stop; n++)
            {
                // Combined mode numbers the files in the work folder, so n = 0 gives 00001.pdf.
                // Individual mode uses the drawing name in the output folder. Either path then
                // passes through OutputNames.Available.
                string src = sources[n], dest = combine ? Path.Combine(tempFolder, (n + 1).ToString("D5") + ".pdf") : Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(src) + ".pdf");
                dest = OutputNames.Available(dest);
                Say(string.Format("{0}/{1} PDF作成中: {2}", n + 1, sources.Length, src));
                // Each drawing is first staged as NNNNN.source.pdf. In individual mode that file
                // is reprinted with the profile into dest; in combined mode it is queued for
                // merging. The first failure sets failed and leaves the loop.
                try { string stage = Path.Combine(tempFolder, (n + 1).ToString("D5") + ".source.pdf"); await RunWithReview(token => ConvertOne(exe, src, stage, false, token), false);
                    if (!combine) { await System.Threading.Tasks.Task.Run(() => ProfileOutput.Print(stage, pdfProfile, dest, activeCancellation.Token)); Say("プロパティを適用: " + pdfProfile.Fingerprint); parts.Add(dest); Say("PDF保存完了: " + dest); }
                    else { parts.Add(stage); Say("PDFデータ準備完了: " + src); }
                    ok++; }
                catch (Exception e) { failed = true; Say("失敗: " + e.Message); Say("安全のため停止しました。残っているJw_cad画面をご確認ください。"); break; }
            }
            if (combine)
            {
                // Merging requires every drawing to succeed; the count check also covers a stop
                // requested partway through the list.
                if (!failed && !stop && parts.Count == sources.Length)
                {
                    Say("PDFを一覧順に結合しています。"); string combinedSource = Path.Combine(tempFolder, "combined-source.pdf");
                    int pages = await System.Threading.Tasks.Task.Run(() => MergeEngine.Merge(parts.ToArray(), combinedSource));
                    await System.Threading.Tasks.Task.Run(() => ProfileOutput.Print(combinedSource, pdfProfile, merged, activeCancellation.Token));
                    Say("結合PDF保存完了（入力" + pages + "ページ／共通プロパティ " + pdfProfile.Fingerprint + "）: " + merged);
                }
                else Say("全件完了していないため、結合PDFは保存しませんでした。");
                Say("個別の作業用PDFは確認用に残しています: " + tempFolder);
            }
        }
        catch (Exception e) { Say("処理失敗: " + e.Message); }
        finally { JwBatchSession.End(); if (activeCancellation != null) { activeCancellation.Dispose(); activeCancellation = null; } JwBatchSession.Trace = null; busy = false; foreach (Control b in new Control[] { browse, add, all, remove, up, down, go }) b.Enabled = true; left.Enabled = right.Enabled = true; cancel.Enabled = false; outputDevice.Enabled = printerOptions.Enabled = modeIndividual.Enabled = modeCombined.Enabled = true; Say("処理終了。PDF作成成功 " + ok + " 件"); }
    }
    /// <summary>
    /// Without review, the action runs in JwBatchSession.Execute on a pool thread with the batch
    /// token. With review, a modal ReviewWaitForm holds a linked token source, starts the work from
    /// its Shown event, and rethrows any failure once the dialog has closed. All shown callers pass
    /// false.
    /// </summary>
    async System.Threading.Tasks.Task RunWithReview(System.Action<System.Threading.CancellationToken> action, bool review)
    {
        Exception failure = null;
        if (!review)
        {
            await System.Threading.Tasks.Task.Run(() => JwBatchSession.Execute(delegate { action(activeCancellation == null ? System.Threading.CancellationToken.None : activeCancellation.Token); }));
            return;
        }
        using (var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(activeCancellation == null ? System.Threading.CancellationToken.None : activeCancellation.Token))
        using (var wait = new ReviewWaitForm(linked))
        {
            // Starting from Shown means the work begins only after the modal form is visible, and
            // the finally block closes it whether the work succeeded or failed.
            wait.Shown += async delegate {
                try { await System.Threading.Tasks.Task.Run(() => JwBatchSession.Execute(delegate { action(linked.Token); })); }
                catch (Exception e) { failure = e; }
                finally { wait.Complete = true; wait.Close(); }
            };
            wait.ShowDialog(this);
        }
        if (failure != null) throw failure;
    }
    /// <summary>
    /// Uses the stored profile, or a default for Microsoft Print to PDF with 1 copy, or for the
    /// selected printer with printCopies. When review is on, the driver properties dialog may
    /// replace it, and cancelling that dialog returns false. Any exception is shown and also
    /// returns false.
    /// </summary>
    bool ConfirmOutputProfile(bool pdf)
    {
        try {
            DriverProfile p = pdf ? pdfProfile : paperProfile;
            if (p == null) p = DriverProfile.Default(pdf ? "Microsoft Print to PDF" : selectedPrinter, pdf ? 1 : printCopies);
            if (pdf ? reviewPdf : reviewPrint) { DriverProfile edited = p.Properties(this); if (edited == null) return false; p = edited; }
            if (pdf) pdfProfile = p;
            else { paperProfile = p; printCopies = p.Settings().Copies; }
            return true;
        } catch (Exception e) { MessageBox.Show(this, e.Message, "出力設定を確認してください"); return false; }
    }
    void EditPdfSettings()
    {
        using (var dialog = new PdfOptions(modeCombined.Checked, reviewPdf, pdfProfile))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Both radios are set explicitly so that the displayed mode always matches the
            // dialog's Combine value.
            modeCombined.Checked = dialog.Combine; modeIndividual.Checked = !dialog.Combine; reviewPdf = dialog.Review; pdfProfile = dialog.Profile;
        }
    }
    /// <summary>
    /// Returns true only when the dialog is accepted, which is what lets RunPaper abort when the
    /// user cancels it.
    /// </summary>
    bool EditPrinterSettings()
    {
        using (var dialog = new PrinterOptions(selectedPrinter, printCopies, reviewPrint, paperProfile))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            selectedPrinter = dialog.PrinterName; printCopies = dialog.Copies; reviewPrint = dialog.Review; paperProfile = dialog.Profile; printerConfigured = true; return true;
        }
    }
    /// <summary>
    /// Stages every drawing as a PDF in a GUID-named folder under the user's temp path, merges the
    /// staged files in list order, and sends the result to the printer once with paperProfile and
    /// no output path. There is no per-file catch, so the first failing drawing ends the whole
    /// batch.
    /// </summary>
    async System.Threading.Tasks.Task RunPaper(string exe)
    {
        if (!printerConfigured && !EditPrinterSettings()) return;
        if (!ConfirmOutputProfile(false)) return;
        string[] sources = right.Items.Cast<Item>().Select(x => x.PathName).ToArray();
        busy = true; stop = false; activeCancellation = new System.Threading.CancellationTokenSource();
        JwBatchSession.Trace = Say;
        foreach (Control b in new Control[] { browse, add, all, remove, up, down, go, printerOptions }) b.Enabled = false;
        left.Enabled = right.Enabled = outputDevice.Enabled = modeIndividual.Enabled = modeCombined.Enabled = false; cancel.Enabled = true;
        int total = 0; var stages = new List<string>(); Say("プリンター: " + selectedPrinter + " / 共通プロパティ設定ID: " + paperProfile.Fingerprint);
        string temp = Path.Combine(Path.GetTempPath(), "JwwPdfBatch", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp); JwBatchSession.Begin(true); JwBatchSession.FirstPaper = paperProfile.Layout(); JwBatchSession.ApplyRequestedPaper = true;
            foreach (string src in sources)
            {
                if (stop) break;
                Say("印刷用データ作成: " + src);
                // Names follow the number of files already staged, giving 00001.pdf, 00002.pdf and
                // so on in list order.
                string stage = Path.Combine(temp, (stages.Count + 1).ToString("D5") + ".pdf");
                await RunWithReview(token => ConvertOne(exe, src, stage, false, token), false);
                stages.Add(stage); Say("印刷用データ準備完了: " + src);
            }
            // Printing happens only when every drawing was staged; total reports the whole list
            // only after the print call returns.
            if (!stop && stages.Count == sources.Length)
            {
                string input = Path.Combine(temp, "print-job.pdf");
                await System.Threading.Tasks.Task.Run(() => MergeEngine.Merge(stages.ToArray(), input));
                Say("一覧全体を共通プロパティで印刷送信しています。");
                await System.Threading.Tasks.Task.Run(() => ProfileOutput.Print(input, paperProfile, null, activeCancellation.Token)); total = sources.Length; Say("印刷送信完了（プロパティ " + paperProfile.Fingerprint + "）");
            }
        }
        catch (Exception e) { Say("印刷停止: " + e.Message); }
        finally { JwBatchSession.End(); if (activeCancellation != null) { activeCancellation.Dispose(); activeCancellation = null; } JwBatchSession.Trace = null; busy = false; foreach (Control b in new Control[] { browse, add, all, remove, up, down, go, printerOptions }) b.Enabled = true; left.Enabled = right.Enabled = outputDevice.Enabled = true; cancel.Enabled = false; Say("処理終了。印刷送信 " + total + " 件（紙への出力状態はプリンターで確認してください）"); }
    }
    /// <summary>
    /// Returns the first descendant whose AutomationId matches, or null when none does.
    /// </summary>
    static System.Windows.Automation.AutomationElement Find(System.Windows.Automation.AutomationElement root, string id)
    {
        return root.FindFirst(System.Windows.Automation.TreeScope.Descendants, new System.Windows.Automation.PropertyCondition(System.Windows.Automation.AutomationElement.AutomationIdProperty, id));
    }
    /// <summary>
    /// Throws when the element is null or does not support InvokePattern.
    /// </summary>
    static void InvokeButton(System.Windows.Automation.AutomationElement e)
    {
        object p;
        if (e != null && e.TryGetCurrentPattern(System.Windows.Automation.InvokePattern.Pattern, out p)) ((System.Windows.Automation.InvokePattern)p).Invoke();
        else throw new Exception("ボタンを自動操作できませんでした。");
    }
    /// <summary>
    /// Launches Jw_cad on one drawing for Microsoft Print to PDF, then polls every 500 ms for up to
    /// 120 seconds. Each poll clicks the print button once it appears, answers the result save
    /// dialog with dest, and returns once dest is complete.
    /// </summary>
    static void ConvertOne(string exe, string src, string dest, bool review, System.Threading.CancellationToken token)
    {
        if (!File.Exists(src)) throw new Exception("元ファイルがありません: " + src);
        // Outside an open session, an already-running Jw_cad is refused; inside a session,
        // ConvertOne relies on the session to manage the existing windows.
        if (JwBatchSession.Current == null && JwWindowGuard.VisibleWindows().Count > 0) throw new Exception("別のJw_cadが起動しています。");
        var p = JwPrintController.Prepare(exe, src, "Microsoft Print to PDF", 1, review, token);
        var sw = Stopwatch.StartNew(); bool pdfDone = false; var retry = new SaveRetryState(); bool printClicked = false;
        long lastSize = -1; int stable = 0;
        while (sw.Elapsed.TotalSeconds < 120)
        {
            token.ThrowIfCancellationRequested();
            System.Threading.Thread.Sleep(500);
            if (File.Exists(dest))
            {
                // stable counts consecutive polls with an unchanged non-zero size. For sizes 0,
                // 1000, 1000, 1000, 1000, 1000 it goes 0, 0, 1, 2, 3, 4, so the method returns on
                // the sixth poll.
                long size = new FileInfo(dest).Length; stable = size > 0 && size == lastSize ? stable + 1 : 0; lastSize = size;
                // After about two seconds without growth, the file must start with the %PDF-
                // signature, or the conversion fails.
                if (stable >= 4) { using (var stream = File.OpenRead(dest)) { var header = new byte[5]; if (stream.Read(header, 0, 5) != 5 || System.Text.Encoding.ASCII.GetString(header) != "%PDF-") throw new Exception("PDF形式の確認に失敗しました。"); } return; }
            }
            // If Jw_cad exits after writing the file, polling continues so that the stability
            // check can still finish.
            if (p.HasExited) { if (!File.Exists(dest)) throw new Exception("PDFが生成される前にJw_cadが終了しました。"); continue; }
            bool saveFlow = false;
            foreach (IntPtr hwnd in SaveDialogController.WindowsForProcess(p.Id))
            {
                string title = SaveDialogController.Title(hwnd);
                // An overwrite confirmation stops the run rather than risk replacing an existing
                // file.
                if (title.Contains("名前を付けて保存の確認")) throw new Exception("予期しない上書き確認が表示されました。上書きせず停止しました。");
                if (title.Contains("印刷結果") && title.Contains("保存"))
                {
                    saveFlow = true;
                    if (!pdfDone)
                    {
                        // SaveRetryState receives the elapsed milliseconds to pace its attempts; a
                        // timeout is rethrown as an IOException that includes a description of the
                        // dialog.
                        try { pdfDone = retry.Attempt(delegate { SaveDialogController.Save(hwnd, dest); }, sw.ElapsedMilliseconds); }
                        catch (TimeoutException e) { throw new IOException(e.Message + "\r\n" + SaveDialogController.Describe(hwnd), e); }
                    }
                }
            }
            // Once the save dialog is up or the file has been saved, the print button is not
            // looked for again.
            if (saveFlow || pdfDone) continue;
            if (!printClicked)
            {
                IntPtr print = JwBatchSession.PrintButton(p.Id);
                // printClicked ensures the print button is clicked at most once per drawing.
                if (print != IntPtr.Zero) { JwBatchSession.Report("PDF印刷開始"); JwBatchSession.ClickAsync(print); printClicked = true; }
            }
        }
        // Reached only when 120 seconds pass without a stable, valid PDF at dest.
        throw new Exception("120秒以内にPDFの完成を確認できませんでした。");
    }
}
