using System;

/// <summary>
/// Tests the node's modified time.
/// </summary>
public sealed class ModifiedTimeRule<T> : Matcher<T> where T : FileNode
{
    private readonly Matcher<DateTime> matcher;

    public ModifiedTimeRule(Matcher<DateTime> matcher)
    {
        this.matcher = matcher;
    }

    public bool Matches(T node)
    {
        return matcher.Matches(node.ModifiedTime);
    }
}
