using UnityEngine;

namespace CyneRa.PlatformPermissions
{
    /// <summary>
    /// Whether a camera exists and the system lets the game use it (QR log-in, photo challenges).
    /// The camera is a device that is not rebuilt here: the check finds no camera.
    /// </summary>
    public static class CameraPermission
    {
        public static bool hasCheckedCameraPermission;
        public static bool isCameraAvailable;
        public static bool isCameraAllowed;

        public static void RequestWindowsCameraPersmission()
        {
            isCameraAvailable = false;
            isCameraAllowed = false;
            hasCheckedCameraPermission = true;
            Debug.Log("Camera permission: no camera available");
        }
    }
}
