using System;

/// <summary>
/// Represents a matcher which applies a chain of other matchers to the ancestors of a node.
/// </summary>
/// <typeparam name="T">The type of the objects which this matcher evaluates.</typeparam>
public sealed class ChainValidator<T> : Matcher<T> where T : FileNode
{
    #region Fields

    /// <summary>
    /// An array of other matchers.
    /// </summary>
    private readonly Matcher<T>[] predicates;

    /// <summary>
    /// The nodes, looked up by their index.
    /// </summary>
    private readonly SparseArray<T> sequence;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ChainValidator{T}"/> class with the specified values.
    /// </summary>
    /// <param name="predicates">An array of other matchers.</param>
    /// <param name="sequence">The nodes, looked up by their index.</param>
    public ChainValidator(Matcher<T>[] predicates, SparseArray<T> sequence)
    {
        // The arrays are kept by reference, so later changes to either one by the caller are seen
        // by this matcher.
        if (predicates == null)
        {
            throw new ArgumentNullException(nameof(predicates));
        }

        if (sequence == null)
        {
            throw new ArgumentNullException(nameof(sequence));
        }

        this.predicates = predicates;
        this.sequence = sequence;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Returns whether the ancestors of the specified node pass through the chain of matchers.
    /// </summary>
    /// <param name="node">A node.</param>
    /// <returns>Whether the ancestors of the specified node pass through the chain of matchers.</returns>
    public bool Matches(T node)
    {
        // A node that is its own parent is a root; it has no ancestors to test, so it never
        // matches, even with an empty chain.
        if (node.Index == node.ParentIndex)
        {
            return false;
        }

        T ancestor = Fetch(node.ParentIndex);
        // The last matcher tests the immediate parent and each earlier one tests the next ancestor
        // up, so the chain reads from the outermost folder to the innermost. With three matchers,
        // matcher 2 checks the parent, 1 the grandparent and 0 the great-grandparent.
        for (int i = predicates.Length - 1; i >= 0; --i)
        {
            // A missing ancestor fails the whole chain, so a node sitting fewer levels deep than
            // there are matchers never matches.
            if (ancestor == null || !predicates[i].Matches(ancestor))
            {
                return false;
            }

            // Stepping past a root yields no node, which makes the next iteration fail instead of
            // looping on the root forever.
            ancestor = ancestor.ParentIndex != ancestor.Index ? Fetch(ancestor.ParentIndex) : default(T);
        }

        // Ancestors above the last tested one are not checked, so the chain only has to match the
        // nearest folders.
        return true;
    }

    /// <summary>
    /// Returns the node at the specified index, or the default value if the index is out of range.
    /// </summary>
    /// <param name="index">The index of the node.</param>
    /// <returns>The node at the specified index, or the default value.</returns>
    private T Fetch(uint index)
    {
        // An index past the end gives the default value, which callers treat as a missing node
        // rather than an error.
        if (index < sequence.GetLongLength())
        {
            return sequence.GetItem(index);
        }

        return default(T);
    }

    #endregion
}
