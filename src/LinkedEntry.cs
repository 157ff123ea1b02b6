public sealed class LinkedEntry : FileNode
{
	public int primaryIndex = -1;

	public int secondaryIndex = -1;
}
