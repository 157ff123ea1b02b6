using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Builds one combined matcher from a request; each active condition adds one rule.
/// </summary>
public static class RuleBuilder<T> where T : FileNode {
	public static Matcher<T> CreateRule(ArchiveRequest request, SparseArray<T> nodes, out bool usesMasks) {
		List<Matcher<T>> list = new List<Matcher<T>>();
		if ( !request.IncludesFiles() ) {
			list.Add(FoldersOnlyRule<T>.GetInstance());
		}
		if ( !request.IncludesFolders() ) {
			list.Add(FilesOnlyRule<T>.GetInstance());
		}
		// A NoCondition matcher is skipped, so it adds no rule.
		if ( request.GetSizeCondition() != null && !request.GetSizeCondition().GetType().Equals(typeof(NoCondition<long>)) ) {
			list.Add(new SizeRule<T>(request.GetSizeCondition()));
		}
		if ( request.GetModifiedCondition() != null && !request.GetModifiedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new ModifiedTimeRule<T>(request.GetModifiedCondition()));
		}
		if ( request.GetCreatedCondition() != null && !request.GetCreatedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new TimestampFilter<T>(request.GetCreatedCondition()));
		}
		if ( request.GetAccessedCondition() != null && !request.GetAccessedCondition().GetType().Equals(typeof(NoCondition<DateTime>)) ) {
			list.Add(new AccessedTimeRule<T>(request.GetAccessedCondition()));
		}
		Matcher<string> nameMatcher = request.GetNameCondition();
		if ( nameMatcher != null && !nameMatcher.GetType().Equals(typeof(NoCondition<string>)) ) {
			list.Add(new NameRule<T>(nameMatcher));
		}
		Matcher<string>[] masks = request.GetMasks();
		Matcher<T>[] items;
		// True when name masks are present; the caller receives it even if no other rule is added.
		usesMasks = masks != null && masks.Length > 0;
		if ( usesMasks ) {
			if ( request.IsPathQuery() ) { 
				// Rooted queries match against the rooted masks, other queries against the plain
				// masks.
				if ( IsRootedQuery(request) ) {
					items = CreatePathFilters(request.GetRootedMasks(), nodes);
					list.Add(new ChainFilter<T>(items, nodes));
				}
				else {
					items = CreatePathFilters(masks, nodes);
					list.Add(new UnanchoredChainFilter<T>(items, nodes));
				}
			}
			else {
				if ( IsRootedQuery(request) ) {
					items = CreatePathFilters(request.GetRootedMasks(), nodes);
					list.Add(new ChainValidator<T>(items, nodes));
				}
				else {
					items = CreatePathFilters(masks, nodes);
					list.Add(new ChainValidator<T>(items, nodes));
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
	/// Returns false for the not-rooted override or when the query holds either table string; an
	/// exception from IsPathRooted is logged and also gives false.
	/// </summary>
	private static bool IsRootedQuery(ArchiveRequest request) {
		if ( request.IsNotRooted() || request.GetQuery().Contains(StringTable.Get(-302983707)) || request.GetQuery().Contains(StringTable.Get(-302986147)) ) {
			return false;
		}
		bool result;
		try {
			result = Path.IsPathRooted(request.GetQuery());
		}
		catch ( Exception ex ) {
			Logger.Log(ex.ToString());
			result = false;
		}
		return result;
	}

	private static Matcher<T>[] CreatePathFilters(Matcher<string>[] masks, SparseArray<T> nodes) {
		Matcher<T>[] array = new Matcher<T>[masks.Length];
		for ( int i = 0; i < masks.Length; i++ ) {
			array[i] = new CachedPathFilter<T>(masks[i], nodes);
		}
		return array;
	}
}
