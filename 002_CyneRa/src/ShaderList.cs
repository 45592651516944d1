/*
 * Holds an array of Shader references assigned in the Inspector.
 */
using UnityEngine;

public class ShaderList : MonoBehaviour
{
    public Shader[] list;
}
