/*
 * Records editor changes for undo, runs undo and redo, deletes shapes with particle effects, and
 * sends saves and autosaves to the shape canvas. Each AddToUndo overload here pushes a
 * DesignEditorState onto shapeCanvas.undoStates, clears the redo stack and stamps
 * editCanvasSaveInfo.lastChange. AutoSaveDesign compares that stamp with lastChangeSaveTime to
 * decide whether anything needs saving. Undo and Redo hand off to ShapeEditor while it is enabled;
 * otherwise they go to shapeCanvas and then resync the buttons, selection and bounds. DeleteShape
 * removes the selection together with any shapes that created it and are not still used by
 * remaining shapes, and records all of them as one undo entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using DataModel;
using UnityEngine;
using VacuumShaders.TextureAdjustments;

public partial class ShapeManager : MonoBehaviour
{
	/// <summary>
	/// Image-maker sessions record no history. The state stores the lastChange stamp from before
	/// this edit, and the stamp moves to now only at the end. Shields block a button while active,
	/// so undo is enabled and redo is blocked because the redo stack was just emptied.
	/// </summary>
	public void AddToUndo(MeshType meshType, string addedPartName, string removedPartName)
	{
		if (SocialManager.Instance.isImageMaker)
		{
			return;
		}
		DesignEditorState item = new DesignEditorState(meshType, addedPartName, removedPartName, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername);
		shapeCanvas.undoStates.Add(item);
		shapeCanvas.redoStates.Clear();
		foreach (GameObject item2 in HeroEditor.Instance.undoButtonShields)
		{
			item2.SetActive(value: false);
		}
		foreach (GameObject item3 in HeroEditor.Instance.redoButtonShields)
		{
			item3.SetActive(value: true);
		}
		// Ticks are 100-nanosecond units, so any later edit gets a different stamp than
		// lastChangeSaveTime and makes AutoSaveDesign save again.
		shapeCanvas.editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
	}

	public void AddToUndo(MeshType meshType, Color[] crepTargets, Adjust_HueSaturateLightness[] hueTargets)
	{
		if (SocialManager.Instance.isImageMaker)
		{
			return;
		}
		DesignEditorState item = new DesignEditorState(meshType, crepTargets, hueTargets, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername);
		shapeCanvas.undoStates.Add(item);
		shapeCanvas.redoStates.Clear();
		foreach (GameObject item2 in HeroEditor.Instance.undoButtonShields)
		{
			item2.SetActive(value: false);
		}
		foreach (GameObject item3 in HeroEditor.Instance.redoButtonShields)
		{
			item3.SetActive(value: true);
		}
		shapeCanvas.editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
	}

	/// <summary>
	/// Unlike the other overloads, this one also stores the editor camera's position and rotation
	/// with the colour change.
	/// </summary>
	public void AddToUndo(MeshType meshType, Color colour)
	{
		if (SocialManager.Instance.isImageMaker)
		{
			return;
		}
		Vector3 position = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
		Vector3 eulerAngles = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
		DesignEditorState item = new DesignEditorState(meshType, colour, position, eulerAngles, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername);
		shapeCanvas.undoStates.Add(item);
		shapeCanvas.redoStates.Clear();
		foreach (GameObject item2 in HeroEditor.Instance.undoButtonShields)
		{
			item2.SetActive(value: false);
		}
		foreach (GameObject item3 in HeroEditor.Instance.redoButtonShields)
		{
			item3.SetActive(value: true);
		}
		shapeCanvas.editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
	}

	public void AddToUndo(DataModelHero dataModelHero)
	{
		if (SocialManager.Instance.isImageMaker)
		{
			return;
		}
		DesignEditorState item = new DesignEditorState(dataModelHero, shapeCanvas.editCanvasSaveInfo.lastChange, SocialManager.Instance.m_sUsername);
		shapeCanvas.undoStates.Add(item);
		shapeCanvas.redoStates.Clear();
		foreach (GameObject item2 in HeroEditor.Instance.undoButtonShields)
		{
			item2.SetActive(value: false);
		}
		foreach (GameObject item3 in HeroEditor.Instance.redoButtonShields)
		{
			item3.SetActive(value: true);
		}
		shapeCanvas.editCanvasSaveInfo.lastChange = DateTime.Now.Ticks;
	}

	/// <summary>
	/// The true argument selects undo in ShapeEditor; Redo passes false.
	/// </summary>
	public void Undo()
	{
		if (ShapeEditor.IsShapeEditorEnabled)
		{
			ShapeEditor.Instance.UndoRedo(true);
			return;
		}
		if (GetDesign() != null && GetDesign().designType == EnuDesignType.Hero)
		{
			HeroEditor.Instance.HideDeleteOnHeroParts();
		}
		// Undo is ignored while a boolean mode or grouping is active.
		if (booleanMode != 0 || groupingActive)
		{
			return;
		}
		// The canvas undo saves the design only when it was loaded to show a replay.
		bool saveDesign = DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay || DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay;
		shapeCanvas.Undo(saveDesign, true);
		HeroEditor.Instance.RefreshUndoRedoClearButtons();
		RefreshUndoRedoClearButtons();
		// The restored state may no longer contain some selected objects, so the selection is
		// pruned before bounds and mode are recomputed.
		UpdateSelectedShapes();
		CalculateBounds();
		EvaluateMode();
	}

	public void Redo()
	{
		if (ShapeEditor.IsShapeEditorEnabled)
		{
			ShapeEditor.Instance.UndoRedo(false);
			return;
		}
		if (GetDesign() != null && GetDesign().designType == EnuDesignType.Hero)
		{
			HeroEditor.Instance.HideDeleteOnHeroParts();
		}
		bool saveDesign = DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay;
		shapeCanvas.Redo(saveDesign, true);
		HeroEditor.Instance.RefreshUndoRedoClearButtons();
		RefreshUndoRedoClearButtons();
		UpdateSelectedShapes();
		CalculateBounds();
	}

	/// <summary>
	/// Walks backwards so RemoveAt does not shift entries that are still to be checked. With
	/// selection [A,B,C] and B gone: C is kept, B is removed, and A is then checked at index 0.
	/// </summary>
	private void UpdateSelectedShapes()
	{
		for (int num = selectedShapes.Count - 1; num >= 0; num--)
		{
			if (!shapeCanvas.shapesDict.ContainsValue(selectedShapes[num]))
			{
				selectedShapes.RemoveAt(num);
			}
		}
		if (isTextSelected)
		{
			FindAndSelectTextLayer();
		}
		OnSelectionChanged();
	}

	public void RefreshUndoRedoClearButtons()
	{
		// Each shield blocks its button while active, so undo or redo is blocked when its stack is
		// empty.
		ReferenceManagerStart.Instance.shapePanelManager.undoButtonShield.SetActive(shapeCanvas.undoStates.Count == 0);
		ReferenceManagerStart.Instance.shapePanelManager.redoButtonShield.SetActive(shapeCanvas.redoStates.Count == 0);
		bool flag = DesignManager.Instance.DesignIsEmpty(shapeCanvas.editCanvasSaveInfo);
		ReferenceManagerStart.Instance.shapePanelManager.clearButtonShield.SetActive(flag);
		// Finish is also blocked while learn mode is in progress, even if the design has content.
		ReferenceManagerStart.Instance.shapePanelManager.finishButtonShield.SetActive(flag || ReplayManager.Instance.LearnModeInProgress());
	}

	public void ElectrifyShape(Vector3 pos, float duration)
	{
		groundParticle.transform.position = pos;
		// Scale grows linearly with duration; for example, 0.5 gives a uniform scale of 3.5.
		groundParticle.transform.localScale = Vector3.one * duration * 7f;
		// Repeated calls only move the effect and do not restart it.
		if (!groundParticle.isPlaying)
		{
			groundParticle.Play();
		}
	}

	public void StopParticle()
	{
		groundParticle.Stop();
		groundParticle.Clear();
	}

	public void DeleteShapeAtMousePosition(Vector3 mousePos)
	{
		// Nothing happens unless the pointer ray hits a transform on the canvas.
		if (!IsMouseOverCanvas(mousePos, out var _transform, out var point) || !(_transform != null))
		{
			return;
		}
		bool isSelected = selectedShapes.Contains(_transform.gameObject);
		bool isRod = _transform.GetComponentInParent<ConnectingRod>() != null;
		if (isSelected || isRod)
		{
			if (boltParticle != null)
			{
				boltParticle.Stop();
				boltParticle.transform.position = point;
				boltParticle.Play();
			}
			// A selected hit deletes the whole selection, not just the hit object. A hit on an
			// unselected connecting rod deletes only that rod, through its coroutine.
			if (isSelected)
			{
				DeleteShape();
			}
			else
			{
				StartCoroutine(_transform.GetComponentInParent<ConnectingRod>().DeleteRod());
			}
			anyActionMade = true;
			if (groundParticle != null)
			{
				groundParticle.Stop();
			}
		}
	}

	public void ExplodeAtPosition(Vector3 point)
	{
		if (boltParticle != null)
		{
			boltParticle.Stop();
			boltParticle.transform.position = point;
			ScaleParticle();
			boltParticle.Play();
		}
	}

	/// <summary>
	/// Sizes the burst from the current selection bounds. A size of (2,2,1) has magnitude 3, giving
	/// a speed and Z-size multiplier of 3 and a speed modifier of 0.045.
	/// </summary>
	public void ScaleParticle()
	{
		var main = boltParticle.main;
		main.startSpeedMultiplier = currentSelectionBounds.size.magnitude;
		main.startSizeZMultiplier = currentSelectionBounds.size.magnitude;
		var velocityOverLifetime = boltParticle.velocityOverLifetime;
		velocityOverLifetime.speedModifierMultiplier = currentSelectionBounds.size.magnitude * 0.015f;
	}

	/// <summary>
	/// With deletingAll set, the action bracketing, sound and per-shape explosions are skipped
	/// because DeleteAllShapes plays its own effect.
	/// </summary>
	public void DeleteShape(bool bDelete = true, bool deletingAll = false, bool addToUndo = true)
	{
		if (!bDelete || selectedShapes.Count == 0)
		{
			return;
		}
		if (!deletingAll)
		{
			ActionBegun(isDeleteShape: true);
		}
		List<GameObject> list = new List<GameObject>();
		if (!deletingAll)
		{
			MasterAudio.PlaySoundAndForget("DeleteShape");
		}
		foreach (GameObject selectedShape in selectedShapes)
		{
			ViewShape component = selectedShape.GetComponent<ViewShape>();
			// Only group kings and ungrouped shapes explode, so a group produces one burst.
			if (!deletingAll && (component.dataModelShape.modelBase.isGroupKing || !(component.dataModelShape.modelBase.groupUID != string.Empty)))
			{
				ExplodeAtPosition(selectedShape.transform.localToWorldMatrix.MultiplyPoint(component.meshForDisplay.bounds.center));
			}
			// Only shapes built from other shapes go through the creator search.
			if (!(component != null) || component.dataModelShape.modelBase.createdByShapes == null || component.dataModelShape.modelBase.createdByShapes.Count <= 0)
			{
				continue;
			}
			List<int> creatingShapeIds = new List<int>();
			List<int> list2 = new List<int>();
			// creatingShapeIds gets the ids of the shapes this one was made from. list2 collects
			// the creators still referenced by unselected shapes that were not merged by a boolean
			// operation.
			component.dataModelShape.GetCreatingShapes(ref creatingShapeIds);
			foreach (int creatingId in creatingShapeIds)
			{
				foreach (KeyValuePair<int, GameObject> item in Instance.shapeCanvas.shapesDict)
				{
					GameObject value = item.Value;
					if (!selectedShapes.Contains(value))
					{
						ViewShape component2 = value.GetComponent<ViewShape>();
						if (component2 != null && !component2.dataModelShape.modelBase.wasMergedByBoolean && component2.dataModelShape.modelBase.createdByShapes != null)
						{
							component2.dataModelShape.GetCreatingShapes(ref list2);
						}
					}
				}
			}
			// Creators still needed elsewhere are kept. If X was made from 5 and 7 and a remaining
			// shape Y was made from 7, only 5 is deleted along with X.
			foreach (int item2 in list2)
			{
				creatingShapeIds.Remove(item2);
			}
			foreach (int item3 in creatingShapeIds)
			{
				GameObject shapeById = GetShapeById(item3);
				if (!selectedShapes.Contains(shapeById) && !list.Contains(shapeById))
				{
					list.Add(shapeById);
				}
			}
		}
		// Creators come first, then the selection, so one undo entry covers everything removed.
		list.AddRange(selectedShapes);
		if (addToUndo)
		{
			// When everything is cleared, the canvas parentUID goes into the undo entry and is
			// then reset.
			if (deletingAll && shapeCanvas.editCanvasSaveInfo.parentUID != "")
			{
				AddToUndo(list, UndoRedoType.Deleted, shapeCanvas.editCanvasSaveInfo.parentUID);
				shapeCanvas.editCanvasSaveInfo.parentUID = "";
			}
			else
			{
				AddToUndo(list, UndoRedoType.Deleted, "");
			}
		}
		if (WarningManager.Instance != null)
		{
			// Warnings are checked while the objects still exist.
			foreach (GameObject item4 in list)
			{
				WarningManager.Instance.CheckObjectForWarnings(item4, forceShow: true);
			}
		}
		// Takes items from the front until the list is empty. Gears designs let GearsManager react
		// before each shape is removed from the canvas.
		while (list.Count > 0)
		{
			GameObject gameObject = list[0];
			if (GearsManager.Instance != null && GetDesign().designType == EnuDesignType.Gears)
			{
				ViewShape component3 = gameObject.GetComponent<ViewShape>();
				if (component3 != null)
				{
					GearsManager.Instance.ShapeDeleted(component3);
				}
			}
			list.Remove(gameObject);
			shapeCanvas.RemoveShape(gameObject);
		}
		selectedShapes.Clear();
		// Deleting during steps 3 or 4 of the "Bug catcher" tutorial advances it.
		if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher" && (PopupTutorials.Instance.ActiveTutorialStep == 3 || PopupTutorials.Instance.ActiveTutorialStep == 4))
		{
			PopupTutorials.Instance.DeletedBug();
		}
		if (isTextSelected)
		{
			TextPanelState.Instance.OnLayerSelect();
		}
		// Calls ToggleBendMode whenever the bend centre icon is cached.
		if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
		{
			ToggleBendMode();
		}
		OnSelectionChanged();
		if (!deletingAll)
		{
			ActionComplete(false);
		}
	}

	/// <summary>
	/// Deletes a caller-supplied list without an undo entry, sound or explosions, and empties that
	/// list in place. It removes each object from shapeCanvas.shapes and dataShapes itself and
	/// destroys it, instead of going through shapeCanvas.RemoveShape.
	/// </summary>
	public void DeleteGivenShape(List<GameObject> shapesToDelete)
	{
		if (shapesToDelete == null || shapesToDelete.Count <= 0)
		{
			return;
		}
		ActionBegun(isDeleteShape: false);
		if (WarningManager.Instance != null)
		{
			foreach (GameObject item in shapesToDelete)
			{
				WarningManager.Instance.CheckObjectForWarnings(item, forceShow: true);
			}
		}
		while (shapesToDelete.Count > 0)
		{
			GameObject gameObject = shapesToDelete[0];
			if (GearsManager.Instance != null && GetDesign().designType == EnuDesignType.Gears)
			{
				ViewShape component = gameObject.GetComponent<ViewShape>();
				if (component != null)
				{
					GearsManager.Instance.ShapeDeleted(component);
				}
			}
			shapesToDelete.Remove(gameObject);
			shapeCanvas.shapes.Remove(gameObject);
			// Null entries are still removed from shapes but are not destroyed.
			if (gameObject != null)
			{
				ViewShape component2 = gameObject.GetComponent<ViewShape>();
				shapeCanvas.dataShapes.Remove(component2.dataModelShape);
				UnityEngine.Object.Destroy(gameObject);
			}
		}
		if (PopupTutorials.Instance.PopupTutorialActive && PopupTutorials.Instance.ActiveTutorialName == "Bug catcher" && (PopupTutorials.Instance.ActiveTutorialStep == 3 || PopupTutorials.Instance.ActiveTutorialStep == 4))
		{
			PopupTutorials.Instance.DeletedBug();
		}
		if (isTextSelected)
		{
			TextPanelState.Instance.OnLayerSelect();
		}
		if (cachedShapeUIs[ShapeUIType.BendCenterIcon] != null)
		{
			ToggleBendMode();
		}
		OnSelectionChanged();
		ActionComplete(false);
	}

	/// <summary>
	/// bDelete defaults to false, so a call without arguments does nothing.
	/// </summary>
	public void DeleteAllShapes(bool bDelete = false, bool explode = true)
	{
		if (!bDelete)
		{
			return;
		}
		// Gears designs switch machine power and drop their extra saved data before clearing.
		if (shapeCanvas.designType == EnuDesignType.Gears)
		{
			GearsManager.Instance.ToggleMachinePower(silent: false, skipMachineOffState: false);
			shapeCanvas.editCanvasSaveInfo.otherData = "";
		}
		if (!SocialManager.Instance.isImageMaker & explode)
		{
			// The flash starts fully transparent and fades to opaque over 0.1 seconds, then calls
			// FadedIn on this object.
			Color color = Color.white;
			color.a = 0f;
			ReferenceManagerStart.Instance.flashObject.GetComponent<Renderer>().material.color = color;
			ReferenceManagerStart.Instance.flashObject.SetActive(value: true);
			iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 1, "time", 0.1f, "easetype", "linear", "oncomplete", "FadedIn", "oncompletetarget", base.gameObject));
			// When a hero part is being edited, the explosion is placed at that part's parent.
			// Otherwise it uses a fixed point in front of the camera.
			if (HeroEditor.Instance.inPartSubedit)
			{
				explodeParticle.transform.position = HeroEditor.Instance.GetPartParentTransform(HeroEditor.Instance.heroPartEditingType).position;
			}
			else
			{
				explodeParticle.transform.position = new Vector3(0f, 2.5f, -2.1f);
			}
			explodeParticle.Play();
			iTween.ShakePosition(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("amount", Vector3.one * shakeMagnitude, "time", 1.5f));
		}
		// The whole canvas becomes the selection, so DeleteShape records it as one deletion.
		selectedShapes = new List<GameObject>(shapeCanvas.shapesDict.Values);
		DeleteShape(bDelete: true, deletingAll: true);
		ShapePanelManager.Instance.clearButtonShield.SetActive(value: true);
		ShapePanelManager.Instance.finishButtonShield.SetActive(value: true);
		// The canvas is empty after this, so the flag is reset and the clear and finish shields
		// stay on.
		anyActionMade = false;
	}

	public DesignInfo GetDesign()
	{
		return shapeCanvas.GetDesign();
	}

	public void SetDesign(DesignInfo newDesign)
	{
		shapeCanvas.SetDesign(newDesign);
		// Syncing the saved stamp stops a freshly loaded design from being autosaved before it is
		// edited.
		lastChangeSaveTime = newDesign.lastChange;
	}

	public void PrepareCanvasToSave()
	{
		// Deselects first, then has the canvas prepare itself. The stamp is synced, and any open
		// shape-editor changes are discarded and not saved.
		DeselectAllShapes();
		shapeCanvas.PrepareCanvasToSave();
		lastChangeSaveTime = shapeCanvas.editCanvasSaveInfo.lastChange;
		if (ShapeEditor.IsShapeEditorEnabled)
		{
			ShapeEditor.Instance.DiscardChanges();
		}
	}

	public void SaveCanvas(bool leaveEditor, bool fromNotification = false, UIButtonSelectable fromTab = null, bool openSettings = false)
	{
		PrepareCanvasToSave();
		// The snapshot and save run as a coroutine after the canvas is prepared.
		StartCoroutine(GetSnapshotAndSave(leaveEditor, fromNotification, flash: false, fullScreen: false, openProfile: false, fromTab, openSettings));
	}

	public void AutoSaveDesignLocal()
	{
		AutoSaveDesign(localOnly: true);
	}

	public void AutoSaveDesign()
	{
		AutoSaveDesign(localOnly: false);
	}

	/// <summary>
	/// Unity calls this on quit; an open editor gets a full autosave unless this is an image-maker
	/// session.
	/// </summary>
	private void OnApplicationQuit()
	{
		Debug.Log("Quit. Are we active?");
		if (Instance.isEditorEnabled && !SocialManager.Instance.isImageMaker)
		{
			Debug.Log("Yes we are");
			AutoSaveDesign(localOnly: false);
		}
	}

	public void AutoSaveDesign(bool localOnly)
	{
		// Skips saving when nothing changed since the last save, during a tutorial game, while the
		// completion panel is showing, or when the design is not editable.
		if ((shapeCanvas != null && shapeCanvas.editCanvasSaveInfo != null && shapeCanvas.editCanvasSaveInfo.lastChange == lastChangeSaveTime) || (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.tutorial) || CompleteStepsHandler.Instance.completeMasterPanel.activeSelf || !DesignManager.Instance.ShouldBeEditable())
		{
			return;
		}
		shapeCanvas.AutoSaveDesign(localOnly);
		// Records what was saved so the next call can detect new edits. It also marks that a
		// snapshot is still owed.
		lastChangeSaveTime = shapeCanvas.editCanvasSaveInfo.lastChange;
		lastEditedDesignId = shapeCanvas.editCanvasSaveInfo.globalUID;
		needsASnapshot = true;
	}

	public IEnumerator GetSnapshotAndSave(bool leaveEditor = false, bool fromNotification = false, bool flash = false, bool fullScreen = false, bool openProfile = false, UIButtonSelectable fromTab = null, bool goToSettings = false, DataModelMesh _mesh = null, DesignInfo _costumeDesign = null)
	{
		// Runs the overload for the current canvas info to completion before this coroutine ends.
		yield return GetSnapshotAndSave(shapeCanvas.editCanvasSaveInfo, leaveEditor, fromNotification, flash, fullScreen, openProfile, fromTab, goToSettings, _mesh, _costumeDesign);
	}
}
