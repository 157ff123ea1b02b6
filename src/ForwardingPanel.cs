/*
 * Relays mouse and click events raised on the panel's child controls to the panel itself, so
 * handlers attached to the panel also fire when the pointer is over a child. Three per-control
 * flags decide which event groups are relayed, and each defaults to true. OnControlAdded and
 * OnControlRemoved hook and unhook children by reading those flags. The SetForward methods hook or
 * unhook a control as soon as its flag changes. Every relay handler just re-raises the matching
 * panel event with the child's event arguments.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Panel which has IExtenderProvider to forward some events
/// </summary>
[System.ComponentModel.ProvideProperty("ForwardClickEvents", typeof(Control))]
[System.ComponentModel.ProvideProperty("ForwardMouseMoveEvents", typeof(Control))]
[System.ComponentModel.ProvideProperty("ForwardMouseClickEvents", typeof(Control))]
public class ForwardingPanel : Panel, System.ComponentModel.IExtenderProvider
{
    /// <summary>
    /// Default constructor
    /// </summary>
    public ForwardingPanel()
        : base()
    {
        // Double buffering reduces flicker when the panel repaints; the Selectable style lets the
        // panel itself take focus.
        this.DoubleBuffered = true;
        this.SetStyle(ControlStyles.Selectable, true);
    }

    /// <summary>
    /// Per-control flag for the enter, leave, move and hover group. A control with no entry counts
    /// as true, so only values set explicitly are stored.
    /// </summary>
    Dictionary<Control, bool> mMouseEventList = new Dictionary<Control, bool>();
    /// <summary>
    /// Control ForwardMouseMoveEvents
    /// </summary>
    public void SetForwardMouseMoveEvents(Control e, bool value)
    {
        // The old value is read before storing, so handlers are attached or detached only on a
        // real change, and setting the same value twice does not subscribe twice. Example: a child
        // added with the default true is already hooked, so SetForwardMouseMoveEvents(child,
        // false) sees true != false and unhooks the four handlers.
        bool old = ForwardMouseMoveEvents(e);
        mMouseEventList[e] = value;
        if (old != value)
        {
            if (value)
            {
                e.MouseEnter += new EventHandler(e_MouseMoveEnter);
                e.MouseLeave += new EventHandler(e_MouseMoveLeave);
                e.MouseMove += new MouseEventHandler(c_MouseMove);
                e.MouseHover += new EventHandler(e_MouseMoveHover);
            }
            else
            {
                // Removing a new delegate for the same method and target detaches the one added
                // earlier, since delegates compare equal by target and method.
                e.MouseEnter -= new EventHandler(e_MouseMoveEnter);
                e.MouseLeave -= new EventHandler(e_MouseMoveLeave);
                e.MouseMove -= new MouseEventHandler(c_MouseMove);
                e.MouseHover -= new EventHandler(e_MouseMoveHover);
            }
        }
    }
    /// <summary>
    /// Same scheme as the move flags, here for click, double click, down and up with mouse
    /// arguments.
    /// </summary>
    Dictionary<Control, bool> mMouseClickEvent = new Dictionary<Control, bool>();
    /// <summary>
    /// Control ForwardMouseClickEvents
    /// </summary>
    public void SetForwardMouseClickEvents(Control e, bool value)
    {
        bool old = ForwardMouseClickEvents(e);
        mMouseClickEvent[e] = value;
        if (old != value)
        {
            if (value)
            {
                e.MouseClick += new MouseEventHandler(ctrl_MouseClick);
                e.MouseDoubleClick += new MouseEventHandler(ctrl_MouseDoubleClick);
                e.MouseDown += new MouseEventHandler(ctrl_MouseDown);
                e.MouseUp += new MouseEventHandler(ctrl_MouseUp);

            }
            else
            {
                e.MouseClick -= new MouseEventHandler(ctrl_MouseClick);
                e.MouseDoubleClick -= new MouseEventHandler(ctrl_MouseDoubleClick);
                e.MouseDown -= new MouseEventHandler(ctrl_MouseDown);
                e.MouseUp -= new MouseEventHandler(ctrl_MouseUp);
            }
        }
    }
    /// <summary>
    /// Flag for the plain Click and DoubleClick events, which carry no mouse position.
    /// </summary>
    Dictionary<Control, bool> mClickEvent = new Dictionary<Control, bool>();
    /// <summary>
    /// Control ForwardClickEvents
    /// </summary>
    public void SetForwardClickEvents(Control e, bool value)
    {
        bool old = ForwardClickEvents(e);
        mClickEvent[e] = value;
        if (old != value)
        {
            if (value)
            {
                e.Click += new EventHandler(ctrl_Click);
                e.DoubleClick += new EventHandler(PanelEx_DoubleClick);
            }
            else
            {
                e.Click -= new EventHandler(ctrl_Click);
                e.DoubleClick -= new EventHandler(PanelEx_DoubleClick);
            }
        }
    }
    /// <summary>
    /// Gets forward mouse events
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    public bool ForwardMouseMoveEvents(Control e)
    {
        // A missing entry yields true, matching the DefaultValue attribute, so every child is
        // forwarded unless a setter turned it off.
        bool result;
        if (!mMouseEventList.TryGetValue(e, out result))
            result = true;

        return result;
    }
    /// <summary>
    /// Gets forward mouse click events
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    public bool ForwardMouseClickEvents(Control e)
    {
        bool result;
        if (!mMouseClickEvent.TryGetValue(e, out result))
            result = true;
        return result;
    }
    /// <summary>
    /// Gets forward click events
    /// </summary>
    [System.ComponentModel.DefaultValue(true)]
    public bool ForwardClickEvents(Control e)
    {
        bool result;
        if (!mClickEvent.TryGetValue(e, out result))
            result = true;

        return result;
    }
    /// <summary>
    /// Relay handlers: each raises the panel's own event with the child's arguments unchanged. The
    /// sender is dropped, and MouseEventArgs positions stay relative to the child, not the panel.
    /// </summary>
    void ctrl_Click(object sender, EventArgs e)
    {
        OnClick(e);
    }
    void e_MouseMoveLeave(object sender, EventArgs e)
    {
        OnMouseLeave(e);
    }
    void e_MouseMoveEnter(object sender, EventArgs e)
    {
        OnMouseEnter(e);
    }
    void e_MouseMoveHover(object sender, EventArgs e)
    {
        OnMouseHover(e);
    }
    void c_MouseMove(object sender, MouseEventArgs e)
    {
        OnMouseMove(e);
    }
    void ctrl_MouseUp(object sender, MouseEventArgs e)
    {
        OnMouseUp(e);
    }
    void ctrl_MouseDown(object sender, MouseEventArgs e)
    {
        OnMouseDown(e);
    }
    void ctrl_MouseDoubleClick(object sender, MouseEventArgs e)
    {
        OnMouseDoubleClick(e);
    }
    void ctrl_MouseClick(object sender, MouseEventArgs e)
    {
        OnMouseClick(e);
    }
    void PanelEx_DoubleClick(object sender, EventArgs e)
    {
        OnDoubleClick(e);
    }

    /// <summary>
    /// Raises on control added
    /// </summary>
    protected override void OnControlAdded(ControlEventArgs e)
    {
        // Hooks the new child for each group whose flag is true; a flag set to false before the
        // control is added keeps that group unhooked.
        base.OnControlAdded(e);
        if (ForwardMouseMoveEvents(e.Control))
        {
            e.Control.MouseEnter += new EventHandler(e_MouseMoveEnter);
            e.Control.MouseLeave += new EventHandler(e_MouseMoveLeave);
            e.Control.MouseMove += new MouseEventHandler(c_MouseMove);
            e.Control.MouseHover += new EventHandler(e_MouseMoveHover);
        }

        if (ForwardClickEvents(e.Control))
        {
            e.Control.Click += new EventHandler(ctrl_Click);
            e.Control.DoubleClick += new EventHandler(PanelEx_DoubleClick);
        }

        if (ForwardMouseClickEvents(e.Control))
        {
            e.Control.MouseClick += new MouseEventHandler(ctrl_MouseClick);
            e.Control.MouseDoubleClick += new MouseEventHandler(ctrl_MouseDoubleClick);
            e.Control.MouseDown += new MouseEventHandler(ctrl_MouseDown);
            e.Control.MouseUp += new MouseEventHandler(ctrl_MouseUp);
        }
    }
    /// <summary>
    /// Raises on control removed
    /// </summary>
    protected override void OnControlRemoved(ControlEventArgs e)
    {
        base.OnControlRemoved(e);

        // Unhooks by the same flags, so a group already detached through a setter is skipped here.
        if (ForwardMouseMoveEvents(e.Control))
        {
            e.Control.MouseEnter -= new EventHandler(e_MouseMoveEnter);
            e.Control.MouseLeave -= new EventHandler(e_MouseMoveLeave);
            e.Control.MouseMove -= new MouseEventHandler(c_MouseMove);
            e.Control.MouseHover -= new EventHandler(e_MouseMoveHover);
        }

        if (ForwardClickEvents(e.Control))
        {
            e.Control.Click -= new EventHandler(ctrl_Click);
            e.Control.DoubleClick -= new EventHandler(PanelEx_DoubleClick);
        }

        if (ForwardMouseClickEvents(e.Control))
        {
            e.Control.MouseClick -= new MouseEventHandler(ctrl_MouseClick);
            e.Control.MouseDoubleClick -= new MouseEventHandler(ctrl_MouseDoubleClick);
            e.Control.MouseDown -= new MouseEventHandler(ctrl_MouseDown);
            e.Control.MouseUp -= new MouseEventHandler(ctrl_MouseUp);
        }
    }

    #region IExtenderProvider Members
    /// <summary>
    /// The extender properties are offered only for the panel's direct children, the controls whose
    /// events it hooks.
    /// </summary>
    public bool CanExtend(object e)
    {
        // Objects that are not controls, and controls that are not direct children of this panel,
        // get no extender properties.
        Control c = e as Control;
        if (c == null)
            return false;

        return this.Controls.Contains(c);
    }
    /// <summary>
    /// Depth-first search of a control collection and all nested children for c; returns true at
    /// the first match and false when none is found.
    /// </summary>
    bool CollectChild(Control.ControlCollection e, Control c)
    {
        foreach (Control ctrl in e)
        {
            if (ctrl == c)
                return true;

            if (CollectChild(ctrl.Controls, c))
                return true;
        }
        return false;
    }
    #endregion
}
