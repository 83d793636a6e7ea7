// Stand-in for System.Collections.Generic.PriorityQueue<TElement, TPriority> of .NET 6, which .NET
// Framework 4.8 lacks and no package served here provides. A binary min-heap with the members the
// add-in calls (OpenPit/Logic/Haul.cs); compiled into DraneVik.Plugin.
namespace System.Collections.Generic;

internal sealed class PriorityQueue<TElement, TPriority>
{
    private readonly List<(TElement Element, TPriority Priority)> _heap = new();
    private readonly IComparer<TPriority> _comparer = Comparer<TPriority>.Default;

    public int Count => _heap.Count;

    public void Enqueue(TElement element, TPriority priority)
    {
        _heap.Add((element, priority));
        for (int i = _heap.Count - 1; i > 0;)
        {
            int parent = (i - 1) / 2;
            if (_comparer.Compare(_heap[i].Priority, _heap[parent].Priority) >= 0) break;
            (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
            i = parent;
        }
    }

    public bool TryDequeue(out TElement element, out TPriority priority)
    {
        if (_heap.Count == 0) { element = default!; priority = default!; return false; }
        (element, priority) = _heap[0];
        _heap[0] = _heap[^1];
        _heap.RemoveAt(_heap.Count - 1);
        for (int i = 0; ;)
        {
            int l = 2 * i + 1, r = l + 1, m = i;
            if (l < _heap.Count && _comparer.Compare(_heap[l].Priority, _heap[m].Priority) < 0) m = l;
            if (r < _heap.Count && _comparer.Compare(_heap[r].Priority, _heap[m].Priority) < 0) m = r;
            if (m == i) break;
            (_heap[i], _heap[m]) = (_heap[m], _heap[i]);
            i = m;
        }
        return true;
    }
}
