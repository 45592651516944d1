using UnityEngine;

/// <summary>
/// Base of the scene's single managers reached as Singleton&lt;T&gt;.Instance (World, DoodlerIO):
/// the component sets Instance when it wakes.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; private set; }

    protected virtual void Awake()
    {
        Instance = this as T;
    }

    protected virtual void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
