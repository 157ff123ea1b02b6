/*
 * Holds a fixed run of characters as a pattern element and renders it as regex text, escaping each
 * character listed in a table string. All constructors funnel into the read-only collection one,
 * which builds that text at once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyvoRo.Utils.FromDotNet35;

public sealed class CharSequence : PatternElement {
	private System.Collections.ObjectModel.ReadOnlyCollection<char> chars;
	private string regexString;
	public CharSequence(string sSource) : this(ToCharList(sSource)) {
	}

	public CharSequence(char[] cArraySource) : this(Array.AsReadOnly<char>(cArraySource)) {
	}

	public CharSequence(IList<char> cListSource)
        : this(
		new System.Collections.ObjectModel.ReadOnlyCollection<char>(cListSource)
	) {
	}

	/// <summary>
	/// The collection is stored without copying and the regex text is built here, so later changes
	/// to a wrapped array or list do not reach that text.
	/// </summary>
	public CharSequence(System.Collections.ObjectModel.ReadOnlyCollection<char> cCollectionSource) {
		chars = cCollectionSource;
		BuildRegexString();
	}

	public System.Collections.ObjectModel.ReadOnlyCollection<char> GetChars() {
		return chars;
	}

	private static IList<char> ToCharList(string sSource) {
		List<char> list = new List<char>(sSource.Length);
		for ( int i = 0; i < sSource.Length; i++ ) {
			list.Add(sSource[i]);
		}
		return list;
	}

	private void BuildRegexString() {
		// The capacity allows about one extra char for every four, for example 8 chars reserve 10.
		StringBuilder stringBuilder = new StringBuilder((int)(chars.Count*1.25));
		for ( int i = 0; i < chars.Count; i++ ) {
			stringBuilder.Append(EscapeChar(chars[i]));
		}
		regexString = stringBuilder.ToString();
	}

	public override string ToRegexString() {
		if ( regexString == null ) {
			BuildRegexString();
		}
		return regexString;
	}

	private static string EscapeChar(char cSource) {
		if ( StringTable.Get(-302986110).IndexOf(cSource) < 0 ) {
			return cSource.ToString();
		}
		return string.Format(StringTable.Get(-302985995), cSource);
	}
}
