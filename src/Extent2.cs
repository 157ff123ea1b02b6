/// <summary>
/// One data run: a stretch of the volume, in bytes.
/// </summary>
public struct Extent2 {

	/// <summary>
	/// Offset on the volume.
	/// </summary>
	public long offset;

	/// <summary>
	/// Length, in bytes.
	/// </summary>
	public long size;

}
