using System;

/// <summary>
/// Represents a matcher which applies a chain of other matchers to the ancestors of a node.
/// </summary>
/// <typeparam name="TPair">The type of the objects which this matcher evaluates.</typeparam>
public sealed class ChainValidator<TPair> : Matcher<TPair> where TPair : FileNode
{
    #region Fields

    /// <summary>
    /// An array of other matchers.
    /// </summary>
    private readonly Matcher<TPair>[] predicates;

    /// <summary>
    /// The nodes, looked up by their index.
    /// </summary>
    private readonly SparseArray<TPair> sequence;

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ChainValidator{TPair}"/> class with the specified values.
    /// </summary>
    /// <param name="predicates">An array of other matchers.</param>
    /// <param name="sequence">The nodes, looked up by their index.</param>
    public ChainValidator(Matcher<TPair>[] predicates, SparseArray<TPair> sequence)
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
    /// <param name="pair">A node.</param>
    /// <returns>Whether the ancestors of the specified node pass through the chain of matchers.</returns>
    public bool Matches(TPair pair)
    {
        // A node that is its own parent is a root; it has no ancestors to test, so it never
        // matches, even with an empty chain.
        if (pair.Index == pair.ParentIndex)
        {
            return false;
        }

        TPair nextPair = Fetch(pair.ParentIndex);
        // The last matcher tests the immediate parent and each earlier one tests the next ancestor
        // up, so the chain reads from the outermost folder to the innermost. With three matchers,
        // matcher 2 checks the parent, 1 the grandparent and 0 the great-grandparent.
        for (int i = predicates.Length - 1; i >= 0; --i)
        {
            // A missing ancestor fails the whole chain, so a node sitting fewer levels deep than
            // there are matchers never matches.
            if (nextPair == null || !predicates[i].Matches(nextPair))
            {
                return false;
            }

            // Stepping past a root yields no node, which makes the next iteration fail instead of
            // looping on the root forever.
            nextPair = nextPair.ParentIndex != nextPair.Index ? Fetch(nextPair.ParentIndex) : default(TPair);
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
    private TPair Fetch(uint index)
    {
        // An index past the end gives the default value, which callers treat as a missing node
        // rather than an error.
        if (index < sequence.GetLongLength())
        {
            return sequence.GetItem(index);
        }

        return default(TPair);
    }

    #endregion
}
