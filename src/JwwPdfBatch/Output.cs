/*
 * Collects output and printer settings in modal dialogs, drives another process's PDF save dialog,
 * and joins page files into one PDF. OutputOptions yields a folder and, in combined mode, a merged
 * path made unique by OutputNames.Available, and MergeEngine then joins the inputs in order
 * through a temporary file. SaveDialogController finds the save dialog's file-name edit by Win32
 * control IDs or UI Automation, writes the path, reads it back and posts the OK command.
 * SaveRetryState wraps that call so that not-ready failures are retried for up to 30 seconds and a
 * success is not repeated. JwWindowGuard reports visible windows of the target processes, and
 * PrinterOptions yields a printer, copy count and driver profile.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Automation;

/// <summary>
/// Both radio buttons exist but are hidden, so the mode passed to the constructor is what Combine
/// reports afterwards.
/// </summary>
internal class OutputOptions : Form {
  private RadioButton individual = new RadioButton { Text = "ファイルごとにPDFを保存", Checked = true, AutoSize = true };
  private RadioButton combined = new RadioButton { Text = "すべてを1つのPDFに結合（右側の一覧順）", AutoSize = true };
  private TextBox folder = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
  /// <summary>
  /// Read as the merged file name only in combined mode. In individual mode it is disabled and its
  /// text replaced by a note.
  /// </summary>
  private TextBox name = new TextBox { Text = "結合図面.pdf", Dock = DockStyle.Fill };
  public OutputOptions(bool combine) {
    // Both are set explicitly because the field initialisers start with individual checked.
    combined.Checked = combine;
    individual.Checked = !combine;
    Text = combine ? "結合PDFの保存先" : "個別PDFの保存先";
    ClientSize = new Size(600, 225); Font = new Font("Yu Gothic UI", 10F);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
    // Six fixed 40-pixel rows: two radio rows that are later collapsed, then folder and browse
    // button, label, name box and buttons.
    var table = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 2, RowCount = 6 };
    table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
    for (var i=0;i<6;i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); Controls.Add(table);
    table.Controls.Add(individual,0,0); table.SetColumnSpan(individual,2); table.Controls.Add(combined,0,1); table.SetColumnSpan(combined,2);
    table.Controls.Add(folder,0,2); var browse = new Button { Text = "保存先選択", Dock = DockStyle.Fill }; table.Controls.Add(browse,1,2);
    table.Controls.Add(new Label { Text = combine ? "結合後のファイル名" : "個別PDFのファイル名", AutoSize = true },0,3); table.Controls.Add(name,0,4); table.SetColumnSpan(name,2);
    // 選択肢は表示せず、呼出し側が選んだ方式だけで処理する。
    table.RowStyles[0].Height = table.RowStyles[1].Height = 0F; individual.Visible = combined.Visible = false;
    // The handler enables the name box only while combined is checked. With the buttons hidden, it
    // fires only if code changes Checked.
    name.Enabled = combine; if (!combine) name.Text = "元のJWW名で保存（同名は連番）"; combined.CheckedChanged += (s,e) => name.Enabled = combined.Checked;
    // The default folder is the user's Documents folder.
    folder.Text = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
    // The browser opens at the current folder and replaces it only when the user confirms with OK.
    browse.Click += (s,e) => { using(var d=new FolderBrowserDialog{SelectedPath=folder.Text,Description="PDFの保存先"}) if(d.ShowDialog(this)==DialogResult.OK) folder.Text=d.SelectedPath; };
    var buttons = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft }; table.Controls.Add(buttons,0,5); table.SetColumnSpan(buttons,2);
    var ok = new Button { Text = "OK・実行", Width=110 }; var cancel = new Button { Text="キャンセル", DialogResult=DialogResult.Cancel, Width=110 }; buttons.Controls.Add(ok); buttons.Controls.Add(cancel); CancelButton = cancel; AcceptButton = ok;
    // The folder must exist. In combined mode the trimmed name must be non-empty, contain no
    // invalid file-name characters and not be "." or "..". A missing ".pdf" suffix is appended, so
    // "plan" becomes "plan.pdf", while "A.PDF" stays as it is because the check ignores case. On
    // any failure the dialog stays open.
    ok.Click += (s,e) => { if(!Directory.Exists(folder.Text)) MessageBox.Show(this, "保存先フォルダを指定してください。"); else { if(Combine){ var fileName=name.Text.Trim(); if(string.IsNullOrEmpty(fileName)||fileName.IndexOfAny(Path.GetInvalidFileNameChars())>=0||fileName=="."||fileName=="..") { MessageBox.Show(this,"有効なPDFファイル名を入力してください。"); return; } if(!fileName.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)) name.Text=fileName+".pdf"; } DialogResult=DialogResult.OK; Close(); } };
  }
  public string OutputFolder { get { return folder.Text; } }
  public bool Combine { get { return combined.Checked; } }
  /// <summary>
  /// Worked out on each read: the trimmed name is joined to the folder, then a free variant is
  /// chosen. Two reads can therefore differ if files appear between them.
  /// </summary>
  public string MergedPath { get { return OutputNames.Available(Path.Combine(folder.Text, name.Text.Trim())); } }
}
/// <summary>
/// Pages are copied in input order into a new document, which is saved to a random .tmp file beside
/// the destination. That file is reopened and its page count compared before it is moved into
/// place. The finally block removes the temporary after any failure. Empty input, an existing
/// destination or an input with zero pages throws. The result is the total page count, so inputs of
/// 2 and 3 pages give 5. Import mode is what PdfSharp needs to add pages to another document.
/// </summary>
public static class MergeEngine { public static int Merge(string[] inputs,string destination){ if(inputs.Length==0) throw new ArgumentException("結合するPDFがありません。"); if(File.Exists(destination)) throw new IOException("同名のPDFが存在します。"); var temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp"; var count=0; try{ using(var output=new PdfSharp.Pdf.PdfDocument()){ foreach(var input in inputs) using(var document=PdfSharp.Pdf.IO.PdfReader.Open(input,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)){ if(document.PageCount==0) throw new IOException("ページのないPDF: "+input); foreach(PdfSharp.Pdf.PdfPage page in document.Pages){output.AddPage(page);count++;} } output.Save(temporary);} using(var verify=PdfSharp.Pdf.IO.PdfReader.Open(temporary,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) if(verify.PageCount!=count) throw new IOException("結合後のページ数が一致しません。"); File.Move(temporary,destination); return count; } finally { if(File.Exists(temporary)) File.Delete(temporary); } } }
/// <summary>
/// Describe lists the first 80 child controls as class#id, adding the text of Static controls, to
/// build readable error messages.
/// </summary>
public static class SaveDialogController {
  /// <summary>
  /// These Win32 imports enumerate a process's windows and a dialog's child controls, and read
  /// their text, class and control IDs.
  /// </summary>
  private delegate bool EnumProc(IntPtr hwnd,IntPtr parameter); [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc,IntPtr parameter); [DllImport("user32.dll")] private static extern bool EnumDesktopWindows(IntPtr desktop,EnumProc proc,IntPtr parameter); [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr hwnd,EnumProc proc,IntPtr parameter); [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd,out uint pid); [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(IntPtr hwnd,StringBuilder text,int max); [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd,StringBuilder text,int max); [DllImport("user32.dll")] private static extern int GetDlgCtrlID(IntPtr hwnd); [DllImport("user32.dll")] private static extern IntPtr GetDlgItem(IntPtr hwnd,int id); [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hwnd); [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr hwnd);
  /// <summary>
  /// Three typed entry points to SendMessageTimeoutW: a string for WM_SETTEXT, a StringBuilder
  /// buffer for WM_GETTEXT, and a raw pointer for other messages. A zero return means failure or
  /// timeout. Flag 0x0002 aborts if the target is hung.
  /// </summary>
  [DllImport("user32.dll",EntryPoint="SendMessageTimeoutW",CharSet=CharSet.Unicode)] private static extern IntPtr SendText(IntPtr hwnd,uint msg,IntPtr wp,string text,uint flags,uint timeout,out IntPtr result);
  [DllImport("user32.dll",EntryPoint="SendMessageTimeoutW",CharSet=CharSet.Unicode)] private static extern IntPtr ReadText(IntPtr hwnd,uint msg,IntPtr wp,StringBuilder text,uint flags,uint timeout,out IntPtr result);
  [DllImport("user32.dll",EntryPoint="SendMessageTimeoutW",CharSet=CharSet.Unicode)] private static extern IntPtr Send(IntPtr hwnd,uint msg,IntPtr wp,IntPtr lp,uint flags,uint timeout,out IntPtr result);
  /// <summary>
  /// Queues the message and returns without waiting for the dialog to handle it.
  /// </summary>
  [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hwnd,uint msg,IntPtr wp,IntPtr lp);
  /// <summary>
  /// Titles longer than 1023 characters are cut off.
  /// </summary>
  public static string Title(IntPtr hwnd){var text=new StringBuilder(1024);GetWindowText(hwnd,text,text.Capacity);return text.ToString();}
  private static string Class(IntPtr hwnd){var text=new StringBuilder(128);GetClassName(hwnd,text,text.Capacity);return text.ToString();}
  /// <summary>
  /// Only top-level windows are enumerated. It uses the session desktop when JwBatchSession.Desktop
  /// is set, otherwise the current desktop, and collects every handle whose owning process id
  /// matches. The callback returns true so that enumeration continues.
  /// </summary>
  public static System.Collections.Generic.List<IntPtr> WindowsForProcess(int process){var result=new System.Collections.Generic.List<IntPtr>();EnumProc collector=(h,p)=>{uint pid;GetWindowThreadProcessId(h,out pid);if((int)pid==process)result.Add(h);return true;};if(JwBatchSession.Desktop!=IntPtr.Zero)EnumDesktopWindows(JwBatchSession.Desktop,collector,IntPtr.Zero);else EnumWindows(collector,IntPtr.Zero); return result;}
  // 保存画面の状態を、推測ではなくWin32の実体で説明する。
  public static string Describe(IntPtr dialog){var value=new StringBuilder("保存画面の構造: ");var count=0;EnumChildWindows(dialog,(h,p)=>{if(count++<80){value.Append(Class(h)+"#"+GetDlgCtrlID(h)+" ");if(Class(h)=="Static"){var text=new StringBuilder(512);IntPtr result;ReadText(h,0x000D,(IntPtr)text.Capacity,text,0x0002,1000,out result);value.Append(text.ToString());}}return true;},IntPtr.Zero);return value.ToString();}
  // SendMessageで入力欄の値を直接設定して読み戻す。
  public static void SetAndVerify(IntPtr edit,string destination){if(edit==IntPtr.Zero||!IsWindowEnabled(edit))throw new SaveDialogNotReadyException("保存ファイル名欄が操作できません。");IntPtr result;if(SendText(edit,0x000C,IntPtr.Zero,destination,0x0002,3000,out result)==IntPtr.Zero||result==IntPtr.Zero)throw new SaveDialogNotReadyException("保存ファイル名の入力に失敗しました。");var actual=new StringBuilder(32768);if(ReadText(edit,0x000D,(IntPtr)actual.Capacity,actual,0x0002,3000,out result)==IntPtr.Zero||!string.Equals(actual.ToString(),destination,StringComparison.Ordinal))throw new SaveDialogNotReadyException("保存ファイル名が指定先と一致しません。");}
  // 保存画面を操作し、読み戻した名前が指定と一致した場合だけ保存する。
  public static void Save(IntPtr dialog,string destination){destination=Path.GetFullPath(destination);if(File.Exists(destination))throw new IOException("保存先に同名のファイルがあります。");IntPtr edit=IntPtr.Zero;
    // ファイル名欄は、#1148のコンボの下にあるEdit#1001。
    EnumChildWindows(dialog,(h,p)=>{if(Class(h)=="Edit"&&GetDlgCtrlID(h)==1001){var parent=GetParent(h);if(GetDlgCtrlID(parent)==1148||GetDlgCtrlID(GetParent(parent))==1148)edit=h;}return true;},IntPtr.Zero);
    // Win32から入力欄を特定できない保存画面は、UIAutomationの操作部に任せる。
    if(edit==IntPtr.Zero){var element=AutomationElement.FromHandle(dialog);var host=element.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.AutomationIdProperty,"FileNameControlHost"));if(host!=null){var found=host.FindFirst(TreeScope.Descendants,new PropertyCondition(AutomationElement.ControlTypeProperty,ControlType.Edit));if(found!=null)edit=new IntPtr(found.Current.NativeWindowHandle);}}
    // Reached when neither the control-ID search nor the UI Automation fallback found the edit.
    // Save has already made the destination a full path and rejected an existing file with a plain
    // IOException, which is not retried.
    if(edit==IntPtr.Zero)throw new SaveDialogNotReadyException("PDF保存画面のファイル名入力欄を取得できませんでした。");
    // The edit must be enabled. WM_SETTEXT is sent with a 3-second timeout, then the text is read
    // back into a 32768-character buffer and must match exactly (ordinal). Each failure throws
    // SaveDialogNotReadyException so the caller can poll again.
    SetAndVerify(edit,destination);
    // Control ID 1 is the default OK button. Posting WM_COMMAND with wParam 1 and the button
    // handle acts like a click and returns at once, so the save finishes later. A failed post is a
    // plain IOException and is not retried.
    var button=GetDlgItem(dialog,1);if(button==IntPtr.Zero||!IsWindowEnabled(button))throw new SaveDialogNotReadyException("PDF保存ボタンが操作できません。");if(!PostMessage(dialog,0x0111,new IntPtr(1),button))throw new IOException("PDF保存を要求できませんでした。");
  }
}
/// <summary>
/// Reports visible windows of target processes, using the same desktop-aware enumeration as the
/// save dialog search.
/// </summary>
public static class JwWindowGuard {
  [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
  public static bool HasVisibleWindow(int pid) { foreach(var window in SaveDialogController.WindowsForProcess(pid)) if(IsWindowVisible(window)) return true; return false; }
  /// <summary>
  /// Each process object is disposed. InvalidOperationException, which Process.Id throws once a
  /// process has exited, is caught so that process is skipped. Windows without a title get a
  /// placeholder label.
  /// </summary>
  public static System.Collections.Generic.List<string> VisibleWindows() { var result=new System.Collections.Generic.List<string>(); foreach(var process in Process.GetProcessesByName("Jw_win")) using(process) { try { foreach(var window in SaveDialogController.WindowsForProcess(process.Id)) if(IsWindowVisible(window)) { var title=SaveDialogController.Title(window); result.Add("PID "+process.Id+": "+(string.IsNullOrWhiteSpace(title)?"（タイトルなし）":title)); } } catch(InvalidOperationException) { } } return result; }
}
/// <summary>
/// Marks transient states that SaveRetryState catches and retries. Other IOExceptions propagate.
/// </summary>
public class SaveDialogNotReadyException : IOException { public SaveDialogNotReadyException(string message): base(message) {} }
// 保存権は処理ごとに一度だけ使い、保存画面の準備だけ短くポーリングする。
public sealed class SaveRetryState {
  /// <summary>
  /// started keeps the elapsed time of the first attempt (-1 until then), so the 30-second window
  /// runs from the first call. last keeps the latest failure text for the timeout message.
  /// </summary>
  private long started=-1; private int attempts; private bool completed; private string last="";
  /// <summary>
  /// The caller passes its elapsed time on each poll. After one success, later calls return true
  /// without running save again. For example, a first call at 1000 ms sets started, and a call at
  /// 31000 ms throws TimeoutException before trying. Only not-ready, UI Automation element and COM
  /// errors return false. Any other exception propagates. attempts counts the calls that ran save.
  /// </summary>
  public bool Attempt(Action save,long elapsedMilliseconds){ if(completed) return true; if(started<0) started=elapsedMilliseconds; if(elapsedMilliseconds-started>=30000) throw new TimeoutException("PDF保存画面の準備を30秒待ちましたが操作できませんでした（試行 "+attempts+"回）。最後の状態: "+last); try{ attempts++; save(); completed=true; return true; } catch(SaveDialogNotReadyException exception){ last=exception.Message; return false; } catch(System.Windows.Automation.ElementNotAvailableException exception){ last="画面切替中: "+exception.Message; return false; } catch(System.Windows.Automation.ElementNotEnabledException exception){ last="入力欄の準備中: "+exception.Message; return false; } catch(COMException exception){ last="画面情報の取得待ち: "+exception.Message; return false; } }
}
public static class OutputNames {
  /// <summary>
  /// A path taken by neither a file nor a folder is returned as a full path. Otherwise a number in
  /// full-width parentheses, counting from 1, is placed before the extension: if "a.pdf" exists,
  /// the result is "a（1）.pdf", then "a（2）.pdf".
  /// </summary>
  public static string Available(string desired){desired=Path.GetFullPath(desired); if(!(File.Exists(desired)||Directory.Exists(desired))) return desired; var folder=Path.GetDirectoryName(desired);var name=Path.GetFileNameWithoutExtension(desired);var extension=Path.GetExtension(desired);for(int number=1;number<int.MaxValue;number++){var candidate=Path.Combine(folder,name+"（"+number+"）"+extension);if(!(File.Exists(candidate)||Directory.Exists(candidate))) return candidate;}throw new IOException("使用できる保存名がありません。");}
}
/// <summary>
/// Dialog that picks a physical printer, a copy count and a driver profile. The profile is rebuilt
/// whenever its printer name differs from the selection.
/// </summary>
internal class PrinterOptions : Form {
  private ComboBox printers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
  private NumericUpDown copies = new NumericUpDown { Minimum=1, Maximum=999, Value=1 };
  private CheckBox review = new CheckBox { Text = "開始時にプリンターのプロパティを確認する", AutoSize=true };
  private DriverProfile profile;
  /// <summary>
  /// The two built-in document-writer printers are left out of the list. An unknown stored printer
  /// falls back to the first entry, and the copy count is clamped to 1–999, so 0 becomes 1. A
  /// profile returned from Properties replaces the old one, clears the review box and sets copies
  /// from the driver, clamped. OK stamps the current copy count on the profile. Errors are shown
  /// and the dialog stays open.
  /// </summary>
  public PrinterOptions(string printer,int count,bool check,DriverProfile current){Text="プリンターの印刷設定";ClientSize=new Size(700,290);Font=new Font("Yu Gothic UI",10F);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;profile=current; var t=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),ColumnCount=2,RowCount=6};t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110F));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100F));for(int i=0;i<6;i++)t.RowStyles.Add(new RowStyle(SizeType.Absolute,40F));Controls.Add(t);t.Controls.Add(new Label{Text="プリンター",AutoSize=true},0,0);t.Controls.Add(printers,1,0);foreach(string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)if(p!="Microsoft Print to PDF"&&p!="Microsoft XPS Document Writer")printers.Items.Add(p); if(printers.Items.Contains(printer))printers.SelectedItem=printer;else if(printers.Items.Count>0)printers.SelectedIndex=0;t.Controls.Add(new Label{Text="部数",AutoSize=true},0,1);copies.Value=Math.Max(1,Math.Min(999,count));t.Controls.Add(copies,1,1); var driver=new Button{Text="プロパティ",Width=150};t.Controls.Add(driver,1,2);driver.Click += (s,e)=>{try{EnsureProfile(); var configured=profile.WithCopies((int)copies.Value).Properties(this); if(configured!=null){profile=configured;review.Checked=false;copies.Value=Math.Max(1,Math.Min(999,(int)profile.Settings().Copies));}}catch(Exception ex){MessageBox.Show(this,ex.Message);}};review.Checked=check; t.Controls.Add(review,0,3);t.SetColumnSpan(review,2); t.Controls.Add(new Label{Text="プロパティで確定した全設定を、一覧のすべての出力に適用します。",AutoSize=true},0,4);t.SetColumnSpan(t.GetControlFromPosition(0,4),2); var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft};t.Controls.Add(buttons,0,5);t.SetColumnSpan(buttons,2);var ok=new Button{Text="OK",Width=100};var cancel=new Button{Text="キャンセル",DialogResult=DialogResult.Cancel,Width=100};buttons.Controls.Add(ok);buttons.Controls.Add(cancel);ok.Click+=(s,e)=>{try{EnsureProfile();profile=profile.WithCopies((int)copies.Value);DialogResult=DialogResult.OK;Close();}catch(Exception ex){MessageBox.Show(this,ex.Message);}};AcceptButton=ok;CancelButton=cancel;}
  /// <summary>
  /// Throws when no printer is selected. An existing profile is kept only if it belongs to the
  /// selected printer; otherwise a default one is built with the current copy count.
  /// </summary>
  private void EnsureProfile(){ if(printers.SelectedIndex<0) throw new IOException("プリンターを選択してください。"); if(profile==null||profile.PrinterName!=printers.Text) profile=DriverProfile.Default(printers.Text,(int)copies.Value); }
  /// <summary>
  /// Profile stays as passed in unless Properties or OK replaced it.
  /// </summary>
  public string PrinterName{get{return printers.Text;}}public int Copies{get{return (int)copies.Value;}}public bool Review{get{return review.Checked;}} public DriverProfile Profile{get{return profile;}}
}
