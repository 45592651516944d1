using System.Collections;
using UnityEngine;

/// <summary>Flashes shapes of the hero editor: a shape pulses green, then takes its colours back.</summary>
public class ObjectTransparencyController : MonoBehaviour
{
    public static ObjectTransparencyController Instance;

    public Color pulseColour = Color.green;
    public float pulseTime = 0.5f;

    void Awake()
    {
        Instance = this;
    }

    public IEnumerator ObjectPulseGreen(GameObject target)
    {
        Renderer renderer = target != null ? target.GetComponent<Renderer>() : null;
        if (renderer == null || renderer.material == null)
        {
            yield break;
        }
        Color original = renderer.material.color;
        renderer.material.color = pulseColour;
        yield return new WaitForSeconds(pulseTime);
        if (renderer != null)
        {
            renderer.material.color = original;
        }
    }
}
