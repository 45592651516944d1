/*
 * Gives lazy global access to the CGAL controller and the operation cancel controller, creating
 * each one on first use when no instance exists yet.
 */
using UnityEngine;
using CGAL_Dotnet;

namespace PrintService
{
    public static class MEServiceManager
    {
        /// <summary>
        /// Creates a new GameObject with the controller and stores it in Instance when none exists,
        /// so every caller gets the same controller.
        /// </summary>
        public static CGAL_Controller CGAL_Controller
        {
            get
            {
                if (!CGAL_Controller.Instance)
                {
                    GameObject obj = new GameObject("CGAL_Controller");
                    CGAL_Controller.Instance = obj.AddComponent<CGAL_Controller>();
                }

                return CGAL_Controller.Instance;
            }
        }

        /// <summary>
        /// When no instance exists, loads the OperationCancelUnit prefab and adds a copy under the
        /// popups camera. If that camera is unavailable, nothing is created and the current
        /// Instance is returned as is.
        /// </summary>
        public static OperationCancelController OperationCancelController
        {
            get
            {
                if (!OperationCancelController.Instance)
                {
                    var obj = Resources.Load("OperationCancelUnit") as GameObject;
                    if (ReferenceManagerSplash.Instance != null
                        && ReferenceManagerSplash.Instance.popupsCamera != null)
                    {
                        NGUITools.AddChild(ReferenceManagerSplash.Instance.popupsCamera.gameObject, obj);
                    }
                }

                return OperationCancelController.Instance;
            }
        }
    }
}
