/*
 * Draws an etched vertical line centred in a transparent, double-buffered control that repaints on
 * resize.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public sealed class VerticalSeparator : Control
{
	public VerticalSeparator()
	{
		SetStyle(ControlStyles.SupportsTransparentBackColor, true);
		BackColor = Color.Transparent;
		DoubleBuffered = true;
		TabStop = true;
		ResizeRedraw = true;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics graphics = e.Graphics;
		Int32 middle = Width / 2;
		// For Width 10, the dark line is at x 5 and the white one at x 6.
		graphics.DrawLine(Pens.DarkGray, middle, Padding.Top, middle, Height - Padding.Bottom - 1);
		graphics.DrawLine(Pens.White, middle + 1, Padding.Top, middle + 1, Height - Padding.Bottom - 1);
	}
}
