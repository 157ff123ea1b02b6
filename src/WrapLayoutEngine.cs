using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

/// <summary>
/// WrapPanel's layout: the visible children left to right, a new row when the next child's
/// minimum width no longer fits (a lone over-wide child keeps its row), rows as tall as their
/// tallest child; the same rows WrapPanel.GetPreferredSize counts.
/// </summary>
public sealed class WrapLayoutEngine : LayoutEngine
{
  public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
  {
    Control parent = (Control)container;
    Rectangle area = parent.DisplayRectangle;
    int remaining = area.Width;
    int x = area.X;
    int top = area.Y;
    int bottom = area.Y;
    bool rowEmpty = true;

    foreach (Control control in parent.Controls)
    {
      if (!control.Visible)
      {
        continue;
      }
      remaining -= control.MinimumSize.Width;
      if (remaining < 0 && !rowEmpty)
      {
        top = bottom;
        x = area.X;
        remaining = area.Width - control.MinimumSize.Width;
      }
      control.Location = new Point(x, top);
      x += control.Width;
      bottom = Math.Max(bottom, top + control.Height);
      rowEmpty = false;
    }
    return parent.AutoSize;
  }
}
