/*
 * Maps each key to a list of values, creating the list the first time the key gets a value. Add,
 * AddToEach and AddRange all append, so duplicates are kept and each key's values stay in
 * insertion order. The getters return the stored lists and the dictionary's live key and value
 * collections, so changes made through them alter this dictionary.
 */
using System.Collections;
using System.Collections.Generic;

public sealed class MultiValueDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, List<TValue>>>, IEnumerable
{
    private Dictionary<TKey, List<TValue>> lists = new Dictionary<TKey, List<TValue>>();

    public MultiValueDictionary()
    {
    }

    public void Add(TKey key, TValue value)
    {
        List<TValue> list;
        if (!this.lists.TryGetValue(key, out list))
        {
            list = new List<TValue>();
            this.lists.Add(key, list);
        }
        list.Add(value);
    }

    public void AddToEach(IEnumerable<TKey> keys, TValue value)
    {
        foreach (TKey key in keys)
        {
            this.Add(key, value);
        }
    }

    public void AddRange(TKey key, IEnumerable<TValue> values)
    {
        List<TValue> list;
        if (this.lists.TryGetValue(key, out list))
        {
            list.AddRange(values);
        }
        else
        {
            // A new key gets a copy of the sequence, so an empty sequence still adds the key, with
            // an empty list.
            list = new List<TValue>(values);
            this.lists.Add(key, list);
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an absent key, as the Dictionary indexer does; TryGetValues
    /// avoids that.
    /// </summary>
    public List<TValue> GetValues(TKey key) =>
        this.lists[key];

    public int CountKeys() =>
        this.lists.Count;

    public bool ContainsKey(TKey key) =>
        this.lists.ContainsKey(key);

    public bool TryGetValues(TKey key, out List<TValue> values) =>
        this.lists.TryGetValue(key, out values);

    public Dictionary<TKey, List<TValue>>.KeyCollection GetKeys() =>
        this.lists.Keys;

    public Dictionary<TKey, List<TValue>>.ValueCollection GetValueLists() =>
        this.lists.Values;

    /// <summary>
    /// Yields values lazily, so changing the dictionary or one of its lists during enumeration
    /// makes the underlying enumerator throw.
    /// </summary>
    public IEnumerable<TValue> GetAllValues()
    {
        foreach (List<TValue> list in this.lists.Values)
        {
            foreach (TValue item in list)
            {
                yield return item;
            }
        }
    }

    public IEnumerator<KeyValuePair<TKey, List<TValue>>> GetEnumerator() =>
        this.lists.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() =>
        this.lists.GetEnumerator();
}
