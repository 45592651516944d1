using System.IO;
using UnityEngine;

namespace CyneRa.PlatformPermissions
{
    /// <summary>
    /// Whether the game may read and write the user's files (the file picker's import and
    /// export). The check writes and removes a probe file in the game's data folder.
    /// </summary>
    public static class StoragePermission
    {
        public static bool hasCheckedStoragePermission;
        public static bool isStoragePermission;

        public static void RequestWindowsStoragePermission()
        {
            try
            {
                string probe = Path.Combine(Application.persistentDataPath, ".storage-check");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                isStoragePermission = true;
            }
            catch (System.Exception e)
            {
                Debug.Log("Storage permission: " + e.Message);
                isStoragePermission = false;
            }
            hasCheckedStoragePermission = true;
        }
    }
}
