/// <summary>
/// A file name held back until the rest of its file's information is known.
/// </summary>
internal sealed class CachedItem {

	/// <summary>
	/// The name.
	/// </summary>
	public string name;

	/// <summary>
	/// File reference of the parent folder.
	/// </summary>
	public long parentReference;

}
