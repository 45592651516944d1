/*
 * Runs the hero editor's custom-part workflow: resetting the hero, routing the Make, Edit and
 * Duplicate buttons, painting a costume with PaintIn3D, and saving or cancelling the result.
 * Costume work goes StartPainting, then SavePartPressed or CustomPartBackButtonPressed, then
 * ShowMeshTitlePanel and CompleteNewPart, or CancelNewPart. Other slots start the PartCreateEdit
 * coroutine and are saved from the shape canvas. These methods share _painting, hasDrawn,
 * _currentEditType, _currentPartMesh, _removedPartUid and CurrentCostumeDesign. Most of them act
 * on the active game's avatar Hero when one exists, and otherwise on the editor hero.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using DataModel;
using PaintIn3D;


public partial class HeroEditor : MonoBehaviour
{
    /// <summary>
    /// While painting, this only wipes the paint layer and returns. Otherwise it stores an undo
    /// copy, clears every displayed part, the costume, the look and the skin colour, then empties
    /// the data model's part list.
    /// </summary>
    public void ResetHero (bool addUndo = true, bool saveToDataModel = true)
    {
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
        
      
        
	    if (_painting)
	    {
		    // The P3dPaintableTexture exists here because StartPainting added it before setting
		    // _painting.
		    var paintableTexture = hero.baseModelTransform.gameObject.GetComponent<P3dPaintableTexture>();
            
            // Create mode already activated the texture in StartPainting. For Edit and Duplicate,
            // the first clear activates it and sets hasDrawn, so saving treats the wiped costume
            // as a change.
            if (_currentEditType != EditType.Create)
            {
				if (!paintableTexture.Activated)
                {
                    paintableTexture.Activate();
                    hasDrawn = true;
                }
            }
            
            // Alpha 0 makes the cleared layer fully transparent, matching the blank colour
            // StartPainting gives a new costume.
            Color color = selectedSkinColour;
            color.a = 0;

            paintableTexture.Clear(color);
			
		    
			return;
	    }
	    
		var design = DesignManager.Instance.GetUserHero();

	    if (addUndo && design != null && design.heroData != null) {
		    var dataModelHero = DesignManager.Instance.GetUserHero().heroData;
		   
		    // The part list is copied into a new List, so the parts.Clear() near the end of this
		    // method does not empty this undo entry.
		    DataModelHero heroToSave = new DataModelHero();
		    heroToSave.animationFrame = dataModelHero.animationFrame;
		    heroToSave.animationName = dataModelHero.animationName;
		    heroToSave.hairColor = dataModelHero.hairColor;	
		    heroToSave.parts = new List<DataHeroPartSetup>(dataModelHero.parts !=null? dataModelHero.parts : new List<DataHeroPartSetup>());
		    heroToSave.skinColor = dataModelHero.skinColor;
	
			ShapeManager.Instance.AddToUndo(heroToSave);
	    }

	    // Index i of displayedParts maps to MeshType value i + 100; for example, index 3 clears
	    // the slot with value 103. The uid "clear" empties the slot.
	    for (var i = 0; i < displayedParts.Length; i++)
		    if (displayedParts[i] != null)
			    SelectPart((MeshType)(i + 100), "clear", null, true, hero);
	    
	    SelectPart(MeshType.HeroCostume, "clear", null, true, hero);
	    SetSkinColour(Color.white, true, false, false);
	    SelectPart(MeshType.HeroLook, "clear", null, true, hero);

        // The argument is true only when the hero being reset is the editor hero rather than a
        // game avatar.
        hero.Clear(hero == ReferenceManagerSplash.Instance.editorHero);
        
		// With saveToDataModel false, the hero is cleared on screen but the stored part list is
		// left intact.
		if (DesignManager.Instance.GetUserHero() != null && DesignManager.Instance.GetUserHero().heroData != null 
			&& DesignManager.Instance.GetUserHero().heroData.parts != null && DesignManager.Instance.GetUserHero().heroData.parts.Count > 0 && saveToDataModel) 
		{
			foreach (DataHeroPartSetup part in DesignManager.Instance.GetUserHero().heroData.parts)
				Debug.Log("Removing hero part with missing mesh UID " + part.meshUID);

			DesignManager.Instance.GetUserHero().heroData.parts.Clear();
		}
		
		// The undo/redo buttons are refreshed 0.25 seconds later instead of at once.
		if (addUndo)
			Invoke("RefreshUndoRedoClearButtons", 0.25f);
    }

	/// <summary>
	/// True while loadingParts holds any entry.
	/// </summary>
	public bool ArePartsLoading ()
	{
		if (loadingParts.Count > 0 )
			return true;

		return false;
	}

	/// <summary>
	/// Checks every slot from Head up to, but not including, Heels. The result becomes true once
	/// any DesignDisplay under a slot's parent is not Ready.
	/// </summary>
	public bool AreDesignDisplaysLoading ()
	{
		bool isLoading = false;

		for (MeshType meshType = MeshType.Head; meshType < MeshType.Heels; meshType++)
		{
			Transform parentTrans = GetPartParentTransform(meshType, null);
			if (parentTrans != null) 
			{
				DesignDisplay[] displays = parentTrans.GetComponentsInChildren<DesignDisplay>();
		
				if (displays != null) {
					foreach (DesignDisplay display in displays)
					{

						Debug.Log("LOADING: " + ((meshType == MeshType.HeroCostume) ? "HeroCostume and HeroLook" : meshType.ToString()) + ": " + ((display.displayedDesign != null) ? display.displayedDesign.title + " - " : "") + display.state.ToString() +" uid " + display.displayUid);

						// The break only stops scanning this slot's displays; later slots are
						// still scanned and logged, and the result stays true.
						if (display.state != DesignDisplay.State.Ready) 
						{
							isLoading = true;
							break;
						}
					}
				}
			}
		}

		return isLoading;
	}

	/// <summary>
	/// Costume goes to painting in Create mode; HeroLook and PopHat have no create path; any other
	/// slot starts the PartCreateEdit coroutine.
	/// </summary>
	public void MakeButtonPressed ()
	{
	    HideSlotTabs();

	    if (selectedSlot == MeshType.HeroCostume)
	    {
		    StartPainting(EditType.Create);
		    return;
	    }
	    
		if (selectedSlot != MeshType.HeroLook && selectedSlot != MeshType.PopHat)
		    StartCoroutine(PartCreateEdit(selectedSlot, EditType.Create));
	}

	public void EditPartButtonPressed ()
	{
		// Unlike the Make button, slot tabs are hidden here only for the costume path.
		if (selectedSlot == MeshType.HeroCostume)
	    {
		    HideSlotTabs();
		    StartPainting(EditType.Edit);
		    return;
	    }
		
		if (selectedSlot != MeshType.HeroLook && selectedSlot != MeshType.PopHat)
	    	StartCoroutine(PartCreateEdit(selectedSlot, EditType.Edit));
	}
	
	public void DuplicatePartButtonPressed ()
	{
		if (selectedSlot == MeshType.HeroCostume)
		{
		    HideSlotTabs();
		    StartPainting(EditType.Duplicate);
		    return;
		}
		
		if (selectedSlot != MeshType.HeroLook && selectedSlot != MeshType.PopHat)
		    StartCoroutine(PartCreateEdit(selectedSlot, EditType.Duplicate));
	}

	/// <summary>
	/// Leaving the editor saves or cancels. The costume is saved only if hasDrawn is set, and other
	/// slots only if the shape canvas holds shapes. A running popup tutorial is also ended.
	/// </summary>
	public void CustomPartBackButtonPressed ()
	{
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

		if (selectedSlot == MeshType.HeroCostume)
		{
			var paintableTexture = hero.baseModelTransform.gameObject.GetComponent<P3dPaintableTexture>();
			
			if (!hasDrawn)
			{
				CancelNewPart();
			}
			else
			{
				SetTitleAndCostToCurrentMesh();
				CompleteNewPart();
			}
		}
		else
		{
			 if (ShapeManager.Instance.shapeCanvas.shapes.Count > 0)
		    {
				SetTitleAndCostToCurrentMesh();
				CompleteNewPart();
		    }
		    else
		    {
		        PartCreateEditCancel();
		    }
		  }

		if (PopupTutorials.Instance.PopupTutorialActive)
		{
			PopupTutorials.Instance.EndCurrentTutorial();
		}
	}
	
	/// <summary>
	/// A cost of -1 means not for sale. In that case the price label is hidden, the not-for-sale
	/// object is shown, and the price field keeps its old value. Create mode, or no current mesh,
	/// resets the fields to price 0 and an empty title.
	/// </summary>
	private void SetTitleAndCostToCurrentMesh()
	{
		if(_currentPartMesh==null || _currentEditType == EditType.Create)
		{
			meshPriceInput.label.gameObject.SetActive(true);
			notForSaleObject.SetActive(false);
			meshPriceInput.value = 0.ToString();
			meshTitleInput.value = "";
		}
		else
		{
			 Debug.LogFormat("MESHPANEL: SetTitleAndCostToCurrentMesh - currentPartMesh name = {0}, currentPartMesh cost = {1}", 
				(_currentPartMesh==null ? "NULL" : _currentPartMesh.meshName),
				(_currentPartMesh==null ? "NULL" : _currentPartMesh.cost.ToString()));
			
			meshPriceInput.label.gameObject.SetActive(_currentPartMesh.cost > -1);
			notForSaleObject.SetActive(_currentPartMesh.cost == -1);

			if(_currentPartMesh.cost > -1)
			{
				meshPriceInput.value = _currentPartMesh.cost.ToString();
			}

			meshTitleInput.value = _currentPartMesh.meshName;
		}
	}
	
	/// <summary>
	/// leavingCustomPart is set before anything else. The mesh snapshot is awaited, then the design
	/// snapshot is started without waiting.
	/// </summary>
	private IEnumerator TakeCustomPartSnapshots(MeshType meshType)
	{
		leavingCustomPart = true;

		yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(false, false, false, false, false, null, false, _currentPartMesh));

        // A costume takes its snapshot with CurrentCostumeDesign. Other slots use the shape
        // manager's current design.
        if (meshType == MeshType.HeroCostume) {
            StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(false, false, false, false, false, null, false, null, CurrentCostumeDesign));
        }
        else {
            StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(false, false, false, false, false, null, false, null, ShapeManager.Instance.GetDesign()));
        }
	}

    /// <summary>
    /// _painting guards against entering twice. For Create and Duplicate, the current costume is
    /// removed from the hero and the data model. Its uid, or "clear" if there was none, is kept so
    /// CancelNewPart can put it back.
    /// </summary>
    private void StartPainting (EditType editType)
    {
	    if (_painting)
		    return;

	    Hero hero = ReferenceManagerSplash.Instance.editorHero;
		
	    if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
		    hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
	    }

        if (editType != EditType.Edit)
	    {
	        HeroPart currentCostume = GetPartInSlot(MeshType.HeroCostume);

	        if (currentCostume != null)
	        {
	            _removedPartUid = currentCostume.meshUid;
				Destroy(currentCostume);
	        }
	        else
	        {
	            _removedPartUid = "clear";
	        }
			
			RemoveFromDataModel(MeshType.HeroCostume);
	    }
        else
        {
            HeroPart currentCostume = GetPartInSlot(MeshType.HeroCostume);

            if (currentCostume != null)
            {
                _removedPartUid = currentCostume.meshUid;
            }
            else
            {
                _removedPartUid = "clear";
            }
        }
		
		// The shields block the undo and redo buttons while painting is active.
		foreach (GameObject buttonShield in undoButtonShields)
			buttonShield.SetActive(true);
		
		foreach (GameObject buttonShield in redoButtonShields)
			buttonShield.SetActive(true);
		
	    // GetMeshData looks the mesh up by the base model's name. So the Edit and Duplicate
	    // lookups must run before the rename to "Base" below.
	    if (editType == EditType.Create)
		    SwitchToCustomCostumeMaterials(hero, hero.GetComponentInChildren<Renderer>());
	    else if (editType == EditType.Edit)
		    _currentPartMesh = MeshManager.Instance.GetMeshData(hero.baseModelTransform.name);
	    else if (editType == EditType.Duplicate)
	    {
		    // A duplicate is a clone with a fresh GUID, saved right away so it exists apart from
		    // the source mesh.
		    _currentPartMesh = MeshManager.Instance.GetMeshData(hero.baseModelTransform.name).Clone();
		    _currentPartMesh.uniqueID = SocialManager.Instance.GenerateGUID();
		    _currentPartMesh.Save(true, true);
	    }

		_currentEditType = editType;
	    hero.baseModelTransform.name = "Base";
	    // The box collider is turned off; AssumeTPose later bakes a MeshCollider from the posed
	    // mesh.
	    hero.baseModelTransform.GetComponent<BoxCollider>().enabled = false;

        StartCoroutine("AssumeTPose");

        SetPartsTransparency(true, MeshType.HeroCostume);
	    SetPartColliderStates(false);

	    // A child object with P3dTriggerAudio is added under the base model alongside the
	    // paintable texture.
	    P3dPaintableTexture paintableTexture = hero.baseModelTransform.gameObject.AddComponent<P3dPaintableTexture>();
	    NGUITools.AddChild(hero.baseModelTransform.gameObject).AddComponent<P3dTriggerAudio>();

	    paintComponentParent.SetActive(true);

        // Create starts from a transparent skin-coloured blank and activates at once. Edit and
        // Duplicate start from the renderer's current _MainTex in slot 0 and wait to be activated.
        if (editType == EditType.Create)
        {
	        Color color = selectedSkinColour;
	        color.a = 0;
            paintableTexture.Color = color;
            paintableTexture.Activate();
        }
        else
        {
            P3dSlot slot = new P3dSlot(0, "_MainTex");
            paintableTexture.Slot = slot;
            paintableTexture.Texture = hero.GetComponentInChildren<Renderer>().material.mainTexture;
        }

        partPanel.SetActive(false);
        skinPanel.SetActive(false);
		slotHeaderLabel.text = GetFriendlySlotName(MeshType.HeroCostume);
        paintPanel.SetActive(true);
        EnableBrushes();

        // A duplicate not yet activated is activated here and marked as drawn, so saving keeps it
        // even with no new strokes. Every other case starts with hasDrawn false.
        if (_currentEditType == EditType.Duplicate && !paintableTexture.Activated)
        {
	        paintableTexture.Activate();
	        hasDrawn = true;
        }
        else
        {
	        hasDrawn = false;
        }
        _painting = true;
    }

	void SetPartColliderStates (bool enable)
	{
		// Covers MeshType values 100 through 116, using value minus 100 as the displayedParts
		// index; for example, 105 reads displayedParts[5]. The selected slot, PopHat, HeroLook and
		// HeroCostume are skipped.
		for (int i = 100; i < 117; i++ )
		{
			MeshType type = (MeshType) i;
			
			if (type == selectedSlot || type == MeshType.PopHat || type == MeshType.HeroLook || type == MeshType.HeroCostume)
				continue;

			int slot = ((int) type - 100);

			if (displayedParts[slot] == null)
				continue;

			DesignDisplay display = displayedParts[slot].GetComponent<DesignDisplay>();

			if (display != null)
			{
				Collider[] colliders = display.transform.GetComponentsInChildren<Collider>();

				foreach (Collider collider in colliders)
					collider.enabled = enable;
			}
		}
	}

	/// <summary>
	/// The custom costume material goes to index 0 and the skin-tinted regular material to index 1.
	/// The regular material's texture is removed first. Reading renderer.materials gives the
	/// renderer's own material instances, so _heroMat is the renderer's copy.
	/// </summary>
	public void SwitchToCustomCostumeMaterials (Hero hero, Renderer heroRenderer)
	{
        regularCostumeMat.mainTexture = null;
        regularCostumeMat.color = hero.skinColour;

        Material[] mats = new Material[2];
		mats[0] = customCostumeMat;
		mats[1] = regularCostumeMat;

		heroRenderer.materials = mats;
		_heroMat = heroRenderer.materials[1];
	}

    /// <summary>
    /// Restores a single skin-tinted, untextured material and points _heroMat at the renderer's
    /// instance of it.
    /// </summary>
    public void SwitchToRegularCostumeMaterial(Hero hero, Renderer heroRenderer)
    {
        regularCostumeMat.mainTexture = null;
        regularCostumeMat.color = hero.skinColour;

        Material[] mats = new Material[1];
        mats[0] = regularCostumeMat;

        heroRenderer.materials = mats;
        _heroMat = heroRenderer.material;
    }

    /// <summary>
    /// Puts the hero in the T-pose and then bakes its collider mesh. The image-maker path jumps
    /// straight to the pose a frame at a time. Otherwise a 0.25 second crossfade runs, with a 0.5
    /// second wait so the pose settles before baking.
    /// </summary>
    public IEnumerator AssumeTPose ()
	{
        Hero heroToUse = ReferenceManagerSplash.Instance.editorHero;
		
		if (GameMaker.Instance != null && GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
            heroToUse = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
		
		if(heroToUse == null)
		{
			Debug.LogError("heroToUse is null in AssumeTPose");
			yield break;
		}

        if (SocialManager.Instance.isImageMaker)
        {
            // See https://forum.unity.com/threads/unity-5-6-3f1-mecanim-animation-timing-problem.516510/
            heroToUse.baseModelTransform.GetComponent<SkinnedMeshRenderer>().updateWhenOffscreen = true; // This is a hack to get around Unity's unpredictable Animation priority system
            yield return null; // run another frame
            if (heroToUse != null && heroToUse._anim != null)
            {
                heroToUse._anim.Play("tpose", -1, 1); // because bone order matters (see Hero.cs: resetToTPose)
            }
            yield return null; // run another frame for the change to refresh
        }
        else
        {
            heroToUse._anim.CrossFadeInFixedTime("tpose", 0.25f);
            yield return new WaitForSeconds(0.5f);
        }

        if (heroToUse != null && heroToUse.baseModelTransform != null)
        {
            BakeHeroMesh(heroToUse.baseModelTransform.gameObject);
        }

        // After the bake, the show/hide parts toggle is run and its button is made visible.
        ShowHidePartsButtonPressed();
	    showHidePartsButton.gameObject.SetActive(true);
	}

	/// <summary>
	/// Restarts the hero's animation, then re-bakes the collider half a second later so it matches
	/// the new pose.
	/// </summary>
	IEnumerator ResumeAnimation ()
	{
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
		
		hero.GetComponent<Hero>().UpdateAnimation();
		yield return new WaitForSeconds(0.5f);
		BakeHeroMesh(hero.baseModelTransform.gameObject);
	}

	/// <summary>
	/// Builds a MeshCollider from a snapshot of the skinned mesh. An existing collider is removed,
	/// and its previous baked mesh is destroyed if it carries the name BakedHeroMesh.
	/// </summary>
	void BakeHeroMesh (GameObject gobj)
	{
		Debug.Log("Bake hero on mesh: " + gobj.name);
		
		MeshCollider col = gobj.GetComponent<MeshCollider>();
		if(col)
		{
			Debug.LogWarning("Already has a meshcollider");
			if (col.sharedMesh != null && col.sharedMesh.name == "BakedHeroMesh")
				Destroy(col.sharedMesh);
			// DestroyImmediate removes the old collider now, so AddComponent below can add a new
			// one in the same frame.
			DestroyImmediate(col);
		}
		col = gobj.AddComponent<MeshCollider>();
		
		Mesh mesh = new Mesh();
		mesh.name = "BakedHeroMesh";
		gobj.GetComponent<SkinnedMeshRenderer>().BakeMesh(mesh);
		
		// this is a hack because the hero being scaled by 60 for the editor causes the bakemesh to be generated with huge vertices 
		// - because I'd already setup the maya models assuming 60x scale I'll just scale the mesh down
		Vector3[] verts = mesh.vertices;
		// Each vertex is divided by 60; for example, (60, 120, 0) becomes (1, 2, 0). Bounds are
		// recalculated afterwards to match.
		float mult = 1f/60f;
		for(int v=0; v< verts.Length; v++)
		{
			verts[v] = verts[v] * mult;
		}
		mesh.vertices = verts;
		
		// Recalculate bounds
		mesh.RecalculateBounds();

		// Setting sharedMesh to null first makes the collider take up the new mesh even if one was
		// assigned before.
		col.sharedMesh = null;
	    col.sharedMesh = mesh;
	    col.enabled = true;
	}

	/// <summary>
	/// An open ShapeCapture panel is cancelled first. Costume: nothing drawn outside Duplicate
	/// cancels, otherwise the title panel opens. Other slots: Create opens the title panel, Edit
	/// and Duplicate save directly, and an empty canvas cancels.
	/// </summary>
	public void SavePartPressed()
	{
		if (ShapeCapture.Instance.rootPanel.activeSelf)
		{
			ShapeCapture.Instance.Cancel(false);
		}
		
		if(selectedSlot == MeshType.HeroCostume)
		{
			if (!hasDrawn)
			{
				if (_currentEditType != EditType.Duplicate)
					CancelNewPart();
				else
				{
					CurrentCostumeDesign = ShapeManager.Instance.GetDesign();
					ShowMeshTitlePanel();
				}
			}
			else
			{
				ShowMeshTitlePanel();
			}
		}
		else
		{
			if (ShapeManager.Instance.shapeCanvas.shapes.Count > 0)
			{
				if(_currentEditType == EditType.Create)
				{
					ShowMeshTitlePanel();
				}
				else
				{
					SetTitleAndCostToCurrentMesh();
					CompleteNewPart();
				}
			}
			else
			{
				PartCreateEditCancel();
			}
		}
	}

    /// <summary>
    /// The minimum price is reset to 0 for every slot except Heels. Create and Duplicate open the
    /// title panel, with Duplicate prefilled from the cloned mesh. Edit fills the fields from the
    /// mesh and saves at once without showing the panel.
    /// </summary>
    public void ShowMeshTitlePanel ()
    {	

		if(selectedSlot !=  MeshType.Heels)
		{
			_meshMinimumPrice = 0;
		}
		
	    Debug.LogFormat("MESHPANEL: ShowMeshTitlePanel - selectedSlot = {0}, currentEditType = {1}", selectedSlot.ToString(), _currentEditType.ToString());

	    if (_currentEditType == EditType.Create || _currentEditType == EditType.Duplicate)
	    {			
		    meshTitleInput.value = string.Empty;
			meshPriceInput.label.gameObject.SetActive(true);
			meshPriceInput.value = 0.ToString();
			notForSaleObject.SetActive(false);
			CloseMinimumPricePanel();
		    meshTitlePanel.SetActive(true);
		    
		    if (selectedSlot == MeshType.HeroCostume)
			{
				paintComponentParent.SetActive(false);
				DisableBrushes();
			}

			if(_currentEditType == EditType.Duplicate)
			{
				meshTitleInput.value = _currentPartMesh.meshName;
				if(_currentPartMesh.cost ==-1)
				{
					notForSaleObject.SetActive(true);
					meshPriceInput.label.gameObject.SetActive(false);
				}
				else
				{
					notForSaleObject.SetActive(false);

					meshPriceInput.label.gameObject.SetActive(true);
					
					meshPriceInput.value =_currentPartMesh.cost.ToString();
				}
			}
			else
			{
				notForSaleObject.SetActive(false);
				meshPriceInput.label.gameObject.SetActive(true);
			}
	    }
	    else
	    {
			meshTitleInput.value = _currentPartMesh.meshName;

			if(_currentPartMesh.cost ==-1)
			{
				notForSaleObject.SetActive(true);
				meshPriceInput.label.gameObject.SetActive(false);
			}
			else
			{
				meshPriceInput.value = _currentPartMesh.cost.ToString();
			}

		    CompleteNewPart();
	    }
    }

    /// <summary>
    /// Does nothing unless painting. It undoes StartPainting: restores part visibility and
    /// colliders, resumes animation, removes the paint components, restores the panels, and puts
    /// the earlier costume back.
    /// </summary>
    public void CancelNewPart ()
    {
	    if (!_painting)
		    return;
	    
		paintComponentParent.SetActive(false);
		DisableBrushes();

		_painting = false;
		Hero hero = ReferenceManagerSplash.Instance.editorHero;
		
		if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

			hero.SetPartsVisibility(true);

	    SetPartColliderStates(true);

        P3dPaintableTexture paintableTexture = hero.baseModelTransform.gameObject.GetComponent<P3dPaintableTexture>();
        
        StartCoroutine(ResumeAnimation());
        Destroy(paintableTexture);
		    
        // Destroy only takes effect at the end of the frame; the static instance bookkeeping of
        // P3dPaintableTexture is updated here at once.
        P3dLinkedBehaviour<P3dPaintableTexture>.InstanceCount--;
        P3dLinkedBehaviour<P3dPaintableTexture>.FirstInstance = null;

		Destroy(hero.baseModelTransform.gameObject.GetComponent<P3dPaintable>());

		hero.SetPartsVisibility(true);
		
		showHidePartsButton.gameObject.SetActive(false);

		RevealSlotTabs(false);

        meshTitlePanel.SetActive(false);
	    paintPanel.SetActive(false);

        for (int i = 0; i < this.stickerButtonTextures.Length; i++) {
            this.stickerButtonTextures[i].mainTexture = null;
        }
	    partPanel.SetActive(true);
	    SetPartsTransparency(false, selectedSlot);
	    
	    // The uid kept by StartPainting restores the previous costume, or leaves the slot empty
	    // when it was "clear".
	    SelectPartFromHeroEditor(MeshType.HeroCostume, _removedPartUid, null, true, false);
	      
	    hero.baseModelTransform.GetComponent<MeshCollider>().enabled = true;
    }

    /// <summary>
    /// needsSnapshot is set once the price check passes. Saving a look takes its own path.
    /// Otherwise the costume texture or the sculpted shape is turned into a mesh and design, and
    /// snapshots are started.
    /// </summary>
    public void CompleteNewPart ()
    {
	    Debug.Log("Complete new part");
	    // A price that is not a number leaves the title panel open before anything is saved.
	    if (!notForSaleObject.activeSelf && !int.TryParse(meshPriceInput.value, out _))
	    {
		    meshTitlePanel.SetActive(true);
		    return;
	    }

		needsSnapshot = true;
    
        if(savingLook)
	    {    
            Debug.Log("Saving look");
            SaveThisLookComplete();
	    }
	    else
	    {
            
            Hero hero = ReferenceManagerSplash.Instance.editorHero;
            
            if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null) {
                hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
            }

	        if (selectedSlot == MeshType.HeroCostume)
	        {
                P3dPaintableTexture paintableTexture = hero.baseModelTransform.gameObject.GetComponent<P3dPaintableTexture>();

	            // The paint result lives in a RenderTexture; making it active lets ReadPixels copy
	            // it into a readable Texture2D.
	            Texture2D texture2D = new Texture2D(paintableTexture.Current.width, paintableTexture.Current.height);

	            RenderTexture.active = paintableTexture.Current;
	            texture2D.ReadPixels(new Rect(0, 0, paintableTexture.Current.width, paintableTexture.Current.height), 0, 0);
	            texture2D.Apply();

                if (_currentEditType == EditType.Create) {
                    _currentPartMesh = CreateNewCostume ("new costume");
                }

	            _currentPartMesh.SetTexture (texture2D, false, true, false);

                hero.SetPartsVisibility(false);
				
				if (_currentEditType == EditType.Create || _currentEditType == EditType.Duplicate)
					CurrentCostumeDesign = CreateCostumeDesignInfo ();
				else if (_currentEditType == EditType.Edit)
				{
					// An edited costume keeps its linked design. If that design cannot be found, a
					// new one is made and linked to the mesh's uid.
					CurrentCostumeDesign = DesignManager.Instance.GetDesign(_currentPartMesh.designUid);

					if (CurrentCostumeDesign == null)
					{
						CurrentCostumeDesign = CreateCostumeDesignInfo ();
						CurrentCostumeDesign.meshUid = _currentPartMesh.uniqueID;
						Debug.Log("Missing related design for costume mesh " + _currentPartMesh.uniqueID + "... creating new design");
					}
				}

				StartCoroutine(TakeCustomPartSnapshots(selectedSlot));

            }	
            else if(ShapeManager.Instance.shapeCanvas.shapes.Count > 0)
	        {
				if (_currentEditType == EditType.Create)
				{
					// A new sculpted part gets a data model mesh linked to the current design's
					// globalUID.
					_currentPartMesh = MeshManager.Instance.CreateDataModelMesh(heroPartEditingType, "", ShapeManager.Instance.GetDesign ().globalUID);
				}

				// Special check for creating challenge sculpts
				if (ChallengeManager.Instance.activeChallenge != null && selectedSlot == MeshType.Mask) {
					// Every existing tag starting with "_challenge" is dropped, and one is added
					// as "_challenge" followed by the active challenge id. The design then carries
					// only the current challenge tag.
					var newDesignTags = new List<DataModelTag>();
					foreach (var tag in ShapeManager.Instance.GetDesign().tagDatas) {
						if (!tag.text.StartsWith("_challenge")) {
							newDesignTags.Add(tag);
						}
					}
	                var newTag = new DataModelTag {
	                    text = "_challenge" + ChallengeManager.Instance.activeChallenge.id,
	                    userID = SocialManager.Instance.m_nUserID,
	                    languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode
	                };
	                newDesignTags.Add(newTag);
	                ShapeManager.Instance.GetDesign().tagDatas = newDesignTags;
				}

		        hero.SetPartsVisibility(false);
				
				Renderer renderer = hero.GetComponentInChildren<Renderer>();
		     
		     	Material[] mats = renderer.materials;
		     
		     	// Each original material is kept in _tempMat at the same index while the renderer
		     	// is switched to the white snapshot material.
		     	for (int i=0; i<mats.Length; i++)
		     	{
		     		_tempMat[i] = mats[i];
		     		
		     		mats[i] = WhiteMaterialForSnapshot;	
		     	}
		     	
		     	renderer.materials = mats;
		     		
		        StartCoroutine(TakeCustomPartSnapshots(selectedSlot));
	        }
	    }
    }
    
    }
