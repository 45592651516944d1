/*
 * When enabled, copies each configured lock entry onto the active popup tutorial's camera lock
 * flags, inverting unlock so that true lifts the lock. Entries apply in array order, so a later
 * entry for the same action overrides an earlier one, and actions with no entry keep whatever
 * flags they already had.
 */
using SmartLocalization;
using UnityEngine;
using DarkTonic.MasterAudio;
using UnityEngine.UI;

public class AdjustCameraLock : MonoBehaviour {
	public enum CameraAction {
		Orbit,
		Zoom,
		Pan, 
		Reset,
		Focus,
		Rotate
	};

	[System.Serializable]
	public struct LockState {
		public CameraAction cameraAction;
		public bool unlock;
	}
	
    public LockState[] lockStates;

	private void OnEnable() {
		foreach (LockState s in lockStates) {
			switch (s.cameraAction) {
					case AdjustCameraLock.CameraAction.Orbit:
						PopupTutorials.Instance.ActiveTutorial.lockCameraOrbit = !s.unlock;
						break;
					case AdjustCameraLock.CameraAction.Zoom:
						PopupTutorials.Instance.ActiveTutorial.lockCameraZoom = !s.unlock;
						break;
					case AdjustCameraLock.CameraAction.Pan:
						PopupTutorials.Instance.ActiveTutorial.lockCameraPan = !s.unlock;
						break;
					case AdjustCameraLock.CameraAction.Reset:
						PopupTutorials.Instance.ActiveTutorial.lockResetCamera = !s.unlock;
						break;
					case AdjustCameraLock.CameraAction.Focus:
						// Focus drives the zoom-to-shape lock.
						PopupTutorials.Instance.ActiveTutorial.lockZoomToShape = !s.unlock;
						break;
					case AdjustCameraLock.CameraAction.Rotate:
						PopupTutorials.Instance.ActiveTutorial.lockCameraRotate = !s.unlock;
						break;
			}
		}
	}
}
