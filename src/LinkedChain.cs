using System.Collections;
using System.Collections.Generic;

public sealed class LinkedChain<T0> : IEnumerable<T0>, IEnumerable
{
	public LinkedChain<T0> Next;

	public T0 Value;

	IEnumerator IEnumerable.GetEnumerator()
	{
		yield return Value;
		for (LinkedChain<T0> cursor = Next; cursor != null; cursor = cursor.Next)
		{
			yield return cursor.Value;
		}
	}

	public IEnumerator<T0> GetEnumerator()
	{
		yield return Value;
		for (LinkedChain<T0> cursor = Next; cursor != null; cursor = cursor.Next)
		{
			yield return cursor.Value;
		}
	}
}
