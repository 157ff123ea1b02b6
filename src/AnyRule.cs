using CyvoRo.Utils.FromDotNet35;

/// <summary>
/// Shared instance that matches directories only.
/// </summary>
public sealed class AnyRule<T> : Matcher<T> where T : FileNode {
	private AnyRule() {
	}

	private static AnyRule<T> instance = new AnyRule<T>();
	public static AnyRule<T> GetInstance() {
		return instance;
	}

	public bool Matches(T node) {
		return node.IsDirectory();
	}
}
