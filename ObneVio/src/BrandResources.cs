using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace ObneVio {
 /// <summary>
 /// The brand font (Segoe UI, as in the setup and the uninstaller, or the system's sans-serif face
 /// where it is not installed) and the logo. The brand art is not part of this project: the logo is
 /// a plain drawn mark in the brand colours.
 /// </summary>
 internal static class BrandResources {
  private static FontFamily family;
  private static Image logo;

  public static void Initialize() {
   if (family != null) return;
   using (InstalledFontCollection installed = new InstalledFontCollection())
    family = installed.Families.FirstOrDefault(f => f.Name == "Segoe UI") ?? FontFamily.GenericSansSerif;
  }

  public static Font Font(float size) { return Font(size, FontStyle.Regular); }

  public static Font Font(float size, FontStyle style) {
   Initialize();
   return new Font(family, size, style);
  }

  public static Image Logo {
   get {
    if (logo != null) return logo;
    Bitmap mark = new Bitmap(96, 96);
    using (Graphics g = Graphics.FromImage(mark))
    using (SolidBrush purple = new SolidBrush(Color.FromArgb(53, 52, 111)))
    using (Pen pink = new Pen(Color.FromArgb(242, 154, 178), 8)) {
     g.SmoothingMode = SmoothingMode.AntiAlias;
     g.FillEllipse(purple, 4, 4, 88, 88);
     g.DrawEllipse(pink, 28, 28, 40, 40);
    }
    return logo = mark;
   }
  }
 }
}
