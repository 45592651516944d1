using UnityEngine;

public class BrowserItemClick : MonoBehaviour
{
    public static BrowserItemClick Instance;
}
