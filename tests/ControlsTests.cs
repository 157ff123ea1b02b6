using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ControlsTests
{
    private static void Pump(int milliseconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        } while (watch.ElapsedMilliseconds < milliseconds);
    }

    // Real input through the X server: xdotool runs while the form's messages are pumped.
    private static void XdoTool(string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
        {
            while (!process.HasExited)
            {
                Pump(20);
            }
            Assert.Equal(0, process.ExitCode);
        }
        Pump(150);
    }

    private static Form ShowForm(params Control[] controls)
    {
        Form form = new Form();
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new Point(0, 0);
        form.Size = new Size(400, 300);
        form.Controls.AddRange(controls);
        form.Show();
        Pump(200);
        return form;
    }

    [Fact]
    public void CueTextBox_ShowsTheCueOnlyWhileEmptyAndUnfocused_AndKeepsWhatIsTyped()
    {
        Button other = new Button();
        CueTextBox box = new CueTextBox();
        box.Top = 40;
        box.SetCueText("Search");
        box.SetCueColor(Color.Red);
        box.SetUserTextColor(Color.Blue);
        using (Form form = ShowForm(other, box))
        {
            other.Focus();
            Pump(50);
            Assert.Equal("Search", box.Text);
            Assert.Equal(Color.Red, box.ForeColor);
            Assert.Equal("", box.GetUserText());

            XdoTool("windowfocus --sync " + form.Handle.ToInt64());
            box.Focus();
            Pump(50);
            Assert.Equal("", box.Text);
            Assert.Equal(Color.Blue, box.ForeColor);

            XdoTool("type --delay 20 hello");
            Assert.Equal("hello", box.Text);
            Assert.Equal("hello", box.GetUserText());

            // Ctrl+A selects the whole text and is swallowed: no KeyPress reaches the box.
            int keyPresses = 0;
            box.KeyPress += (sender, e) => keyPresses++;
            box.Select(2, 0);
            XdoTool("key ctrl+a");
            Assert.Equal(0, box.SelectionStart);
            Assert.Equal(5, box.SelectionLength);
            Assert.Equal(0, keyPresses);
            Assert.Equal("hello", box.Text);

            other.Focus();
            Pump(50);
            Assert.Equal("hello", box.Text);
            Assert.Equal(Color.Blue, box.ForeColor);
            Assert.Equal("hello", box.GetUserText());

            // A direct write while unfocused is user text too; emptying it brings the cue back.
            box.Text = "";
            Assert.Equal("", box.GetUserText());
            Assert.Equal("Search", box.Text);
            Assert.Equal(Color.Red, box.ForeColor);
        }
    }

    [Fact]
    public void ForwardingPanel_RaisesAChildsClicksAndMovesAsItsOwnOnlyWhileTheChildsFlagsAreOn()
    {
        // The children cover the whole panel, so every panel event seen is a forwarded one.
        ForwardingPanel panel = new ForwardingPanel();
        panel.Size = new Size(200, 100);
        Label on = new Label { Location = new Point(0, 0), Size = new Size(100, 100) };
        Label off = new Label { Location = new Point(100, 0), Size = new Size(100, 100) };
        panel.Controls.Add(on);
        panel.Controls.Add(off);
        panel.SetForwardClickEvents(off, false);
        panel.SetForwardMouseClickEvents(off, false);
        panel.SetForwardMouseMoveEvents(off, false);
        // The flags are offered only for the children whose events the panel hooks.
        Label nested = new Label();
        off.Controls.Add(nested);
        Assert.True(panel.CanExtend(off));
        Assert.False(panel.CanExtend(nested));
        List<string> events = new List<string>();
        panel.Click += (sender, e) => events.Add("Click");
        panel.MouseClick += (sender, e) => events.Add("MouseClick " + e.Location);
        panel.MouseMove += (sender, e) => events.Add("MouseMove " + e.Location);
        using (Form form = ShowForm(panel))
        {
            Action<Control> clickAt = child =>
            {
                // Far enough apart in time that no two clicks make a double click.
                Pump(SystemInformation.DoubleClickTime + 100);
                Point point = child.PointToScreen(new Point(30, 40));
                XdoTool("mousemove --sync " + point.X + " " + point.Y);
                events.Clear();
                XdoTool("mousemove --sync " + (point.X + 2) + " " + point.Y + " click 1");
            };

            // The arguments are the child's own, so the position is relative to the child.
            clickAt(on);
            Assert.Contains("MouseMove {X=32,Y=40}", events);
            Assert.Single(events, e => e == "Click");
            Assert.Single(events, e => e == "MouseClick {X=32,Y=40}");

            clickAt(off);
            Assert.Empty(events);

            // Turned back on (the click flag twice) the child is forwarded again, each event once.
            panel.SetForwardClickEvents(off, true);
            panel.SetForwardClickEvents(off, true);
            panel.SetForwardMouseClickEvents(off, true);
            panel.SetForwardMouseMoveEvents(off, true);
            clickAt(off);
            Assert.Contains("MouseMove {X=32,Y=40}", events);
            Assert.Single(events, e => e == "Click");
            Assert.Single(events, e => e == "MouseClick {X=32,Y=40}");

            // A child taken out of the panel is no longer forwarded.
            panel.Controls.Remove(on);
            on.Location = new Point(0, 150);
            form.Controls.Add(on);
            Pump(50);
            clickAt(on);
            Assert.Empty(events);
        }
    }

    [Fact]
    public void WrapPanel_WrapsVisibleChildrenIntoRowsAtItsWidth_AndPrefersTheSizeOfThoseRows()
    {
        WrapPanel panel = new WrapPanel();
        panel.Size = new Size(100, 200);
        int[] heights = { 30, 20, 20, 20, 25 };
        List<Control> children = new List<Control>();
        foreach (int height in heights)
        {
            Panel child = new Panel();
            child.MinimumSize = child.Size = new Size(40, height);
            children.Add(child);
        }
        Panel hidden = new Panel { Size = new Size(40, 90), Visible = false };
        panel.Controls.Add(children[0]);
        panel.Controls.Add(hidden);
        panel.Controls.AddRange(children.GetRange(1, 4).ToArray());
        using (Form form = ShowForm(panel))
        {
            Point[] expected = { new Point(0, 0), new Point(40, 0), new Point(0, 30), new Point(40, 30), new Point(0, 50) };
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i], children[i].Location);
            }
            Assert.Equal(new Size(100, 75), panel.GetPreferredSize(new Size(100, 0)));

            panel.Width = 240;
            Pump(50);
            for (int i = 0; i < children.Count; i++)
            {
                Assert.Equal(new Point(40 * i, 0), children[i].Location);
            }
            Assert.Equal(new Size(200, 30), panel.GetPreferredSize(new Size(240, 0)));
        }
    }

    [Fact]
    public void VerticalSeparator_PaintsADarkAndAWhiteLineInTheMiddleBetweenThePaddings()
    {
        VerticalSeparator separator = new VerticalSeparator();
        separator.Size = new Size(10, 20);
        separator.Padding = new Padding(0, 3, 0, 2);
        using (Form form = ShowForm(separator))
        using (Bitmap bitmap = new Bitmap(10, 20))
        {
            separator.DrawToBitmap(bitmap, new Rectangle(0, 0, 10, 20));
            for (int y = 0; y < 20; y++)
            {
                bool drawn = y >= 3 && y <= 17;
                Assert.Equal(drawn, bitmap.GetPixel(5, y).ToArgb() == Color.DarkGray.ToArgb());
                Assert.Equal(drawn, bitmap.GetPixel(6, y).ToArgb() == Color.White.ToArgb());
                Assert.NotEqual(Color.DarkGray.ToArgb(), bitmap.GetPixel(4, y).ToArgb());
                Assert.NotEqual(Color.White.ToArgb(), bitmap.GetPixel(7, y).ToArgb());
            }
        }
    }

    private sealed class CompositionProbeForm : CompositionAwareForm
    {
        public readonly List<bool> States = new List<bool>();

        public void Deliver(int msg)
        {
            Message message = Message.Create(this.Handle, msg, IntPtr.Zero, IntPtr.Zero);
            this.WndProc(ref message);
        }

        protected override void OnCompositionChanged(bool activated)
        {
            this.States.Add(activated);
        }
    }

    [Fact]
    public void CompositionAwareForm_ReportsTheCompositionStateWhenTheChangeMessageArrives()
    {
        using (CompositionProbeForm form = new CompositionProbeForm())
        {
            form.Show();
            Pump(100);
            form.Deliver(0x31F);
            Assert.Empty(form.States);
            form.Deliver(0x31E);
            Assert.Equal(new[] { CompositionState.IsCompositionEnabled() }, form.States);
        }
    }
}

public class EventDispatchTests
{
    private sealed class FakeSynchronizer : ISynchronizeInvoke
    {
        public bool Required;
        public bool Disposed;
        public readonly List<string> Calls = new List<string>();

        public bool InvokeRequired
        {
            get { return this.Required; }
        }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            this.Calls.Add("BeginInvoke");
            method.DynamicInvoke(args);
            return null;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return null;
        }

        public object Invoke(Delegate method, object[] args)
        {
            if (this.Disposed)
            {
                throw new ObjectDisposedException("synchronizer");
            }
            this.Calls.Add("Invoke");
            return method.DynamicInvoke(args);
        }
    }

    // Both event classes take the same settings; kind picks one.
    private static void Raise(string kind, object sender, ISynchronizeInvoke synchronizer, bool asynchronous, EventHandler<ValueEventArgs> first, EventHandler<ValueEventArgs> second, ValueEventArgs args)
    {
        if (kind == "EventDispatcher")
        {
            EventDispatcher<ValueEventArgs> dispatcher = new EventDispatcher<ValueEventArgs>(sender, synchronizer, asynchronous);
            dispatcher.AddHandler(first);
            dispatcher.AddHandler(second);
            dispatcher.Raise(args);
        }
        else
        {
            ThreadSafeEvent<ValueEventArgs> threadSafeEvent = new ThreadSafeEvent<ValueEventArgs>(sender, synchronizer, asynchronous);
            threadSafeEvent.AddHandler(first);
            threadSafeEvent.AddHandler(second);
            threadSafeEvent.Raise(args);
        }
    }

    [Theory]
    [InlineData("EventDispatcher")]
    [InlineData("ThreadSafeEvent")]
    public void Raise_CallsTheHandlersInOrderDirectlyOrThroughTheSynchronizerWhenItNeedsMarshalling(string kind)
    {
        object sender = new object();
        ValueEventArgs args = new ValueEventArgs(42);
        List<string> calls = new List<string>();
        EventHandler<ValueEventArgs> first = (s, e) => calls.Add("first " + (s == sender) + " " + e.GetValue());
        EventHandler<ValueEventArgs> second = (s, e) => calls.Add("second " + (s == sender) + " " + e.GetValue());
        string[] both = { "first True 42", "second True 42" };

        Raise(kind, sender, null, false, first, second, args);
        Assert.Equal(both, calls);

        // (marshalling needed, asynchronous, synchronizer disposed) -> what the synchronizer saw
        var cases = new[]
        {
            Tuple.Create(true, false, false, new[] { "Invoke" }),
            Tuple.Create(true, true, false, new[] { "BeginInvoke" }),
            Tuple.Create(false, false, false, new string[0]),
            Tuple.Create(true, false, true, new string[0]),
        };
        foreach (var c in cases)
        {
            FakeSynchronizer synchronizer = new FakeSynchronizer { Required = c.Item1, Disposed = c.Item3 };
            calls.Clear();
            Raise(kind, sender, synchronizer, c.Item2, first, second, args);
            Assert.Equal(c.Item4, synchronizer.Calls);
            Assert.Equal(both, calls);
        }
    }

    [Theory]
    [InlineData("EventDispatcher", false)]
    [InlineData("EventDispatcher", true)]
    [InlineData("ThreadSafeEvent", false)]
    [InlineData("ThreadSafeEvent", true)]
    public void Raise_Asynchronous_RunsEachHandlerOnAnotherThreadUnlessTheSynchronizerMarshals(string kind, bool withSynchronizer)
    {
        FakeSynchronizer synchronizer = withSynchronizer ? new FakeSynchronizer() : null;
        int raisingThread = Thread.CurrentThread.ManagedThreadId;
        List<int> threads = new List<int>();
        using (CountdownEvent done = new CountdownEvent(2))
        {
            EventHandler<ValueEventArgs> handler = (s, e) =>
            {
                lock (threads)
                {
                    threads.Add(Thread.CurrentThread.ManagedThreadId);
                }
                done.Signal();
            };
            Raise(kind, this, synchronizer, true, handler, handler, new ValueEventArgs(null));
            Assert.True(done.Wait(5000));
        }
        Assert.DoesNotContain(raisingThread, threads);
    }
}
