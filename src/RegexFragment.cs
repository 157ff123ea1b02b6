/*
 * Builds the regex text for a token fragment: a subclass supplies the body, and the kind given at
 * construction fixes a suffix appended after it.
 */
using System;

public abstract class RegexFragment : RegexToken
{
    private Token mToken;
    private TokenKind mKind;
    private string mSuffix;

    protected abstract string GetBody();

    protected RegexFragment(Token token, TokenKind kind)
    {
        if (token == null)
            throw new ArgumentNullException(StringTable.Get(-302986137));

        mToken = token;
        mKind = kind;
        // A kind outside these three cases leaves mSuffix null.
        switch (mKind)
        {
            case TokenKind.None:
                mSuffix = string.Empty;
                break;
            case TokenKind.Optional:
                mSuffix = StringTable.Get(-302986147);
                break;
            case TokenKind.Repeated:
                mSuffix = StringTable.Get(-302986171);
                break;
        }
    }

    public Token GetToken()
    {
        return mToken;
    }

    public TokenKind GetKind()
    {
        return mKind;
    }

    public override string ToRegexString()
    {
        string format;
        if (mToken.IsSingleToken)
            format = StringTable.Get(-302986163);
        else
            format = StringTable.Get(-302985795);

        // Format arguments are, in order, the token text, the body and the suffix; which format
        // string is used depends on whether the token is single.
        return string.Format(format, GetToken().ToString(), GetBody(), mSuffix);
    }
}
