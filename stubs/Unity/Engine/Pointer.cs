// Part of the stand-in for the Unity engine: the event system's pointer, driven by the host. A press goes to the
// pointer-down handler over the topmost UI graphic under the pointer, the release to the object that took the press.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        private static GameObject pressed;

        /// <summary>Presses the pointer at a screen position; returns the object that took the press, or null.</summary>
        public static GameObject PointerDown(Vector2 position)
        {
            Input.mousePosition = position;
            pressed = null;
            for (Transform t = Raycast(position)?.transform; !(t is null) && !pressed; t = t.parent)
            {
                IPointerDownHandler handler = t.gameObject.GetComponents<IPointerDownHandler>().FirstOrDefault(h => ((Behaviour)h).isActiveAndEnabled);
                if (handler != null)
                {
                    pressed = t.gameObject;
                    Execute(() => handler.OnPointerDown(PointerEvent(position)));
                }
            }
            return pressed;
        }

        /// <summary>Moves the pointer (a drag while it is pressed).</summary>
        public static void PointerMove(Vector2 position)
        {
            Input.mousePosition = position;
        }

        /// <summary>Releases the pointer; the object that took the press gets the release. Returns it, or null.</summary>
        public static GameObject PointerUp(Vector2 position)
        {
            Input.mousePosition = position;
            GameObject target = pressed;
            pressed = null;
            if (target)
            {
                foreach (IPointerUpHandler handler in target.GetComponents<IPointerUpHandler>())
                {
                    Execute(() => handler.OnPointerUp(PointerEvent(position)));
                }
            }
            return target;
        }

        /// <summary>The topmost raycast-target graphic whose rectangle holds the point: the last one in hierarchy order.</summary>
        private static GameObject Raycast(Vector2 position)
        {
            GameObject hit = null;
            var stack = new Stack<Transform>(live.OfType<GameObject>().Where(g => g.transform.parent is null && g.activeInHierarchy).Select(g => g.transform).Reverse());
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t is RectTransform rect && t.gameObject.GetComponents<Graphic>().Any(g => g.raycastTarget && g.enabled))
                {
                    Vector3 local = rect.InverseTransformPoint(position);
                    if (Mathf.Abs(local.x) <= rect.sizeDelta.x / 2f && Mathf.Abs(local.y) <= rect.sizeDelta.y / 2f)
                    {
                        hit = t.gameObject;
                    }
                }
                foreach (Transform child in t.children.Where(c => c.gameObject.activeSelf).Reverse())
                {
                    stack.Push(child);
                }
            }
            return hit;
        }

        private static PointerEventData PointerEvent(Vector2 position) => new PointerEventData { position = position, button = PointerEventData.InputButton.Left };

        private static void Execute(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
