using System.Collections.Generic;

/// <summary>
/// The data runs of one $DATA attribute of the $MFT.
/// </summary>
public sealed class RecordBatch {

	/// <summary>
	/// Where in the $MFT data these runs start, in bytes (starting VCN times the cluster size).
	/// </summary>
	public long start;

	/// <summary>
	/// The runs, in order.
	/// </summary>
	public List<Extent2> items;

}
