/*
 * Times a using block: the stopwatch starts in the constructor, and Dispose records the elapsed
 * time and passes the scope to its handlers.
 */
using System;
using System.Diagnostics;

/// <summary>
/// Measures the time until it is disposed and hands itself to its handlers.
/// </summary>
public sealed class TimingScope : IDisposable
{
    private Stopwatch stopwatch;
    private Action<TimingScope> handler;
    private TimeSpan elapsed;
    private string label;

    /// <summary>
    /// With a null or empty handler array the static DefaultHandler is used; otherwise all handlers
    /// are combined and run in array order on Dispose.
    /// </summary>
    public TimingScope(string label, params Action<TimingScope>[] handlers)
    {
        stopwatch = Stopwatch.StartNew();
        SetLabel(label);
        if (handlers == null || handlers.Length == 0)
        {
            handler = DefaultHandler;
            return;
        }
        handler = (Action<TimingScope>)Delegate.Combine(handlers);
    }

    /// <summary>
    /// Read when a scope is created, so changing it affects only later scopes.
    /// </summary>
    public static Action<TimingScope> DefaultHandler = new Action<TimingScope>(ConsoleLogger.WriteToConsole);

    public TimeSpan Elapsed()
    {
        return elapsed;
    }

    private void SetElapsed(TimeSpan value)
    {
        elapsed = value;
    }

    public string Label()
    {
        return label;
    }

    private void SetLabel(string value)
    {
        label = value;
    }

    public void Dispose()
    {
        SetElapsed(stopwatch.Elapsed);
        stopwatch = null;
        if (handler != null)
        {
            handler(this);
        }
    }
}
