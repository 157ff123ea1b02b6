using System;

/// <summary>
/// What a search asks for. A null condition, or a NoCondition instance, means no condition.
/// </summary>
public sealed class ArchiveRequest
{
    private readonly string query;
    private readonly bool notRooted;
    private readonly bool pathQuery;
    private readonly Matcher<string>[] masks;
    private readonly Matcher<string>[] rootedMasks;
    private readonly bool includeFiles;
    private readonly bool includeFolders;
    private readonly Matcher<string> name;
    private readonly Matcher<long> size;
    private readonly Matcher<DateTime> modified;
    private readonly Matcher<DateTime> created;
    private readonly Matcher<DateTime> accessed;

    public ArchiveRequest(string query, bool notRooted, bool pathQuery, Matcher<string>[] masks, Matcher<string>[] rootedMasks, bool includeFiles, bool includeFolders, Matcher<string> name, Matcher<long> size, Matcher<DateTime> modified, Matcher<DateTime> created, Matcher<DateTime> accessed)
    {
        this.query = query;
        this.notRooted = notRooted;
        this.pathQuery = pathQuery;
        this.masks = masks;
        this.rootedMasks = rootedMasks;
        this.includeFiles = includeFiles;
        this.includeFolders = includeFolders;
        this.name = name;
        this.size = size;
        this.modified = modified;
        this.created = created;
        this.accessed = accessed;
    }

    /// <summary>
    /// The query text.
    /// </summary>
    public string GetQuery()
    {
        return query;
    }

    /// <summary>
    /// Whether the query is taken as not rooted whatever its text.
    /// </summary>
    public bool IsNotRooted()
    {
        return notRooted;
    }

    /// <summary>
    /// Whether the query names a path.
    /// </summary>
    public bool IsPathQuery()
    {
        return pathQuery;
    }

    /// <summary>
    /// The folder masks.
    /// </summary>
    public Matcher<string>[] GetMasks()
    {
        return masks;
    }

    /// <summary>
    /// The folder masks of a rooted query.
    /// </summary>
    public Matcher<string>[] GetRootedMasks()
    {
        return rootedMasks;
    }

    /// <summary>
    /// Whether files are included; false finds folders only.
    /// </summary>
    public bool IncludesFiles()
    {
        return includeFiles;
    }

    /// <summary>
    /// Whether folders are included; false finds files only.
    /// </summary>
    public bool IncludesFolders()
    {
        return includeFolders;
    }

    /// <summary>
    /// The condition on the name.
    /// </summary>
    public Matcher<string> GetNameCondition()
    {
        return name;
    }

    /// <summary>
    /// The condition on the size.
    /// </summary>
    public Matcher<long> GetSizeCondition()
    {
        return size;
    }

    /// <summary>
    /// The condition on the modified time.
    /// </summary>
    public Matcher<DateTime> GetModifiedCondition()
    {
        return modified;
    }

    /// <summary>
    /// The condition on the created time.
    /// </summary>
    public Matcher<DateTime> GetCreatedCondition()
    {
        return created;
    }

    /// <summary>
    /// The condition on the accessed time.
    /// </summary>
    public Matcher<DateTime> GetAccessedCondition()
    {
        return accessed;
    }
}
