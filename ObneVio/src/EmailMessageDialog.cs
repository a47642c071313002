/*
 * A modal dialog for editing the e-mail invitation template: the subject, the body, the survey
 * link and the two flags. The constructor fills the controls from the caller's current values, and
 * the read-only properties return whatever the controls hold at the moment they are read. The
 * caller reads them only after ShowDialog returns OK, so Cancel leaves its values unchanged. No
 * placeholder is replaced here: the label only lists them, and MainForm.Send substitutes them per
 * recipient.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObneVio {
 /// <summary>
 /// Where the invitation e-mail is written, with the placeholders {настан}, {име_презиме} and
 /// {линк}. On OK the caller reads back the subject, body, link and the two flags: Html sends the
 /// body as HTML, IncludeLink puts the survey link in place of {линк} (empty text otherwise).
 /// </summary>
 internal sealed class EmailMessageDialog : Form {
  private readonly TextBox subjectBox = new TextBox(), bodyBox = new TextBox(), linkBox = new TextBox();
  private readonly CheckBox htmlBox = new CheckBox(), linkCheck = new CheckBox();

  public string Subject { get { return subjectBox.Text; } }
  public string Body { get { return bodyBox.Text; } }
  /// <summary>
  /// Only the link is trimmed; subject and body come back exactly as typed, including leading or
  /// trailing blank lines.
  /// </summary>
  public string Link { get { return linkBox.Text.Trim(); } }
  public bool Html { get { return htmlBox.Checked; } }
  public bool IncludeLink { get { return linkCheck.Checked; } }

  public EmailMessageDialog(string subject, string body, bool html, string link, bool includeLink) {
   Text = "E-mail порака";
   // A fixed, non-resizable dialog, so the absolute pixel bounds below stay in place.
   Width = 720; Height = 560; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
   MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(248, 245, 247); ForeColor = Color.FromArgb(23, 22, 41); Font = BrandResources.Font(9F);
   Label title = new Label { Text = "Текст на поканата", Left = 20, Top = 16, Width = 660, Height = 30, Font = BrandResources.Font(15F, FontStyle.Bold), ForeColor = Color.FromArgb(53, 52, 111) };
   Label subjectLabel = new Label { Text = "Наслов:", Left = 20, Top = 56, Width = 300, Height = 20, Font = BrandResources.Font(9F, FontStyle.Bold) };
   // A null argument becomes empty text, so each box always starts with a string.
   subjectBox.SetBounds(20, 78, 665, 26); subjectBox.Text = subject ?? "";
   Label bodyLabel = new Label { Text = "Порака:", Left = 20, Top = 112, Width = 300, Height = 20, Font = BrandResources.Font(9F, FontStyle.Bold) };
   // A multiline box with a vertical scroll bar, since the body usually spans several lines.
   bodyBox.SetBounds(20, 134, 665, 220); bodyBox.Multiline = true; bodyBox.ScrollBars = ScrollBars.Vertical; bodyBox.Text = body ?? "";
   Label fields = new Label { Text = "Полиња: {настан}, {име_презиме}, {линк}", Left = 20, Top = 360, Width = 665, Height = 20, ForeColor = Color.FromArgb(82, 79, 105) };
   Label linkLabel = new Label { Text = "Линк до анкетата:", Left = 20, Top = 388, Width = 300, Height = 20, Font = BrandResources.Font(9F, FontStyle.Bold) };
   linkBox.SetBounds(20, 410, 665, 26); linkBox.Text = link ?? "";
   // Both check boxes start from the caller's flags, so reopening the dialog shows the current
   // choices.
   linkCheck.Text = "Вметни го линкот на местото на {линк}"; linkCheck.SetBounds(20, 442, 330, 24); linkCheck.Checked = includeLink;
   htmlBox.Text = "Испрати како HTML"; htmlBox.SetBounds(360, 442, 250, 24); htmlBox.Checked = html;
   // DialogResult on each button closes the form with that result without a click handler, which
   // is what the caller checks.
   Button ok = new RoundedButton { Text = "Зачувај", Left = 495, Top = 476, Width = 90, Height = 34, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(53, 52, 111), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
   Button cancel = new RoundedButton { Text = "Откажи", Left = 595, Top = 476, Width = 90, Height = 34, DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(248, 245, 247), ForeColor = Color.FromArgb(53, 52, 111), FlatStyle = FlatStyle.Flat };
   Controls.AddRange(new Control[] { title, subjectLabel, subjectBox, bodyLabel, bodyBox, fields, linkLabel, linkBox, linkCheck, htmlBox, ok, cancel });
   // Enter and Escape trigger Save and Cancel the same way the buttons do.
   AcceptButton = ok; CancelButton = cancel;
  }
 }
}
