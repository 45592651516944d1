/*
 * Controls which rotation handle objects are shown, grouped by axis type in a serialized
 * dictionary. It can show or hide every handle, or isolate a single axis while hiding the rest.
 */
using System.Collections.Generic;
using UnityEngine;

public class RotationHandler : MonoBehaviour
{
	public RotationHandleDictionary rotationHandleAxis;

	public bool IsHandlerVisible { get; private set; }

	public void SetAllAxis(bool to)
	{
		foreach (KeyValuePair<RotationHandlerType, GameObjectList> keyValuePair in this.rotationHandleAxis)
		{
			// Axis entries without a list are skipped rather than treated as errors.
			if (keyValuePair.Value != null)
			{
				foreach (GameObject gameObject in keyValuePair.Value.gameobjects)
				{
					gameObject.SetActive(to);
				}
			}
		}
		// Only SetAllAxis updates this flag. SetSelectedAxisTo leaves it unchanged.
		this.IsHandlerVisible = to;
	}

	public void SetSelectedAxisTo(bool to, RotationHandlerType aixs)
	{
		// Hides the cached rotate icon whenever one axis is isolated.
		if (ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon] != null)
		{
			ShapeManager.Instance.cachedShapeUIs[ShapeUIType.RotateIcon].SetActive(false);
		}
		foreach (KeyValuePair<RotationHandlerType, GameObjectList> keyValuePair in this.rotationHandleAxis)
		{
			if (keyValuePair.Value != null)
			{
				// The chosen axis gets to and every other axis gets the opposite. Passing false
				// therefore hides the chosen axis and shows all the others.
				if (keyValuePair.Key == aixs)
				{
					foreach (GameObject gameObject in keyValuePair.Value.gameobjects)
					{
						gameObject.SetActive(to);
					}
				}
				else
				{
					foreach (GameObject gameObject2 in keyValuePair.Value.gameobjects)
					{
						gameObject2.SetActive(!to);
					}
				}
			}
		}
	}
}
