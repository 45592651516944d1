/*
 * Flips a swap graphic to show whether shapes scale proportionally. Clicked toggles the mode on
 * ShapeManager and animates the flip, while Set snaps the flip to the current mode without
 * animating.
 */
using DG.Tweening;
using UnityEngine;

public class ResizeSwap : MonoBehaviour
{
	public Transform flip;

	public Transform swapButtonTrans;

	public UISprite[] validHelpButtons;

	public float duration = 0.5f;

	public void Clicked()
	{
		// The mode is read before it is toggled, so the tween target reflects the new mode. If the
		// old mode was false, the new mode is true and the flip turns to 180 degrees, which
		// matches Set.
		bool optionScaleProportional = ShapeManager.Instance.GetOptionScaleProportional();
		ShapeManager.Instance.SetScaleMode(!optionScaleProportional, true);
		this.StopTweens();
		Vector3 vector = Vector3.up * ((!optionScaleProportional) ? 180f : 0f);
		this.flip.DOLocalRotate(vector, this.duration, RotateMode.Fast).SetEase(Ease.OutCubic);
	}

	public void Set()
	{
		// Any running flip is killed first so the tween cannot overwrite the snapped angle.
		this.StopTweens();
		bool optionScaleProportional = ShapeManager.Instance.GetOptionScaleProportional();
		Vector3 eulerAngles = Vector3.up * ((!optionScaleProportional) ? 0f : 180f);
		this.flip.transform.localEulerAngles = eulerAngles;
	}

	public void StopTweens()
	{
		this.flip.DOKill(false);
	}
}
