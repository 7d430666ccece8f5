/*
 * A generic asset-backed list that acts as a set: Add skips null and items already present, and
 * Remove drops an item only if it is there.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class RuntimeSet<T> : ScriptableObject
{
    public List<T> Items = new List<T>();

    public void Add(T item)
    {
        if (item == null) return;

        if (!Items.Contains(item))
            Items.Add(item);
    }

    public void Remove(T item)
    {
        if (Items.Contains(item))
            Items.Remove(item);
    }

    public void Clear()
    {
        Items.Clear();
    }
}
