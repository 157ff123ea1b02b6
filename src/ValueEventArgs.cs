/*
 * Event arguments carrying one object, which GetValue returns as given.
 */
using System;

public class ValueEventArgs : EventArgs
{
  private object value;

  public ValueEventArgs(object argument)
  {
    this.value = argument;
  }

  public object GetValue()
  {
    return value;
  }
}
