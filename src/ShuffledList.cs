public sealed partial class ShuffledList<T> {
	private T[] items;
	private int count;
	private int[] order;
	private KeyComparer<bool, T, T> comparer;

	/// <summary>
	/// The array is held as given, not copied.
	/// </summary>
	public ShuffledList(T[] aItemsIn, KeyComparer<bool, T, T> hComparerIn) {
		items = aItemsIn;
		count = items.Length;
		comparer = hComparerIn;
		order = bxq();
	}
}
