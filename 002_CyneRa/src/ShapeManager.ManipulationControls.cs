/*
 * Builds, places, shows and hides the editor's manipulation icons (rotate, move, scale, menu,
 * shear), the rotation handler, the guide lines and the attachment markers around the selected
 * shapes or a voxel box. CreateManipulationControls creates each icon once through
 * CreateManipulationControl and caches it in cachedShapeUIs by ShapeUIType. It then places and
 * sizes the icons from the bounds and the camera distance, asks SetActiveManipulationControls
 * which ones to show for the current mode, and starts SetIconState to sync toggle highlights one
 * frame later. HideManipulationIcons and RecoverShapeUIs work as a pair: the first records each
 * icon's active state in _cachedUIStatusList and sets IsFadingManipulationUI, and the second
 * restores those states by name and clears the flag. The voxel overloads turn a PicaVoxelBox or
 * two corners into world-space Bounds and pass global=true, so positions bypass the group king's
 * transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using DG.Tweening;
using LitJson;
using PicaVoxel;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using QRCoder;

public partial class ShapeManager : MonoBehaviour {

  /// <summary>
  /// Turns off every cached icon, the rotation handler and the attachment markers. When
  /// respectGrouping is true, the 3D guide lines, circle, sector edge, displacement and parallel
  /// lines keep their state, but _3DLineEndX and _3DLineEndY are hidden in both cases.
  /// </summary>
  public void HideManipulationControls(bool respectGrouping = false) {
    if (cachedShapeUIs[ShapeUIType.MenuIcon] != null) {
      cachedShapeUIs[ShapeUIType.MenuIcon].SetActive(false);
    }

    // When the menu item parent exists, it is hidden instead, and the delete icon is not touched
    // directly; the delete icon is only deactivated here when no parent has been created yet.
    if (_menuItemParent != null) {
      _menuItemParent.SetActive(false);
    }
    else if (cachedShapeUIs[ShapeUIType.DeleteIcon] != null) {
      cachedShapeUIs[ShapeUIType.DeleteIcon].SetActive(false);
    }

    if (cachedShapeUIs[ShapeUIType.RotateIcon] != null) {
      cachedShapeUIs[ShapeUIType.RotateIcon].SetActive(false);
    }

    if (cachedShapeUIs[ShapeUIType.ShearIcon] != null) {
      cachedShapeUIs[ShapeUIType.ShearIcon].SetActive(false);
    }

    if (cachedShapeUIs[ShapeUIType.MoveIcon] != null) {
      cachedShapeUIs[ShapeUIType.MoveIcon].SetActive(false);
      // Hiding the move icon also hides DimensionsManager's in-scene move UI; the scale branch
      // below does the same for the scale arrow.
      DimensionsManager.Instance.SetSceneUI(false, InSceneUIType.Move);
    }

    if (cachedShapeUIs[ShapeUIType.ScaleIcon] != null) {
      cachedShapeUIs[ShapeUIType.ScaleIcon].SetActive(false);
      DimensionsManager.Instance.SetSceneUI(false, InSceneUIType.ScaleArrow);
    }

    if (cachedRotationHAndlerGO != null) {
      cachedRotationHAndlerGO.SetActive(false);
    }

    if (_3DlinesX != null && !respectGrouping) {
      _3DlinesX.active = false;
    }

    if (_3DlinesY != null && !respectGrouping) {
      _3DlinesY.active = false;
    }
    if (_3DlinesZ != null && !respectGrouping) {
      _3DlinesZ.active = false;
    }

    if (_3DlinePosX != null && !respectGrouping) {
      _3DlinePosX.active = false;
    }
    if (_3DlinePosY != null && !respectGrouping) {
      _3DlinePosY.active = false;
    }
    if (_3DlinePosZ != null && !respectGrouping) {
      _3DlinePosZ.active = false;
    }

    if (_circleLine != null && !respectGrouping) {
      _circleLine.active = false;
    }

    if (_sectorEdgeLine != null && !respectGrouping) {
      _sectorEdgeLine.active = false;
    }

    if (_3DlinesPreviousX != null && !respectGrouping) {
      _3DlinesPreviousX.active = false;
      // The displacement label is hidden only when DimensionsManager has registered one, so a
      // missing entry is skipped rather than looked up.
      if (DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.DisplacementX)) {
        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementX].childRoot.SetActive(
          false);
      }
    }

    if (_3DlinesPreviousY != null && !respectGrouping) {
      _3DlinesPreviousY.active = false;
      if (DimensionsManager.Instance.InSceneUIDictionary.ContainsKey(InSceneUIType.DisplacementY)) {
        DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.DisplacementY].childRoot.SetActive(
          false);
      }
    }

    if (_3DLineEndX != null) {
      _3DLineEndX.active = false;
    }

    if (_3DLineEndY != null) {
      _3DLineEndY.active = false;
    }

    if (_3DParallelX != null && !respectGrouping) {
      _3DParallelX.active = false;
    }

    if (_3DParallelY != null && !respectGrouping) {
      _3DParallelY.active = false;
    }

    // Markers made by CreateAttachmentDisplay; they are hidden here, not destroyed, so
    // SetActiveManipulationControls can show them again in Attachment mode.
    if (_attachmentPoints != null) {
      foreach (var point in _attachmentPoints) {
        point.SetActive(false);
      }
    }
  }

  /// <summary>
  /// Hide manipulation control icons, not including the lines.
  /// </summary>
  public void HideManipulationIcons(string[] ignoreLists = null) {
    // Re-entry guard: a second call while already fading returns early, so the states saved by the
    // first call are not overwritten by the now-hidden states.
    if (IsFadingManipulationUI) {
      return;
    }

    IsFadingManipulationUI = true;
    _cachedUIStatusList.Clear();
    // Only non-null icons whose GameObject name is not in ignoreLists are recorded and hidden.
    // Names come from CreateManipulationControl, which names each icon after its ShapeUIType, for
    // example "RotateIcon". Ignored icons keep their current state and are not touched by
    // RecoverShapeUIs.
    foreach (var iconPair in cachedShapeUIs) {
      if (iconPair.Value == null) {
        continue;
      }
      var contained = false;
      if (ignoreLists != null) {
        foreach (var i in ignoreLists) {
          if (iconPair.Value.name == i) {
            contained = true;
            break;
          }
        }
      }

      if (contained == false) {
        var uiStatus = new CachedUIStatus() {
          key = iconPair.Value.name,
          status = iconPair.Value.activeSelf
        };
        _cachedUIStatusList.Add(uiStatus);
        iconPair.Value.SetActive(false);
      }
    }

    // Also switches off all of DimensionsManager's in-scene UI, which is why RecoverShapeUIs
    // reopens the precise move and scale UI separately.
    DimensionsManager.Instance.SetAllActive(false, null);
  }

  /// <summary>
  /// 回復剛剛隱藏的UI
  /// </summary>
  public void RecoverShapeUIs() {
    // Restores state by matching names between the saved list and the live cache. An icon
    // destroyed since it was saved fails the Unity null check and is skipped.
    foreach (var uiStatus in _cachedUIStatusList) {
      foreach (var iconPair in cachedShapeUIs) {
        if (iconPair.Value && iconPair.Value.name == uiStatus.key) {
          iconPair.Value.SetActive(uiStatus.status);
        }
      }
    }

    // The precise move and scale UI were hidden by SetAllActive, not recorded in
    // _cachedUIStatusList, so they are reactivated directly from their flags.
    if (IsPreciseMoveUIOn) {
      DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.Move].gameObject.SetActive(true);
    }

    if (IsPreciseScaleUIOn) {
      DimensionsManager.Instance.InSceneUIDictionary[InSceneUIType.ScaleArrow].gameObject.SetActive(true);
    }

    // The flag is cleared before EvaluateMode runs; while it is set, SetActiveManipulationControls
    // forces showIcons to false.
    IsFadingManipulationUI = false;
    EvaluateMode();
  }

  /// <summary>
  /// Projects all eight corners of the axis-aligned bounds through editorShapesCamera and returns
  /// the smallest screen-space rectangle that holds them. The depth of each projected point is
  /// dropped by the conversion to Vector2. For example, corners landing between x 100 and 300 and y
  /// 50 and 120 give Rect(100, 50, 200, 70).
  /// </summary>
  Rect RectWithBounds(Bounds bounds) {
    Vector3 center = bounds.center;
    Vector3 extents = bounds.extents;

    Vector2[] extentPoints = new Vector2[8] {
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z)),
      ReferenceManagerSplash.Instance.editorShapesCamera.WorldToScreenPoint(new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z))
    };

    // Seeding with the first corner means the loop below only has to widen the range; visiting
    // that corner again changes nothing.
    Vector2 min = extentPoints[0];
    Vector2 max = extentPoints[0];
    foreach (Vector2 v in extentPoints) {
      min = Vector2.Min(min, v);
      max = Vector2.Max(max, v);
    }

    return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
  }

  /// <summary>
  /// Refreshes visibility with icons requested on; the filters in SetActiveManipulationControls may
  /// still hide them.
  /// </summary>
  public void RefreshShapeControls() {
    SetActiveManipulationControls(true);
  }

  /// <summary>
  /// Decides which icons, in-scene UI, rotation handler and markers are visible for the current
  /// _mode. While grouping or snapping is active, it returns at once and leaves everything as it
  /// is.
  /// </summary>
  public void SetActiveManipulationControls(bool showIcons = true) {
    if (groupingActive || SnappingActive) {
      return;
    }

    // The gear check reads the first selected shape's ViewShape and is skipped entirely for Voxel
    // designs.
    var isGear = false;
    if (shapeCanvas.designType != EnuDesignType.Voxel) {
      isGear = selectedShapes.Count > 0 && selectedShapes[0].GetComponent<ViewShape>().IsGear;
    }

    // True while rotation handles or precise move or scale UI are open, except in Gears designs.
    // It hides the menu and shear icons and is needed to show the rotation handler.
    var shouldHideAll = (IsRotationHandlesOn || IsPreciseMoveUIOn || IsPreciseScaleUIOn) &&
                        !(shapeCanvas.designType == EnuDesignType.Gears);

    // The caller's request is narrowed. It holds only in Shape boolean mode, when controls are not
    // hidden, when there is a voxel design, a selection or a selected design display, and when no
    // fade is in progress. For example, a call with true during HideManipulationIcons still yields
    // false.
    showIcons = showIcons && booleanMode == ModifierType.Shape && !hideShapeControls &&
                (shapeCanvas.designType == EnuDesignType.Voxel || selectedShapes.Count > 0 ||
                 designDisplaySelected) &&
                !IsFadingManipulationUI;

    // Only Attachment and RovingControls are handled; in any other mode, visibility is left
    // unchanged.
    switch (_mode) {
      // Attachment mode hides every icon and the rotation handler and shows only the attachment
      // point markers.
      case EnuManipulationMode.Attachment:
        if (cachedShapeUIs[ShapeUIType.MenuIcon] != null) {
          cachedShapeUIs[ShapeUIType.MenuIcon].SetActive(false);
        }

        if (_menuItemParent) {
          _menuItemParent.SetActive(false);
        }
        else {
          cachedShapeUIs[ShapeUIType.DeleteIcon].SetActive(false);
        }

        if (_menuBooleanItemParent) {
          _menuBooleanItemParent.SetActive(false);
        }

        cachedShapeUIs[ShapeUIType.RotateIcon].SetActive(false);
        if (cachedShapeUIs[ShapeUIType.ShearIcon]) {
          cachedShapeUIs[ShapeUIType.ShearIcon].SetActive(false);
        }

        cachedShapeUIs[ShapeUIType.ScaleIcon].SetActive(false);
        cachedShapeUIs[ShapeUIType.MoveIcon].SetActive(false);
        if (cachedRotationHAndlerGO) {
          cachedRotationHAndlerGO.SetActive(false);
        }

        if (_attachmentPoints != null) {
          foreach (var point in _attachmentPoints) {
            point.SetActive(true);
          }
        }

        break;

      // Roving mode shows the normal icon set around the selection, each icon filtered by the open
      // tools and by tutorial blocks.
      case EnuManipulationMode.RovingControls:
        if (cachedShapeUIs[ShapeUIType.MenuIcon]) {
          cachedShapeUIs[ShapeUIType.MenuIcon].SetActive(!shouldHideAll && showIcons &&
                                                         !PopupTutorials.Instance.ControlBlockedByTutorial(
                                                           "menu"));
        }

        // 3D rotation counts only when one of the four Rotate3D actions is current and the
        // rotation handles are on.
        var rotation3DMode = (currentShapeAction == ShapeActionType.Rotate3Dx ||
                              currentShapeAction == ShapeActionType.Rotate3Dy ||
                              currentShapeAction == ShapeActionType.Rotate3Dz ||
                              currentShapeAction == ShapeActionType.Rotate3Dfree) && IsRotationHandlesOn;

        // The rotate icon stays visible during an active Rotate action even when showIcons is
        // false. It is hidden in 3D rotation mode, while precise move or scale is open, in Gears
        // designs when proportional scaling is off, or when the tutorial blocks "rotate".
        if (cachedShapeUIs[ShapeUIType.RotateIcon]) {
          cachedShapeUIs[ShapeUIType.RotateIcon].SetActive(!rotation3DMode &&
                                                           !IsPreciseMoveUIOn && !IsPreciseScaleUIOn &&
                                                           (currentShapeAction == ShapeActionType.Rotate ||
                                                            showIcons) &&
                                                           !(shapeCanvas.designType == EnuDesignType.Gears &&
                                                             !GetOptionScaleProportional()) &&
                                                           !PopupTutorials.Instance.ControlBlockedByTutorial(
                                                             "rotate"));
        }

        // The scale icon is hidden by rotation handles or precise move, but not by precise scale.
        // It stays visible during a Scale action even when showIcons is false.
        if (cachedShapeUIs[ShapeUIType.ScaleIcon]) {
          cachedShapeUIs[ShapeUIType.ScaleIcon].SetActive(
            !IsRotationHandlesOn && !IsPreciseMoveUIOn && (currentShapeAction == ShapeActionType.Scale ||
                                                           showIcons) &&
            !PopupTutorials.Instance.ControlBlockedByTutorial("scale"));
        }

        // The move icon mirrors the scale rule, is hidden by precise scale instead of precise
        // move, and is never shown in Voxel designs.
        if (cachedShapeUIs[ShapeUIType.MoveIcon]) {
          cachedShapeUIs[ShapeUIType.MoveIcon].SetActive(
            !IsRotationHandlesOn && !IsPreciseScaleUIOn && (currentShapeAction == ShapeActionType.Move ||
                                                            showIcons) &&
            !PopupTutorials.Instance.ControlBlockedByTutorial("move") &&
            !(shapeCanvas.designType == EnuDesignType.Voxel));
        }

        // During a fade showIcons is already false, so the in-scene move UI follows
        // IsPreciseMoveUIOn instead; the scale arrow below follows IsPreciseScaleUIOn the same
        // way.
        DimensionsManager.Instance.SetSceneUI(
          !IsRotationHandlesOn && (IsFadingManipulationUI ? IsPreciseMoveUIOn : showIcons) &&
          !PopupTutorials.Instance.ControlBlockedByTutorial("move"), InSceneUIType.Move);

        DimensionsManager.Instance.SetSceneUI(
          !IsRotationHandlesOn && (IsFadingManipulationUI ? IsPreciseScaleUIOn : showIcons) &&
          !PopupTutorials.Instance.ControlBlockedByTutorial("scale"), InSceneUIType.ScaleArrow);

        // Shear is never shown for Voxel designs. In Gears designs, it appears only when the first
        // selection is a gear whose mesh name contains "custom", because the && pair binds tighter
        // than the surrounding ||.
        if (cachedShapeUIs[ShapeUIType.ShearIcon]) {
          var active = !shouldHideAll && showIcons && shapeCanvas.designType != EnuDesignType.Voxel &&
                       (shapeCanvas.designType != EnuDesignType.Gears ||
                        isGear && selectedShapes[0]
                          .GetComponent<ViewShape>().dataModelMesh.meshName
                          .Contains("custom")) && !PopupTutorials.Instance.ControlBlockedByTutorial("shear");
          cachedShapeUIs[ShapeUIType.ShearIcon].SetActive(active);
        }

        // The same shear slot serves two roles. For a gear, it takes the "edit-cogger" sprite,
        // tinted with the selected or default colour depending on whether gear settings are
        // showing. Otherwise it takes the skew sprite, with its button disabled in Gears designs.
        // Sprites are changed only while the icon is active.
        if (cachedShapeUIs[ShapeUIType.ShearIcon]) {
          var uiSprite = cachedShapeUIs[ShapeUIType.ShearIcon].transform.Find("Background")
            .GetComponent<UISprite>();
          var uiButtonSelectable = cachedShapeUIs[ShapeUIType.ShearIcon]
            .GetComponent<UIButtonSelectable>();
          if (isGear) {
            if (cachedShapeUIs[ShapeUIType.ShearIcon] &&
                cachedShapeUIs[ShapeUIType.ShearIcon].activeSelf) {
              uiSprite.spriteName = "edit-cogger";
              uiSprite.color = GearsManager.Instance.gearSettingsShowing
                ? GearsManager.Instance.selectedColour
                : GearsManager.Instance.defaultColour;
            }
          }
          else {
            if (cachedShapeUIs[ShapeUIType.ShearIcon] &&
                cachedShapeUIs[ShapeUIType.ShearIcon].activeSelf) {
              uiSprite.spriteName = "MAK_Shape Control__Skew";
              uiButtonSelectable.isEnabled = !(shapeCanvas.designType == EnuDesignType.Gears);
            }
          }
        }


        // Because shouldHideAll is false in Gears designs, this line never shows the handler
        // there.
        if (cachedRotationHAndlerGO) {
          cachedRotationHAndlerGO.SetActive(shouldHideAll && IsRotationHandlesOn);
        }

        if (_attachmentPoints != null) {
          foreach (var point in _attachmentPoints) {
            point.SetActive(false);
          }
        }

        break;
    }
  }

  /// <summary>
  /// Instantiates the UI icon according to the GameObject given in the inspector
  /// </summary> 
  public GameObject CreateShapeUIPrefab(GameObject prefab, string name, Transform parent = null) {
    // Instantiates an icon under panelManipulationControl, or under the given parent, on the
    // panel's layer. Unlike CreateManipulationControl, it registers no help buttons and caches no
    // components.
    var control = Object.Instantiate(prefab);
    control.name = name;
    if (!parent) {
      parent = panelManipulationControl.transform;
    }

    // Assigning transform.parent keeps the world transform, so the scale is reset to one
    // afterwards to take on the parent's scale.
    control.transform.parent = parent;
    control.tag = "ManipulationControls";
    control.transform.localScale = Vector3.one;
    control.layer = panelManipulationControl.layer; // assume the same layer as the canvas that it's on
    return control;
  }

  /// <summary>
  /// Same setup as CreateShapeUIPrefab, plus help-button registration and caching of resizeSwap and
  /// menuControl for the scale and menu prefabs.
  /// </summary>
  private GameObject CreateManipulationControl(GameObject prefab, string name, Transform parent = null) {
    var control = Object.Instantiate(prefab);
    control.name = name;
    if (!parent) {
      parent = panelManipulationControl.transform;
    }

    control.transform.parent = parent;
    control.tag = "ManipulationControls";
    control.transform.localScale = Vector3.one;
    control.layer = panelManipulationControl.layer; // assume the same layer as the canvas that it's on
    // For these prefabs, one UISprite is added to HelpManager's valid help buttons: the
    // "SlicedSprite (WhiteSquare)" child if present, otherwise "Icon". Controls named
    // "Rotate3DIcon" are left out. Each call adds again, so an icon created twice registers twice.
    if (prefab == shapeUIPrefabs[ShapeUIType.RotateIcon] || prefab == shapeUIPrefabs[ShapeUIType.ScaleIcon] ||
        prefab == shapeUIPrefabs[ShapeUIType.IntersectIcon] ||
        prefab == shapeUIPrefabs[ShapeUIType.SnappingIcon] || prefab == shapeUIPrefabs[ShapeUIType.SubtractIcon] ||
        prefab == shapeUIPrefabs[ShapeUIType.RaiseIcon] ||
        prefab == shapeUIPrefabs[ShapeUIType.ExtrudeIcon] || prefab == shapeUIPrefabs[ShapeUIType.FlipIcon] ||
        prefab == shapeUIPrefabs[ShapeUIType.GroupIcon]) {
      if (name != "Rotate3DIcon") {
        if (control.transform.Find("SlicedSprite (WhiteSquare)") != null) {
          HelpManager.Instance.validHelpButtons.Add(control.transform.Find("SlicedSprite (WhiteSquare)")
            .GetComponent<UISprite>());
        }
        else if (control.transform.Find("Icon") != null) {
          HelpManager.Instance.validHelpButtons.Add(control.transform.Find("Icon").GetComponent<UISprite>());
        }
      }
    }

    // CreateManipulationControls calls resizeSwap.Set() right after creating the scale icon, which
    // depends on this assignment having happened here.
    if (prefab == shapeUIPrefabs[ShapeUIType.ScaleIcon]) {
      resizeSwap = control.GetComponent<ResizeSwap>();
      HelpManager.Instance.validHelpButtons.AddRange(resizeSwap.validHelpButtons);
    }
    else if (prefab == shapeUIPrefabs[ShapeUIType.MenuIcon]) {
      menuControl = control.GetComponent<MenuControl>();
      HelpManager.Instance.validHelpButtons.AddRange(menuControl.validHelpButtons);
    }

    return control;
  }

  /// <summary>
  /// Set up the top down view (and icon placement).
  /// </summary> 
  public void SetBirdsEyeView() {
    // Passes the camera's TweenTransform to CameraOrbit.BirdsEyeView, which drives the camera
    // change.
    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>()
      .BirdsEyeView(ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<TweenTransform>());
  }

  /// <summary>
  /// Waits one frame, then sets the toggle highlight of the intersect, subtract, snapping, flip and
  /// menu icons from the group king's data. It does nothing when there is no selection.
  /// </summary>
  IEnumerator SetIconState() {
    yield return null;
    //修改Icon的圖案
    if (selectedShapes is { Count: > 0 }) {
      if (GetGroupKing("") == null) {
        Debug.LogWarning(" There's shapes selected but no group king. This should not be possible.");
        yield break;
      }

      var viewShape = GetGroupKing("").GetComponent<ViewShape>();
      if (cachedShapeUIs[ShapeUIType.IntersectIcon] && cachedShapeUIs[ShapeUIType.SubtractIcon] &&
          viewShape != null) {
        var buttonSelectableIntersect = cachedShapeUIs[ShapeUIType.IntersectIcon]
          .GetComponent<UIButtonSelectable>();
        var buttonSelectableSubtract = cachedShapeUIs[ShapeUIType.SubtractIcon]
          .GetComponent<UIButtonSelectable>();

        // The CSG type can match at most one of the two, so at most one boolean button is
        // highlighted.
        var intersect = viewShape.dataModelShape.GetCSGType() == ModifierType.Intersection;
        var subtract = viewShape.dataModelShape.GetCSGType() == ModifierType.Subtraction;

        buttonSelectableIntersect.ChangeSelection(intersect);
        buttonSelectableSubtract.ChangeSelection(subtract);
      }

      var buttonSelectableSnapping = cachedShapeUIs[ShapeUIType.SnappingIcon]
        .GetComponent<UIButtonSelectable>();
      buttonSelectableSnapping.ChangeSelection(SnappingTool && SnappingTool.IsAttaching);

      var buttonSelectableFlip = cachedShapeUIs[ShapeUIType.FlipIcon]
        .GetComponent<UIButtonSelectable>();
      // The flip axis follows the control frame. A right vector with nonzero x reads isFlipped,
      // one with nonzero y reads isFlippedY, and any other reads isFlippedZ; for example, right =
      // (0, 1, 0) shows isFlippedY.
      var value = selectionControlsRightNormalised.x != 0
        ? viewShape.dataModelShape.modelBase.isFlipped
        : selectionControlsRightNormalised.y != 0
          ? viewShape.dataModelShape.modelBase.isFlippedY
          : viewShape.dataModelShape.modelBase.isFlippedZ;
      buttonSelectableFlip.ChangeSelection(value);

      var buttonSelectableMenu = cachedShapeUIs[ShapeUIType.MenuIcon]
        .GetComponent<UIButtonSelectable>();
      buttonSelectableMenu.ChangeSelection(MenuOpen);
    }
  }


  /// <summary>
  /// Create icons around the selected shapes that modify them in 3D space.
  /// </summary> 
  void CreateManipulationControls(Bounds bounds, Quaternion rotation, bool global = false) {
    // No controls are built for Curator designs, while competition entries are being browsed, or
    // when the design is not editable.
    if (GetDesign().designType == EnuDesignType.Curator ||
        Competition.Instance.browsingCompetitionEntries || DesignManager.Instance.ShouldBeEditable() == false) {
      return;
    }

    // The untouched rotation is kept for Create3DBoxBorder. Only the icons get the extra look
    // rotation built from selectionControlsForwardNormalised and selectionControlsUpNormalised in
    // roving mode.
    var copyRotation = rotation;
    if (_mode == EnuManipulationMode.RovingControls) {
      rotation *= Quaternion.LookRotation(selectionControlsForwardNormalised,
        selectionControlsUpNormalised);
    }

    // Both menu containers are created once and kept; the boolean items container is a child of
    // the menu items container.
    if (_menuItemParent == null) {
      _menuItemParent = new GameObject();
      _menuItemParent.name = "MenuItems";

      _menuItemParent.transform.parent = panelManipulationControl.transform;
      _menuItemParent.transform.localScale = Vector3.one;
      _menuItemParent.transform.localPosition = Vector3.zero;
    }

    if (_menuBooleanItemParent == null) {
      _menuBooleanItemParent = new GameObject();
      _menuBooleanItemParent.name = "MenuBooleanItems";

      _menuBooleanItemParent.transform.parent = _menuItemParent.transform;
      _menuBooleanItemParent.transform.localScale = Vector3.one;
      _menuBooleanItemParent.transform.localPosition = Vector3.zero;
    }

    // The default layout has four controls, one at each corner of the selection face given by
    // shapePos; later calls keep an existing array.
    if (ShaperControls == null) {
      ShaperControls = new[] {
        new ControlType(ShapeUIType.RotateIcon, null, new Vector2(1, 1)),
        new ControlType(ShapeUIType.MoveIcon, null, new Vector2(0, 1)),
        new ControlType(ShapeUIType.ScaleIcon, null, new Vector2(1, 0)),
        new ControlType(ShapeUIType.MenuIcon, null, new Vector2(0, 0))
      };
    }

    // Icons are created lazily, only for slots still null, and cached for reuse on later calls.
    foreach (var c in ShaperControls) {
      if (cachedShapeUIs[c.type] == null) {
        cachedShapeUIs[c.type] = CreateManipulationControl(shapeUIPrefabs[c.type], c.type + "",
          c.parent == null ? null : c.parent.transform);
        if (c.type == ShapeUIType.ScaleIcon) {
          resizeSwap.Set();
        }
      }
    }
    // Select the  invalid buttons as object pool elements are created, if help menu is open
    if (HelpManager.Instance.helping) {
      HelpManager.Instance.UpdateValidHelpButtons();
    }

    // Padding is 0.5 world units per axis for voxels, otherwise paddingMaker3D, added to the
    // bounds' half-size.
    var innerPadding = Vector3.one *
                       (shapeCanvas.designType == EnuDesignType.Voxel ? 0.5f : paddingMaker3D);

    var groupKing = GetGroupKing("");

    // Shape-space placement needs the group king's transform, so without one nothing is positioned
    // or shown.
    if (!global && groupKing == null) {
      return;
    }

    var isVoxel = shapeCanvas.designType == EnuDesignType.Voxel;
    var isShapeDesigner = shapeCanvas.designType == EnuDesignType.ShapeDesigner;
    var isToyDesigner = shapeCanvas.designType == EnuDesignType.ToyDesigner;

    // A negative local scale flips the matching half-size axis, which cancels the mirror when the
    // offset goes through the king's matrix. For example, localScale (-2, 1, 1) gives (-1, 1, 1).
    var inverseScale = Vector3.one;
    if (!global) {
      inverseScale = new Vector3(groupKing.transform.localScale.x >= 0 ? 1 : -1,
        groupKing.transform.localScale.y >= 0 ? 1 : -1,
        groupKing.transform.localScale.z >= 0 ? 1 : -1);
    }

    var halfSize = Vector3.Scale(bounds.extents + innerPadding, inverseScale);

    var targetPos =
      ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().GetCurrentTargetPos();

    // Set scale
    Vector3 realCenter;
    // realCenter is the bounds centre in world space and is used only to measure depth from the
    // camera.
    if (global) {
      realCenter = bounds.center;
    }
    else {
      realCenter = groupKing.transform.localToWorldMatrix.MultiplyPoint(
        bounds.center);
    }

    var controlCam = ReferenceManagerSplash.Instance.editorShapesCamera;
    // Depth is measured along the camera's forward axis, not as straight-line distance, to match
    // how ScreenToWorldPoint uses z.
    float distanceToCam = Vector3.Project(controlCam.transform.position - realCenter,
      controlCam.transform.forward).magnitude;
    // Despite the name, this is the world length spanned by 128 screen pixels at that depth.
    float worldUnitsPerPixel = (controlCam.ScreenToWorldPoint(new Vector3(0, 0, distanceToCam)) -
                                controlCam.ScreenToWorldPoint(new Vector3(128, 0, distanceToCam)))
      .magnitude;

    // The scaler is compressed towards 1: d = length/16, then 1 + (d - 1) × 0.8, then halved again
    // above 1. For example, 32 units gives 2, then 1.8, then 1.4; 8 units gives 0.5, then 0.6,
    // which is kept.
    currentControlScaler = (worldUnitsPerPixel / 16);
    currentControlScaler = 1.0f + (currentControlScaler - 1) * 0.8f;

    if (currentControlScaler > 1.0f) {
      currentControlScaler = 1.0f + (currentControlScaler - 1) * 0.5f;
    }

    // One menu slot is 54 times the menu icon's world x scale. It is read before the loop below
    // rescales the icon, so it reflects the previous call's scale.
    var preferedMenuItemSizeInWorldUnits = cachedShapeUIs[ShapeUIType.MenuIcon].transform.lossyScale.x *
                                           45.0f * 1.2f;

    foreach (var c in ShaperControls) {
      // Set positions
      var menuPos = Vector2.zero;

      // Later checks override earlier ones, so the precedence is toy position, then voxel, then
      // shaper, then zero.
      if (c.menuPosShaper.HasValue) {
        menuPos = c.menuPosShaper.Value;
      }

      if (c.menuPosVoxel.HasValue && isVoxel) {
        menuPos = c.menuPosVoxel.Value;
      }

      if (c.menuPosToy.HasValue && isToyDesigner) {
        menuPos = c.menuPosToy.Value;
      }

      // The offset starts at the top-left corner of the face and moves 2 × shapePos.x along right
      // and 2 × shapePos.y down, then is scaled by halfSize. For example, with top-left (-1, 1,
      // 0), right (1, 0, 0), up (0, 1, 0) and shapePos (1, 1), the result is (1, -1, 0), the
      // bottom-right corner.
      var relativePos = Vector3.Scale(halfSize,
        selectionTopLeftNormalised + 2 * (c.shapePos.x / 1) * selectionControlsRightNormalised -
        2 * (c.shapePos.y / 1) * selectionControlsUpNormalised);

      // A nonzero menu position moves the icon left by the padding plus menuPos.x slots and down
      // by menuPos.y slots, mirrored the same way as halfSize.
      if (menuPos != Vector2.zero) {
        relativePos -= Vector3.Scale(inverseScale,
          (innerPadding.x + menuPos.x * preferedMenuItemSizeInWorldUnits) *
          selectionControlsRightNormalised) +
                       Vector3.Scale(inverseScale,
                         menuPos.y * preferedMenuItemSizeInWorldUnits *
                         selectionControlsUpNormalised);
      }

      // Global bounds are already in world space; otherwise the local point goes through the group
      // king's matrix.
      if (global) {
        cachedShapeUIs[c.type].transform.position = bounds.center + relativePos;
      }
      else {
        cachedShapeUIs[c.type].transform.position = groupKing.transform.localToWorldMatrix.MultiplyPoint(
          bounds.center + relativePos);
      }

      cachedShapeUIs[c.type].transform.rotation = rotation;

      // Scale
      cachedShapeUIs[c.type].transform.localScale = currentControlScaler * Vector3.one;
    }

    // The rotation handler is created once and reparented to the group king at the bounds centre.
    // Its scale is the larger of the control scaler and 0.5 × |currentSelectionBounds.size| / 20;
    // for example, a size magnitude of 60 gives 1.5, which beats a scaler of 1.4.
    if (isVoxel == false) {
      if (cachedRotationHAndlerGO == null && rotationHandlePrefab != null) {
        cachedRotationHAndlerGO = Instantiate(rotationHandlePrefab);
        _cachedRotationHandler = cachedRotationHAndlerGO.GetComponent<RotationHandler>();
      }

      if (cachedRotationHAndlerGO != null && selectedShapes.Count > 0 && selectedShapes[0] != null) {
        cachedRotationHAndlerGO.transform.parent = groupKing.transform;
        cachedRotationHAndlerGO.transform.localPosition = bounds.center;
        cachedRotationHAndlerGO.transform.localRotation = Quaternion.identity;

        var viewShape = selectedShapes[0].GetComponent<ViewShape>();
        if (viewShape) {
          cachedRotationHAndlerGO.transform.localScale = Mathf.Max(currentControlScaler,
              0.5f * (currentSelectionBounds.size.magnitude / 20.0f)) *
                                                         Vector3.one;
        }
      }
    }

    // The mode is settled before the box border is drawn, since the border and marker branches
    // depend on it.
    if (mode == EnuManipulationMode.None) {
      EvaluateMode();
    }

    if (mode == EnuManipulationMode.RovingControls) {
      Create3DBoxBorder(bounds, copyRotation, global, true);
    }
    else if (mode == EnuManipulationMode.Attachment) {
      Create3DBoxBorder(bounds, copyRotation, global, true);
      CreateAttachmentDisplay();
    }

    // Visibility is decided now, and toggle highlights follow one frame later through the
    // coroutine.
    SetActiveManipulationControls(true);
    StartCoroutine(SetIconState()); 
  }

  /// <summary>
  /// Puts a marker from attachmentPointPrefab on each attachment point of the selected shapes,
  /// replacing the markers made before. The selected point's marker is drawn larger.
  /// </summary>
  void CreateAttachmentDisplay() {
    // Earlier markers are destroyed before new ones are made, so repeated calls do not stack
    // markers.
    if (_attachmentPoints != null) {
      foreach (var marker in _attachmentPoints) {
        if (marker != null) {
          Destroy(marker);
        }
      }
    }

    var points = new List<Transform>();
    foreach (var shape in selectedShapes) {
      // Only direct children named exactly "AttachmentPoint" are collected; deeper descendants are
      // not searched.
      foreach (Transform child in shape.transform) {
        if (child.name == "AttachmentPoint") {
          points.Add(child);
        }
      }
    }

    _attachmentPoints = new GameObject[points.Count];
    for (var i = 0; i < points.Count; i++) {
      var marker = Instantiate(attachmentPointPrefab, points[i]);
      marker.transform.localPosition = Vector3.zero;
      marker.transform.localRotation = Quaternion.identity;
      // The marker is parented to its point, so it follows the shape. A marker on the point
      // matching selectedAttachmentPoint is drawn 1.5 times larger.
      marker.transform.localScale = Vector3.one * (points[i].gameObject == selectedAttachmentPoint ? 1.5f : 1f);
      _attachmentPoints[i] = marker;
    }
  }

  /// <summary>
  /// Creates the controls round the voxel box between two opposite corners given in world space.
  /// </summary>
  public void CreateVoxelManipulationControls(Vector3 bottomLeftFront, Vector3 topRightBack, Vector3 rotation,
    bool showIcons = true) {
    // The bounds start at the midpoint with zero size and then take in both corners, so corner
    // order does not matter. For example, (0, 0, 0) and (2, 4, 6) give centre (1, 2, 3) and size
    // (2, 4, 6).
    var bounds = new Bounds((bottomLeftFront + topRightBack) / 2, Vector3.zero);
    bounds.Encapsulate(bottomLeftFront);
    bounds.Encapsulate(topRightBack);
    CreateManipulationControls(bounds, Quaternion.Euler(rotation), true);
    // CreateManipulationControls already applied visibility with icons on; this call overrides it
    // with the caller's showIcons.
    SetActiveManipulationControls(showIcons);
  }

  /// <summary>
  /// Create icons around the selected voxels that modify them in 3D space.
  /// </summary> 
  public void CreateVoxelManipulationControls(PicaVoxelBox bounds, Vector3 rotation,
    bool showIcons = true) {
    // A null box returns without changing any controls.
    if (bounds == null) {
      return;
    }

    // Both corner voxels are converted to world positions through the current frame of the
    // terrain's voxel object before the bounds are built.
    CreateVoxelManipulationControls(
      World.Instance.modifyTerrain.voxelObject.GetCurrentFrame()
        .GetVoxelWorldPosition(bounds.BottomLeftFront),
      World.Instance.modifyTerrain.voxelObject.GetCurrentFrame()
        .GetVoxelWorldPosition(bounds.TopRightBack), rotation, showIcons);
  }
}
