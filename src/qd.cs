using System;

/// <summary>
/// Tests the node's accessed time.
/// </summary>
public sealed class qd<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<DateTime> matcher;

    public qd(Matcher<DateTime> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.AccessedTime);
    }
}
