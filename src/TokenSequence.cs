/*
 * Joins a read-only list of tokens into one regex token. Its text is each token's ToString output
 * in order, computed on first request and then cached.
 */
using System;
using System.Collections.Generic;
using System.Text;

public sealed class TokenSequence : RegexToken {
	private System.Collections.ObjectModel.ReadOnlyCollection<Token> tokens;
	private string regexString;
	public TokenSequence(Token[] tokens) : this(Array.AsReadOnly<Token>(tokens)) {
	}

	public TokenSequence(IList<Token> tokens)
        : this(new System.Collections.ObjectModel.ReadOnlyCollection<Token>(tokens)) {
	}

	public TokenSequence(System.Collections.ObjectModel.ReadOnlyCollection<Token> readOnlyCollection) {
		if ( readOnlyCollection == null ) {
			throw new ArgumentNullException(StringTable.Get(-302985992));
		}
		tokens = readOnlyCollection;
	}

	public IEnumerable<Token> GetTokens() {
		return tokens;
	}

	public override string ToRegexString() {
		if ( regexString == null ) {
			StringBuilder stringBuilder = new StringBuilder();
			// Append takes each Token as an object, so its ToString supplies the text.
			foreach ( Token item in tokens ) {
				stringBuilder.Append(item);
			}
			regexString = stringBuilder.ToString();
		}
		return regexString;
	}

	public override bool IsSingleToken {
		get {
			// An empty sequence and any sequence of two or more tokens report false.
			return tokens.Count == 1 && tokens[0].IsSingleToken;
		}
	}
}
