/*
 * Builds a fixed-size modal dialog with a label, a text box and two rounded buttons, shows it
 * centred on its owner, and gives back the typed text only when it closes through OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObneVio {
 /// <summary>A small modal text prompt.</summary>
 internal static class PromptDialog {
  /// <summary>Returns the text on OK and null on cancel; secret hides what is typed.</summary>
  public static string Show(IWin32Window owner, string prompt, string initial, bool secret) {
   using (Form form = new Form { Text = "GalsaNix", Width = 440, Height = 175, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = Color.FromArgb(248, 245, 247), Font = BrandResources.Font(9F) }) {
    Label label = new Label { Text = prompt, Left = 16, Top = 14, Width = 395, Height = 22, ForeColor = Color.FromArgb(28, 27, 70) };
    TextBox box = new TextBox { Text = initial ?? "", Left = 16, Top = 40, Width = 395, UseSystemPasswordChar = secret };
    Button ok = new RoundedButton { Text = "Во ред", Left = 226, Top = 84, Width = 90, Height = 32, DialogResult = DialogResult.OK, BackColor = Color.FromArgb(53, 52, 111), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
    Button cancel = new RoundedButton { Text = "Откажи", Left = 321, Top = 84, Width = 90, Height = 32, DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(248, 245, 247), ForeColor = Color.FromArgb(53, 52, 111), FlatStyle = FlatStyle.Flat };
    form.Controls.AddRange(new Control[] { label, box, ok, cancel });
    // Enter then acts as OK and Escape as Cancel. Closing from the title bar also gives Cancel, so
    // each way out other than OK yields null.
    form.AcceptButton = ok; form.CancelButton = cancel;
    // The text box is read after ShowDialog returns but before the using block disposes the form,
    // so the typed text is still there.
    return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
   }
  }
 }
}
