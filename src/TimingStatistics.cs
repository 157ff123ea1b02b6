/*
 * Accumulates the count, total, minimum and maximum of recorded durations in ticks. min starts at
 * long.MaxValue so the first sample replaces it, which means GetMin before any sample returns
 * TimeSpan.MaxValue.
 */
using System;

public sealed class TimingStatistics
{
    private long min;
    private long max;
    private long total;
    private long count;

    public TimingStatistics()
    {
        this.min = long.MaxValue;
    }

    public void Record(TimeSpan duration)
    {
        this.RecordTicks(duration.Ticks);
    }

    public void RecordTicks(long ticks)
    {
        this.count++;
        this.total += ticks;
        if (this.min > ticks)
        {
            this.min = ticks;
        }
        if (this.max < ticks)
        {
            this.max = ticks;
        }
    }

    public TimeSpan GetMin() =>
        new TimeSpan(this.min);

    public TimeSpan GetMax() =>
        new TimeSpan(this.max);

    public TimeSpan GetTotal() =>
        new TimeSpan(this.total);

    /// <summary>
    /// Integer division truncates: a total of 10 over a count of 3 gives 3 ticks. With no samples,
    /// count is 0 and the division throws DivideByZeroException.
    /// </summary>
    public TimeSpan GetAverage() =>
        new TimeSpan(this.total / this.count);

    public long GetCount() =>
        this.count;
}
