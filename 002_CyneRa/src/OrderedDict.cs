/*
 * Keeps a dictionary for lookup beside a list of keys that fixes their order, so values can be
 * read by key or by position. The key list and the dictionary must hold the same keys. Every
 * mutator updates both and sets a flag, and the Values list is rebuilt lazily on its next read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

public class OrderedDict<TKey, TValue>
{
    private List<TKey> list = new List<TKey>();
    private List<TValue> vallist = new List<TValue>();
    private bool vallistNeedsUpdate = true;
    private Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();

    public void Clear()
    {
        dict.Clear();
        list.Clear();
        vallist.Clear();
        vallistNeedsUpdate = true;
    }

    /// <summary>
    /// Position i is resolved through the key list, so it must be below Count. The setter replaces
    /// the value but keeps the key in its place.
    /// </summary>
    public TValue this[int i]
    {
        get
        {
            return dict[list[i]];
        }
        set
        {
            dict[list[i]] = value;
            vallistNeedsUpdate = true;
        }
    }
    public TValue this[TKey i]
    {
        get
        {
            return dict[i];
        }
        set
        {
            // A new key is appended at the end. An existing key keeps its position and only its
            // value changes.
            if (!dict.ContainsKey(i))
                list.Add(i);
            dict[i] = value;
            vallistNeedsUpdate = true;
        }
    }

    public bool ContainsKey(TKey k)
    {
        return dict.ContainsKey(k);
    }



    public int Count
    {
        get
        {
            return list.Count;
        }
    }

    public List<TKey> Keys
    {
        get
        {
            // Returns the internal key list itself, not a copy.
            return list;
        }
    }

    public List<TValue> Values
    {
        get
        {
            UpdateValueList();
            return vallist;
        }
    }

    public void Add(TKey k, TValue v)
    {
        // dict.Add throws on a duplicate key before list.Add runs, so neither collection changes.
        dict.Add(k, v);
        list.Add(k);
        CheckSanity();
        vallistNeedsUpdate = true;
    }

    public void Insert(int n, TKey k, TValue v)
    {
        // A duplicate key is rejected before list.Insert, so list and dict keep the same keys.
        if (dict.ContainsKey(k))
            throw new ArgumentException("An item with the same key has already been added.");
        list.Insert(n, k);
        dict.Add(k, v);
        CheckSanity();
        vallistNeedsUpdate = true;
    }

    public void Remove(TKey k)
    {
        list.Remove(k);
        dict.Remove(k);
        CheckSanity();
        vallistNeedsUpdate = true;
    }

    private void UpdateValueList()
    {
        // The list is rebuilt only after a mutation. For example, keys a, b followed by Insert(0,
        // c, ...) yields values in the order c, a, b.
        if (vallistNeedsUpdate)
        {
            vallist.Clear();
            for (int ind1 = 0; ind1 < list.Count; ind1++)
                vallist.Add(dict[list[ind1]]);
            vallistNeedsUpdate = false;
        }
    }

    public void Sort(Comparison<TValue> comp)
    {
        // Only the keys are reordered, each compared by the value it maps to. List.Sort is not
        // stable, so keys with equal values may swap.
        list.Sort((d1, d2) => comp(dict[d1], dict[d2]));
        vallistNeedsUpdate = true;
    }

    public IEnumerable<TValue> Where(Predicate<TValue> p)
    {
        List<TValue> ret = new List<TValue>(list.Count);
        for (int ind1 = 0; ind1 < list.Count; ind1++)
        {
            if (p(dict[list[ind1]]))
                ret.Add(dict[list[ind1]]);
        }
        return ret;
    }

    private void CheckSanity()
    {
    }
}
