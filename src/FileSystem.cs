/// <summary>
/// A searchable file system: its node table, loading, and search runs.
/// </summary>
public interface FileSystem
{
    SparseArray<FileNode> NodeTable();

    void Start();

    RunHandle CreateRun(ArchiveRequest request, bool flag);

    void ExecuteRun(ProcessorRun run);
}
