/// <summary>
/// A regex fragment whose body is a lone question mark; reading IsSingleToken throws instead of
/// answering.
/// </summary>
public sealed class PlaceholderToken : RegexFragment {
    public PlaceholderToken(Token token, TokenKind kind) : base(token, kind) {
    }

    protected override string GetBody() {
        return '?'.ToString();
    }

    public override bool IsSingleToken {
        get {
            // Every read of this property fails, so callers must not query it on this fragment.
            throw new System.InvalidOperationException();
        }
    }
}
