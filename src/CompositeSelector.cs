using System.Collections.Generic;

/// <summary>
/// Represents a sequence node that groups its children.
/// </summary>
public sealed class CompositeSelector : SequenceNode
{
    /// <summary>
    /// Initializes a new instance of the <see cref="CompositeSelector"/> class with the specified bindings.
    /// </summary>
    /// <param name="bindings">The bindings of this node.</param>
    public CompositeSelector(IEnumerable<Binding> bindings) : base(bindings)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CompositeSelector"/> class with the specified bindings.
    /// </summary>
    /// <param name="bindings">The bindings of this node.</param>
    public CompositeSelector(params Binding[] bindings) : base(bindings)
    {
    }

    /// <summary>
    /// Returns the separator placed between the children of this node.
    /// </summary>
    /// <returns>The separator placed between the children of this node.</returns>
    public override string GetSeparator()
    {
        // This separator is placed between the children of this node; the text comes from the
        // string table.
        return StringTable.Get(-302980308);
    }

    /// <summary>
    /// Returns whether the children of this node are grouped.
    /// </summary>
    /// <returns>Always <c>true</c>.</returns>
    public override bool ShouldGroupChildren()
    {
        // Grouping is fixed for this node type and does not depend on its bindings.
        return true;
    }
}
