using CyvoRo.Utils.FromDotNet35;

/// <summary>
/// Shared instance that matches directories only.
/// </summary>
public sealed class FoldersOnlyRule<T> : Matcher<T> where T : FileNode {
	private FoldersOnlyRule() {
	}

	private static FoldersOnlyRule<T> instance = new FoldersOnlyRule<T>();
	public static FoldersOnlyRule<T> GetInstance() {
		return instance;
	}

	public bool Matches(T node) {
		return node.IsDirectory();
	}
}
