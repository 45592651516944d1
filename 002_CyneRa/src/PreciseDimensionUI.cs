using System.Text.RegularExpressions;
using SmartLocalization;
using UnityEngine;

/// <summary>
/// The precision size panel: the selection's size along x, y and z in millimetres or inches; a size
/// typed into one of them is set on submit or when the field loses the focus.
/// </summary>
public class PreciseDimensionUI : PrecisionToolUIBase
{
	// The number in a field's text ("25.4 [sup]mm" holds 25.4).
	const string Number = @"(\d+(\.\d+)?)|(\.\d+)";

	public override void InitPrecisionUI()
	{
		foreach (var (input, axis) in new[] { (_inputX, DimensionType.X), (_inputY, DimensionType.Y), (_inputZ, DimensionType.Z) })
		{
			EventDelegate.Set(input.onSubmit, () => SetSize(input, axis));
			EventDelegate.Set(input.onDeselect, () => SetSize(input, axis));
			// While editing the field shows the bare number: "25.4 [sup]mm" becomes "25.4".
			EventDelegate.Set(input.onSelect, () => input.value = Regex.Match(input.value, Number).Value);
		}
	}

	public override void UpdateUIDisplay()
	{
		Vector3 size = ShapeManager.Instance.currentSelectionBounds.size;
		bool imperial = DimensionsManager.Instance.UsingImperialSystem;
		if (imperial) size *= DimensionsManager.MM_TO_INCH;
		for (int i = 0; i < 3; i++)
		{
			UIInput input = i == 0 ? _inputX : i == 1 ? _inputY : _inputZ;
			// A field being edited is never overwritten.
			if (!input.isSelected)
			{
				input.value = ShapeManager.Instance.GetGroupKing() == null ? "-" : size[i].ToString(imperial ? DimensionsManager.Instance.ISDecimalType : DimensionsManager.Instance.MetricDecimalType) + (imperial ? " \"" : " [sup]mm");
			}
		}
	}

	private void SetSize(UIInput input, DimensionType axis)
	{
		float value;
		if (float.TryParse(Regex.Match(input.value.Replace(",", "."), Number).Value, out value))
		{
			if (DimensionsManager.Instance.UsingImperialSystem) value *= DimensionsManager.INCH_TO_MM;
			ShapeManager.Instance.ScaleShapeTo(axis, Mathf.Clamp(value, ShapeManager.Instance.minimumShapeScale, ShapeManager.Instance.maximumShapeScale));
			DimensionsManager.Instance.UpdateNow();
		}
		else
		{
			// A size that is no number changes nothing.
			ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("EditorScreenMeasurementFail"));
		}
		input.label.supportEncoding = true;
		input.isSelected = false;
		UpdateUIDisplay();
	}
}
