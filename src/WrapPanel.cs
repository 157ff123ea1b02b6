/*
 * A Panel laid out by WrapLayoutEngine, which estimates its preferred size by packing visible
 * children into rows. GetPreferredSize takes a missing width or height from the panel's own size
 * when docking stretches it that way. It splits controls into rows by MinimumSize width, then
 * stacks the rows using the controls' actual heights.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using System.Drawing;

public sealed class WrapPanel : Panel
{
  public WrapPanel()
  {
  }

  public override LayoutEngine LayoutEngine
  {
    // A new engine is created on every read.
    get { return new WrapLayoutEngine(); }
  }

  // This helps resizing of items.

  public override Size GetPreferredSize(Size proposedSize)
  {
    List<Control> controls = GetVisibleControls();

    if (controls.Count > 0)
    {
      // A zero dimension is taken from the panel's current size only along an axis its Dock
      // setting stretches.
      if (proposedSize.Width == 0)
      {
        if (this.Dock == DockStyle.Top ||
          this.Dock == DockStyle.Bottom ||
          this.Dock == DockStyle.Fill)
        {
          proposedSize.Width = this.Width;
        }
      }

      if (proposedSize.Height == 0)
      {
        if (this.Dock == DockStyle.Left ||
          this.Dock == DockStyle.Right ||
          this.Dock == DockStyle.Fill)
        {
          proposedSize.Height = this.Height;
        }
      }

      // Width 1 lets the row math run when no width is known.
      if (proposedSize.Width == 0)
      {
        proposedSize.Width = 1;
      }

      int remaining = proposedSize.Width;
      List<int> rowCounts = new List<int>();
      rowCounts.Add(0);

      foreach (Control control in controls)
      {
        Size minimum = control.MinimumSize;
        remaining -= minimum.Width;
        // A control that overruns the row starts a new one, unless the row is still empty. For
        // example, width 100 with minimum widths 60 and 60 gives rows [1, 1], and remaining ends
        // at 40.
        if (remaining < 0 && rowCounts[rowCounts.Count - 1] > 0)
        {
          rowCounts.Add(1);
          remaining = proposedSize.Width - minimum.Width;
        }
        else
        {
          rowCounts[rowCounts.Count - 1]++;
        }
      }

      int top = 0;
      int bottom = 0;

      IEnumerator<Control> enumerator = controls.GetEnumerator();
      foreach (int count in rowCounts)
      {
        for (int i = 0; i < count; ++i)
        {
          // The enumerator walks the controls in the same order as the row pass, so each count
          // takes the right controls.
          enumerator.MoveNext();

          Control control = enumerator.Current;

          // A row is as tall as its tallest control's Height, and the next row starts at that
          // bottom.
          bottom = Math.Max(bottom, top + control.Height);
        }
        top = bottom;
      }

      // One row reports only the width it used: minimum widths 30 and 30 in width 100 give 60. Two
      // or more rows report the full proposed width.
      if (rowCounts.Count == 1)
      {
        return new Size(proposedSize.Width - remaining, bottom);
      }
      else // Count >= 2
      {
        return new Size(proposedSize.Width, bottom);
      }
    }
    return Size.Empty;
  }

  private List<Control> GetVisibleControls() // Disable GS146
  {
    List<Control> controls = new List<Control>(this.Controls.Count);
    foreach (Control control in this.Controls)
    {
      if (control.Visible)
      {
        controls.Add(control);
      }
    }
    return controls;
  }
}
