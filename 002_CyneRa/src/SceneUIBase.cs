/*
 * Provides the shared base for in-scene dimension widgets. It shows or hides a widget through its
 * active state. It also tints the background to match the axis the selection controls point along,
 * using three colours parsed once on first use.
 */
using UnityEngine;

public class SceneUIBase : MonoBehaviour
{
	public bool HasInitColors { get; private set; }

	public bool IsToggled
	{
		get
		{
			return base.gameObject.activeSelf;
		}
		set
		{
			base.gameObject.SetActive(value);
		}
	}

	public virtual void UpdateBackgroundColor()
	{
		// Colours are parsed lazily here, so this method works even if InitColor was never called.
		this.InitColor();
		switch (this.sceneUIType)
		{
		case InSceneUIType.Width:
			// The first nonzero component of the relevant axis vector picks the colour. For
			// example, a right vector of (0,1,0) gives green. Rotate checks z first and falls back
			// to red, which reverses the order used for width and height.
			this.backgroundSprite.color = ((ShapeManager.Instance.selectionControlsRightNormalised.x != 0f) ? this._cachedRed : ((ShapeManager.Instance.selectionControlsRightNormalised.y != 0f) ? this._cachedGreen : this._cachedBlue));
			break;
		case InSceneUIType.Height:
			this.backgroundSprite.color = ((ShapeManager.Instance.selectionControlsUpNormalised.x != 0f) ? this._cachedRed : ((ShapeManager.Instance.selectionControlsUpNormalised.y != 0f) ? this._cachedGreen : this._cachedBlue));
			break;
		case InSceneUIType.Rotate:
			this.backgroundSprite.color = ((ShapeManager.Instance.selectionControlsForwardNormalised.z != 0f) ? this._cachedBlue : ((ShapeManager.Instance.selectionControlsForwardNormalised.y != 0f) ? this._cachedGreen : this._cachedRed));
			break;
		}
	}

	public virtual void InitColor()
	{
		// The flag is set before parsing, so the three strings are parsed at most once per
		// instance.
		if (!this.HasInitColors)
		{
			this.HasInitColors = true;
			ColorUtility.TryParseHtmlString("#EF3742", out this._cachedRed);
			ColorUtility.TryParseHtmlString("#82BC00", out this._cachedGreen);
			ColorUtility.TryParseHtmlString("#2BABE3", out this._cachedBlue);
		}
	}

	public InSceneUIType sceneUIType;

	public UIInput uiInput;

	public UILabel uiLabel;

	public UISprite backgroundSprite;

	public UISprite outlineSprite;

	public GameObject childRoot;

	protected Color _cachedRed;

	protected Color _cachedGreen;

	protected Color _cachedBlue;
}
