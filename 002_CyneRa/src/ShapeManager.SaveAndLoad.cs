/*
 * Captures a design's snapshot images and saves the design, and loads a design into the editor,
 * including remix copies and brand-new designs. GetSnapshotAndSave moves and reframes the editor
 * camera, hides editing controls, captures a large image and then a thumbnail through GetSnapShot,
 * and stores both on a DesignInfo, a mesh or a custom design before saving or writing PNG files.
 * LoadDesign builds or adopts the target DesignInfo, sets the camera, runs type-specific loaders,
 * and then starts FillCanvasAndGoToEditor. The camera fields of the DesignInfo act as a shared
 * save slot: they are written at the start of a snapshot and read back afterwards to restore the
 * view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DarkTonic.MasterAudio;
using UnityEngine;

public partial class ShapeManager : MonoBehaviour
{
	/// <summary>
	/// Coroutine that takes two captures at different sizes, restores the cameras, and then either
	/// writes mesh PNGs, finishes a custom part, or saves the design and optionally leaves the
	/// editor or opens the profile. It must run through StartCoroutine, because each capture waits
	/// for frames.
	/// </summary>
	public IEnumerator GetSnapshotAndSave(DesignInfo editCanvasSaveInfo, bool leaveEditor, bool fromNotification = false, bool flash = false, bool fullScreen = false, bool openProfile = false, UIButtonSelectable fromTab = null, bool goToSettings = false, DataModelMesh _mesh = null, DesignInfo _customDesign = null)
	{
		// Saves the current editor camera pose and FOV on the design so the mesh branch near the
		// end can restore them after hero framing moves the camera.
		editCanvasSaveInfo.cameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition;
		editCanvasSaveInfo.cameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles;
		editCanvasSaveInfo.cameraFOV = ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView;
		// Hero framing applies to hero designs, part sub-editing and look saving, even when the
		// canvas is another type.
		if (shapeCanvas.designType == EnuDesignType.Hero || HeroEditor.Instance.inPartSubedit || HeroEditor.Instance.savingLook)
		{
			if (ReferenceManagerSplash.Instance.editorHero != null)
			{
				// Painting frames the spine; every other hero case reads the head transform.
				Transform transform = ((!HeroEditor.Instance._painting) ? ReferenceManagerSplash.Instance.editorHero.headTransform : ReferenceManagerSplash.Instance.editorHero.spineTransform);
				if (HeroEditor.Instance._painting)
				{
					// Places the camera along the bone's up axis, then aims it back at the bone,
					// with Vector3.back as the up hint for LookRotation.
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = transform.position + DesignInfo.heroCostumePictureAngleTweak * transform.up * DesignInfo.heroCostumeForwardDistance;
					Vector3 forward = transform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(forward), Vector3.back);
					ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.heroPictureCameraFOV;
				}
				else if (HeroEditor.Instance.inPartSubedit)
				{
					DataModel.MeshType heroPartEditingType = HeroEditor.Instance.heroPartEditingType;
					CameraOrbit component = ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<CameraOrbit>();
					// Part mesh types are numbered from 100, so subtracting 100 gives the row in
					// partCameraPositions and partCameraOffset; a type below 100 would give a
					// negative index.
					int index = (int)(heroPartEditingType - 100);
					Debug.Log("Mesh type is " + heroPartEditingType);
					// The stored x and y are orbit angles; 180 degrees turns the view to the
					// opposite side, and 40 units are added to the stored distance.
					component.x = HeroEditor.Instance.partCameraPositions[index].x + 180f;
					component.y = HeroEditor.Instance.partCameraPositions[index].y;
					component.distance = HeroEditor.Instance.partCameraPositions[index].z + 40f;
					component.totalPositionShift = HeroEditor.Instance.GetPartParentTransform(heroPartEditingType).position + HeroEditor.Instance.partCameraOffset[index];
					// Pushes the orbit values just set onto the camera transform.
					component.UpdateExternalValues();
					ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.heroPartCameraFOV;
				}
				else if (editCanvasSaveInfo.designType == EnuDesignType.Hero || _mesh != null)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = transform.position + DesignInfo.heroPictureAngleTweak * transform.forward * 120f;
					Vector3 forward2 = transform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(forward2), Vector3.back);
				}
				else
				{
					// Fallback hero framing: 180 units out along the head's forward axis, aimed at
					// the back transform rather than the head.
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = ReferenceManagerSplash.Instance.editorHero.headTransform.position + DesignInfo.heroPictureAngleTweak * ReferenceManagerSplash.Instance.editorHero.headTransform.forward * 180f;
					Vector3 forward3 = ReferenceManagerSplash.Instance.editorHero.backTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(forward3), Vector3.back);
				}
			}
			// When a custom design is saved, the home scene camera and the clear colour are left
			// unchanged; otherwise they are switched to a flat colour and undone after the
			// thumbnail pass.
			if (_customDesign == null)
			{
				ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
				ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.Color;
				if (HeroEditor.Instance.inPartSubedit)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = CyneRa.Settings.MEColors.GetColor(CyneRa.Settings.MEColors.EnuMEColors.Turquoise);
				}
				else
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = CyneRa.Settings.MEColors.GetColor(CyneRa.Settings.MEColors.EnuMEColors.Turquoise50);
				}
			}
		}
		// Stretches the editor viewport to full screen so that the centred capture rectangle falls
		// inside the rendered view.
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;
		// Deselects shapes and hides bounds bars and manipulation controls so they do not appear
		// in the images.
		DeselectAllShapes();
		GameObject[] baseBoundsBars = ReferenceManagerEditor.Instance.baseBoundsBars;
		foreach (GameObject gameObject in baseBoundsBars)
		{
			if (!(gameObject == null))
			{
				gameObject.SetActive(false);
			}
		}
		HideManipulationControls(false);
		// Two end-of-frame waits let the hidden controls and the moved camera render before
		// anything is captured.
		yield return new WaitForEndOfFrame();
		yield return new WaitForEndOfFrame();
		float homeCameraFOV = 0f;
		// Keeps the home camera's FOV before it is widened, so the thumbnail pass and the final
		// restore can use the original value.
		homeCameraFOV = ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView;
		int snapshotWidth = 512;
		// Heroes and meshes without a custom design get a 256-pixel large image and a 64-pixel
		// thumbnail; all other cases get 512 and 256.
		if ((shapeCanvas.designType == EnuDesignType.Hero || _mesh != null) && _customDesign == null)
		{
			snapshotWidth = 256;
		}
		int snapshotHeight = snapshotWidth;
		// Design types numbered 100 or above and part sub-editing use the part FOV, hero designs
		// use the hero picture FOV, and everything else keeps the design's saved FOV.
		float fov = (((int)shapeCanvas.designType >= 100 || HeroEditor.Instance.inPartSubedit) ? DesignInfo.heroPartCameraFOV : ((shapeCanvas.designType == EnuDesignType.Hero) ? DesignInfo.heroPictureCameraFOV : editCanvasSaveInfo.cameraFOV));
		// 114.59156 is 360/π, so this is 2·atan(Screen.height·tan(fov/2)/(0.75·size)) in degrees.
		// The centred square then spans tan(fov/2)/0.75, which is the framing of fov widened by a
		// third. For example, with a screen height of 768, size 512 and fov 60: tan 30° = 0.577,
		// ×768/384 = 1.155, atan = 49.1°, giving 98.2°.
		float editorFOV = 114.59156f * Mathf.Atan((float)Screen.height * Mathf.Tan((float)Math.PI / 180f * fov * 0.5f) / (0.75f * (float)snapshotHeight));
		float homeFOV = 114.59156f * Mathf.Atan((float)Screen.height * Mathf.Tan((float)Math.PI / 180f * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * (float)snapshotHeight));
		// Full-screen captures keep the current FOVs and take the whole screen, so both offsets
		// become zero.
		if (!fullScreen)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editorFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;
		}
		else
		{
			snapshotWidth = Screen.width;
			snapshotHeight = Screen.height;
		}
		// Centres the capture rectangle on the screen; on a 1024-pixel-wide screen with a
		// 512-pixel capture, the offset is 256.
		int offsetX = (int)(0.5f * (float)(Screen.width - snapshotWidth));
		int offsetY = (int)(0.5f * (float)(Screen.height - snapshotHeight));
		// The flash fades from transparent to opaque in 0.1 s, and the iTween completion callback
		// then calls FadedIn on this object to fade it back out.
		if (flash)
		{
			Color white = Color.white;
			white.a = 0f;
			ReferenceManagerStart.Instance.flashObject.GetComponent<Renderer>().material.color = white;
			ReferenceManagerStart.Instance.flashObject.SetActive(true);
			MasterAudio.PlaySoundAndForget("Snapshot");
			iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 1, "time", 0.1f, "easetype", "linear", "oncomplete", "FadedIn", "oncompletetarget", base.gameObject));
		}
		// The boolean argument is true only for hero or part sub-editing captures without a custom
		// design; the second capture uses the same rule.
		yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight, ((shapeCanvas.designType == EnuDesignType.Hero || HeroEditor.Instance.inPartSubedit) && _customDesign == null) ? true : false, 0f));
		if (!fullScreen)
		{
			Debug.Log("Mesh " + ((_mesh == null) ? "NULL" : _mesh.uniqueID) + "editcanvassaveinfo: " + ((editCanvasSaveInfo == null) ? "NULL" : editCanvasSaveInfo.globalUID) + " snapshot " + ((GetSnapShot.Instance.snapShotTexture == null) ? "NULL" : GetSnapShot.Instance.snapShotTexture.name));
			// The large image goes to the custom design, to the mesh and the design together when
			// painting, sub-editing, saving a look or handling mesh type 115, or otherwise to the
			// design only.
			if (_customDesign != null)
			{
				_customDesign.snapshotTexture = GetSnapShot.Instance.snapShotTexture;
			}
			else if (HeroEditor.Instance._painting || HeroEditor.Instance.inPartSubedit || HeroEditor.Instance.savingLook || (_mesh != null && _mesh.meshType == (DataModel.MeshType)115))
			{
				_mesh.largeTexture = GetSnapShot.Instance.snapShotTexture;
				editCanvasSaveInfo.snapshotTexture = GetSnapShot.Instance.snapShotTexture;
			}
			else
			{
				editCanvasSaveInfo.snapshotTexture = GetSnapShot.Instance.snapShotTexture;
			}
			// Second pass: the thumbnail size is recomputed and the FOVs are widened again, with
			// the home FOV based on the value saved before the first pass, because the first pass
			// already changed it.
			snapshotWidth = 256;
			if ((shapeCanvas.designType == EnuDesignType.Hero || _mesh != null) && _customDesign == null)
			{
				snapshotWidth = 64;
			}
			snapshotHeight = snapshotWidth;
			offsetX = (int)(0.5f * (float)(Screen.width - snapshotWidth));
			offsetY = (int)(0.5f * (float)(Screen.height - snapshotHeight));
			editorFOV = 114.59156f * Mathf.Atan((float)Screen.height * Mathf.Tan((float)Math.PI / 180f * fov * 0.5f) / (0.75f * (float)snapshotHeight));
			homeFOV = 114.59156f * Mathf.Atan((float)Screen.height * Mathf.Tan((float)Math.PI / 180f * homeCameraFOV * 0.5f) / (0.75f * (float)snapshotHeight));
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editorFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;
			yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(offsetX, offsetY, snapshotWidth, snapshotHeight, ((shapeCanvas.designType == EnuDesignType.Hero || HeroEditor.Instance.inPartSubedit) && _customDesign == null) ? true : false, 0f));
			Debug.Log("editCanvas: " + ((editCanvasSaveInfo == null) ? "NULL" : editCanvasSaveInfo.globalUID));
			Debug.Log("Snapshot: " + ((GetSnapShot.Instance.snapShotTexture == null) ? "NULL" : GetSnapShot.Instance.snapShotTexture.name));
			// The thumbnail follows the same three-way routing as the large image, except that the
			// mesh case stores it on the mesh only.
			if (_customDesign != null)
			{
				_customDesign.snapshotThumbnail = GetSnapShot.Instance.snapShotTexture;
			}
			else if (HeroEditor.Instance._painting || HeroEditor.Instance.inPartSubedit || HeroEditor.Instance.savingLook || (_mesh != null && _mesh.meshType == (DataModel.MeshType)115))
			{
				_mesh.texture = GetSnapShot.Instance.snapShotTexture;
			}
			else
			{
				editCanvasSaveInfo.snapshotThumbnail = GetSnapShot.Instance.snapShotTexture;
			}
			// Puts both cameras back to the design's saved FOV and the home camera's original FOV.
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editCanvasSaveInfo.cameraFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeCameraFOV;
			if (shapeCanvas.designType == EnuDesignType.Hero || HeroEditor.Instance.inPartSubedit)
			{
				if (_customDesign == null)
				{
					// Undoes the camera switch made before capture; the hero texture takes the new
					// thumbnail unless painting outside part sub-editing.
					ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true;
					ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.Skybox;
					if (!HeroEditor.Instance._painting || HeroEditor.Instance.inPartSubedit)
					{
						UserSettings.Instance.heroTexture.mainTexture = editCanvasSaveInfo.GetThumbnailSnapshot();
					}
				}
			}
		}
		// Mesh saves write the thumbnail as uniqueID.png and the large image as uniqueID_lrg.png
		// under the meshes path.
		if (_mesh != null)
		{
			byte[] bytes = _mesh.texture.EncodeToPNG();
			Stream stream = new FileInfo(MakerAssets.PATH_MESHES + _mesh.uniqueID + ".png").OpenWrite();
			// OpenWrite does not truncate an existing file, so the length is set to zero first;
			// otherwise a shorter PNG would leave stale bytes at the end of the old one.
			stream.SetLength(0L);
			stream.Flush();
			stream.Write(bytes, 0, bytes.Length);
			stream.Close();
			bytes = _mesh.largeTexture.EncodeToPNG();
			stream = new FileInfo(MakerAssets.PATH_MESHES + _mesh.uniqueID + "_lrg.png").OpenWrite();
			stream.SetLength(0L);
			stream.Flush();
			stream.Write(bytes, 0, bytes.Length);
			stream.Close();
			// Restores the camera pose saved at the start, then makes CameraOrbit read it back so
			// later orbiting starts from the restored view.
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = editCanvasSaveInfo.cameraPosition;
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.localEulerAngles = editCanvasSaveInfo.cameraRotation;
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = editCanvasSaveInfo.cameraFOV;
			ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues();
		}
		else if (_customDesign != null)
		{
			// A custom part is completed after its snapshot, except for hero looks.
			if (_customDesign.designType != EnuDesignType.HeroLook)
			{
				HeroEditor.Instance.FinishCompleteNewPart();
			}
		}
		else
		{
			if (fullScreen)
			{
				// A full-screen capture stops here without saving; its image stays only in
				// GetSnapShot.
				yield break;
			}
			// Clears the unsaved-change flags before saving so the design is not reported as
			// needing another snapshot.
			needsASnapshot = false;
			HeroEditor.Instance.needsSnapshot = false;
			viewRotatedSinceSave = false;
			HandleSocialEvents.Instance.SaveChanges(editCanvasSaveInfo, false, currentTime);
			editCanvasSaveInfo.OnDesignChanged();
			// The large snapshot texture is destroyed unless editing a temporary hero, or the
			// gallery item panel is showing this same design; the thumbnail is kept either way.
			if (!LoginManager.Instance.EditingTempHero && (!DesignManager.Instance.selectedGalleryItemRoot.activeSelf || (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID != editCanvasSaveInfo.globalUID)))
			{
				UnityEngine.Object.Destroy(editCanvasSaveInfo.snapshotTexture);
				editCanvasSaveInfo.snapshotTexture = null;
			}
			// Leaving the editor takes priority over opening the profile; only one of the two
			// happens.
			if (leaveEditor)
			{
				lastEditedDesignId = editCanvasSaveInfo.globalUID;
				if (!SocialManager.Instance.isImageMaker)
				{
					if ((bool)scrollViewModelsPanel)
					{
						scrollViewModelsPanel.SetActive(false);
					}
					if ((bool)scrollViewShapes3DPanel)
					{
						scrollViewShapes3DPanel.SetActive(false);
					}
				}
				DesignManager.Instance.LeaveEditor(fromNotification, false, false, false, fromTab, goToSettings);
			}
			else if (openProfile)
			{
				UserSettings.Instance.OnShowProfileMasterPanelClicked();
			}
		}
	}

	/// <summary>
	/// iTween callback for the end of the flash fade-in; it fades the flash out over one second and
	/// then calls FadeComplete.
	/// </summary>
	private void FadedIn()
	{
		iTween.FadeTo(ReferenceManagerStart.Instance.flashObject, iTween.Hash("alpha", 0, "time", 1f, "easetype", "easeOutCubic", "oncomplete", "FadeComplete", "oncompletetarget", base.gameObject));
	}

	/// <summary>
	/// Final step of the flash chain: hides the flash object once it is fully transparent.
	/// </summary>
	private void FadeComplete()
	{
		ReferenceManagerStart.Instance.flashObject.SetActive(false);
	}

	/// <summary>
	/// Loads into the edit canvas's own DesignInfo by passing that field by reference, so the
	/// assignments in the other overload replace it.
	/// </summary>
	public bool LoadDesign(DesignInfo canvasInfo, GameObject caller, GameObject parentObject, EnuDesignType typeIfNew = EnuDesignType.Shaper, bool isNew = false, bool goToEditor = true, bool preserveCamera = false, string designUID = "")
	{
		return LoadDesign(canvasInfo, ref shapeCanvas.editCanvasSaveInfo, caller, parentObject, typeIfNew, isNew, goToEditor, preserveCamera, designUID);
	}

	/// <summary>
	/// Always returns false. Null canvasInfo, or a new design without a parent object, builds a
	/// fresh target; any other input makes target refer to canvasInfo itself. Image-maker runs stop
	/// early for avatar, doodler and voxel designs and skip the design on load failures.
	/// </summary>
	public bool LoadDesign(DesignInfo canvasInfo, ref DesignInfo target, GameObject caller, GameObject parentObject, EnuDesignType typeIfNew = EnuDesignType.Shaper, bool isNew = false, bool goToEditor = true, bool preserveCamera = false, string designUID = "")
	{
		if (!SocialManager.Instance.isImageMaker & goToEditor)
		{
			DesignManager.Instance.ShowLoadingIndicator(false);
		}
		// The canvas load and ClearCanvas run before target is replaced, so they see the previous
		// target.
		shapeCanvas.LoadDesign(canvasInfo, ref target, caller, parentObject, typeIfNew, isNew, goToEditor, preserveCamera);
		ClearCanvas(ref target, false, true);
		bWaitingToGoToEditor = goToEditor;
		// Fresh-target path: either a copy of canvasInfo with parent links, or an empty design of
		// typeIfNew.
		if (canvasInfo == null || (parentObject == null && isNew))
		{
			target = new DesignInfo();
			if (canvasInfo != null)
			{
				// Only one payload is copied, chosen by design type, through a serialise-and-read
				// round trip; shapes are the fallback when the type matches none of the others or
				// its data is null.
				if (canvasInfo.designType == EnuDesignType.Doodler && canvasInfo.doodleData != null)
				{
					target.DoodleFromByteArray(canvasInfo.DoodleToByteArray());
				}
				else if (canvasInfo.designType == EnuDesignType.Avatar && canvasInfo.characterBoneData != null)
				{
					target.BoneInfoFromByteArray(canvasInfo.BoneInfoToByteArray());
				}
				else if ((canvasInfo.designType == EnuDesignType.Hero || canvasInfo.designType == EnuDesignType.HeroLook) && canvasInfo.heroData != null)
				{
					target.HeroDataFromByteArray(canvasInfo.HeroDataToByteArray());
				}
				else if (canvasInfo.designType == EnuDesignType.Voxel && canvasInfo.gameData != null)
				{
					target.ItemsFromGameData(canvasInfo.ItemsToGameData());
				}
				else
				{
					target.ReadShapesFromByteArray(canvasInfo.ShapesToByteArray());
				}
				// With an active game, game items are copied as well, on top of the payload chosen
				// above.
				if (GameMaker.Instance.activeGame != null)
				{
					target.ItemsFromGameData(canvasInfo.ItemsToGameData());
				}
				target.parentUID = canvasInfo.globalUID;
				target.parentTitle = canvasInfo.title;
				target.parentAuthorID = canvasInfo.authorID;
				target.parentAuthorName = canvasInfo.authorName;
				target.parentLanguageCode = canvasInfo.languageCode;
				// Base-parent fields keep the oldest ancestor. If the source has none (empty
				// string or zero ID), the source itself becomes the base: copying a design with
				// base "" and UID X gives base X, and copying that copy keeps X.
				target.baseParentUID = ((!(canvasInfo.baseParentUID != "")) ? canvasInfo.globalUID : canvasInfo.baseParentUID);
				target.baseParentAuthorID = ((canvasInfo.baseParentAuthorID == 0L) ? canvasInfo.authorID : canvasInfo.baseParentAuthorID);
				target.baseParentAuthorName = ((!(canvasInfo.baseParentAuthorName != "")) ? canvasInfo.authorName : canvasInfo.baseParentAuthorName);
				target.otherData = canvasInfo.otherData;
				target.designType = canvasInfo.designType;
				target.bgColor = canvasInfo.bgColor;
				target.appVersion = canvasInfo.appVersion;
				target.cost = canvasInfo.cost;
				// originalCost records the cost copied from the source.
				target.originalCost = canvasInfo.cost;
				// Tags, sharing, colours, description and thumbnail are copied only from the
				// user's own designs or from the default user's designs.
				if (canvasInfo.authorID == SocialManager.Instance.m_nUserID || canvasInfo.authorID == SocialManager.Instance.m_nDefaultUserID)
				{
					for (int i = 0; i < canvasInfo.tagDatas.Count; i++)
					{
						target.tagDatas.Add(canvasInfo.tagDatas[i]);
					}
					target.isShared = canvasInfo.isShared;
					target.isCustomisable = canvasInfo.isCustomisable;
					target.colorBase = canvasInfo.colorBase;
					target.colorBearings = canvasInfo.colorBearings;
					target.colorBushings = canvasInfo.colorBushings;
					target.colorTrucks = canvasInfo.colorTrucks;
					target.colorWheels = canvasInfo.colorWheels;
					target.description = canvasInfo.description;
					target.snapshotThumbnail = canvasInfo.GetThumbnailSnapshot();
				}
				target.cameraPosition = canvasInfo.cameraPosition;
				target.cameraRotation = canvasInfo.cameraRotation;
				target.cameraFOV = canvasInfo.cameraFOV;
			}
			else
			{
				target.designType = typeIfNew;
				target.appVersion = SocialManager.Instance.appVersion;
				// The new-design branches are exclusive in order: Gears first, then an active
				// game, then Voxel, then Hero or HeroLook; other types keep whatever camera fields
				// a new DesignInfo has.
				if (typeIfNew == EnuDesignType.Gears)
				{
					GearsManager.Instance.InitialiseMachine(true);
				}
				else if (GameMaker.Instance.activeGame != null)
				{
					target.cameraPosition = DesignInfo.defaultGameCameraPosition;
					target.cameraRotation = DesignInfo.defaultGameCameraRotation;
					target.cameraFOV = DesignInfo.defaultGameCameraFOV;
				}
				else if (typeIfNew == EnuDesignType.Voxel)
				{
					target.cameraPosition = DesignInfo.defaultBlockerCameraPosition;
					target.cameraRotation = DesignInfo.defaultBlockerCameraRotation;
					target.cameraFOV = DesignInfo.defaultBlockerCameraFOV;
				}
				else if (typeIfNew == EnuDesignType.Hero || typeIfNew == EnuDesignType.HeroLook)
				{
					ReferenceManagerSplash.Instance.editorHero.Clear(true);
					target.cameraPosition = DesignInfo.defaultHeroCameraPosition;
					target.cameraRotation = DesignInfo.defaultHeroCameraRotation;
					target.cameraFOV = DesignInfo.defaultHeroCameraFOV;
					target.heroData = new DataModel.DataModelHero();
					target.heroData.parts = new List<DataModel.DataHeroPartSetup>();
				}
				if (GameMaker.Instance.activeGame != null)
				{
					target.gameData = new DataModel.DataModelGameData();
					target.challengeType = (int)GameMaker.Instance.activeGame.challengeType;
				}
			}
			// Both copies and new designs get fresh dates, the current user as author, and
			// neverSaved set; isShared is forced off even when it was copied above.
			target.modificationDate = DateTime.Now;
			target.creationDate = DateTime.Now;
			target.hotScore = DateTime.Now;
			target.lastChange = DateTime.Now.Ticks;
			target.authorID = SocialManager.Instance.m_nUserID;
			target.authorName = SocialManager.Instance.m_sUsername;
			target.authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl;
			// An empty designUID means a generated GUID is used.
			target.globalUID = ((designUID != "") ? designUID : SocialManager.Instance.GenerateGUID());
			target.neverSaved = true;
			target.isShared = false;
			if (Competition.Instance.creatingNewEntry)
			{
				Competition.Instance.SetDesignAsMyEntry(target);
			}
		}
		else
		{
			Debug.Log("SET DESIGN (canvas): " + ((canvasInfo == null) ? "NULL" : canvasInfo.globalUID) + " WAS " + ((target == null) ? "NULL" : target.globalUID));
			// Existing designs are edited in place, so changes to target change the caller's
			// canvasInfo.
			target = canvasInfo;
			if (parentObject == null)
			{
				// lastEditedDesignId is recorded only when there is no parent object.
				lastEditedDesignId = target.globalUID;
			}
		}
		if (!HeroEditor.Instance.inPartSubedit && !preserveCamera)
		{
			// Hero designs never use stored camera values. Avatars use them only when appVersion
			// is not empty and starts with neither v1 nor v2; other types use them only when
			// target is the edit canvas's DesignInfo. Every other case zooms to the normal view.
			if ((canvasInfo == null || (canvasInfo.designType != EnuDesignType.Hero && canvasInfo.designType != EnuDesignType.HeroLook)) && ((canvasInfo != null && canvasInfo.designType == EnuDesignType.Avatar && canvasInfo.appVersion != null && !canvasInfo.appVersion.StartsWith("v2") && !canvasInfo.appVersion.StartsWith("v1") && !(canvasInfo.appVersion == "")) || (target.designType != EnuDesignType.Avatar && target == shapeCanvas.editCanvasSaveInfo)))
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.localPosition = target.cameraPosition;
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.localRotation = Quaternion.Euler(target.cameraRotation);
				ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = target.cameraFOV;
			}
			else
			{
				ZoomCanvasToNormal();
			}
			CameraOrbit component = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
			component.UpdateInternalValues();
			// Normalises the FOV to 60 while keeping the apparent size by scaling the orbit
			// distance by tan(fov/2)/tan(30°). For example, at FOV 90 and distance 100: 1/0.577
			// gives a distance of 173.2.
			if (ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView != 60f)
			{
				float distance = Mathf.Tan((float)Math.PI / 180f * ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView * 0.5f) * component.distance / Mathf.Tan(0.5235988f);
				component.distance = distance;
				ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60f;
				component.UpdateExternalValues();
			}
			// Runs after the distance correction, so the orbit's default position reflects the
			// normalised camera.
			component.ResetDefaultPosition();
		}
		if (target.designType == EnuDesignType.Avatar)
		{
			// Avatar data comes from otherData; empty data is only logged, or skipped when running
			// as the image maker.
			if (Controller.Instance != null)
			{
				if (Controller.Instance.GetAvatar() != null)
				{
					Controller.Instance.Reset();
				}
				if (target.otherData.Length > 0)
				{
					Controller.Instance.LoadAvatar(target.otherData);
				}
				else
				{
					Debug.LogWarning("Trying to load avatar with invalid data " + shapeCanvas.editCanvasSaveInfo.otherData);
					if (SocialManager.Instance.isImageMaker)
					{
						ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Trying to load avatar with empty data");
					}
				}
			}
			else if (SocialManager.Instance.isImageMaker)
			{
				ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Trying to load avatar with null controller");
			}
			if (SocialManager.Instance.isImageMaker)
			{
				return false;
			}
		}
		else if (target.designType == EnuDesignType.Doodler)
		{
			Singleton<DoodlerIO>.Instance.painter.ClearModel();
			Singleton<DoodlerIO>.Instance.painter.ClearCurves();
			isLoading = false;
			// Tries doodleData first and falls back to otherData when that load fails or the data
			// is absent; isLoading holds the result.
			if (target.doodleData != null)
			{
				isLoading = Singleton<DoodlerIO>.Instance.LoadDoodler(target.doodleData);
			}
			if (!isLoading)
			{
				isLoading = Singleton<DoodlerIO>.Instance.LoadDoodler(target.otherData);
			}
			if (!isLoading && SocialManager.Instance.isImageMaker)
			{
				ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "LoadDoodler failed");
			}
			if (SocialManager.Instance.isImageMaker)
			{
				return false;
			}
		}
		else if (target.designType == EnuDesignType.Voxel)
		{
			bool loaded = false;
			// Voxel data is loaded only when otherData exists; the image maker skips the design if
			// loading failed.
			if (target.otherData != null)
			{
				loaded = Singleton<World>.Instance.LoadData(target.otherData);
			}
			if (SocialManager.Instance.isImageMaker)
			{
				if (!loaded)
				{
					ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Loading voxel data failed");
				}
				return false;
			}
		}
		else if ((target.designType == EnuDesignType.Hero && SocialManager.Instance.isImageMaker) || target.designType == EnuDesignType.HeroLook)
		{
			HeroEditor.Instance.ResetHero(false, false);
			if (target.heroData != null)
			{
				HeroEditor.Instance.LoadHeroFromData(target.heroData);
			}
		}
		else if (target.designType == EnuDesignType.HeroCostume && SocialManager.Instance.isImageMaker && !string.IsNullOrEmpty(canvasInfo.meshUid))
		{
			// Image-maker costume designs select the costume part by its mesh UID on the editor
			// hero.
			HeroEditor.Instance.SelectPart((DataModel.MeshType)107, canvasInfo.meshUid, null, true, ReferenceManagerSplash.Instance.editorHero);
		}
		// The canvas's shape list refers to the target's list, and lastChangeSaveTime is taken
		// from the target's last change.
		shapeCanvas.dataShapes = target.shapeList;
		lastChangeSaveTime = target.lastChange;
		if (goToEditor)
		{
			StartCoroutine(FillCanvasAndGoToEditor(parentObject, caller, true, target));
		}
		return false;
	}

	public void CopyDesignIntoEditCanvasSaveInfo()
	{
		shapeCanvas.CopyDesignIntoEditCanvasSaveInfo();
	}

	/// <summary>
	/// Waits for the canvas coroutine to finish, then refreshes platform visibility if the editor
	/// camera has a CameraOrbit.
	/// </summary>
	public IEnumerator FillCanvasAndGoToEditor(GameObject parentObject, GameObject caller, bool goToEditor = true, DesignInfo editCanvasSaveInfo = null)
	{
		yield return shapeCanvas.FillCanvasAndGoToEditor(parentObject, caller, goToEditor, editCanvasSaveInfo);
		CameraOrbit component = ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>();
		if ((bool)component)
		{
			component.UpdatePlatformVisibility();
		}
	}

	/// <summary>
	/// Starts FillCanvas on this behaviour, so callers that are not coroutines can trigger it.
	/// </summary>
	public void StartFillCanvas(GameObject parentObject = null)
	{
		StartCoroutine(FillCanvas(parentObject));
	}

	/// <summary>
	/// Returns a world-space axis-aligned box holding all eight corners of the mesh's local bounds
	/// after the shape's transform. For example, a unit cube turned 45° about Y gives world x and z
	/// extents of about 0.707 instead of 0.5.
	/// </summary>
	public Bounds RendererBoundsFromMeshBounds(ViewShape viewShape)
	{
		// The bounds are recalculated first so they match the current vertices.
		viewShape.meshForDisplay.RecalculateBounds();
		Bounds bounds = viewShape.meshForDisplay.bounds;
		Vector3 vector = viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center);
		// Starts from a zero-size box at the transformed centre and grows it one corner at a time.
		Bounds result = new Bounds(vector, Vector3.zero);
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + bounds.extents));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center - bounds.extents));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(1f, 1f, -1f), bounds.extents)));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(1f, -1f, 1f), bounds.extents)));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(-1f, 1f, 1f), bounds.extents)));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(1f, -1f, -1f), bounds.extents)));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(-1f, 1f, -1f), bounds.extents)));
		result.Encapsulate(viewShape.transform.localToWorldMatrix.MultiplyPoint(bounds.center + Vector3.Scale(new Vector3(-1f, -1f, 1f), bounds.extents)));
		return result;
	}
}
