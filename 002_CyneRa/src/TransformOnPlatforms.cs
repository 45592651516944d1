/*
 * Applies configured local position, rotation or scale, or deactivates the object, when the app
 * runs on one of the ticked platforms. DoAction runs in Start and again in every Update, so while
 * the object stays active the configured values are written each frame over any other change to
 * them.
 */
using UnityEngine;

public class TransformOnPlatforms : MonoBehaviour {

    public bool changePosition = false;
    public Vector3 newPosition;

    public bool changeRotation = false;
    public Vector3 newEulerAngles;

    public bool changeScale = false;
    public Vector3 newScale = Vector3.one;


    public bool disable = false;

    public bool iOS = false;
    public bool android = false;
    public bool windows = false;
    public bool mac = false;
    public bool editor = false;
    public bool skipChromebook = false;


    // Use this for initialization
	void Start () {
        DoAction();
	}

    // Update is called once per frame
    void Update()
    {
        DoAction();
    }

    void DoAction() {
        bool isChromebook = false;

        string deviceModel = SystemInfo.deviceModel.ToLower();

        if (Input.touchSupported && (!deviceModel.Contains("google") || deviceModel.Contains("pixel"))) {
            isChromebook = true;
        }
        
        // The platform flags select where the changes apply; skipChromebook has no effect.
        bool onPlatform = (iOS && Application.platform == RuntimePlatform.IPhonePlayer)
            || (android && Application.platform == RuntimePlatform.Android)
            || (windows && Application.platform == RuntimePlatform.WindowsPlayer)
            || (mac && Application.platform == RuntimePlatform.OSXPlayer)
            || (editor && Application.isEditor);
        // Desktop players match only WindowsPlayer or OSXPlayer, so play mode in the editor needs
        // the editor flag.
        if (onPlatform) {
            if (disable) {
                // Deactivating ends Update calls, so later frames write nothing more; the
                // transform changes below still run this one time.
                this.gameObject.SetActive(false);
            }
        
            if (changePosition) {
                this.transform.localPosition = newPosition;
            }

            if (changeRotation) {
                this.transform.localRotation = Quaternion.Euler(newEulerAngles);
            }

            if (changeScale) {
                this.transform.localScale = newScale;
            }
        }
    }
}
