using UnityEngine;

/// <summary>A colour button of the editor's palette: its matcap and material values (its colour is its renderer's).</summary>
public class PaletteColor : MonoBehaviour
{
    public int matcap;
    public float metallic;
    public float smoothness;
    public float normalStrength;
}
