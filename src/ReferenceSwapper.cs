/// <summary>
/// Swaps two variables.
/// </summary>
public static class ReferenceSwapper {

	public static void coc<T>(ref T first, ref T second) {
		T swap = first;
		first = second;
		second = swap;
	}

}
