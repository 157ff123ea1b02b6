using System;

/// <summary>
/// A value read anew on each check.
/// </summary>
public sealed class StopSignal<T>
{
    private readonly Func<T> read;

    public StopSignal(Func<T> read)
    {
        this.read = read;
    }

    public T GetValue()
    {
        return read();
    }
}
