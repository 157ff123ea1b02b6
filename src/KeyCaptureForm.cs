/*
 * Shows a modal dialog that records key presses from a global keyboard hook while its read-only
 * text box has focus, and returns the recorded key-down and key-up events when OK is chosen.
 * OnKeyHook keeps pressedKeys, the keys held now, and adds to recordedEvents, which UpdateDisplay
 * shows as text. The hook handler is added when the form is shown and removed when it closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using CyvoRo.Utils.Hooking;

public sealed class KeyCaptureForm : Form
{
	private System.ComponentModel.IContainer components = null;
	private Label promptLabel;
	private Button clearButton;
	private Button okButton;
	private Button cancelButton;
	private TextBox keysTextBox;
	private List<KeyHookEventArgs> recordedEvents = new List<KeyHookEventArgs>();
	private List<Keys> pressedKeys = new List<Keys>();

	private KeyCaptureForm()
	{
		InitializeComponent();
	}

	public static List<KeyHookEventArgs> CaptureKeys(String title)
	{
		// The form is disposed on leaving the using block, but the returned list can still be
		// used.
		using (KeyCaptureForm form = new KeyCaptureForm())
		{
			form.Text = title;
			if (form.ShowDialog() == DialogResult.OK)
			{
				return form.GetRecordedEvents();
			}
		}
		// Cancel or closing the dialog gives null, not an empty list.
		return null;
	}

	public List<KeyHookEventArgs> GetRecordedEvents()
	{
		return recordedEvents;
	}

	private void OnKeyHook(Object sender, KeyHookEventArgs e)
	{
		KeyOperation operation = KeyOperationNormalizer.Normalize(e.Operation);
		// Return, Escape and Tab pressed with no key held are not recorded, so they can still work
		// the dialog.
		if (e.Key == Keys.Return && pressedKeys.Count == 0)
		{
			return;
		}
		if (e.Key == Keys.Escape && pressedKeys.Count == 0)
		{
			return;
		}
		if (e.Key == Keys.Tab && pressedKeys.Count == 0)
		{
			return;
		}
		switch (operation)
		{
			case KeyOperation.KEYDOWN:
				// A key that is already held is skipped, so auto-repeated key-downs are recorded
				// once.
				if (keysTextBox.Focused && !pressedKeys.Contains(e.Key))
				{
					recordedEvents.Add(e);
					pressedKeys.Add(e.Key);
				}
				break;
			case KeyOperation.KEYUP:
				// A key-up is recorded only for a key whose key-down was recorded.
				if (pressedKeys.Remove(e.Key))
				{
					recordedEvents.Add(e);
				}
				break;
		}
		UpdateDisplay();
	}

	private void UpdateDisplay()
	{
		keysTextBox.Text = KeySequenceBuilder.Describe(recordedEvents);
		keysTextBox.SelectionStart = keysTextBox.Text.Length;
		keysTextBox.ScrollToCaret();
	}

	private void ClearButton_Click(Object sender, EventArgs e)
	{
		recordedEvents.Clear();
		pressedKeys.Clear();
		keysTextBox.Text = String.Empty;
		keysTextBox.Focus();
		keysTextBox.ScrollToCaret();
	}

	private void Form_Shown(Object sender, EventArgs e)
	{
		KeyboardHook.AddKeyHandler(OnKeyHook);
	}

	protected override Boolean ProcessCmdKey(ref Message msg, Keys keyData)
	{
		Boolean handled = false;
		// With more than one key held, Enter, Escape and Tab are part of the chord, so they are
		// swallowed here. This keeps them from reaching the AcceptButton, the CancelButton or
		// focus navigation.
		if (keysTextBox.Focused && pressedKeys.Count > 1)
		{
			if ((keyData & Keys.KeyCode) == Keys.Enter)
			{
				handled = true;
			}
			else if ((keyData & Keys.KeyCode) == Keys.Escape)
			{
				handled = true;
			}
			else if ((keyData & Keys.KeyCode) == Keys.Tab)
			{
				handled = true;
			}
		}
		if (handled)
		{
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}

	protected override Boolean IsInputKey(Keys keyData)
	{
		switch (keyData)
		{
			case Keys.Tab:
			case Keys.Return:
			case Keys.Escape:
				return true;
		}
		return base.IsInputKey(keyData);
	}

	protected override Boolean IsInputChar(Char charCode)
	{
		return base.IsInputChar(charCode);
	}

	private void Form_KeyPress(Object sender, KeyPressEventArgs e)
	{
	}

	protected override void Dispose(Boolean disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.promptLabel = new System.Windows.Forms.Label();
		this.clearButton = new System.Windows.Forms.Button();
		this.okButton = new System.Windows.Forms.Button();
		this.cancelButton = new System.Windows.Forms.Button();
		this.keysTextBox = new System.Windows.Forms.TextBox();
		this.SuspendLayout();

		this.promptLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.promptLabel.Location = new System.Drawing.Point(26, 9);
		this.promptLabel.Name = StringTable.Get(-302981537);
		this.promptLabel.Size = new System.Drawing.Size(213, 44);
		this.promptLabel.TabIndex = 0;
		this.promptLabel.Text = StringTable.Get(-302998853);

		this.clearButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
		this.clearButton.Location = new System.Drawing.Point(105, 168);
		this.clearButton.Name = StringTable.Get(-302998837);
		this.clearButton.Size = new System.Drawing.Size(80, 22);
		this.clearButton.TabIndex = 1;
		this.clearButton.Text = StringTable.Get(-302999002);
		this.clearButton.UseVisualStyleBackColor = true;
		this.clearButton.Click += new System.EventHandler(this.ClearButton_Click);

		this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
		this.okButton.Location = new System.Drawing.Point(29, 211);
		this.okButton.Name = StringTable.Get(-302998998);
		this.okButton.Size = new System.Drawing.Size(80, 22);
		this.okButton.TabIndex = 3;
		this.okButton.Text = StringTable.Get(-302999014);
		this.okButton.UseVisualStyleBackColor = true;
		this.okButton.Click += (sender, e) =>
		{
			this.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.Close();
		};

		this.cancelButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.cancelButton.Location = new System.Drawing.Point(177, 211);
		this.cancelButton.Name = StringTable.Get(-302999037);
		this.cancelButton.Size = new System.Drawing.Size(80, 22);
		this.cancelButton.TabIndex = 4;
		this.cancelButton.Text = StringTable.Get(-302980061);
		this.cancelButton.UseVisualStyleBackColor = true;

		this.keysTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.keysTextBox.BackColor = System.Drawing.SystemColors.Window;
		this.keysTextBox.Location = new System.Drawing.Point(29, 70);
		this.keysTextBox.Multiline = true;
		this.keysTextBox.Name = StringTable.Get(-302981520);
		this.keysTextBox.ReadOnly = true;
		this.keysTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		this.keysTextBox.Size = new System.Drawing.Size(225, 77);
		this.keysTextBox.TabIndex = 0;

		this.AcceptButton = this.okButton;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.CancelButton = this.cancelButton;
		this.ClientSize = new System.Drawing.Size(284, 262);
		this.Controls.Add(this.keysTextBox);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.okButton);
		this.Controls.Add(this.clearButton);
		this.Controls.Add(this.promptLabel);
		this.KeyPreview = true;
		this.Name = StringTable.Get(-302998913);
		this.Text = StringTable.Get(-302998913);
		this.Shown += new System.EventHandler(this.Form_Shown);
		this.FormClosed += (sender, e) =>
		{
			KeyboardHook.RemoveKeyHandler(OnKeyHook);
		};
		this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(Form_KeyPress);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
