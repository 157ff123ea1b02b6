/// <summary>
/// Swaps two variables.
/// </summary>
public static class ReferenceSwapper {

	public static void Swap<T>(ref T first, ref T second) {
		T swap = first;
		first = second;
		second = swap;
	}

}
