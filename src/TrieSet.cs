/*
 * Serves trie nodes from an OleDb session rather than from memory: each cursor wraps the session
 * and a numeric key, and the children of a key are streamed from the session.
 */
using System.Collections.Generic;

public sealed class TrieSet : TrieBase<int, TrieCursor>
{
    private OleDbSession session;
    private TrieCursor root;

    public TrieSet(string connectionString)
    {
        session = new OleDbSession(connectionString);
    }

    /// <summary>
    /// Begin commits earlier work on the session and End commits the update.
    /// </summary>
    public void BeginUpdate()
    {
        session.CommitTransaction();
    }

    public void EndUpdate()
    {
        session.CommitTransaction();
    }

    /// <summary>
    /// Created on first use for key 0 and reused afterwards.
    /// </summary>
    protected override TrieCursor GetRoot()
    {
        if (root == null)
        {
            root = new TrieCursor(session, 0);
        }
        return root;
    }

    protected override void SetEntry(char key, TrieCursor cursor)
    {
    }

    protected override IEnumerable<TrieCursor> EnumerateChildren(char key)
    {
        // Lazy: the session is queried only when the sequence is enumerated, and each id becomes a
        // new cursor on the same session.
        foreach (int childKey in session.StreamIds(key))
        {
            yield return new TrieCursor(session, childKey);
        }
    }
}
