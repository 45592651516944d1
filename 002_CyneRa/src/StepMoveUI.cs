using DataModel;
using UnityEngine;

/// <summary>
/// The in-scene arrows of a precise move (the Move entry of the dimension labels): each arrow moves
/// the selection one step, of CurrentStepLength (mm, within minMaxrange), along the controls' up
/// or right axis; a step drag moves along the arrow it started on and hides the others.
/// </summary>
public class StepMoveUI : SceneUIBase
{
	public float CurrentStepLength
	{
		get
		{
			return this._moveUnit;
		}
		set
		{
			this._moveUnit = Mathf.Clamp(value, this.minMaxrange.x, this.minMaxrange.y);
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
		// One click is one undo step.
		ShapeManager.Instance.AddSelectedAndChildrenToUndo(UndoRedoType.Move, PrecisionType.Normal);
		this.MoveAlongGivenAxis(moveDirectionType);
	}

	/// <summary>Moves the selection one step; up and down follow the controls' up axis, left and right their right axis.</summary>
	public void MoveAlongGivenAxis(MoveDirectionType moveDirectionType)
	{
		Vector3 axis;
		switch (moveDirectionType)
		{
		case MoveDirectionType.Up:
			axis = ShapeManager.Instance.selectionControlsUpNormalised;
			break;
		case MoveDirectionType.Down:
			axis = -ShapeManager.Instance.selectionControlsUpNormalised;
			break;
		case MoveDirectionType.Right:
			axis = ShapeManager.Instance.selectionControlsRightNormalised;
			break;
		case MoveDirectionType.Left:
			axis = -ShapeManager.Instance.selectionControlsRightNormalised;
			break;
		default:
			return;
		}
		ShapeManager.Instance.MoveShapeOnAxis(this._moveUnit, axis);
	}

	/// <summary>Keeps only the arrow for the given direction visible; ResetArrows shows all four again.</summary>
	public void HideOtherArrows(MoveDirectionType moveTo)
	{
		if (moveTo == MoveDirectionType.None)
		{
			return;
		}
		this._topArrowButton.gameObject.SetActive(moveTo == MoveDirectionType.Up);
		this._botArrowButton.gameObject.SetActive(moveTo == MoveDirectionType.Down);
		this._leftArrowButton.gameObject.SetActive(moveTo == MoveDirectionType.Left);
		this._rightArrowButton.gameObject.SetActive(moveTo == MoveDirectionType.Right);
	}

	public void ResetArrows()
	{
		this._topArrowButton.gameObject.SetActive(true);
		this._botArrowButton.gameObject.SetActive(true);
		this._leftArrowButton.gameObject.SetActive(true);
		this._rightArrowButton.gameObject.SetActive(true);
	}

	/// <summary>The step length in the user's units: inches or mm.</summary>
	public void UpdateLabelDisplay()
	{
		if (this._stepLabel == null)
		{
			return;
		}
		bool imperial = DimensionsManager.Instance.UsingImperialSystem;
		float shown = imperial ? this._moveUnit / 25.4f : this._moveUnit;
		this._stepLabel.text = shown.ToString(imperial ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (imperial ? " \"" : " [sup]mm");
	}

	/// <summary>The arrows sit around the selection's centre, a gap out along the controls' axes.</summary>
	public void UpdateArrowPosition()
	{
		Vector3 centre = ShapeManager.Instance.currentSelectionBounds.center;
		float gap = this._gapValue * ShapeManager.Instance.currentControlScaler;
		Vector3 up = ShapeManager.Instance.selectionControlsUpNormalised;
		Vector3 right = ShapeManager.Instance.selectionControlsRightNormalised;
		this._topArrowButton.transform.position = centre + up * gap;
		this._botArrowButton.transform.position = centre - up * gap;
		this._leftArrowButton.transform.position = centre - right * gap;
		this._rightArrowButton.transform.position = centre + right * gap;
	}

	/// <summary>Up and down arrows take the vertical axis colour, left and right the horizontal one.</summary>
	public void UpdateArrowColor()
	{
		foreach (UISprite sprite in this.topArrowSprites)
		{
			sprite.color = DimensionsManager.Instance.CachedVerticalColor;
		}
		foreach (UISprite sprite in this.botArrowSprites)
		{
			sprite.color = DimensionsManager.Instance.CachedVerticalColor;
		}
		foreach (UISprite sprite in this.leftArrowSprites)
		{
			sprite.color = DimensionsManager.Instance.CachedHorizontalColor;
		}
		foreach (UISprite sprite in this.rightArrowSprites)
		{
			sprite.color = DimensionsManager.Instance.CachedHorizontalColor;
		}
	}

	public Vector2 minMaxrange = new Vector2(0f, 100f);

	[SerializeField]
	private UIButtonSelectable _topArrowButton;

	[SerializeField]
	private UIButtonSelectable _botArrowButton;

	[SerializeField]
	private UIButtonSelectable _leftArrowButton;

	[SerializeField]
	private UIButtonSelectable _rightArrowButton;

	[SerializeField]
	private UILabel _stepLabel;

	public UISprite[] topArrowSprites = new UISprite[0];

	public UISprite[] botArrowSprites = new UISprite[0];

	public UISprite[] leftArrowSprites = new UISprite[0];

	public UISprite[] rightArrowSprites = new UISprite[0];

	private float _moveUnit = 1f;

	private float _gapValue = 1f;
}
