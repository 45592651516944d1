using UnityEngine;

/// <summary>
/// The buy-options panel of the editor; it lives while it is shown (Instance is set in Awake and
/// cleared when it is destroyed).
/// </summary>
public class BuyOptions : MonoBehaviour
{
    public static BuyOptions Instance;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
