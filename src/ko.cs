/// <summary>
/// Tests the node's name.
/// </summary>
public sealed class ko<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<string> matcher;

    public ko(Matcher<string> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.Name);
    }
}
