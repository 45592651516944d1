using UnityEngine;

/*
 * use to delete the connecting rod handler script if any joint breaks
 * should be added to all building blocks (so they have a place to be deleted)
 */

public class DetectJointBreak : MonoBehaviour
{
    public ConnectingRod connectingRod;

    /// <summary>
    /// Unity sends this to scripts on the object whose joint broke, after the joint is removed,
    /// with the force that broke it.
    /// </summary>
    void OnJointBreak(float breakForce)
    {
        Debug.Log("joint broken on " + name);
        // Nothing here guards the field, so every block needs connectingRod assigned or a joint
        // break throws.
        StartCoroutine(connectingRod.DeleteRod());
    }
}
