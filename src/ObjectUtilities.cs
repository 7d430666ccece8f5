/*
 * Small helpers: a new random Guid, and a test that two lists hold the same items the same number
 * of times, in any order. Two null lists count as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class ObjectUtilities
{
    public static Guid GenerateUniqueID()
    {
        return Guid.NewGuid();
    }

    public static bool ListsAreEqualIgnoreOrder<T>(List<T> a, List<T> b)
    {
        if (a == null || b == null) { return a == b; }
        if (a.Count != b.Count) { return false; }
        return a.GroupBy(x => x).All(g => b.Count(y => EqualityComparer<T>.Default.Equals(y, g.Key)) == g.Count());
    }
}
