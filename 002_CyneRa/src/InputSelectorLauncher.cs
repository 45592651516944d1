using UnityEngine;

/// <summary>
/// Makes the gesture of the input option the player picked (UserSettings.selectedGesture) under
/// this object, for a tutorial's DisplayGesture to animate.
/// </summary>
public class InputSelectorLauncher : MonoBehaviour
{
    public string prefabFolder = "gestures/";

    public GameObject CreateGesturePrefab()
    {
        GameObject prefab = Resources.Load(prefabFolder + UserSettings.selectedGesture.prefabName) as GameObject;
        GameObject gesture = prefab != null ? Instantiate(prefab) : new GameObject(UserSettings.selectedGesture.prefabName, typeof(Animator));
        gesture.transform.parent = transform;
        gesture.transform.localPosition = Vector3.zero;
        gesture.transform.localRotation = Quaternion.identity;
        gesture.transform.localScale = Vector3.one;
        return gesture;
    }
}
