/*
 * Lazily created singleton that records which kind of input device the app uses. Instance makes a
 * new "UserInput" GameObject on first access if none has been assigned.
 */
using UnityEngine;

public class UserInput : MonoBehaviour
{
	public enum UserInputDevice
        {
            UNSET,
            EDITOR,
            DESKTOP,
            MOBILE, 
            OTHER
        };

        private static UserInput _instance;

        public static UserInput Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject manager = new GameObject("UserInput");
                    _instance = manager.AddComponent<UserInput>();
                }

                return _instance;
            }
        }

        public UserInputDevice userInputDevice;
        public GameObject touchBasedInputManager;
        public GameObject desktopBasedInputManager;


        protected void Awake()
        {
            // An unset device falls back to DESKTOP.
            if ( this.userInputDevice == UserInputDevice.UNSET )
            {
                this.userInputDevice = UserInputDevice.DESKTOP;
            }

            SetupInputManagement();
        }

        private void SetupInputManagement()
        {
        }
}
