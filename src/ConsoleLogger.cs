/*
 * Formats a TimingScope's label and elapsed value with a format string from StringTable, then
 * writes that line to the console or to Trace.
 */
using System;
using System.Diagnostics;

public static class ConsoleLogger
{
    public static void WriteToConsole(TimingScope scope)
    {
        Console.WriteLine(FormatTiming(scope));
    }

    public static void WriteToTrace(TimingScope scope)
    {
        Trace.WriteLine(FormatTiming(scope));
    }

    private static string FormatTiming(TimingScope scope)
    {
        return string.Format(StringTable.Get(-302987028), scope.Label(), scope.Elapsed());
    }
}
