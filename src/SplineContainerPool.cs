/*
 * Hands out spline containers for flight splines, creating a new "FlightSpline" object under the
 * parent only when no released one is available. Released containers have their spline cleared and
 * are deactivated before they wait for reuse. all remembers every container ever created, so
 * ClearAll can destroy the lot, including ones callers still hold.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Splines;

/// <summary>
/// Reuses spline containers for generated flight splines, parented under one holder.
/// </summary>
public class SplineContainerPool
{
    private readonly Transform parent;
    private readonly Stack<SplineContainer> available = new Stack<SplineContainer>();
    private readonly List<SplineContainer> all = new List<SplineContainer>();

    public SplineContainerPool(Transform parent, CommonData commonData)
    {
        this.parent = parent;
    }

    public SplineContainer Get()
    {
        // Discards pooled entries that Unity has destroyed meanwhile, which compare equal to null,
        // until a live one turns up.
        while (available.Count > 0)
        {
            SplineContainer pooled = available.Pop();
            if (pooled != null)
            {
                pooled.gameObject.SetActive(true);
                return pooled;
            }
        }

        GameObject holder = new GameObject("FlightSpline");
        holder.transform.SetParent(parent);
        SplineContainer container = holder.AddComponent<SplineContainer>();
        all.Add(container);
        return container;
    }

    public void Release(SplineContainer container)
    {
        // A null container is ignored and is not pooled.
        if (container == null) { return; }
        container.Spline.Clear();
        container.gameObject.SetActive(false);
        available.Push(container);
    }

    /// <summary>
    /// Destroys every container's GameObject; Unity carries out the destruction at the end of the
    /// frame. It then forgets both lists, so later Get calls create fresh containers.
    /// </summary>
    public void ClearAll()
    {
        foreach (SplineContainer container in all)
        {
            if (container != null) { Object.Destroy(container.gameObject); }
        }
        all.Clear();
        available.Clear();
    }
}
