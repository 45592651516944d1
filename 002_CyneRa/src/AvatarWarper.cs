/*
 * Switches the world map from one map object to another when a collider tagged "Hero" enters this
 * trigger. Colliders with an MECharacter component on them or on a parent do not switch the map.
 */
using UnityEngine;

public class AvatarWarper : MonoBehaviour
{
    public GameObject from;
    public GameObject to;

    void OnTriggerEnter(Collider other)
    {
        if(other.tag == "Hero")
        {
            if(other.GetComponentInParent<MECharacter>() != null)
            {
                // Characters are excluded here rather than by layer
                return;
            }

            IsoWorld.Instance.ChangeMap(from, to);
        }
    }
}
