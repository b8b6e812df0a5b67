// Stand-in for the game's Singleton<T>: a MonoBehaviour whose live instance is reachable statically.
using UnityEngine;

public partial class Singleton<T> : MonoBehaviour where T : Singleton<T>
{
    private static T _instance;

    public static T Instance
    {
        get { return _instance != null ? _instance : null; }
    }

    protected virtual void Awake()
    {
        if (_instance != null && !ReferenceEquals(_instance, this)) return;
        _instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this)) _instance = null;
    }
}
