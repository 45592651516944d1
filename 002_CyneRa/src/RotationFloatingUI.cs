/*
 * Shows a floating label with a rotation amount in degrees that follows the pointer. Callers
 * toggle it, place it from a screen-space position and set its value and background tint.
 */
using UnityEngine;

public class RotationFloatingUI : MonoBehaviour
{
	public bool IsDisplaying
	{
		get
		{
			return this._rootPanel.gameObject.activeSelf;
		}
	}

	public void SetFloatingUITFollow(Vector2 mousePos)
	{
		// Converts pixels to viewport units and clamps them so the panel stays on screen. For
		// example, x 960 plus offset 40 on a 1920-wide screen gives 0.5208.
		mousePos.x = Mathf.Clamp01((mousePos.x + this.offset.x) / (float)Screen.width);
		mousePos.y = Mathf.Clamp01((mousePos.y + this.offset.y) / (float)Screen.height);
		this._rootPanel.transform.position = ReferenceManagerStart.Instance.otherUICamera.ViewportToWorldPoint(mousePos);
	}

	public void UpdateFloatingUIValue(float delta)
	{
		// Uses default float formatting, so the value is not rounded here.
		this._valueLabel.text = delta + "°";
	}

	public void SetFloatingUI(bool to)
	{
		this._rootPanel.gameObject.SetActive(to);
	}

	public void SetBackgroundColor(Color color)
	{
		this._innerBgSprite.color = color;
	}

	public Vector2 offset;

	[SerializeField]
	private UIPanel _rootPanel;

	[SerializeField]
	private UISprite _innerBgSprite;

	[SerializeField]
	private UILabel _valueLabel;
}
