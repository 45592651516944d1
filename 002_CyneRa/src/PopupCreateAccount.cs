using UnityEngine;

/// <summary>The create-account popup of the login screen.</summary>
public class PopupCreateAccount : MonoBehaviour
{
    public GameObject usernameTakenError;

    /// <summary>Lets the popup's buttons and inputs take clicks, or not (while a request runs).</summary>
    public void EnableDisableColliders(bool enabled)
    {
        foreach (Collider c in GetComponentsInChildren<Collider>(true))
            c.enabled = enabled;
    }

    public void ShowUsernameTakenError()
    {
        EnableDisableColliders(true);
        if (usernameTakenError != null)
            usernameTakenError.SetActive(true);
    }
}
