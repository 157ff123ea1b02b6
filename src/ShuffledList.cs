public sealed partial class ShuffledList<T> {
	private T[] items;
	private int count;
	private int[] order;
	private KeyComparer<bool, T, T> comparer;

	public ShuffledList(T[] values, KeyComparer<bool, T, T> valueComparer) {
		items = values;
		count = items.Length;
		comparer = valueComparer;
		// bxq runs only after items, count and comparer are assigned.
		order = bxq();
	}
}
