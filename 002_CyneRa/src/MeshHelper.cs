using UnityEngine;

/// <summary>Marks a shape whose display mesh is built by hand (ViewShape looks it up).</summary>
public class MeshHelper : MonoBehaviour
{
}
