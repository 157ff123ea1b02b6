/// <summary>
/// A part of a described key sequence: a single key or a node grouping other parts.
/// </summary>
public abstract class Binding
{
    /// <summary>
    /// True when the part is shown without parentheses; a single key always is.
    /// </summary>
    public virtual bool IsEmpty
    {
        get
        {
            return true;
        }
    }
}
