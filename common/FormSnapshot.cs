using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Mono's Control.DrawToBitmap paints only the control itself and none of the controls inside it,
/// which the .NET Framework paints as well. The snapshot switches call this right after
/// DrawToBitmap, so under Mono their pictures show the whole window too.
/// </summary>
internal static class FormSnapshot
{
    public static void DrawChildren(Control parent, Bitmap bitmap)
    {
        if (Type.GetType("Mono.Runtime") != null) DrawChildren(parent, bitmap, Point.Empty);
    }

    private static void DrawChildren(Control parent, Bitmap bitmap, Point origin)
    {
        // The first control in the collection is the front one, so it is drawn last.
        for (int i = parent.Controls.Count - 1; i >= 0; i--)
        {
            Control child = parent.Controls[i];
            if (!child.Visible) continue;
            Point at = new Point(origin.X + child.Left, origin.Y + child.Top);
            child.DrawToBitmap(bitmap, new Rectangle(at, child.Size));
            DrawChildren(child, bitmap, at);
        }
    }
}
