using UnityEngine;

public class MaskedMakers : MonoBehaviour
{
    public static MaskedMakers Instance;
}
