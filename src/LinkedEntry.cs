/// <summary>
/// FileNode subtype carrying file and folder counts, both starting at -1.
/// </summary>
public sealed class LinkedEntry : FileNode
{
	public int fileCount = -1;

	public int folderCount = -1;
}
