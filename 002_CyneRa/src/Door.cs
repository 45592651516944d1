/*
 * Clickable door that checks for a connection, then plays an open animation, zooms and fades the
 * camera, and loads the room chosen by doorType before fading back in.
 */
using UnityEngine;
using SmartLocalization;
using DG.Tweening;

public class Door : MonoBehaviour
{
	public Animator anim;
	public int doorType;
	public Camera cam;
	public Transform zoomTransform;
	public float zoomTime;

	private void OnMouseDown()
	{
		if (PopupManager.Instance.CurrentPopup == null)
		{
			Open();
		}
	}

	public void Open()
	{
		// Type 1 doors open while offline; other types shake and show a popup instead.
		if (doorType != 1 && SocialManager.Instance.m_bIsConnectedToInternet == false)
		{
			transform.DOShakePosition(0.5f, 0.075f, 50);
			LanguageManager l_manager = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(l_manager.GetTextValue("CheckpointPasswordHeaderMismatch"),
				                                l_manager.GetTextValue("PopupMessageDoorOffline")
		                                        , l_manager.GetTextValue("ButtonOk"));
			return;
		}

		DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("DoorOpen");
		anim.Play("open");
		CameraFader.Instance.ZoomCamera(cam, zoomTransform, zoomTime, cam.fieldOfView, 20);
		// The fade receives this object and the name of FadedOut below.
		CameraFader.Instance.FadeToBlack(zoomTime, gameObject, "FadedOut");
	}

	void FadedOut()
	{
		// Types 0, 1 and 2 each pick a room; any other value only fades back in.
		if (doorType == 0)
			ChallengeManager.Instance.GoToVideoRoom();
		else if (doorType == 1)
			ChallengeManager.Instance.GoToBasicChallenges();
		else if (doorType == 2)
			ChallengeManager.Instance.GoToAdvancedChallenges();
		CameraFader.Instance.FadeBackIn(zoomTime);
	}
}
