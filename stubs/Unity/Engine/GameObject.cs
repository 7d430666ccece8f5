// Part of the stand-in for the Unity engine: GameObject, Component, Transform and RectTransform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        private bool active = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            EngineHost.Register(this);
            Attach(new Transform());
        }

        public Transform transform { get; private set; }

        public GameObject gameObject => this;

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (transform.parent is null ? !isAsset : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy)
            {
                EngineHost.ActivationChanged(this, !was);
            }
        }

        public bool CompareTag(string value) => tag == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && transform.GetType() == type)
            {
                return transform;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            if (c is Transform replacement)
            {
                Transform old = transform;
                components.Remove(old);
                replacement.localPosition = old.localPosition;
                replacement.localRotation = old.localRotation;
                replacement.localScale = old.localScale;
                Transform parent = old.parent;
                foreach (Transform child in old.children.ToArray())
                {
                    child.SetParent(replacement, false);
                }
                old.SetParent(null, false);
                components.Insert(0, replacement);
                replacement.gameObject = this;
                transform = replacement;
                replacement.SetParent(parent, false);
                return replacement;
            }
            Attach(c);
            if (c is Behaviour b && activeInHierarchy)
            {
                EngineHost.Awaken(b);
            }
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t)
            {
                transform = t;
            }
            if (!isAsset)
            {
                EngineHost.Register(c);
            }
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return new T[0];
            }
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public bool CompareTag(string value) => gameObject.tag == value;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    /// <summary>Position and rotation relative to the parent (scale is held but not applied).</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;

        public Vector3 localScale = Vector3.one;

        public Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Quaternion localRotation
        {
            get => localRot;
            set => localRot = value;
        }

        public Vector3 position
        {
            get => parentTransform is null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 localEulerAngles
        {
            get => localRot.eulerAngles;
            set => localRot = Quaternion.Euler(value);
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                EngineHost.ActivationChanged(gameObject, !wasActive);
            }
        }

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }
}
