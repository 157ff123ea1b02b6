/*
 * Holds a text value and renders it between two fixed strings, either as a new string through
 * ToString or appended to a caller's StringBuilder.
 */
using System.Text;

public sealed class WrappedText : MarkupElement
{
  private string text;

  public WrappedText(string value)
  {
    this.text = value;
  }

  public string GetText()
  {
    return text;
  }

  public override string ToString()
  {
    return StringTable.Get(-302986898) + text + StringTable.Get(-302986927);
  }

  public void AppendTo(StringBuilder sb)
  {
    sb.Append(StringTable.Get(-302986898));
    sb.Append(text);
    sb.Append(StringTable.Get(-302986927));
  }
}
