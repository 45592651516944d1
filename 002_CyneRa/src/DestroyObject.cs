using UnityEngine;

/* 
 * attach to a okay-to-delete gameobject which will contain the gameobject to be deleted (eg. deleting buildingblock object using joint trigger)
 * otherwise if you delete the joint gameObject then your reference is missing as it gets automatically destroyed along with the joint
 * just call DestroyTarget() in the script
 */

public class DestroyObject : MonoBehaviour
{
    public GameObject target;
    public void DestroyTarget()
    {
        // Destroy is deferred to the end of the frame, and a null or already destroyed target is
        // simply skipped, so calling this twice does no harm.
        Destroy(target);
    }
}
