using System;

/// <summary>
/// Tests the node's modified time.
/// </summary>
public sealed class ik<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<DateTime> matcher;

    public ik(Matcher<DateTime> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.ModifiedTime);
    }
}
