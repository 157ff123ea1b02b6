/// <summary>
/// One data run: a stretch of the volume, in bytes.
/// </summary>
public struct Extent2 {

	/// <summary>
	/// Offset on the volume.
	/// </summary>
	public long ewr;

	/// <summary>
	/// Length.
	/// </summary>
	public long ews;

}
