/*
 * A text box that shows a cue string, in its own color, while it is unfocused and holds no user
 * text. The user's real text lives in userText, while Text may hold the cue instead, so code
 * should read userText rather than Text. Every assignment to Text made by the control is wrapped
 * in suppressTextChanged, so OnTextChanged does not copy the cue into userText. OnEnter puts the
 * user text back, subscribes to the parent form's events and shows the cue as a tooltip below the
 * box. OnLeave puts the cue back and unsubscribes.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class CueTextBox : TextBox {
    private ToolTip toolTip;
    private Form parentForm;
    /// <summary>
    /// Set from ResizeBegin until ResizeEnd, so the Move events fired while the form is dragged do
    /// not keep showing the tooltip again.
    /// </summary>
    private bool suppressShowToolTip;
    /// <summary>
    /// The last window state seen, so Resize acts only when the state changes (for example Normal
    /// to Maximized), not on every size change.
    /// </summary>
    private FormWindowState parentFormWindowState;
    private int leftMargin;
    private int rightMargin;
    private string userText;
    private Color userTextColor;
    private string cueText;
    private Color cueColor;
    /// <summary>
    /// While true, OnTextChanged neither overwrites userText nor raises the base TextChanged event.
    /// </summary>
    private bool suppressTextChanged;
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    public static extern int SendMessage(IntPtr hWnd, uint msg, Int32 wParam, Int32 lParam);
    public CueTextBox() {
        SetStyle(ControlStyles.ContainerControl, true);
        cueText = String.Empty;
        cueColor = SystemColors.GrayText;
        userText = Text;
        userTextColor = ForeColor;
        toolTip = new ToolTip();
    }
    public void NoOpHandler(object sender, EventArgs e) {
    }
    /// <summary>
    /// Subscribes at most once, since a non-null parentForm means the events are already attached.
    /// If FindForm finds no form, nothing is attached and the next Enter tries again.
    /// </summary>
    private void AttachParentForm() {
        if (parentForm == null) {
            parentForm = FindForm();
            if (parentForm != null) {
                parentFormWindowState = parentForm.WindowState;
                parentForm.Deactivate += new EventHandler(ParentForm_Deactivate);
                parentForm.Activated += new EventHandler(ParentForm_Activated);
                parentForm.Move += new EventHandler(ParentForm_Move);
                parentForm.ResizeEnd += new EventHandler(ParentForm_ResizeEnd);
                parentForm.ResizeBegin += new EventHandler(ParentForm_ResizeBegin);
                parentForm.Resize += new EventHandler(ParentForm_Resize);
            }
        }
    }
    /// <summary>
    /// Removing handlers with new delegate instances works because delegates compare equal by
    /// target and method.
    /// </summary>
    private void DetachParentForm() {
        if (parentForm != null) {
            parentForm.Deactivate -= new EventHandler(ParentForm_Deactivate);
            parentForm.Activated -= new EventHandler(ParentForm_Activated);
            parentForm.Move -= new EventHandler(ParentForm_Move);
            parentForm.ResizeEnd -= new EventHandler(ParentForm_ResizeEnd);
            parentForm.ResizeBegin -= new EventHandler(ParentForm_ResizeBegin);
            parentForm.Resize -= new EventHandler(ParentForm_Resize);
            parentForm = null;
        }
    }
    private void ParentForm_Activated(object sender, EventArgs e) {
        RefreshToolTip();
    }
    private void ParentForm_Deactivate(object sender, EventArgs e) {
        HideToolTip();
    }
    private void ParentForm_ResizeBegin(object sender, EventArgs e) {
        HideToolTip();
        suppressShowToolTip = true;
    }
    private void ParentForm_ResizeEnd(object sender, EventArgs e) {
        if (suppressShowToolTip) {
            RefreshToolTip();
            suppressShowToolTip = false;
        }
    }
    private void ParentForm_Resize(object sender, EventArgs e) {
        if (parentFormWindowState != parentForm.WindowState) {
            parentFormWindowState = parentForm.WindowState;
            // No tooltip while minimized. Going from Minimized back to Normal counts as a state
            // change, so the tooltip is refreshed then.
            if (parentFormWindowState != FormWindowState.Minimized) {
                RefreshToolTip();
            }
        }
    }
    private void RefreshToolTip() {
        if (Focused) {
            // The cue tooltip shows when there is no user text, or when all of it is selected. For
            // example, after Ctrl+A on "abc", SelectionStart is 0 and SelectionLength is 3.
            if (String.IsNullOrEmpty(GetUserText()) || (SelectionStart == 0 && SelectionLength == GetUserText().Length)) {
                ShowToolTip();
            }
        }
    }
    private void ParentForm_Move(object sender, EventArgs e) {
        if (!suppressShowToolTip) {
            RefreshToolTip();
        }
    }
    protected override void OnHandleCreated(EventArgs e) {
        // If the handle is created while focused, Text is left alone because it already holds the
        // user text.
        if (!Focused) {
            suppressTextChanged = true;
            if (String.IsNullOrEmpty(userText)) {
                Text = GetCueText();
                ForeColor = GetCueColor();
            } else {
                Text = userText;
                ForeColor = userTextColor;
            }
            suppressTextChanged = false;
        }
        base.OnHandleCreated(e);
    }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Ctrl+A is handled here, and SuppressKeyPress stops the key from going on as a KeyPress.
        if (!e.Handled && e.KeyCode == Keys.A && e.Modifiers == Keys.Control) {
            SelectAll();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }
    protected override void OnClick(EventArgs e) {
        ShowToolTip();
        base.OnClick(e);
    }
    public int GetLeftMargin() {
        return leftMargin;
    }
    public void SetLeftMargin(int value) {
        leftMargin = value;
        SetMargins(leftMargin, rightMargin);
    }
    public int GetRightMargin() {
        return rightMargin;
    }
    public void SetRightMargin(int value) {
        rightMargin = value;
        SetMargins(leftMargin, rightMargin);
    }
    private void SetMargins(int left, int right) {
        // lParam packs the right margin into the high 16 bits and the left margin into the low 16
        // bits. Left 4 and right 2 give 2*65536+4 = 131076.
        SendMessage(Handle, 0x00D3, 3, (right * 65536) + left);
    }
    public string GetCueText() {
        return cueText;
    }
    public void SetCueText(string value) {
        cueText = value;
        // When no user text is held, the new cue is shown at once without being taken as user
        // input.
        if (String.IsNullOrEmpty(userText)) {
            suppressTextChanged = true;
            Text = value;
            suppressTextChanged = false;
        }
        // Clears the old hover tip first, so an empty cue leaves no tooltip at all.
        toolTip.RemoveAll();
        if (!String.IsNullOrEmpty(value)) {
            toolTip.SetToolTip(this, value);
        }
    }
    public Color GetCueColor() {
        return cueColor;
    }
    public void SetCueColor(Color value) {
        cueColor = value;
        // The new color is applied now only if the cue is what is being displayed.
        if (!Focused && String.IsNullOrEmpty(userText)) {
            ForeColor = value;
        }
    }
    public string GetUserText() {
        return userText;
    }
    public void SetUserText(string value) {
        userText = value;
        suppressTextChanged = true;
        if (Focused) {
            Text = value;
        } else if (String.IsNullOrEmpty(value)) {
            Text = GetCueText();
            ForeColor = GetCueColor();
        } else {
            Text = value;
            ForeColor = userTextColor;
        }
        suppressTextChanged = false;
    }
    public Color GetUserTextColor() {
        return userTextColor;
    }
    public void SetUserTextColor(Color value) {
        userTextColor = value;
        // While focused, the user text is shown even if it is empty, so the user color applies.
        if (Focused || !String.IsNullOrEmpty(userText)) {
            ForeColor = value;
        }
    }
    protected override void OnTextChanged(EventArgs e) {
        // This is an edit not made by the control itself. Text is the user's input, and if the box
        // is unfocused, the cue or user text is shown again in the matching color.
        if (!suppressTextChanged) {
            userText = Text;
            if (!Focused) {
                suppressTextChanged = true;
                if (String.IsNullOrEmpty(userText)) {
                    Text = GetCueText();
                    ForeColor = GetCueColor();
                } else {
                    Text = userText;
                    ForeColor = userTextColor;
                }
                suppressTextChanged = false;
            }
            base.OnTextChanged(e);
        }
        // Runs for suppressed changes too, so the tooltip follows every change to Text.
        if (Focused && String.IsNullOrEmpty(GetUserText())) {
            ShowToolTip();
        } else {
            HideToolTip();
        }
    }
    protected override void OnEnter(EventArgs e) {
        suppressTextChanged = true;
        // Swaps the cue out for the user text before the user can type, under suppression so the
        // cue is not lost into userText.
        Text = userText;
        suppressTextChanged = false;
        AttachParentForm();
        ShowToolTip();
        ForeColor = userTextColor;
        base.OnEnter(e);
    }
    protected override void OnLeave(EventArgs e) {
        suppressTextChanged = true;
        if (String.IsNullOrEmpty(userText)) {
            Text = GetCueText();
            ForeColor = GetCueColor();
        } else {
            Text = userText;
            ForeColor = userTextColor;
        }
        HideToolTip();
        // Unsubscribes so that parent form events stop showing the tooltip once focus is gone.
        DetachParentForm();
        suppressTextChanged = false;
        base.OnLeave(e);
    }
    private void ShowToolTip() {
        // Placed at (0, Height), which is just below the box's bottom-left corner.
        toolTip.Show(cueText, this, new Point(0, Height));
    }
    private void HideToolTip() {
        toolTip.Hide(this);
    }
}
