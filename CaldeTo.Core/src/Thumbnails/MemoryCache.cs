namespace CaldeTo.Core.Thumbnails;

/// <summary>
/// A small in-process cache bounded by count and an estimated cost, evicting least
/// recently used entries. Thread safe. An entry larger than the cost limit is still
/// admitted (it evicts everything else).
/// </summary>
public sealed class MemoryCache<TValue> where TValue : class
{
    private readonly int _countLimit;
    private readonly long _costLimit;
    private long _cost;
    private readonly object _gate = new();
    /// <summary>key, value, cost</summary>
    private readonly Dictionary<string, LinkedListNode<(string Key, TValue Value, long Cost)>> _map = new();
    private readonly LinkedList<(string Key, TValue Value, long Cost)> _lru = new();

    public MemoryCache(int countLimit, long costLimit)
    {
        _countLimit = countLimit;
        _costLimit = costLimit;
    }

    public TValue? Get(string key)
    {
        lock (_gate)
        {
            if (!_map.TryGetValue(key, out var node)) return null;
            // Moving the node to the front marks it most recently used; the tail is evicted first.
            _lru.Remove(node);
            _lru.AddFirst(node);
            return node.Value.Value;
        }
    }

    public void Set(string key, TValue value, long cost)
    {
        lock (_gate)
        {
            // Replacing a key subtracts the old cost first so _cost stays the sum of live entries.
            if (_map.TryGetValue(key, out var existing))
            {
                _lru.Remove(existing);
                _cost -= existing.Value.Cost;
            }
            var node = _lru.AddFirst((key, value, cost));
            _map[key] = node;
            _cost += cost;

            // The newly added node is never evicted, which is why an oversized entry stays and
            // pushes everything else out.
            while ((_map.Count > _countLimit || _cost > _costLimit)
                && _lru.Last is { } last && !ReferenceEquals(last, node))
            {
                _lru.RemoveLast();
                _map.Remove(last.Value.Key);
                _cost -= last.Value.Cost;
            }
        }
    }

    /// <summary>Removes entries whose key matches the predicate.</summary>
    public void RemoveWhere(Func<string, bool> match)
    {
        lock (_gate)
        {
            // Keys are copied to a list before removing, since the dictionary cannot change while
            // it is enumerated.
            foreach (var key in _map.Keys.Where(match).ToList())
            {
                var node = _map[key];
                _lru.Remove(node);
                _map.Remove(key);
                _cost -= node.Value.Cost;
            }
        }
    }

    public void Clear()
    {
        lock (_gate) { _map.Clear(); _lru.Clear(); _cost = 0; }
    }
}
