/*
 * Places, orients, tints and handles four arrow buttons around a selected shape for stepping its
 * size one edge at a time. Each click records an undo entry and reads the selection's current
 * extent along the axis that direction maps to. It then asks ShapeManager to scale that edge to
 * the extent plus the step length. The positions come from ShapeManager's cached move, rotate,
 * scale and menu icons, so those icons must exist and be placed first. HideOtherArrows and
 * ResetArrows narrow the arrows to one direction and later restore all four.
 */
using DataModel;
using UnityEngine;

public class ScaleArrowUI : SceneUIBase
{
	/// <summary>
	/// Sets the size added by one arrow click. It defaults to 1.
	/// </summary>
	public float CurrentStepLength
	{
		get
		{
			return this._moveUnit;
		}
		set
		{
			this._moveUnit = value;
		}
	}

	private void Awake()
	{
		EventDelegate.Set(this._leftArrowButton.onClick, delegate()
		{
			this.OnClickArrowButton(MoveDirectionType.Left);
		});
		EventDelegate.Set(this._rightArrowButton.onClick, delegate()
		{
			this.OnClickArrowButton(MoveDirectionType.Right);
		});
		EventDelegate.Set(this._topArrowButton.onClick, delegate()
		{
			this.OnClickArrowButton(MoveDirectionType.Up);
		});
		EventDelegate.Set(this._botArrowButton.onClick, delegate()
		{
			this.OnClickArrowButton(MoveDirectionType.Down);
		});
	}

	private void OnClickArrowButton(MoveDirectionType moveDirectionType)
	{
		// The undo entry is added before anything changes, so undo restores the size from before
		// the click.
		ShapeManager.Instance.AddSelectedAndChildrenToUndo(UndoRedoType.Resize, PrecisionType.Normal);
		MoveDirectionType moveDirectionType2 = moveDirectionType;
		// Left and right use the right vector, and up and down use the up vector. Within each, the
		// first axis with a nonzero component chooses the bounds size, with z as the fallback. For
		// example, a right vector of (0,0,1) falls through to size.z.
		if (moveDirectionType2 != MoveDirectionType.Up && moveDirectionType2 != MoveDirectionType.Down)
		{
			if (moveDirectionType2 == MoveDirectionType.Left || moveDirectionType2 == MoveDirectionType.Right)
			{
				if (ShapeManager.Instance.selectionControlsRightNormalised.x != 0f)
				{
					ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.x;
				}
				else if (ShapeManager.Instance.selectionControlsRightNormalised.y != 0f)
				{
					ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.y;
				}
				else
				{
					ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.z;
				}
			}
		}
		else if (ShapeManager.Instance.selectionControlsUpNormalised.y != 0f)
		{
			ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.y;
		}
		else if (ShapeManager.Instance.selectionControlsUpNormalised.x != 0f)
		{
			ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.x;
		}
		else
		{
			ShapeManager.Instance.CachedOriginScaleValue = ShapeManager.Instance.currentSelectionBounds.size.z;
		}
		// Passes the target size, not a delta. For example, an extent of 2 and a step of 1 asks
		// for 3.
		ShapeManager.Instance.ScaleShapeByEdge(this._moveUnit + ShapeManager.Instance.CachedOriginScaleValue, moveDirectionType);
	}

	public void UpdateArrowPosition()
	{
		Vector3 moveIconPos = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MoveIcon].transform.position;
		Vector3 rotateIconPos = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].transform.position;
		Vector3 scaleIconPos = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.ScaleIcon].transform.position;
		Vector3 menuIconPos = ShapeManager.Instance.cachedShapeUIs[ShapeUIType.MenuIcon].transform.position;
		// Rotation is set first because the local branch below offsets along each button's up
		// vector, which depends on that rotation.
		this.UpdateArrowRotation();
		if (ShapeManager.Instance.IsGlobalPosition)
		{
			// Each arrow sits at the midpoint of its two neighbouring icons and is pushed out
			// along the selection axis by the gap times the control scaler. This keeps the spacing
			// constant as the controls scale.
			this._topArrowButton.transform.position = (menuIconPos + scaleIconPos) / 2f + ShapeManager.Instance.selectionControlsUpNormalised * this._gapValue * ShapeManager.Instance.currentControlScaler;
			this._botArrowButton.transform.position = (moveIconPos + rotateIconPos) / 2f - ShapeManager.Instance.selectionControlsUpNormalised * this._gapValue * ShapeManager.Instance.currentControlScaler;
			this._leftArrowButton.transform.position = (menuIconPos + moveIconPos) / 2f - ShapeManager.Instance.selectionControlsRightNormalised * this._gapValue * ShapeManager.Instance.currentControlScaler;
			this._rightArrowButton.transform.position = (scaleIconPos + rotateIconPos) / 2f + ShapeManager.Instance.selectionControlsRightNormalised * this._gapValue * ShapeManager.Instance.currentControlScaler;
		}
		else
		{
			this._topArrowButton.transform.position = (menuIconPos + scaleIconPos) / 2f + this._topArrowButton.transform.up * this._gapValue * ShapeManager.Instance.currentControlScaler;
			this._botArrowButton.transform.position = (moveIconPos + rotateIconPos) / 2f - this._botArrowButton.transform.up * this._gapValue * ShapeManager.Instance.currentControlScaler;
			// Left and right are rotated 90 degrees about z in this mode, so their up vectors lie
			// across the shape. Left uses plus and right uses minus to push them to opposite
			// sides.
			this._leftArrowButton.transform.position = (menuIconPos + moveIconPos) / 2f + this._leftArrowButton.transform.up * this._gapValue * ShapeManager.Instance.currentControlScaler;
			this._rightArrowButton.transform.position = (scaleIconPos + rotateIconPos) / 2f - this._rightArrowButton.transform.up * this._gapValue * ShapeManager.Instance.currentControlScaler;
		}
	}

	private void UpdateArrowRotation()
	{
		if (ShapeManager.Instance.IsGlobalPosition)
		{
			// In global mode, orientation is built from the selection's forward and right or up
			// vectors and is applied after the selection rotation.
			this._topArrowButton.transform.rotation = ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsRightNormalised);
			this._botArrowButton.transform.rotation = ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, -ShapeManager.Instance.selectionControlsRightNormalised);
			this._leftArrowButton.transform.rotation = ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);
			this._rightArrowButton.transform.rotation = ShapeManager.Instance.currentSelectionRotation * Quaternion.LookRotation(ShapeManager.Instance.selectionControlsForwardNormalised, ShapeManager.Instance.selectionControlsUpNormalised);
		}
		else
		{
			// In local mode, the rotations are fixed local angles relative to the parent.
			this._topArrowButton.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
			this._botArrowButton.transform.localEulerAngles = new Vector3(0f, 0f, 0f);
			this._leftArrowButton.transform.localEulerAngles = new Vector3(0f, 0f, 90f);
			this._rightArrowButton.transform.localEulerAngles = new Vector3(0f, 0f, 90f);
		}
	}

	public void UpdateArrowColor()
	{
		// Top and bottom take the vertical dimension colour, and left and right take the
		// horizontal one, both read from DimensionsManager.
		foreach (UISprite uisprite in this.topArrowSprites)
		{
			uisprite.color = DimensionsManager.Instance.CachedVerticalColor;
		}
		foreach (UISprite uisprite2 in this.botArrowSprites)
		{
			uisprite2.color = DimensionsManager.Instance.CachedVerticalColor;
		}
		foreach (UISprite uisprite3 in this.leftArrowSprites)
		{
			uisprite3.color = DimensionsManager.Instance.CachedHorizontalColor;
		}
		foreach (UISprite uisprite4 in this.rightArrowSprites)
		{
			uisprite4.color = DimensionsManager.Instance.CachedHorizontalColor;
		}
	}

	public void HideOtherArrows(MoveDirectionType moveTo)
	{
		// Values that are not one of the four directions leave every arrow unchanged.
		switch (moveTo)
		{
		default:
			break;
		case MoveDirectionType.Up:
			this._botArrowButton.gameObject.SetActive(false);
			this._leftArrowButton.gameObject.SetActive(false);
			this._rightArrowButton.gameObject.SetActive(false);
			break;
		case MoveDirectionType.Down:
			this._topArrowButton.gameObject.SetActive(false);
			this._leftArrowButton.gameObject.SetActive(false);
			this._rightArrowButton.gameObject.SetActive(false);
			break;
		case MoveDirectionType.Left:
			this._topArrowButton.gameObject.SetActive(false);
			this._botArrowButton.gameObject.SetActive(false);
			this._rightArrowButton.gameObject.SetActive(false);
			break;
		case MoveDirectionType.Right:
			this._topArrowButton.gameObject.SetActive(false);
			this._botArrowButton.gameObject.SetActive(false);
			this._leftArrowButton.gameObject.SetActive(false);
			break;
		}
	}

	public void ResetArrows()
	{
		// Restores all four arrows after HideOtherArrows.
		this._topArrowButton.gameObject.SetActive(true);
		this._botArrowButton.gameObject.SetActive(true);
		this._leftArrowButton.gameObject.SetActive(true);
		this._rightArrowButton.gameObject.SetActive(true);
	}

	public Vector2 minMaxrange;

	[SerializeField]
	private UIButtonSelectable _topArrowButton;

	[SerializeField]
	private UIButtonSelectable _botArrowButton;

	[SerializeField]
	private UIButtonSelectable _leftArrowButton;

	[SerializeField]
	private UIButtonSelectable _rightArrowButton;

	public UISprite[] topArrowSprites;

	public UISprite[] botArrowSprites;

	public UISprite[] leftArrowSprites;

	public UISprite[] rightArrowSprites;

	private float _moveUnit = 1f;

	private float _gapValue = 1f;
}
