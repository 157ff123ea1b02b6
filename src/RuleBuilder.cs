using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Builds one combined matcher from a request; each active condition adds one rule.
/// </summary>
public static class RuleBuilder<T> where T : FileNode {
	public static Matcher<T> CreateRule(ArchiveRequest vpIn, SparseArray<T> arIn, out bool bIsMaskQueryUsed) {
		List<Matcher<T>> list = new List<Matcher<T>>();
		if ( !vpIn.IncludesFiles() ) {
			list.Add(AnyRule<T>.GetInstance());
		}
		if ( !vpIn.IncludesFolders() ) {
			list.Add(FilesOnlyRule<T>.GetInstance());
		}
		// A NoCondition matcher is skipped, so it adds no rule.
		if ( vpIn.GetSizeCondition() != null && !vpIn.GetSizeCondition().GetType().Equals(typeof(NoCondition<long>)) ) {
			list.Add(new SizeRule<T>(vpIn.GetSizeCondition()));
		}
		if ( vpIn.GetModifiedCondition() != null && !vpIn.GetModifiedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new ModifiedTimeRule<T>(vpIn.GetModifiedCondition()));
		}
		if ( vpIn.GetCreatedCondition() != null && !vpIn.GetCreatedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new TimestampFilter<T>(vpIn.GetCreatedCondition()));
		}
		if ( vpIn.GetAccessedCondition() != null && !vpIn.GetAccessedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new AccessedTimeRule<T>(vpIn.GetAccessedCondition()));
		}
		Matcher<string> gbh = vpIn.GetNameCondition();
		if ( gbh != null && !((object)gbh).GetType().Equals(typeof(NoCondition<string>)) ) {
			list.Add(new NameRule<T>(gbh));
		}
		Matcher<string>[] gba = vpIn.GetMasks();
		Matcher<T>[] items;
		// True when name masks are present; the caller receives it even if no other rule is added.
		bIsMaskQueryUsed = gba != null && gba.Length > 0;
		if ( bIsMaskQueryUsed ) {
			if ( vpIn.IsPathQuery() ) { 
				// Rooted queries match against the GetRootedMasks matchers, other queries against
				// the GetMasks masks.
				if ( IsRootedQuery(vpIn) ) {
					Matcher<string>[] gbb = vpIn.GetRootedMasks();
					Matcher<T>[] items2 = CreatePathFilters(gbb, arIn);
					list.Add(new ChainFilter<T>(items2, arIn));
				}
				else {
					items = CreatePathFilters(gba, arIn);
					list.Add(new UnanchoredChainFilter<T>(items, arIn));
				}
			}
			else {
				if ( IsRootedQuery(vpIn) ) {
					Matcher<string>[] gbb2 = vpIn.GetRootedMasks();
					Matcher<T>[] items3 = CreatePathFilters(gbb2, arIn);
					list.Add(new ChainValidator<T>(items3, arIn));
				}
				else {
					items = CreatePathFilters(gba, arIn);
					list.Add(new ChainValidator<T>(items, arIn));
				}
			}
		}
		// Zero rules give the NoCondition instance, one rule is returned as is, two use AndPairRule,
		// more use AndListRule.
		switch ( list.Count ) {
		case 0:
			return NoCondition<T>.GetInstance();
		case 1:
			return list[0];
		case 2:
			return new AndPairRule<T>(list[0], list[1]);
		default:
			return new AndListRule<T>(list);
		}
	}

	/// <summary>
	/// Returns false for IsNotRooted or when the query holds either table string; an exception from
	/// IsPathRooted is logged and also gives false.
	/// </summary>
	private static bool IsRootedQuery(ArchiveRequest vpIn) {
		if ( vpIn.IsNotRooted() || vpIn.GetQuery().Contains(StringTable.Get(-302983707)) || vpIn.GetQuery().Contains(StringTable.Get(-302986147)) ) {
			return false;
		}
		bool result;
		try {
			result = Path.IsPathRooted(vpIn.GetQuery());
		}
		catch ( Exception ex ) {
			Logger.Log(ex.ToString());
			result = false;
		}
		return result;
	}

	private static Matcher<T>[] CreatePathFilters(Matcher<string>[] aExtensionsIn, SparseArray<T> arIn) {
		Matcher<T>[] array = new Matcher<T>[aExtensionsIn.Length];
		for ( int i = 0; i < aExtensionsIn.Length; i++ ) {
			array[i] = new CachedPathFilter<T>(aExtensionsIn[i], arIn);
		}
		return array;
	}
}
