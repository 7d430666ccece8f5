using System;
using System.Collections.Generic;

namespace TrafficAI
{
    /// <summary>
    /// Min-priority queue; equal priorities leave in insertion order. Unlike the BCL queue it can
    /// be emptied and re-prioritised by predicate.
    /// </summary>
    public class PriorityQueue<TElement, TPriority> where TPriority : IComparable<TPriority>
    {
        private readonly List<(TElement element, TPriority priority)> items = new List<(TElement, TPriority)>();

        public int Count => items.Count;

        public void Enqueue(TElement element, TPriority priority)
        {
            int index = items.FindIndex(item => item.priority.CompareTo(priority) > 0);
            items.Insert(index < 0 ? items.Count : index, (element, priority));
        }

        public TElement Dequeue()
        {
            if (items.Count == 0) throw new InvalidOperationException("Queue empty.");
            TElement element = items[0].element;
            items.RemoveAt(0);
            return element;
        }

        public void EmptyQueue() => items.Clear();

        /// <summary>
        /// Gives every element that matches the new priority.
        /// </summary>
        public void ChangePriority(Predicate<TElement> match, TPriority priority)
        {
            List<TElement> matched = new List<TElement>();
            items.RemoveAll(item =>
            {
                if (!match(item.element)) return false;
                matched.Add(item.element);
                return true;
            });
            foreach (TElement element in matched)
                Enqueue(element, priority);
        }
    }
}
