/*
 * Converts file-time ticks and DateTime values to local time. It uses a fixed standard offset plus
 * each year's daylight-saving window from TimeZone.CurrentTimeZone. The static constructor derives
 * the offset and seeds one year's rule, ConvertFromTicks fills yearRules lazily, and ApplyOffset
 * caches windows in daylightCache. If the seed rule fails, only the fixed offset is used.
 * Conversion errors are logged and return DateTime.MinValue.
 */
using System;
using System.Globalization;

public static class TimeZoneConverter
{
	private static DaylightRule[] yearRules;

	private static DaylightTime[] daylightCache;

	private static long fileTimeOffset;

	private static long utcOffset;

	private static bool rulesAvailable;

	static TimeZoneConverter()
	{
		// Both arrays are indexed directly by year, so indexes 0 through the maximum DateTime year
		// are valid.
		yearRules = new DaylightRule[System.DateTime.MaxValue.Year + 1];
		daylightCache = new DaylightTime[System.DateTime.MaxValue.Year + 1];
		System.DateTime reference = new System.DateTime(2010, 1, 1);
		System.DateTime localReference = reference.ToLocalTime();
		DaylightTime daylightChanges = System.TimeZone.CurrentTimeZone.GetDaylightChanges(2010);
		// Where daylight saving starts after it ends (southern hemisphere) it spans the new year.
		bool startsFirst = daylightChanges.Start <= daylightChanges.End;
		// If the reference instant falls inside the daylight window, the observed offset includes
		// Delta, so Delta is removed and utcOffset holds the standard offset alone.
		if (startsFirst ? reference >= daylightChanges.Start && reference < daylightChanges.End - daylightChanges.Delta : reference >= daylightChanges.Start || reference < daylightChanges.End - daylightChanges.Delta)
		{
			utcOffset = localReference.Subtract(reference).Ticks - daylightChanges.Delta.Ticks;
			fileTimeOffset = utcOffset + 504911232000000000L;
		}
		else
		{
			utcOffset = localReference.Subtract(reference).Ticks;
			fileTimeOffset = utcOffset + 504911232000000000L;
		}
		// ToFileTime can throw; if it does, the offsets above stay set but rulesAvailable stays
		// false.
		try
		{
			yearRules[2010] = new DaylightRule
			{
				Start = daylightChanges.Start.ToFileTime(),
				End = daylightChanges.End.ToFileTime() - daylightChanges.Delta.Ticks,
				Offset = fileTimeOffset + daylightChanges.Delta.Ticks
			};
			rulesAvailable = true;
		}
		catch (System.Exception ex)
		{
			Logger.Log(ex.ToString());
			Logger.Log(StringTable.Get(-303000106) + daylightChanges.Start);
			Logger.Log(StringTable.Get(-303000123) + daylightChanges.End);
			Logger.Log(StringTable.Get(-303000118) + daylightChanges.Delta);
			rulesAvailable = false;
		}
	}

	private static bool IsYearInRange(int year)
	{
		// The unsigned cast turns negative years into huge values, so a single comparison rejects
		// both negative years and years past the array.
		return (uint)year < (uint)yearRules.Length;
	}

	public static System.DateTime ConvertFromTicks(long fileTime)
	{
		try
		{
			if (!rulesAvailable)
			{
				return new System.DateTime(fileTime + fileTimeOffset, DateTimeKind.Local);
			}
			int year = GetYear(fileTime);
			if (IsYearInRange(year))
			{
				DaylightRule rule = yearRules[year];
				if (rule == null)
				{
					DaylightTime daylightChanges = System.TimeZone.CurrentTimeZone.GetDaylightChanges(year);
					rule = new DaylightRule
					{
						Start = daylightChanges.Start.ToFileTime(),
						End = daylightChanges.End.ToFileTime() - daylightChanges.Delta.Ticks,
						Offset = fileTimeOffset + daylightChanges.Delta.Ticks
					};
					yearRules[year] = rule;
				}
				// A rule whose Start is after its End spans the year boundary, so a time matches
				// when it is after Start or before End, not when it lies between them.
				if (rule.Start <= rule.End ? fileTime >= rule.Start && fileTime < rule.End : fileTime >= rule.Start || fileTime < rule.End)
				{
					return new System.DateTime(fileTime + rule.Offset, DateTimeKind.Local);
				}
				return new System.DateTime(fileTime + fileTimeOffset, DateTimeKind.Local);
			}
			Logger.Log(StringTable.Get(-303000263) + fileTime.ToString(StringTable.Get(-302973356)) + StringTable.Get(-303000292) + year);
			return new System.DateTime(fileTime + fileTimeOffset, DateTimeKind.Local);
		}
		catch (System.Exception ex)
		{
			Logger.Log(StringTable.Get(-303000318) + fileTime.ToString(StringTable.Get(-302973356)) + StringTable.Get(-302984649) + ex);
			return System.DateTime.MinValue;
		}
	}

	public static System.DateTime ApplyOffset(System.DateTime value)
	{
		try
		{
			if (!rulesAvailable)
			{
				return value.AddTicks(utcOffset);
			}
			int year = value.Year;
			// DateTime years run from 1 to the maximum year, so this index always fits
			// daylightCache.
			DaylightTime daylightTime = daylightCache[year];
			if (daylightTime == null)
			{
				daylightTime = System.TimeZone.CurrentTimeZone.GetDaylightChanges(year);
				daylightCache[year] = daylightTime;
			}
			if (value >= daylightTime.Start && value < daylightTime.End)
			{
				return value.AddTicks(utcOffset + daylightTime.Delta.Ticks);
			}
			return value.AddTicks(utcOffset);
		}
		catch (System.Exception ex)
		{
			Logger.Log(StringTable.Get(-303000195) + value + StringTable.Get(-302984649) + ex);
			return System.DateTime.MinValue;
		}
	}

	private static int GetYear(long fileTime)
	{
		// Counts whole days, then removes 400-year blocks of 146097 days, 100-year blocks of
		// 36524, 4-year blocks of 1461 and single years of 365. The clamps cover the last day of a
		// longer block: days 1460 gives years 4, which is clamped to 3 so the day stays in that
		// block's final year.
		int days = (int)(fileTime / TimeSpan.TicksPerDay);
		int fourCenturies = days / 146097;
		days -= fourCenturies * 146097;
		int centuries = days / 36524;
		if (centuries == 4)
		{
			centuries = 3;
		}
		days -= centuries * 36524;
		int fourYears = days / 1461;
		days -= fourYears * 1461;
		int years = days / 365;
		if (years == 4)
		{
			years = 3;
		}
		return fourCenturies * 400 + centuries * 100 + fourYears * 4 + years + 1 + 1600;
	}
}
