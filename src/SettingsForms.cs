/*
 * Defines two modal forms. ReviewWaitForm stays up while the user checks the external print
 * dialog, and it turns any attempt to close it into cancellation until Complete is set. PdfOptions
 * collects separate or combined PDF output, whether to review properties at start, and a
 * DriverProfile chosen through the driver's property sheet.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

internal class ReviewWaitForm : Form {
  /// <summary>
  /// The owner sets this before closing the form. While it is false, FormClosing cancels the close
  /// and signals cancellation instead.
  /// </summary>
  public bool Complete;
  public ReviewWaitForm(CancellationTokenSource cancellation) {
    Text = "Jw_cadの出力設定を確認中"; ClientSize = new Size(620, 170); Font = new Font("Yu Gothic UI", 10);
    FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
    Label label = new Label() { Text="Jw_cadの設定画面で用紙・向き等を確認し、OKを押してください。\r\n設定確認中の時間制限はありません。\r\n設定画面のキャンセルで終了しない場合は、下の中止を押してください。", Dock=DockStyle.Fill, Padding=new Padding(16) };
    Button cancel = new Button() { Text="この処理を中止", Dock=DockStyle.Bottom, Height=36 };
    // The button is disabled after the first click. The label states that jobs already printed are
    // not withdrawn.
    cancel.Click += delegate { cancellation.Cancel(); cancel.Enabled=false; label.Text="中止を待っています。印刷済みのジョブは取り消しません。"; };
    Controls.Add(label); Controls.Add(cancel);
    FormClosing += delegate(object s, FormClosingEventArgs e) { if (!Complete) { e.Cancel=true; cancellation.Cancel(); } };
  }
}
internal class PdfOptions : Form {
  private DriverProfile profile;
  public bool Combine { get { return combined.Checked; } }
  public bool Review { get { return review.Checked; } }
  public DriverProfile Profile { get { return profile; } }
  private RadioButton individual = new RadioButton() { Text="ファイルごとにPDFを保存", AutoSize=true }, combined = new RadioButton() { Text="すべてを1つのPDFに結合（一覧順）", AutoSize=true };
  private CheckBox review = new CheckBox() { Text="開始時にPDFのプロパティを確認する", AutoSize=true };
  public PdfOptions(bool combine,bool check,DriverProfile current) {
    profile = current;
    Text="PDFの出力設定"; ClientSize=new Size(650,300); Font=new Font("Yu Gothic UI",10);
    FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; StartPosition=FormStartPosition.CenterParent;
    FlowLayoutPanel panel=new FlowLayoutPanel() { Dock=DockStyle.Fill, Padding=new Padding(16), FlowDirection=FlowDirection.TopDown, WrapContents=false }; Controls.Add(panel);
    // The two radio buttons start from the combine argument, so exactly one of them is checked.
    panel.Controls.Add(new Label() { Text="出力先：Microsoft Print to PDF", AutoSize=true }); panel.Controls.Add(individual); panel.Controls.Add(combined); individual.Checked=!combine; combined.Checked=combine;
    Button prop=new Button() { Text="プロパティ", Width=150, Height=32 }; panel.Controls.Add(prop);
    // A default profile for the PDF driver with argument 1 is created if none exists. A non-null
    // result from Properties replaces the profile and clears the review box, while null leaves
    // both unchanged. Errors are shown in a message box rather than thrown.
    prop.Click+=delegate { try { if (profile==null) profile=DriverProfile.Default("Microsoft Print to PDF",1); DriverProfile selected = profile.Properties(this); if (selected!=null) { profile=selected; review.Checked=false; } } catch(Exception ex) { MessageBox.Show(this, ex.Message); } };
    review.Checked=check;
    panel.Controls.Add(review); panel.Controls.Add(new Label() { Text="確定した全プロパティを共通に使用します。保存先は実行前に指定します。", AutoSize=true, Margin=new Padding(3,10,3,10) });
    FlowLayoutPanel buttons=new FlowLayoutPanel() { AutoSize=true }; Button ok=new Button() { Text="OK", Width=110 }, cancel=new Button() { Text="キャンセル", DialogResult=DialogResult.Cancel, Width=110 };
    // After OK, Profile is never null. If creating the default profile throws, the form stays open
    // and shows the message.
    ok.Click+=delegate { try { if (profile==null) profile=DriverProfile.Default("Microsoft Print to PDF",1); DialogResult=DialogResult.OK; Close(); } catch(Exception ex) { MessageBox.Show(this, ex.Message); } };
    buttons.Controls.Add(ok); buttons.Controls.Add(cancel); panel.Controls.Add(buttons); AcceptButton=ok; CancelButton=cancel;
  }
}
