/*
 * A flag gate that is polled from the waiting thread. Wait sleeps 2 ms at a time until the flag is
 * set and then clears it, so several Sets before one Wait release only that one Wait.
 */
using System;
using System.Threading;

public sealed class SpinGate : IReadyable
{
    private int state;
    public SpinGate(bool initialState)
    {
        Interlocked.Exchange(ref state, Convert.ToInt32(initialState));
    }

    public void Set()
    {
        Interlocked.Exchange(ref state, 1);
    }

    public void Wait()
    {
        while (Interlocked.CompareExchange(ref state, 0, 1) == 0)
            Thread.Sleep(2);
    }

    public bool IsSet()
    {
        // A true result also clears the flag, exactly as Wait does.
        return Interlocked.CompareExchange(ref state, 0, 1) != 0;
    }

    public void Reset()
    {
        Interlocked.Exchange(ref state, 0);
    }
}
