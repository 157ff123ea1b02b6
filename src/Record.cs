using System;

/// <summary>
/// A queued call: a delegate with its arguments.
/// </summary>
public sealed class Record
{
    private readonly Delegate callback;
    private readonly object[] arguments;

    public Record(Delegate callback, object[] arguments)
    {
        this.callback = callback;
        this.arguments = arguments;
    }

    public void Run()
    {
        callback.DynamicInvoke(arguments);
    }
}
