namespace MitaNia.Core;

/// <summary>
/// LRU cache bounded by total payload bytes. Entry sizes are caller-supplied; adding an entry
/// evicts the oldest entries until the total is within the budget, always keeping the newest one.
/// </summary>
public sealed class CadByteCache<TKey, TValue> where TKey : notnull
{
    private Func<long> _budget;
    private readonly LinkedList<(TKey Key, TValue Value, long Bytes)> _order = new();
    private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, long Bytes)>> _entries = new();
    private long _bytes;

    public CadByteCache(Func<long> budget)
    {
        _budget = budget;
    }

    /// <summary>
    /// Every member locks the dictionary, so all reads and writes of the pair run under one lock.
    /// </summary>
    public long Bytes { get { lock (_entries) return _bytes; } }

    public int Count { get { lock (_entries) return _entries.Count; } }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_entries)
        {
            if (_entries.TryGetValue(key, out var node))
            {
                // A hit moves the entry to the tail, which marks it most recently used.
                _order.Remove(node);
                _order.AddLast(node);
                value = node.Value.Value;
                return true;
            }
        }
        value = default!;
        return false;
    }

    /// <summary>Inserts (replacing) an entry and evicts oldest entries down to the budget.</summary>
    public void Add(TKey key, TValue value, long bytes)
    {
        lock (_entries)
        {
            // Replacing a key removes its old size first so the total stays the sum of live
            // entries.
            if (_entries.Remove(key, out var existing))
            {
                _order.Remove(existing);
                _bytes -= existing.Value.Bytes;
            }
            var node = _order.AddLast((key, value, bytes));
            _entries[key] = node;
            _bytes += bytes;
            // The budget is read on every add, so a changed limit takes effect at the next insert.
            long budget = _budget();
            // Eviction stops at the last node, so a single entry bigger than the budget is still
            // kept.
            while (_bytes > budget && _order.First is { } oldest && !ReferenceEquals(oldest, _order.Last))
            {
                _order.RemoveFirst();
                _entries.Remove(oldest.Value.Key);
                _bytes -= oldest.Value.Bytes;
            }
        }
    }

    public void Clear()
    {
        lock (_entries)
        {
            _order.Clear();
            _entries.Clear();
            _bytes = 0;
        }
    }
}
