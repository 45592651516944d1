using System.Collections;
using UnityEngine;

/// <summary>
/// A rod of the gears module between two shapes: a hinged rod (a gear driving a shape around a
/// pin) or a joining rod (two pins held together). The joined shapes list it in their
/// connectingRods.
/// </summary>
public class ConnectingRod : MonoBehaviour
{
    public enum ConnectionType
    {
        hingedRod,
        joiningRod
    }

    public ConnectionType connectionType;
    public ViewShape viewOne;
    public ViewShape viewTwo;
    /// <summary>Where the free end follows the finger while the rod is drawn.</summary>
    public Vector3 fingerPosition;
    public float height;
    public bool pinsOnGear;
    public bool hingeJoints;

    /// <summary>Joins the two shapes with a rod of the given kind.</summary>
    public void Connect(ViewShape one, ViewShape two, ConnectionType type)
    {
        viewOne = one;
        viewTwo = two;
        connectionType = type;
        if (one != null && !one.connectingRods.Contains(this))
        {
            one.connectingRods.Add(this);
        }
        if (two != null && !two.connectingRods.Contains(this))
        {
            two.connectingRods.Add(this);
        }
        RefreshMesh();
    }

    /// <summary>True when exactly one end of the rod is the shape.</summary>
    public bool ContainsSingle(ViewShape shape)
    {
        return (viewOne == shape) != (viewTwo == shape);
    }

    /// <summary>Places the rod between its ends (or its first end and the finger while drawn).</summary>
    public void RefreshMesh()
    {
        Vector3 start = viewOne != null ? viewOne.transform.position : transform.position;
        Vector3 end = viewTwo != null ? viewTwo.transform.position : fingerPosition;
        transform.position = (start + end) * 0.5f;
        Vector3 along = end - start;
        if (along != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(along);
        }
        transform.localScale = new Vector3(1f, 1f, along.magnitude);
    }

    /// <summary>The rod sits on top of the taller of its two shapes.</summary>
    public void RefreshHeight()
    {
        float top = 0f;
        foreach (ViewShape view in new[] { viewOne, viewTwo })
        {
            if (view != null)
            {
                top = Mathf.Max(top, view.transform.position.z);
            }
        }
        height = top;
        RefreshMesh();
    }

    public void RefreshPins()
    {
        RefreshHeight();
    }

    /// <summary>pinsOnGear tells whether the pins sit on the gears or beside them.</summary>
    public void UpdatePlacement(bool onGear)
    {
        pinsOnGear = onGear;
        RefreshMesh();
    }

    public void AddHingeJoints(bool add)
    {
        hingeJoints = add;
    }

    public void RemoveAllConfigJoints()
    {
        hingeJoints = false;
    }

    /// <summary>Unhooks the rod from its shapes and the gears manager, then destroys it.</summary>
    public IEnumerator DeleteRod()
    {
        if (viewOne != null)
        {
            viewOne.connectingRods.Remove(this);
        }
        if (viewTwo != null)
        {
            viewTwo.connectingRods.Remove(this);
        }
        if (GearsManager.Instance != null)
        {
            GearsManager.Instance.connectingRods.Remove(this);
            if (GearsManager.Instance.inProgressRod == this)
            {
                GearsManager.Instance.inProgressRod = null;
            }
        }
        yield return null;
        Destroy(gameObject);
    }
}
