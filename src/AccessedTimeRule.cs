using System;

/// <summary>
/// Tests the node's accessed time.
/// </summary>
public sealed class AccessedTimeRule<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<DateTime> matcher;

    public AccessedTimeRule(Matcher<DateTime> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.AccessedTime);
    }
}
