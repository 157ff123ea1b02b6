/// <summary>
/// Matches names that contain the filter text.
/// </summary>
public sealed class NameFilter : Matcher<string>
{
    private readonly string text;

    public NameFilter(string text)
    {
        this.text = text;
    }

    public bool Matches(string name)
    {
        return name.Contains(text);
    }
}
