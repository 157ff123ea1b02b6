/*
 * Sequence node holding a value and a link to the next node; enumerating a node yields its own
 * value first, then follows Next until it reaches null.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class LinkedChain<T> : IEnumerable<T>, IEnumerable
{
	public LinkedChain<T> Next;

	public T Value;

	IEnumerator IEnumerable.GetEnumerator()
	{
		yield return Value;
		for (LinkedChain<T> cursor = Next; cursor != null; cursor = cursor.Next)
		{
			yield return cursor.Value;
		}
	}

	public IEnumerator<T> GetEnumerator()
	{
		yield return Value;
		for (LinkedChain<T> cursor = Next; cursor != null; cursor = cursor.Next)
		{
			yield return cursor.Value;
		}
	}
}
