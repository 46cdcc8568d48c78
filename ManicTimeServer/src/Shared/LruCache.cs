/*
 * A capacity-bounded cache with least-recently-used eviction. A dictionary finds each key's node
 * in a linked list kept in order of use, most recent first. Reads and writes move a key to the
 * front, and a write that takes the count over capacity drops the last node. Every operation locks
 * the dictionary, so both structures change together.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Shared;

/// <summary>A dictionary of at most capacity entries; the least recently used entry goes first.</summary>
public class LruCache<TKey, TValue>
{
    private readonly int _capacity;
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new();
    private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new();

    public LruCache(int capacity)
    {
        _capacity = capacity;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (_nodes)
        {
            if (_nodes.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }

            value = default;
            return false;
        }
    }

    public bool Remove(TKey key)
    {
        lock (_nodes)
        {
            if (!_nodes.Remove(key, out var node))
                return false;
            _order.Remove(node);
            return true;
        }
    }

    public TValue this[TKey key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key?.ToString());
        set
        {
            lock (_nodes)
            {
                Remove(key);
                _nodes[key] = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
                // With capacity 2: set A, set B, read A, then set C evicts B. With capacity 0 the
                // entry just added is removed at once.
                if (_nodes.Count > _capacity)
                {
                    _nodes.Remove(_order.Last!.Value.Key);
                    _order.RemoveLast();
                }
            }
        }
    }
}
