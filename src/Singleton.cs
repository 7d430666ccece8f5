/*
 * Gives each subclass T one static instance. Awake and OnEnable store the component that ran them,
 * so the most recently enabled one wins. main searches the scene only when the stored one is null
 * or destroyed.
 */
using UnityEngine;

/// <summary>
/// MonoBehaviour base with one live instance reachable through <see cref="main"/>.
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    private static T instance;

    public static T main
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<T>();
            }
            return instance;
        }
    }

    /// <summary>
    /// Reads main, so checking exists may itself trigger the scene search.
    /// </summary>
    public static bool exists
    {
        get { return main != null; }
    }

    protected virtual void Awake()
    {
        instance = (T)this;
    }

    protected virtual void OnEnable()
    {
        instance = (T)this;
    }

    protected virtual void OnDisable()
    {
    }
}
