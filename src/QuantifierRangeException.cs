/*
 * A RegexFragment that keeps a lower count and an optional upper count and turns them into text in
 * GetBody. The one-number constructor leaves the upper count open. The two-number constructor
 * rejects negatives and puts the pair in order.
 */
using System;

public sealed class QuantifierRangeException : RegexFragment
{
  private int minimum;
  /// <summary>
  /// -1 means there is no upper count. Only the one-number constructor sets it, because the other
  /// constructor rejects negatives.
  /// </summary>
  private int maximum;

  public QuantifierRangeException(Token token, TokenKind kind, int first)
    : base(token, kind)
  {
    this.minimum = first;
    this.maximum = -1;
  }

  public QuantifierRangeException(Token token, TokenKind kind, int first, int second)
    : base(token, kind)
  {
    if (first < 0)
    {
      throw new ArgumentOutOfRangeException(StringTable.Get(-302986180));
    }
    if (second < 0)
    {
      throw new ArgumentOutOfRangeException(StringTable.Get(-302986195));
    }

    // Reversed arguments are accepted: (7, 3) stores minimum 3 and maximum 7.
    if (first <= second)
    {
      this.minimum = first;
      this.maximum = second;
    }
    else
    {
      this.minimum = second;
      this.maximum = first;
    }
  }

  public override bool IsSingleToken
  {
    get { throw new InvalidOperationException(); }
  }

  /// <summary>
  /// Picks one of three format strings: one for an open upper count, one for equal counts
  /// (formatted with one number), and one for a distinct range.
  /// </summary>
  protected override string GetBody()
  {
    if (maximum == -1)
    {
      return string.Format(StringTable.Get(-302986210), minimum);
    }
    else if (minimum == maximum)
    {
      return string.Format(StringTable.Get(-302986237), minimum);
    }
    else
    {
      return string.Format(StringTable.Get(-302986121), minimum, maximum);
    }
  }
}
