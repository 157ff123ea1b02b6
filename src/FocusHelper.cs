/*
 * Reports whether a control, or any control nested anywhere below it, has input focus, checking
 * the control itself first and then each child depth-first.
 */
using System.Windows.Forms;

public static class FocusHelper
{
    public static bool HasFocusWithin(Control control)
    {
        if (control.Focused)
        {
            return true;
        }
        for (int i = 0; i < control.Controls.Count; i++)
        {
            if (HasFocusWithin(control.Controls[i]))
            {
                return true;
            }
        }
        return false;
    }
}
