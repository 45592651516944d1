using UnityEngine;

public class MicInput : MonoBehaviour
{
    public static MicInput Instance;
}
