using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using CyvoRo.Utils.Hooking;
using Xunit;

public class KeyCaptureFormTests
{
    [Fact]
    public void ChordThenEnterReturnsTheSixEventsShownInTheBox()
    {
        // K is held long enough for the X server to auto-repeat it; a lone Enter acts as OK.
        string shown;
        List<KeyHookEventArgs> events = Capture(form => "keydown ctrl keydown shift keydown k sleep 0.8 keyup k keyup shift keyup ctrl key Return", out shown);

        Assert.Equal("KEYDOWN ControlKey, KEYDOWN ShiftKey, KEYDOWN K, KEYUP K, KEYUP ShiftKey, KEYUP ControlKey", Format(events));
        Assert.Equal(KeySequenceBuilder.Describe(events), shown);
    }

    [Fact]
    public void ClearThenKeysThenCancelReturnsNull()
    {
        string shown;
        List<KeyHookEventArgs> events = Capture(form => "key a " + Click(form, ClearButton(form)) + " key b " + Click(form, (Control)form.CancelButton), out shown);

        Assert.Null(events);
        Assert.Equal(", B", shown);
    }

    [Fact]
    public void ShiftTabInsideAChordIsRecordedAndKeepsTheFocus()
    {
        string shown;
        List<KeyHookEventArgs> events = Capture(form => "keydown shift key Tab key a keyup shift " + Click(form, (Control)form.AcceptButton), out shown);

        Assert.Equal("KEYDOWN ShiftKey, KEYDOWN Tab, KEYUP Tab, KEYDOWN A, KEYUP A, KEYUP ShiftKey", Format(events));
    }

    /// <summary>
    /// Opens the dialog on this thread; once it shows, focuses its window and runs xdotool with the
    /// given commands. Fails when the dialog is still open after ten seconds.
    /// </summary>
    private static List<KeyHookEventArgs> Capture(Func<KeyCaptureForm, string> commands, out string shown)
    {
        string text = null;
        Exception failure = null;
        Process xdotool = null;
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        List<KeyHookEventArgs> events;
        using (Timer timer = new Timer { Interval = 20 })
        {
            timer.Tick += (sender, e) =>
            {
                KeyCaptureForm form = Application.OpenForms.OfType<KeyCaptureForm>().FirstOrDefault();
                if (form == null || !form.Visible)
                {
                    return;
                }
                try
                {
                    if (xdotool == null)
                    {
                        form.FormClosing += (s, a) => text = form.Controls.OfType<TextBox>().Single().Text;
                        xdotool = Process.Start(new ProcessStartInfo("xdotool", "windowfocus --sync " + form.Handle + " " + commands(form)) { UseShellExecute = false });
                    }
                    else if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException("the dialog is still open");
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                    timer.Stop();
                    form.Close();
                }
            };
            timer.Start();
            events = KeyCaptureForm.CaptureKeys("test");
        }
        if (xdotool != null)
        {
            xdotool.WaitForExit(5000);
        }
        Assert.Null(failure);
        shown = text;
        return events;
    }

    private static Button ClearButton(Form form)
    {
        return form.Controls.OfType<Button>().Single(b => b != form.AcceptButton && b != form.CancelButton);
    }

    private static string Click(Form form, Control button)
    {
        Point center = button.Bounds.Location + new Size(button.Width / 2, button.Height / 2);
        return "mousemove --window " + form.Handle + " " + center.X + " " + center.Y + " click 1";
    }

    private static string Format(List<KeyHookEventArgs> events)
    {
        return string.Join(", ", events.Select(e => e.Operation + " " + e.Key));
    }
}

public class KeySequenceBuilderTests
{
    private static KeyHookEventArgs Down(Keys key)
    {
        return new KeyHookEventArgs(key, KeyOperation.KEYDOWN);
    }

    private static KeyHookEventArgs Up(Keys key)
    {
        return new KeyHookEventArgs(key, KeyOperation.KEYUP);
    }

    [Fact]
    public void ChordIsOneGroup()
    {
        Assert.Equal(", Ctrl+, Shift+, K", KeySequenceBuilder.Describe(new[] {
            Down(Keys.ControlKey), Down(Keys.ShiftKey), Down(Keys.K), Up(Keys.K), Up(Keys.ShiftKey), Up(Keys.ControlKey) }));
        // Main-keyboard symbol keys are named as themselves, not as keypad keys or their neighbours.
        Assert.Equal(", Oemplus+, OemMinus+, OemPeriod+, OemBackslash", KeySequenceBuilder.Describe(new[] {
            Down(Keys.Oemplus), Down(Keys.OemMinus), Down(Keys.OemPeriod), Down(Keys.OemBackslash) }));
    }

    [Fact]
    public void GroupsSharingAHeldKeyAreNestedUnderIt()
    {
        Assert.Equal(", Ctrl+(, A" + StringTable.Get(-302980308) + ", B)", KeySequenceBuilder.Describe(new[] {
            Down(Keys.ControlKey), Down(Keys.A), Up(Keys.A), Down(Keys.B), Up(Keys.B), Up(Keys.ControlKey) }));
    }

    [Fact]
    public void OverlappingHeldKeysFallBackToTheFlatForm()
    {
        // Ctrl is held over the first groups, Shift over the later ones, and neither over all.
        string expected = string.Join(StringTable.Get(-302981996), new[] { "▼, Ctrl", "▼, A", "▲, A", "▼, Shift", "▲, Ctrl", "▼, B" });
        Assert.Equal(expected, KeySequenceBuilder.Describe(new[] {
            Down(Keys.ControlKey), Down(Keys.A), Up(Keys.A), Down(Keys.ShiftKey), Up(Keys.ControlKey), Down(Keys.B) }));
    }
}
