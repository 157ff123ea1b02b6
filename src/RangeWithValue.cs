/*
 * Extends Range with an optional value of a second type. It tracks separately whether a value is
 * set, so a stored default value differs from no value.
 */
using System;
using CyvoRo.Utils;

public sealed class RangeWithValue<T0, T1> : Range<T0>, IEquatable<RangeWithValue<T0, T1>> where T0 : IComparable<T0>
{
	private T1 value;
	private Boolean hasValue = false;

	public RangeWithValue(T0 start, T0 end)
		: base(start, end)
	{

	}

	public RangeWithValue(Range<T0> range)
		: base(range)
	{

	}

	public RangeWithValue(T0 start, T0 end, T1 newValue)
		: this(start, end)
	{
		SetValue(newValue);
	}

	public RangeWithValue(Range<T0> range, T1 newValue)
		: this(range)
	{
		SetValue(newValue);
	}

	public T1 GetValue()
	{
		return value;
	}

	public void SetValue(T1 newValue)
	{
		value = newValue;
		hasValue = true;
	}

	public Boolean HasValue()
	{
		return hasValue;
	}

	public void ClearValue()
	{
		value = default(T1);
		hasValue = false;
	}

	/// <summary>
	/// Equal only when start and end compare equal, both ranges have a value or both lack one, and
	/// the values match by Object.Equals. A range holding default(T1) therefore differs from one
	/// with no value.
	/// </summary>
	public bool Equals(RangeWithValue<T0, T1> other)
	{
		if (GetStart().CompareTo(other.GetStart()) == 0)
		{
			if (GetEnd().CompareTo(other.GetEnd()) == 0 && HasValue() == other.HasValue())
			{
				return Object.Equals(GetValue(), other.GetValue());
			}
		}
		return false;
	}

    public override String ToString()
    {
        return String.Format(StringTable.Get(-302989228), base.ToString(), value);
    }
}
