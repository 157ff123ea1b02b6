/// <summary>
/// Keys held together, joined by "+".
/// </summary>
public sealed class KeyGroup : SequenceNode
{
    public KeyGroup(params Binding[] bindings) : base(bindings)
    {
    }

    public override string GetSeparator()
    {
        return "+";
    }

    public override bool ShouldGroupChildren()
    {
        return true;
    }

    /// <summary>
    /// A copy with its own child list, so later changes to this group do not reach it.
    /// </summary>
    public KeyGroup Copy()
    {
        return new KeyGroup(this.GetChildren().ToArray());
    }
}
