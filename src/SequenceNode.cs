/*
 * Holds an ordered list of child bindings and renders them as one string. Subclasses choose the
 * separator placed between children and whether each child is wrapped in parentheses. Both
 * emptiness and rendering collapse a node with a single child to that child.
 */
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Blok
/// </summary>
public abstract class SequenceNode : Binding
{
    private System.Collections.Generic.List<Binding> mTokenPatterns;

    /// <summary>
    /// Seperator
    /// </summary>
    public abstract string GetSeparator();
    /// <summary>
    /// Brocket
    /// </summary>
    public abstract bool ShouldGroupChildren();

    /// <summary>
    /// Blok olarak listeyi ata
    /// </summary>
    public SequenceNode(params Binding[] tkns)
    {
        // A null argument yields an empty list rather than null, so the Count checks below work on
        // a freshly built node.
        if (tkns == null)
            this.mTokenPatterns = new System.Collections.Generic.List<Binding>();
        else
            this.mTokenPatterns = new System.Collections.Generic.List<Binding>(tkns);
    }

    /// <summary>
    /// Blok olarak listeyi ata
    /// </summary>
    public SequenceNode(System.Collections.Generic.IEnumerable<Binding> tkns)
    {
        if (tkns == null)
            this.mTokenPatterns = new System.Collections.Generic.List<Binding>();
        else
            this.mTokenPatterns = new System.Collections.Generic.List<Binding>(tkns);
    }

    /// <summary>
    /// Özellik bloğunu alır
    /// </summary>
    public System.Collections.Generic.List<Binding> GetChildren()
    {
        // Returns the live list rather than a copy, so changes made by callers affect this node.
        return mTokenPatterns;
    }

    /// <summary>
    /// Özellik bloğunu verir
    /// </summary>
    public void SetChildren(System.Collections.Generic.List<Binding> value)
    {
        // The list is stored as given, without copying.
        mTokenPatterns = value;
    }

    public override bool IsEmpty
    {
        get
        {
            // Empty when there are no children or when the only child is empty; two or more
            // children count as non-empty even if every one of them is empty.
            if (mTokenPatterns.Count == 0)
                return true;
            if (mTokenPatterns.Count == 1)
                return mTokenPatterns[0].IsEmpty;
            return false;
        }
    }

    public override string ToString()
    {
        if (mTokenPatterns.Count == 0)
            return string.Empty;
        // A single child is returned as it renders, with no separator or parentheses.
        if (mTokenPatterns.Count == 1)
            return mTokenPatterns[0].ToString();
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        bool fst = true;
        foreach (Binding tp in mTokenPatterns)
        {
            string tmp = tp.ToString();
            // Children that render to null or empty text are skipped entirely and add no
            // separator. Example with separator '|' and grouping on: children a, an empty one and
            // b give (a)|(b).
            if (!string.IsNullOrEmpty(tmp))
            {
                if (fst)
                    fst = false;
                else
                    sb.Append(GetSeparator());
                // A child flagged empty that still renders text is appended without parentheses.
                if (!tp.IsEmpty && ShouldGroupChildren())
                    sb.Append('(');
                sb.Append(tmp);
                if (!tp.IsEmpty && ShouldGroupChildren())
                    sb.Append(')');
            }
        }
        return sb.ToString();
    }
}
