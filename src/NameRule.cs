/// <summary>
/// Tests the node's name.
/// </summary>
public sealed class NameRule<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<string> matcher;

    public NameRule(Matcher<string> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.Name);
    }
}
