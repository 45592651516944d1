/*
 * Puts parts on heroes and takes them off. It chooses the hero to act on, mounts or clears one
 * slot at a time, and keeps the editor's buttons, colour presets and undo history in step. The
 * other selection methods converge on SelectPart, which sends "clear" requests to ClearPart and
 * every other UID to LoadPart; each of those routes costume, pose, look and sound slots to their
 * own handlers and otherwise replaces the object under the slot's mount point. Parts whose mesh
 * data is not known yet are requested from SocialManager. LoadHeroDataOnHero records them in
 * _fetchingPartsForHero, keyed by mesh UID, and HeroPartReceived later mounts each one on the
 * recorded hero and drops the entry. displayedParts holds one object per slot, indexed by the
 * slot's distance from HAIR_BACK, and loadingParts holds slot-key-plus-UID strings for loads in
 * progress.
 */
using DarkTonic.MasterAudio;
using DataModel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class HeroEditor : MonoBehaviour
{
	/// <summary>
	/// Takes the hero's part downloads out of the pending-fetch table; other heroes' stay.
	/// </summary>
	void ForgetPendingParts(Hero hero)
	{
		// The matching keys are copied into a list before any removal, so the table isn't changed
		// while the query is still enumerating it.
		foreach (string meshUid in _fetchingPartsForHero.Where(pending => pending.Value.heroToUse == hero).Select(pending => pending.Key).ToList())
		{
			_fetchingPartsForHero.Remove(meshUid);
		}
	}

	/// <summary>
	/// Applies a saved look to a hero. Parts whose mesh data MeshManager already has are mounted at
	/// once; the rest are queued in _fetchingPartsForHero and requested in one batch, to be mounted
	/// by HeroPartReceived when they arrive. Any slot from HAIR_BACK to COSMETIC_FRONT that the
	/// look didn't fill is cleared afterwards. Every SelectPart call here passes ignoreUndo, so
	/// loading a look adds nothing to the undo history.
	/// </summary>
	public void LoadHeroDataOnHero(Hero hero, DataModelHero dataModelHero, bool ignoreAura = false)
	{
		// The hero and its entries in the pending-fetch table are reset first. This keeps parts
		// from an earlier look, or their late downloads, from mixing into this one, while other
		// heroes still wait for theirs.
		hero.Clear(hero == ReferenceManagerSplash.Instance.editorHero);
		ForgetPendingParts(hero);

		// Colours
		hero.skinColour = dataModelHero.skinColor != null ? DataModelShape.SerializableColorToColor32(dataModelHero.skinColor) : Color.white;
		// Missing colours fall back to defaults: white skin, and a fixed hair colour built from
		// 0–255 channel values.
		hero.hairColour = dataModelHero.hairColor != null ? DataModelShape.SerializableColorToColor32(dataModelHero.hairColor) : new Color(155f / 255f, 95f / 255f, 14f / 255f);

		// Parts
		int[] defaultFlags = new int[(int)DataModel.MeshType.COSMETIC_FRONT - (int)DataModel.MeshType.HAIR_BACK + 1];

		// defaultFlags has one entry per slot from HAIR_BACK to COSMETIC_FRONT inclusive. An entry
		// becomes 1 when the look fills that slot, and every entry still 0 after this block is
		// cleared below.
		if (dataModelHero.parts != null)
		{
			List<string> partIDsToLookup = new List<string>();

			foreach (DataHeroPartSetup dataModelPart in dataModelHero.parts)
			{
				hero.LoadingPart(dataModelPart.meshUID);
				DataModelMesh dataModelPartMesh = MeshManager.Instance.GetMeshData(dataModelPart.meshUID);
				if (dataModelPartMesh != null)
				{
					if (GameMaker.Instance.activeGame != null)
					{
						// Inside a running game, the player's avatar and MECharacter heroes never
						// get standee stand or base parts. Skipping such a part also leaves its
						// slot's flag at 0, so that slot is cleared below.
						if (
							(
								GameMaker.Instance.activeGame.avatar == hero.gameObject
								|| hero is MECharacter
							)
							&& (dataModelPartMesh.meshType == MeshType.STANDEE_STAND || dataModelPartMesh.meshType == MeshType.STANDEE_BASE)
							)
						{
							continue;
						}
					}

					// A mount point override at or above HAIR_BACK wins; any lower value means the
					// mesh's own type is used.
					DataModel.MeshType slot = dataModelPart.mountPointOverride >= DataModel.MeshType.HAIR_BACK ? dataModelPart.mountPointOverride : dataModelPartMesh.meshType;
					// ignoreUndo is true and isInEditor stays false, so this neither records undo
					// nor touches the editor's buttons.
					SelectPart(slot, dataModelPartMesh.uniqueID, dataModelPart, true, hero);
					defaultFlags[(int)slot - (int)DataModel.MeshType.HAIR_BACK] = 1; //Flag that we changed a slot from default
				}
				else
				{
					// Unknown meshes don't set their slot's flag, so the slot is cleared at the
					// end of this method and filled later when the mesh data arrives.
					partIDsToLookup.Add(dataModelPart.meshUID);

					Debug.Log("PART: Deploy " + dataModelPart.meshUID + " to " + dataModelPart.mountPointOverride);

					// The first hero to ask for a UID keeps the entry; if another hero is already
					// waiting on the same UID, this hero is not added.
					if (!_fetchingPartsForHero.ContainsKey(dataModelPart.meshUID))
					{
						Debug.Log("Added " + dataModelPart.meshUID + " to _fetchingPartsForHero");
						_fetchingPartsForHero.Add(dataModelPart.meshUID, new HeroPartMountInfo(hero, dataModelPart.mountPointOverride));
					}
				}
			}

			if (partIDsToLookup.Count > 0)
			{
				// One request covers every missing UID, and replies go to the HandleSocialEvents
				// object.
				SocialManager.Instance.GetBasicMeshInfo(partIDsToLookup, HandleSocialEvents.Instance.gameObject);
			}
		}

		// Clear any unchanged parts
		if (defaultFlags[(int)DataModel.MeshType.COSTUME_FRONT - (int)DataModel.MeshType.HAIR_BACK] == 0)
		{
			SelectPart(DataModel.MeshType.COSTUME_FRONT, "clear", null, true, hero);
		}
		// Example: i = 0 maps back to HAIR_BACK and i = 1 to the enum value after it; each
		// unfilled slot gets "clear".
		for (int i = 0; i < defaultFlags.Length; i++)
		{
			if (defaultFlags[i] == 0)
			{
				DataModel.MeshType type = (DataModel.MeshType)((int)(DataModel.MeshType.HAIR_BACK) + i);
				SelectPart(type, "clear", null, true, hero);
			}
		}
	}

	/// <summary>
	/// Keeps a copy of the look's animation, colours and parts. The parts list is new, so adding or
	/// removing entries on the source doesn't change it, but the part setups inside it are the same
	/// objects.
	/// </summary>
	private void StoreHeroData(DataModelHero dataModelHero)
	{
		originalHeroData = new DataModelHero();
		originalHeroData.animationFrame = dataModelHero.animationFrame;
		originalHeroData.animationName = dataModelHero.animationName;
		originalHeroData.hairColor = dataModelHero.hairColor;
		originalHeroData.parts = dataModelHero.parts != null ? new List<DataHeroPartSetup>(dataModelHero.parts) : null;
		originalHeroData.skinColor = dataModelHero.skinColor;
	}

	/// <summary>
	/// Linear search over the meshes of the given type for the first one whose name equals
	/// partName; returns an empty string when none matches.
	/// </summary>
	public string GetPartMeshUID(DataModel.MeshType meshType, string partName)
	{
		foreach (string meshId in MeshManager.Instance.GetMeshIdsByType(meshType))
		{
			DataModelMesh partMeshData = MeshManager.Instance.GetMeshData(meshId);
			if (partMeshData.meshName == partName)
			{
				return partMeshData.uniqueID;
			}
		}

		return String.Empty;
	}

	/// <summary>
	/// Called once per finished tween. Only on the second or a later call is the tweener stopped
	/// and every sort button's sprite turned back to white.
	/// </summary>
	public void FinishedTween(GameObject tweener)
	{
		tweenFinishCount++;
		if (tweenFinishCount >= 2)
		{
			iTween.Stop(tweener);
			foreach (Transform child in sortButtonParent)
			{
				child.gameObject.GetComponent<UISprite>().color = Color.white;
			}
		}
	}

	/// <summary>
	/// Restores the plain border on the previously selected button, then highlights the first
	/// active button in the current scroller that has this part ID. If none matches,
	/// selectedPartButton still points to the old, now unhighlighted, button.
	/// </summary>
	public void SelectButtonWithUid(string meshUid)
	{
		if (selectedPartButton != null)
		{
			UISprite defaultBorder = selectedPartButton.transform.GetChild(0).GetComponent<UISprite>();
			defaultBorder.color = Color.white;
			defaultBorder.spriteName = "2pixelborder";
		}

		// Child 0 of each button is its border sprite; buttons with an empty part ID are never
		// selected.
		foreach (Transform child in CurrentScroller.transform)
		{
			if (child.gameObject.activeSelf)
			{
				HeroPartButton heroPartButton = child.GetComponent<HeroPartButton>();
				if (heroPartButton != null && heroPartButton.GetPartId != "" && heroPartButton.GetPartId == meshUid)
				{
					UISprite selectedBorder = child.transform.GetChild(0).GetComponent<UISprite>();
					selectedBorder.color = Colours.Instance.muskPink50;
					selectedBorder.spriteName = "Border";
					selectedPartButton = child.gameObject;
					break;
				}
			}
		}
	}
	/// <summary>
	/// Returns the first active button in the current scroller whose part ID matches, or null;
	/// inactive buttons are ignored.
	/// </summary>
	public HeroPartButton GetHeroPartButtonForMesh(string meshUid)
	{
		foreach (Transform child in CurrentScroller.transform)
		{
			if (child.gameObject.activeSelf)
			{
				HeroPartButton heroPartButton = child.GetComponent<HeroPartButton>();
				if (heroPartButton != null && heroPartButton.GetPartId == meshUid)
				{
					return heroPartButton;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Collects the read-only meshes that appear in the given look and are also worn by the user's
	/// own hero, checking against the user hero's data rather than the look's. A null look gives an
	/// empty list.
	/// </summary>
	public List<DataModelMesh> GetReadOnlyPartsWeAreWearingInLook(DataModelHero lookDesignData)
	{
		List<DataModelMesh> result = new List<DataModelMesh>();
		if (lookDesignData == null)
		{
			return result;
		}

		for (int i = 0; i < lookDesignData.parts.Count; i++)
		{
			DataHeroPartSetup part = lookDesignData.parts[i];
			if (WearingPart(DesignManager.Instance.GetUserHero().heroData, part.meshUID))
			{
				DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(part.meshUID);
				if (dataModelMesh.readOnly)
				{
					result.Add(dataModelMesh);
				}
			}
		}

		return result;
	}

	/// <summary>
	/// True when any part in the hero data has exactly this mesh UID.
	/// </summary>
	public bool WearingPart(DataModelHero dataModelhero, string meshUid)
	{
		for (int i = 0; i < dataModelhero.parts.Count; i++)
		{
			if (dataModelhero.parts[i].meshUID == meshUid)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The target is the game avatar when one exists, otherwise the editor hero, the same choice
	/// SelectPartFromHeroEditor makes.
	/// </summary>
	public bool WearingPartInSelectedSlot(string meshUid)
	{
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
		{
			hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
		}
		int index = (int)selectedSlot - (int)DataModel.MeshType.HAIR_BACK;

		// The costume slot is matched by the base model's name, and "clear" counts as worn when
		// that name is "Base". Other slots compare the HeroPart on the displayed object, and
		// "clear" counts as worn when the slot is empty.
		if (selectedSlot == DataModel.MeshType.COSTUME_FRONT)
		{
			if (hero.baseModelTransform.name == meshUid)
				return true;
			else if (meshUid == "clear" && hero.baseModelTransform.name == "Base")
				return true;
		}
		else
		{
			if (displayedParts[index] != null && displayedParts[index].GetComponent<HeroPart>().meshUid == meshUid)
				return true;
			else if (meshUid == "clear" && displayedParts[index] == null)
				return true;

			// HAND_LEFT also matches the part held at index 9, and FACE_ITEM the part at index 14.
			if (selectedSlot == DataModel.MeshType.HAND_LEFT && displayedParts[9] != null && displayedParts[9].GetComponent<HeroPart>().meshUid == meshUid)
			{
				return true;
			}
			if (selectedSlot == DataModel.MeshType.FACE_ITEM && displayedParts[14] != null && displayedParts[14].GetComponent<HeroPart>().meshUid == meshUid)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Entry point for picks made in the editor UI. It targets the game avatar if there is one,
	/// else the editor hero, and turns isInEditor on, so the button is highlighted and fresh picks
	/// record undo unless ignoreUndo is set.
	/// </summary>
	public void SelectPartFromHeroEditor(DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null, bool ignoreUndo = false, bool showLabel = false)
	{
		Debug.Log("Select part " + meshUid + " on mount port " + meshType);
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
		{
			hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
		}
		SelectPart(meshType, meshUid, existingPart, ignoreUndo, hero, true, false, true, "", showLabel);
	}

	/// <summary>
	/// Coroutine that mounts a part that may not be downloaded yet, without saving to the data
	/// model or recording undo. Known meshes and "clear" are mounted at once.
	/// </summary>
	public IEnumerator _SelectNetworkPart(DataModel.MeshType meshType, string meshUid, Hero hero)
	{
		if (MeshManager.Instance.GetMeshData(meshUid) != null || meshUid == "clear")
		{
			SelectPart(meshType, meshUid, null, true, hero, false, false, false);
		}
		else
		{
			// Get cached data or from server
			SocialManager.Instance.GetBasicMeshInfo(new List<string>() { meshUid }, HandleSocialEvents.Instance.gameObject);
			// Shows a loading indicator on the slot, then polls once per frame until MeshManager
			// has the mesh data.
			hero.AddLoadingIndicator(meshType);

			// wait till mesh is downloaded
			while (MeshManager.Instance.GetMeshData(meshUid) == null)
			{
				yield return null; // wait 1 frame
			}

			SelectPart(meshType, meshUid, null, true, hero, false, false, false);
		}
	}

	/// <summary>
	/// Routes every selection: "clear" goes to ClearPart and any other UID to LoadPart, and the
	/// flags then decide whether undo history, colour presets and the selected button are updated.
	/// A null hero does nothing, and an empty UID is treated as "clear".
	/// </summary>
	public void SelectPart(DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null, bool ignoreUndo = false, Hero heroToUse = null, bool isInEditor = false, bool loadingLook = false, bool saveToDataModel = true, string designUid = "", bool showLabel = false)
	{
		if (heroToUse == null)
		{
			return;
		}

		if (meshUid == String.Empty)
		{
			meshUid = "clear";
		}

		// The slot key used by loadingParts and the asset bundle loader. HAND_LEFT and FACE_ITEM
		// share "hand"; other slots use the enum name without its first four characters,
		// lowercased, so HAIR_BACK gives "_back".
		string partTypeString = meshType == DataModel.MeshType.HAND_LEFT || meshType == DataModel.MeshType.FACE_ITEM ? "hand" : meshType.ToString().Substring(4).ToLower();
		// While LoadingPartInSlot reports this slot key as busy, an editor pick is ignored.
		if (isInEditor && LoadingPartInSlot(partTypeString))
		{
			return;
		}

		// Heroes whose object name contains "PlayerAvatar" never take standee stand, standee base
		// or pose parts.
		if (heroToUse != null && heroToUse.name.Contains("PlayerAvatar"))
		{
			if (meshType == DataModel.MeshType.STANDEE_STAND || meshType == DataModel.MeshType.STANDEE_BASE || meshType == DataModel.MeshType.POSE)
			{
				return;
			}
		}

		// Is this the editor hero and do we need to save the info?
		bool isEditorHero = heroToUse == ReferenceManagerSplash.Instance.editorHero && saveToDataModel;

		// Load the part in to the hero
		string removedPartUID = String.Empty;

		// A whole look replaces many parts at once, so the user hero's full data is snapshotted
		// onto the undo stack before it loads. The parts list is copied so that later edits don't
		// change the snapshot.
		if (DataModel.MeshType.STANDEE_PERSON == meshType && isEditorHero && existingPart == null && !ignoreUndo)
		{
			DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
			if (heroDesign != null)
			{
				DataModelHero userHero = heroDesign.heroData;

				// Copy existing
				DataModelHero undoHeroData = new DataModelHero();
				undoHeroData.animationFrame = userHero.animationFrame;
				undoHeroData.animationName = userHero.animationName;
				undoHeroData.hairColor = userHero.hairColor;
				undoHeroData.parts = userHero.parts == null ? new List<DataHeroPartSetup>() : new List<DataHeroPartSetup>(userHero.parts);
				undoHeroData.skinColor = userHero.skinColor;

				ShapeManager.Instance.AddToUndo(undoHeroData);
			}
		}

		// Clearing ends any pending load for this slot key and tells the hero the slot has
		// finished loading.
		if (meshUid == "clear")
		{
			loadingParts.Remove(partTypeString + meshUid);
			removedPartUID = ClearPart(heroToUse, isInEditor, isEditorHero, meshType);
			RefreshUndoRedoClearButtons();
			heroToUse.RemoveLoadingIndicator(meshType);
			heroToUse.PartLoaded(meshUid);

			if (isEditorHero)
			{
				// For the editor hero, the five preset colour buttons are greyed out and disabled.
				for (int i = 0; i < 5; i++)
				{
					presetColourButtons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
					presetColourButtons[i].SetEnabled(false);
				}
			}
		}
		else
		{
			if (isEditorHero)
			{
				// Only editor-hero loads are tracked in loadingParts; the design path in LoadPart
				// removes the entry once that load starts.
				loadingParts.Add(partTypeString + meshUid);
			}
			removedPartUID = LoadPart(heroToUse, isInEditor, isEditorHero, meshType, meshUid, existingPart, loadingLook, designUid, showLabel);
		}

		// Undo and preset updates happen only for fresh user picks in the editor, not for restored
		// parts or loads flagged ignoreUndo.
		if (existingPart == null && isInEditor && !ignoreUndo)
		{
			// Hair slots enable the five hair colour presets.
			if (meshType == DataModel.MeshType.HAIR_BACK || meshType == DataModel.MeshType.HAIR_FRONT)
			{
				for (int i = 0; i < 5; i++)
				{
					presetColourButtons[i].SetColours(hairColours[i], hairColours[i]);
					presetColourButtons[i].SetEnabled(true);
				}
			}

			// A single-colour part gets a preset chosen at once: hair reuses the current hair
			// colour, and anything else takes the first preset.
			if (SelectedPartHasOneColour())
			{
				if (meshType == DataModel.MeshType.HAIR_BACK || meshType == DataModel.MeshType.HAIR_FRONT)
				{
					FindAndSelectColourPreset(selectedHairColour);
				}
				else
				{
					SelectColourPreset(presetColourButtons[0]);
				}
			}

			if (meshType != DataModel.MeshType.STANDEE_PERSON) //See code above for store logic
			{
				DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
				if (heroDesign != null)
				{
					// The design's change time is stamped in ticks, and the single-slot undo entry
					// stores both the new UID and the removed UID returned above.
					heroDesign.lastChange = DateTime.Now.Ticks;
					ShapeManager.Instance.AddToUndo(meshType, meshUid, removedPartUID);
				}
			}
		}

		// Set the HeroPartButton Selected in our scroller
		if (isInEditor)
		{
			SelectButtonWithUid(meshUid);
		}

		RefreshUndoRedoClearButtons();
	}

	// Return the UID of the part we just removed
	public string ClearPart(Hero heroToUse, bool isInEditor, bool isEditorHero, DataModel.MeshType meshType)
	{
		// Costume, pose and voice slots have their own handlers. Otherwise, for the editor hero,
		// the tracked object's name becomes the removed UID, and the object is dropped from the
		// data model (in the editor only), destroyed and unset. Other heroes return an empty
		// string.
		string removedPartUID = string.Empty;
		int slotIndex = (int)meshType - (int)DataModel.MeshType.HAIR_BACK;

		if (meshType == DataModel.MeshType.COSTUME_FRONT)
		{
			return ClearCostume(heroToUse, isInEditor, isEditorHero);
		}

		if (meshType == DataModel.MeshType.POSE)
		{
			return ClearPose(heroToUse, isInEditor, isEditorHero);
		}

		if (meshType == DataModel.MeshType.COSMETIC_FRONT)
		{
			return ClearSound(heroToUse, isInEditor, isEditorHero);
		}

		if (isEditorHero && displayedParts[slotIndex] != null)
		{
			removedPartUID = displayedParts[slotIndex].name;
			if (isInEditor)
			{
				RemoveFromDataModel(meshType);
			}
			Destroy(displayedParts[slotIndex]);
			displayedParts[slotIndex] = null;
		}

		// Destroy the old part model - Always do this incase we messed up with our displayedParts array
		Transform partParentTransform = GetPartParentTransform(meshType, heroToUse);
		if (partParentTransform != null)
		{
			foreach (Transform child in partParentTransform)
			{
				Destroy(child.gameObject);
			}
		}

		return removedPartUID;
	}

	/// <summary>
	/// Resets the costume to the plain base. The costume texture object at index 7 is destroyed,
	/// the material's texture is removed and the regular costume material is restored. For the
	/// editor hero, the removed UID is the renderer's object name when any material had a texture,
	/// or "clear" when none had.
	/// </summary>
	private string ClearCostume(Hero heroToUse, bool isInEditor, bool isEditorHero)
	{
		string removedPartUID = "";
		// Outside the editor the renderer's own material is used; Unity's Renderer.material
		// returns an instance for that renderer.
		Material heroMat = isInEditor ? _heroMat : heroToUse.GetComponentInChildren<Renderer>(true).material;
		int slotIndex = 7;

		// Remove from our Hero
		if (isEditorHero)
		{
			bool hasTexture = false;
			foreach (Material mat in heroToUse.GetComponentInChildren<Renderer>(true).materials)
			{
				if (mat.mainTexture != null)
				{
					hasTexture = true;
				}
			}

			if (hasTexture)
			{
				removedPartUID = heroToUse.GetComponentInChildren<Renderer>(true).gameObject.name;
				if (isInEditor)
				{
					RemoveFromDataModel(DataModel.MeshType.COSTUME_FRONT);
				}
			}
			else
			{
				removedPartUID = "clear";
			}
		}

		// Destroy the old part model (texture)
		if (displayedParts[slotIndex] != null)
		{
			Destroy(displayedParts[slotIndex]);
			displayedParts[slotIndex] = null;
		}

		// Destroy the old part model - Always do this incase we messed up with our displayedParts array
		heroMat.mainTexture = null;
		SwitchToRegularCostumeMaterial(heroToUse, heroToUse.GetComponentInChildren<Renderer>(true));

		// Set Renderer name
		Renderer skinTextureRenderer = heroToUse.GetComponentInChildren<Renderer>(true);
		// The renderer object is renamed "Base", and its HeroPart is reset to "clear" with a
		// single blue colour and no presets.
		skinTextureRenderer.name = "Base";

		// Make Hero Part Script Component
		HeroPart heroPart = skinTextureRenderer.gameObject.GetComponent<HeroPart>();
		if (heroPart == null)
		{
			heroPart = skinTextureRenderer.gameObject.AddComponent<HeroPart>();
		}

		List<Color> newColours = new List<Color>();
		newColours.Add(new Color(0f / 255f, 0f / 255f, 250f / 255f));

		List<ColorPreset> colourPresets = new List<ColorPreset>();

		heroPart.UpdateTexture(newColours, colourPresets, "costume", isEditorHero, heroToUse);
		heroPart.meshUid = "clear";

		return removedPartUID;
	}

	/// <summary>
	/// Stops a pose. For the editor hero, the removed UID is the name of the clip playing on layer
	/// 0, if any. Only heroes not in 3D are switched back to "idle": the editor hero through
	/// ChangeAnimationAndUpdateColliders, others with Animator.Play. animationName becomes "idle"
	/// even when there is no Animator.
	/// </summary>
	private string ClearPose(Hero heroToUse, bool isInEditor, bool isEditorHero)
	{
		string removedPartUID = "";

        Animator animator = heroToUse.GetComponent<Animator>();
        if (animator != null)
        {
            bool removedIs3D = heroToUse.in3d;
            if (isEditorHero)
            {
				if (animator.GetCurrentAnimatorClipInfo(0).Length != 0)
				{
					AnimatorClipInfo AnimatorClipInfo = animator.GetCurrentAnimatorClipInfo(0)[0];
					removedPartUID = AnimatorClipInfo.clip.name;
					if (isInEditor)
					{
						RemoveFromDataModel(DataModel.MeshType.POSE);
					}
				}

				if (!removedIs3D)
				{
					StartCoroutine(ChangeAnimationAndUpdateColliders(animator, "idle"));
				}
			}
			else
			{
				if (!removedIs3D)
				{
					animator.Play("idle");
				}
			}
		}
		heroToUse.animationName = "idle";

		return removedPartUID;
	}

	/// <summary>
	/// Resets the voice to defaultVoice and, in the editor, plays its laugh as a preview. The
	/// returned removed UID is always empty.
	/// </summary>
	private string ClearSound(Hero heroToUse, bool isInEditor, bool isEditorHero)
	{
		string removedPartUID = "";

		if (isEditorHero && isInEditor)
		{
			RemoveFromDataModel(DataModel.MeshType.COSMETIC_FRONT);
		}

		heroToUse.voiceName = defaultVoice;

		if (isInEditor)
		{
			MasterAudio.PlaySoundAndForget(heroToUse.voiceName + "Laugh");
		}

		return removedPartUID;
	}

	// Return removed part
	private string LoadPart(Hero heroToUse, bool isInEditor, bool isEditorHero, DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null, bool loadingLook = false, string designUid = "", bool showLabel = false)
	{
		// Returns the UID of the part it replaced. Costume, pose, look and voice slots go to their
		// own loaders; a look loads in a coroutine and reports an empty UID. Other slots first
		// destroy whatever is under the mount point, then build the part either from a design or
		// from an asset bundle.
		DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(meshUid);

		string partTypeString = meshType == DataModel.MeshType.HAND_LEFT || meshType == DataModel.MeshType.FACE_ITEM ? "hand" : meshType.ToString().Substring(4).ToLower();
		string removedPartUID = String.Empty;
		int slotIndex = (int)meshType - (int)DataModel.MeshType.HAIR_BACK;

		#region Set Part Text
		String textStr;
		// The label shows the trimmed mesh name, or a localized fallback text when the name is
		// blank.
		if (showLabel)
		{
			textStr = dataModelMesh.meshName.Trim();
			if (textStr == String.Empty)
			{
				textStr = SmartLocalization.LanguageManager.Instance.GetTextValue("DetailsPanel31");
			}
			heroPartText.gameObject.SetActive(true);
			heroPartText.SetText(textStr);
			heroPartText.AnimationManager.PlayAnimation();
		}
		#endregion

		// Handle costume assets different
		if (meshType == DataModel.MeshType.COSTUME_FRONT)
		{
			return LoadCostume(heroToUse, isInEditor, isEditorHero, meshType, meshUid, existingPart);
		}

		// Handle pose assets different
		if (meshType == DataModel.MeshType.POSE)
		{
			return LoadPose(heroToUse, isInEditor, isEditorHero, meshType, meshUid, existingPart);
		}

		// Handle look assets different
		if (meshType == DataModel.MeshType.STANDEE_PERSON)
		{
			StartCoroutine(LoadLook(heroToUse, isInEditor, isEditorHero, meshType, meshUid, existingPart, designUid));
			return "";
		}

		//Handle sound special!
		if (meshType == DataModel.MeshType.COSMETIC_FRONT)
		{
			return LoadSound(heroToUse, isInEditor, isEditorHero, meshUid, existingPart);
		}

		// The editor hero's old part is destroyed, and its name becomes the removed UID.
		if (isEditorHero && displayedParts[slotIndex] != null)
		{
			removedPartUID = displayedParts[slotIndex].name;
			if (isInEditor)
			{
				RemoveFromDataModel(meshType);
			}
			Destroy(displayedParts[slotIndex]);
		}

		// Destroy the old part model - Always do this incase we messed up with our displayedParts array
		Transform partParentTransform = GetPartParentTransform(meshType, heroToUse);
		if (partParentTransform != null)
		{
			foreach (Transform child in partParentTransform)
			{
				Destroy(child.gameObject);
			}
		}

		if (dataModelMesh == null)
		{
			Debug.LogWarning("Mesh is NULL!?");
		}
		else
		{
			Debug.Log("Loadpart mesh: " + (dataModelMesh.meshName == null ? "NULL" : dataModelMesh.meshName) + ", " + (dataModelMesh.designUid == null ? "NULL" : dataModelMesh.designUid));
		}

		// A UID of the form "design:<id>" stores everything after the first colon as the mesh's
		// design ID, so "design:ab:c" gives "ab:c". This writes onto the mesh record that
		// MeshManager returned.
		if (meshUid.StartsWith("design:"))
		{
			dataModelMesh.designUid = meshUid.Split(new char[] { ':' }, 2)[1];
		}

		// Design-backed parts are built at runtime: an empty object named after the mesh UID is
		// placed under the mount point and filled by DesignDisplay.
		if (!String.IsNullOrEmpty(dataModelMesh.designUid))
		{
			heroToUse.AddLoadingIndicator(meshType);
			string meshDesignUid = dataModelMesh.designUid; //Load as design

			Debug.Log("Doing design load " + meshDesignUid + " on " + meshType + " on " + heroToUse.gameObject.name);

			Transform loadedPartParentTransform = GetPartParentTransform(meshType, heroToUse);
			GameObject displayed = new GameObject(meshUid);
			displayed.transform.parent = loadedPartParentTransform;

			// Every design part is rotated 90° about X and scaled to 1/60. Hand and face items sit
			// 0.6666667 above the mount point with X and Z mirrored; other slots sit the same
			// distance below.
			switch (meshType)
			{
				case MeshType.HAND_LEFT:
				case MeshType.FACE_ITEM:
					displayed.transform.localRotation = Quaternion.Euler(90, 0, 0);
					displayed.transform.localPosition = new Vector3(0, 0.6666667f, 0);
					float magic = (1 / 60.0f);
					displayed.transform.localScale = new Vector3(-magic, magic, -magic);
					break;
				default:
					displayed.transform.localRotation = Quaternion.Euler(90, 0, 0);
					displayed.transform.localPosition = new Vector3(0, -0.6666667f, 0);
					magic = (1 / 60.0f);
					displayed.transform.localScale = new Vector3(magic, magic, magic);
					break;
			}

			DesignDisplay helper = displayed.gameObject.AddComponent<DesignDisplay>();

			// The design is also saved to the part popup only when the open user popup shows this
			// hero.
			bool saveToPartPopup = PopupManager.Instance.currentUserPopup != null && PopupManager.Instance.currentUserPopup.hero == heroToUse;

			// HeroPartLoadingState carries the hero, slot and UID to the completion callback. The
			// ownership argument is true when the mesh's owner ID equals SocialManager's user ID.
			HeroPartLoadingState state = new HeroPartLoadingState(heroToUse, meshType, meshUid);
			helper.DisplayDesign(meshDesignUid, dataModelMesh.modificationDate, -1, saveToPartPopup, state.LoadCompleteCallback, dataModelMesh.ownerID == SocialManager.Instance.m_nUserID, true);
			helper.relatedMesh = dataModelMesh;

			displayed.gameObject.AddComponent<HeroPart>().meshUid = meshUid;

			if (isInEditor)
			{
				AddToDataModel(meshType, meshUid);
			}

			// The object is tracked in displayedParts for the editor hero, in image-maker
			// sessions, or when isEditorHero is set, so a later clear or load can find it.
			if (heroToUse == ReferenceManagerSplash.Instance.editorHero || isEditorHero || SocialManager.Instance.isImageMaker)
			{
				displayedParts[slotIndex] = displayed;
			}

			loadingParts.Remove(partTypeString + meshUid);
			RefreshUndoRedoClearButtons();

			for (int i = 0; i < 5; i++)
			{
				presetColourButtons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
				presetColourButtons[i].SetEnabled(false);
			}
		}
		else
		{
			// Asset-bundle parts drop the loading indicator right away and are instantiated
			// asynchronously under the mount point, keyed by the slot key and the mesh name.
			heroToUse.RemoveLoadingIndicator(meshType);

			AssetBundles.AssetBundleManager.SetSourceAssetBundleDirectoryBase();
			StartCoroutine(assetBundleLoader.InstantiateGameObjectAsync(partTypeString, dataModelMesh.meshName, meshUid, GetPartParentTransform(meshType, heroToUse), slotIndex, heroToUse, existingPart, isEditorHero, loadingLook));
		}

		return removedPartUID;
	}

	/// <summary>
	/// Mounts a part that arrived after LoadHeroDataOnHero queued it, on the hero recorded for its
	/// UID, using the same override and standee rules. Because isInEditor is false, no undo entry
	/// is recorded. The entry is removed whether or not the part was mounted, and UIDs that aren't
	/// in the table are ignored.
	/// </summary>
	public void HeroPartReceived(string meshUid)
	{
		if (_fetchingPartsForHero.ContainsKey(meshUid))
		{
			Hero heroToUse = _fetchingPartsForHero[meshUid].heroToUse;
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);
			if (heroToUse != null && mesh != null)
			{
				DataModel.MeshType mountTo = _fetchingPartsForHero[meshUid].mountPointOverride >= DataModel.MeshType.HAIR_BACK ? _fetchingPartsForHero[meshUid].mountPointOverride : mesh.meshType;
				// Standee stand or base parts are skipped only when a game is running and the hero
				// is its avatar or an MECharacter.
				if (!(GameMaker.Instance.activeGame != null && (heroToUse.gameObject == GameMaker.Instance.activeGame.avatar || heroToUse is MECharacter)) || (mountTo != DataModel.MeshType.STANDEE_STAND && mountTo != DataModel.MeshType.STANDEE_BASE))
				{
					SelectPart(mountTo, mesh.uniqueID, null, false, heroToUse);
				}
			}
			Debug.Log("Removing " + meshUid + " to _fetchingPartsForHero");
			_fetchingPartsForHero.Remove(meshUid);
		}
	}
}
