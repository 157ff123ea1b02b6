/*
 * A file-system entry kept in a node table owned by its tree. Each node points to its parent by
 * index, and a root is a node whose ParentIndex equals its own Index. Paths are rebuilt by walking
 * these links through tree.NodeTable(): GetParentPathLength sizes a char buffer exactly, and names
 * are then copied backwards from the buffer's end. A null table slot on the way up makes path
 * methods return a string-table value and makes IsDeleted mark the node deleted. The static
 * comparers order nodes by comparing ancestor names level by level from the root down.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

public class FileNode
{
    public long Size;

    public DateTime CreatedTime;
    public DateTime ModifiedTime;
    public DateTime AccessedTime;

    public FileSystem tree;

    public string Name; // filename

    /// <summary>
    /// The slot of this node in the tree's node table. TryMarkDeleted clears exactly this slot.
    /// </summary>
    public uint Index;
    /// <summary>
    /// The slot of the parent in the same table. It equals Index for a root, and every upward walk
    /// stops on that test.
    /// </summary>
    public uint ParentIndex;

    /// <summary>
    /// Volatile, so a Deleted bit set under the lock in TryMarkDeleted is seen by threads that test
    /// it without locking.
    /// </summary>
    public volatile EntryFlags Flags; // flags

    public FileNode() { }

    public bool IsDirectory()
    {
        return (Flags & EntryFlags.Directory) == EntryFlags.Directory;
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// The file and folder counts live only on LinkedEntry. For other nodes the getters return -1
    /// and the setters throw.
    /// </summary>
    public int GetFileCount()
    {
        if (this is LinkedEntry)
        {
            return ((LinkedEntry)this).fileCount;
        }
        return -1;
    }

    public void SetFileCount(int value)
    {
        if (this is LinkedEntry)
        {
            ((LinkedEntry)this).fileCount = value;
            return;
        }
        throw new NotSupportedException();
    }

    public int GetFolderCount()
    {
        if (this is LinkedEntry)
        {
            return ((LinkedEntry)this).folderCount;
        }
        return -1;
    }

    public void SetFolderCount(int value)
    {
        if (this is LinkedEntry)
        {
            ((LinkedEntry)this).folderCount = value;
            return;
        }
        throw new NotSupportedException();
    }

    public int GetTotal()
    {
        if (this is LinkedEntry)
        {
            var entry = ((LinkedEntry)this);
            return (entry.folderCount + entry.fileCount);
        }
        return -1;
    }

    public string GetFullPath()
    {
        var nodes = this.tree.NodeTable();
        // A root's path is its name followed by one separator.
        if (ParentIndex == Index)
            return string.Concat(Name, Path.DirectorySeparatorChar);

        // A result of -1 means some ancestor's slot is empty.
        var parentLength = GetParentPathLength();
        if (parentLength == -1)
            return StringTable.Get(-302982925);

        // Worked example: for b.txt under a under root C:, the parent length is (1+1)+(1+2) = 5.
        // The buffer is 5 + 5 = 10 and is filled from the end as C:\a\b.txt.
        var buffer = new char[parentLength + Name.Length];
        var position = buffer.Length;

        PrependName(Name, buffer, ref position);

        // For a non-root node the parent walk runs at least once and adds at least 1, so this
        // branch is taken.
        if (parentLength > 0)
        {
            var current = this;

            while (current.Index != current.ParentIndex)
            {
                // This loop re-reads the table after GetParentPathLength has checked it; it does
                // not test for null itself.
                current = nodes.GetItem(current.ParentIndex);

                buffer[--position] = Path.DirectorySeparatorChar;
                PrependName(current.Name, buffer, ref position);
            }
        }

        return new string(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Counts every ancestor up to and including the root, each as its name plus one separator.
    /// </summary>
    private int GetParentPathLength()
    {
        var nodes = this.tree.NodeTable();
        
        int length = 0;
        var current = this;
        while (current.ParentIndex != current.Index)
        {
            current = nodes.GetItem(current.ParentIndex);
            if (current == null)
                return -1;

            length += 1 + current.Name.Length;
        }
        return length;
    }

    /// <summary>
    /// Path from same branch, without start/end '\' but with in between '\'.
    /// </summary>
    public string GetRelativePath()
    {
        var nodes = this.tree.NodeTable();
        if (ParentIndex == Index)
            return string.Empty;

        var parentLength = GetParentPathLength();
        if (parentLength == -1)
            return StringTable.Get(-302982925);

        // One separator fewer than the ancestors contribute, because no separator follows the
        // nearest ancestor and the node's own name is not included. For b.txt under a under root
        // C:, the length is 5 - 1 = 4 and the result is C:\a.
        var buffer = new char[parentLength - 1];
        var position = buffer.Length;

        if (parentLength > 0)
        {
            var current = this;
            while (current.Index != current.ParentIndex)
            {
                current = nodes.GetItem(current.ParentIndex);

                // The first name written is the nearest ancestor's, with nothing after it;
                // separators go only between names.
                if (position != buffer.Length)
                    buffer[--position] = Path.DirectorySeparatorChar;
                PrependName(current.Name, buffer, ref position);
            }
        }

        return new string(buffer, 0, parentLength - 1);
    }

    private void PrependName(string text, char[] buffer, ref int position)
    {
        for (int i = text.Length - 1; i >= 0; --i)
        {
            buffer[--position] = text[i];
        }
    }

    public bool IsRoot()
    {
        return this.Index == ParentIndex;
    }

    public bool IsDeleted()
    {
        // A node is also treated as deleted when any ancestor's slot is empty, and such a node is
        // then marked deleted itself.
        if ((Flags & EntryFlags.Deleted) == EntryFlags.Deleted)
        {
            return true;
        }

        var nodes = this.tree.NodeTable();
        var current = this;
        while (current.ParentIndex != current.Index)
        {
            current = nodes.GetItem(current.ParentIndex);
            if (current == null)
            {
                TryMarkDeleted();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Mark this node as deleted
    /// </summary>
    public bool TryMarkDeleted()
    {
        // The flag is checked again under the lock, so only one caller sets it, clears the slot
        // and gets true.
        if ((Flags & EntryFlags.Deleted) != EntryFlags.Deleted)
        {
            lock (this)
            {
                if ((Flags & EntryFlags.Deleted) != EntryFlags.Deleted)
                {
                    Flags |= EntryFlags.Deleted;
                    // Clearing the slot makes this node a missing ancestor for its descendants, so
                    // their IsDeleted calls later mark them deleted as well.
                    tree.NodeTable().SetItem(Index, null);
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Orders nodes by comparing ancestor names at equal depth from the root down. When every
    /// shared level is equal, the shallower path sorts first: C:\a comes before C:\a\b, and equal
    /// paths give 0.
    /// </summary>
    public static int ComparePaths(FileNode first, FileNode second)
    {
        int firstSteps, secondSteps;
        var result = CompareAtDepth(first, second, out firstSteps, out secondSteps);
        if (result != 0 || (firstSteps == 0 && secondSteps == 0))
        {
            return result;
        }

        if (firstSteps == 0)
            return -1;

        return 1;
    }

    /// <summary>
    /// Roots sort before non-roots. Other nodes are ordered by their parent directories' paths
    /// alone, so two nodes under the same parent compare as 0 whatever their names.
    /// </summary>
    public static int CompareSiblings(FileNode first, FileNode second)
    {
        if (first.IsRoot() || second.IsRoot())
        {
            if (first.IsRoot() && second.IsRoot())
                return 0;

            if (first.IsRoot())
                return -1;

            return 1;
        }

        first = first.tree.NodeTable().GetItem(first.ParentIndex);
        second = second.tree.NodeTable().GetItem(second.ParentIndex);
        if (first == second)
            return 0;

        int firstSteps, secondSteps;
        var result = CompareAtDepth(first, second, out firstSteps, out secondSteps);
        if (result != 0 || (firstSteps == 0 && secondSteps == 0))
        {
            return result;
        }

        if (firstSteps == 0)
            return -1;

        return 1;
    }

    /// <summary>
    /// Recurses on both parents until one side reaches a root, then walks the other side up to its
    /// root and counts the steps. The step counts come back unchanged through every level. Each
    /// level climbs its deeper node by that count, so names are compared at the same depth. Worked
    /// example: for a against b under a, the inner call reports secondSteps 1, and b climbs once to
    /// a, giving 0.
    /// </summary>
    static int CompareAtDepth(FileNode first, FileNode second, out int firstSteps, out int secondSteps)
    {
        // A missing node sorts before a present one, and two missing nodes compare equal.
        if (first == null && second == null)
        {
            firstSteps = 0;
            secondSteps = 0;
            return 0;
        }

        if (first == null)
        {
            firstSteps = 0;
            secondSteps = 0;
            return -1;
        }

        if (second == null)
        {
            firstSteps = 0;
            secondSteps = 0;
            return 1;
        }

        if (first.IsRoot() || second.IsRoot())
        {
            if (first.IsRoot() && second.IsRoot())
            {
                firstSteps = 0;
                secondSteps = 0;
                return CompareNames(first, second);
            }

            if (first.IsRoot())
            {
                var ancestor = second;
                int steps = 0;
                
                do
                {
                    ancestor = ancestor.tree.NodeTable().GetItem(ancestor.ParentIndex);
                    ++steps;
                } while (ancestor != null && !ancestor.IsRoot());
                
                firstSteps = 0;
                secondSteps = steps;
                // When the deeper side's chain breaks before a root, that side sorts first.
                return ancestor == null ? 1 : CompareNames(first, ancestor);
            }
            else
            {
                var ancestor = first;
                int steps = 0;

                do
                {
                    ancestor = ancestor.tree.NodeTable().GetItem(ancestor.ParentIndex);
                    ++steps;
                } while (ancestor != null && !ancestor.IsRoot());

                firstSteps = steps;
                secondSteps = 0;
                return ancestor == null ? -1 : CompareNames(ancestor, second);
            }
        }
        var firstParent = first.tree.NodeTable().GetItem(first.ParentIndex);
        var secondParent = second.tree.NodeTable().GetItem(second.ParentIndex);
        var result = CompareAtDepth(firstParent, secondParent, out firstSteps, out secondSteps);

        if (result != 0)
            return result;
        // These loops lift the deeper node to the depth of the other before their names are
        // compared.
        for (int i = 0; i < firstSteps; ++i)
        {
            first = first.tree.NodeTable().GetItem(first.ParentIndex);
        }
        for (int i = 0; i < secondSteps; ++i)
        {
            second = second.tree.NodeTable().GetItem(second.ParentIndex);
        }
        return CompareNames(first, second);
    }

    private static int CompareNames(FileNode first, FileNode second)
    {
        // The same node compares equal without consulting the names.
        if (first == second)
            return 0;

        return PatternMatching.CompareNames(first.Name, second.Name);
    }

    internal virtual FileNode ShallowCopy()
    {
        // MemberwiseClone copies field values, so the copy shares Name and the tree reference with
        // the original.
        return (FileNode) this.MemberwiseClone();
    }
}
