using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ObneVio {
 /// <summary>A button whose corners are cut round to its region whenever its size changes.</summary>
 internal class RoundedButton : Button {
  protected override void OnSizeChanged(EventArgs e) {
   base.OnSizeChanged(e);
   int d = Math.Max(2, Math.Min(16, Height - 1));
   using (GraphicsPath path = new GraphicsPath()) {
    path.AddArc(0, 0, d, d, 180, 90);
    path.AddArc(Width - d - 1, 0, d, d, 270, 90);
    path.AddArc(Width - d - 1, Height - d - 1, d, d, 0, 90);
    path.AddArc(0, Height - d - 1, d, d, 90, 90);
    path.CloseFigure();
    Region = new Region(path);
   }
  }
 }
}
