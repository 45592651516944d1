// Stand-in for NGUI's UIViewport (the NGUI UI plugin): fits a camera's view between two corner
// transforms of the interface.
using UnityEngine;

public partial class UIViewport : MonoBehaviour
{
    public Transform topLeft;
    public Transform bottomRight;
}
