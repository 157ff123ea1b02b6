/*
 * Measures milliseconds from Environment.TickCount against a start mark, taken when the class
 * first loads and moved by ResetStart. The mark is read and written with Interlocked so that
 * threads always see a whole long.
 */
using System;
using System.Threading;

public static class TickClock
{
    private static long startTicks;

    static TickClock()
    {
        startTicks = Environment.TickCount;
    }

    public static void ResetStart()
    {
        Interlocked.Exchange(ref startTicks, Environment.TickCount);
    }

    public static bool IsAtOrAfterStart(long ticks)
    {
        return (ticks >= Interlocked.Read(ref startTicks));
    }

    public static long GetTicks() =>
        Environment.TickCount;

    public static long GetElapsed() =>
        (Environment.TickCount - Interlocked.Read(ref startTicks));
}
