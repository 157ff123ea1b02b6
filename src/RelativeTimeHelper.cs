/*
 * Converts between times and whole seconds counted from a base of local midnight one year before
 * today, fixed once when the class initializes. An int holds about 68 years of seconds on either
 * side of the base.
 */
using System;

public static class RelativeTimeHelper
{
    private static readonly DateTime baseDate = DateTime.Today.AddYears(-1);
    private static readonly long baseTicks = baseDate.Ticks;
    private static readonly long baseSeconds = baseDate.Ticks / TimeSpan.TicksPerSecond;

    public static long GetBaseTicks() =>
        baseTicks;

    public static long GetBaseSeconds() =>
        baseSeconds;

    public static DateTime GetBaseDate() =>
        baseDate;

    /// <summary>
    /// Truncates partial seconds: a time 90.5 seconds after the base gives 90.
    /// </summary>
    public static int TicksToSeconds(long ticks) =>
        ((int) ((ticks - baseTicks) / TimeSpan.TicksPerSecond));

    public static int DateToSeconds(DateTime date) =>
        ((int) date.Subtract(baseDate).TotalSeconds);

    public static DateTime SecondsToDate(int seconds) =>
        baseDate.AddSeconds(seconds);

    public static string SecondsToString(int seconds) =>
        SecondsToDate(seconds).ToString();
}
