/*
 * On small screens, swaps this object for its replacement by activating that one and deactivating
 * itself.
 */
using UnityEngine;

public class SubstituteOnSmallScreens : MonoBehaviour
{
    public GameObject replacement;

    private void Start()
    {
        if (PerfManager.Instance.isSmallScreen)
        {
            replacement.SetActive(true);
            gameObject.SetActive(false);
        }
    }
}
