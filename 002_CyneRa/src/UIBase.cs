using UnityEngine;

/// <summary>
/// Base of the replayer and quiz pages: InitUI builds a page once, SetDisplay shows or hides it.
/// </summary>
public abstract class UIBase : MonoBehaviour
{
    public abstract void InitUI();

    public virtual void SetDisplay(bool to)
    {
        gameObject.SetActive(to);
    }
}
