/*
 * Wraps a literal string as a regex token whose pattern is the text run through Regex.Escape, so
 * characters such as '.' or '(' match themselves; the escaped form is computed once, at
 * construction.
 */
using System;
using System.Text.RegularExpressions;

public sealed class EscapedLiteralToken : RegexToken {

    private string tok;
    private string regString;

    public EscapedLiteralToken(char tok)
        : this(tok.ToString()) {
    }

    public EscapedLiteralToken(string tok) {
        if (tok == null) {
            throw new ArgumentNullException("tok");
        }

        this.tok = tok;

        EscapeString();
    }


    private void EscapeString() {
        this.regString = Regex.Escape(this.tok);
    }

    public string GetSource() {
        return this.tok;
    }

    public override string ToRegexString() {
        return this.regString;
    }
    
    public override bool IsSingleToken {
        get {
            // Measures the unescaped source, so "." counts as a single token even though its
            // escaped form "\." has two characters.
            return this.tok.Length == 1;
        }
    }

}
