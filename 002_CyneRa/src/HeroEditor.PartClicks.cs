/*
 * Handles clicks on the editor hero's parts and stages the hero for creating, editing or
 * duplicating the part in one slot. HandleMouseClick lets UI and popup hits win, then maps a hit
 * on the hero to its slot tab. The PartCreateEdit coroutine saves the hero's transform, empties
 * the slot, re-poses the hero and camera around that part and opens the design editor.
 * PartCreateEditCancelComplete restores that saved state and the removed part. Several methods act
 * on the active game's avatar when there is one, else on the editor hero.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using DataModel;

public partial class HeroEditor:MonoBehaviour
{
    public List<string> costumeParts=new List<string>();
    public List<string> hairParts=new List<string>();
    public List<string> eyeParts=new List<string>();
    public List<string> earParts=new List<string>();
    public List<string> noseParts=new List<string>();
    public List<string> beardParts=new List<string>();
    public List<string> mouthParts=new List<string>();
    public List<string> headParts=new List<string>();
    public List<string> backParts=new List<string>();
    public List<string> handParts=new List<string>();
    public List<string> auraParts=new List<string>();
    public List<string> baseParts=new List<string>();

    public string hiddenHeroMask="CarouselMenu";

    private List<DataModelMesh> _notForSaleParts = new List<DataModelMesh>();

    public List<MeshType> fetchingMeshParts = new List<MeshType>();

    /// <summary>
    /// Slot chosen in the tab bar, or None. It picks the shop search type and the transparency
    /// target. It is cast straight to EnuDesignType when the design editor opens, so that cast
    /// depends on the two enums sharing numeric values.
    /// </summary>
    public MeshType selectedSlot = MeshType.None;

    /// <summary>
    /// Undoes the staging done by PartCreateEdit, so it relies on that coroutine having already
    /// stored originalHeroPosition, Scale and Rotation. The lighting goes back from 90 to 0 degrees
    /// and the camera cube offset from (180,0) to zero. Parts become opaque and part colliders
    /// return.
    /// </summary>
    public void PartCreateEditCancelComplete()
    {
        StartCoroutine(SwitchSlotWhenReady());
        StartCoroutine(ResumeAnimation());
        RefreshUndoRedoClearButtons();

        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        hero.SetPartsVisibility(true);
        inPartSubedit = false;

        hero.transform.localPosition = originalHeroPosition;
        hero.transform.localScale = originalHeroScale;
        hero.transform.localRotation = originalHeroRotation;
        ReferenceManagerEditor.Instance.directionalLighting.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
        ReferenceManagerSplash.Instance.cameraCubeController.GetComponent<CameraCubeController>().SetOffset(Vector2.zero);

        SetPartsTransparency(false, selectedSlot);
        SetPartColliderStates(true);
        // PartCreateEdit disabled both the BoxCollider and the MeshCollider on the base model;
        // only the MeshCollider is turned back on here.
        hero.baseModelTransform.GetComponent<MeshCollider>().enabled = true;

        //Re-show the removed part unless it was being edited
        if(_currentEditType!=EditType.Edit)
            SelectPartFromHeroEditor(heroPartEditingType,_removedPartUid);
    }

    public void PartCreateEditCancelCancel()
    {

    }

    /// <summary>
    /// Leaves the editor view for the hero gallery, filtered to the part kind of the selected slot.
    /// </summary>
    public void ShopButtonClicked()
    {
        ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
        ReferenceManagerEditor.Instance.directionalLighting.SetActive(false);
        EventManager.EnableEditorCameras(false);
        DesignManager.Instance.SetGalleryType(DesignManager.GalleryType.Hero);

        //Tell controls the search type
		MeshType searchtype = (selectedSlot == MeshType.Head) ? MeshType.HeadAccessory : selectedSlot;
        // The enum's name serves both as the search type and as the option title, so
        // SetSelectedByTitle finds a match only when the names agree. For example, the Head slot
        // searches HeadAccessory and every other slot searches under its own name.
        Search.Instance.CurrentSelectedType = searchtype.ToString();
        DesignManager.Instance.searchTypeOptions.SetSelectedByTitle(searchtype.ToString());

        DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery, true, false, false);
        EventManager.EnableHomeScreenCameras(true, false, false, false);
    }


    /// <summary>
    /// Applies the chosen design to the user's hero by copying its hero data through a byte array,
    /// then saves and switches to the Me tab. A design with an empty meshUid is silently ignored.
    /// Only a missing design logs an error. needsSnapshot and leaveEditorDesignOverride are left
    /// set for later use on leaving the editor.
    /// </summary>
    public void WearItNowButtonClicked()
    {
        DesignInfo design=DesignManager.Instance.GetDesign(_designUidToWear);
        if(design!=null)
        {
            if(!string.IsNullOrEmpty(design.meshUid))
            {
                DesignInfo hero = DesignManager.Instance.GetUserHero();
                hero.HeroDataFromByteArray(design.HeroDataToByteArray());
                hero.Save(false,true);

                HomeMenu.Instance.MeTabSelected();
                UserSettings.Instance.OnShowHeroClicked(true);

                DesignManager.Instance.leaveEditorDesignOverride=design;
                needsSnapshot=true;
            }
        }
        else
            Debug.LogError("Attempt to wear NULL look design!");
    }

    /// <summary>
    /// Part visibility follows the toggle's current selection, so calling this reapplies whatever
    /// the button shows.
    /// </summary>
    public void ShowHidePartsButtonPressed()
    {
        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        hero.SetPartsVisibility(showHidePartsButton.isSelected);
    }

    /// <summary>
    /// Ignores clicks during part sub-editing, painting or while the title panel is open. The UI
    /// layer is tested first and popups second, so a click on an overlay never reaches the hero. A
    /// hit on the Hero or Shapes layers selects a slot only when parts are clickable. A click that
    /// hits neither hides the delete controls.
    /// </summary>
    public void HandleMouseClick(Vector2 pos, int id)
    {

        if (inPartSubedit || _painting || meshTitlePanel.activeSelf)
            return;
        RaycastHit hit;

        //Did we hit a UI element? If so, early out...

        if(Physics.Raycast(ReferenceManagerStart.Instance.otherUICamera.ScreenPointToRay(pos), out hit, Mathf.Infinity, (1 << LayerMask.NameToLayer("UILayer"))))
        {
            return;
        }

        if (Physics.Raycast(ReferenceManagerSplash.Instance.popupsCamera.ScreenPointToRay(pos), out hit, Mathf.Infinity, (1 << LayerMask.NameToLayer("Popups"))))
        {
            return;
        }

        if(Physics.Raycast(ReferenceManagerSplash.Instance.editorShapesCamera.ScreenPointToRay(pos), out hit, Mathf.Infinity, (1 << LayerMask.NameToLayer("Hero")|1 << LayerMask.NameToLayer("Shapes"))))
        {
            if(heroPartsAreClickable)
            {
                Transform t=hit.collider.transform;
                // Walks up from the hit collider through its parents, so a click on a nested mesh
                // still resolves to its slot's parent transform. Each ancestor is checked against
                // every type from Ears up to, but not including, Floor. The matching tab index is
                // the enum value less 100, so a type numbered 100 maps to tab 0.
                while(t!=null)
                {
                    for(MeshType i=MeshType.Ears;i<MeshType.Floor;++i)
                    {
                        if(t==GetPartParentTransform(i))
                        {
                            //We clicked on a part, so select it
                            slotTabButtons[(int)i-100].OnClick();
                            return;
                        }
                    }
                    t=t.parent;
                }
            }
        }
        else
        {
            HideDeleteOnHeroParts();
        }
    }

    /// <summary>
    /// Edit keeps _removedPartUid unchanged. Create and Duplicate record the slot's current part,
    /// so a cancel can put it back.
    /// </summary>
    enum EditType
    {
        Create=0,
        Edit, 
        Duplicate
    }

    /// <summary>
    /// If the slot is still loading, the coroutine only hides the tabs and exits without touching
    /// any state. Otherwise it waits for the T-pose coroutine before saving the transform, so the
    /// transform saved for the restore is the posed one.
    /// </summary>
    IEnumerator PartCreateEdit(MeshType slotType,EditType action)
    {
        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        int buttonID=(int)slotType-100;

        Debug.Log("PartCreateEdit: "+action+" on "+slotType);
        if(hero.IsLoadingIndicatorActive(slotType))
        {
            //It's still loading! Don't react to the button press!
            Debug.Log("Nope. Still loading.");
            RevealSlotTabs(false);
            yield break;
        }
        
        inPartSubedit=true;

        heroPartEditingType=slotType;
        _currentEditType=action;
        partRemovedForCustomisation="clear";

        yield return StartCoroutine("AssumeTPose");

        // PartCreateEditCancelComplete puts the hero back at this saved position, scale and turn.
        originalHeroPosition=hero.transform.localPosition;
        originalHeroScale=hero.transform.localScale;
        originalHeroRotation=hero.transform.localRotation;

        //Re-orient hero so the current part is the focus.
        Transform parent2=GetPartParentTransform(heroPartEditingType,hero);

        Transform htransform =hero.transform;
        //Hero xform
        Debug.Log("Before: pos "+htransform.position+" rot + "+htransform.rotation+" scale "+htransform.lossyScale);

        //Target
        Debug.Log("Modify: pos "+parent2.position+" " +" rot + "+parent2.rotation+" scale "+parent2.lossyScale);

        // Scales each axis so the part's world scale comes out near 60. For example, with a hero
        // local x of 1 and a part lossy x of 2, the hero x becomes 30 and the part ends at 2 × 30
        // = 60. Abs keeps the scale positive even if the part is mirrored.
        htransform.localScale=new Vector3(Mathf.Abs(60.0f*htransform.localScale.x/parent2.lossyScale.x),Mathf.Abs(60.0f*htransform.localScale.y/parent2.lossyScale.y),Mathf.Abs(60.0f*htransform.localScale.z/parent2.lossyScale.z));
        // htransform is hero.transform itself, so multiplying by the inverse of its own rotation
        // resets it to identity before the -90 degree tilt about x.
        htransform.rotation*=Quaternion.Inverse(hero.transform.rotation);
        htransform.rotation*=Quaternion.Euler(-90.0f,0.0f,0.0f);

        // The part's position is read after the scale and rotation changes above. Subtracting it
        // moves the part to the origin, and the hero is then pushed back 40 along z.
        htransform.position-=parent2.position;
        htransform.position+=new Vector3(0.0f,0.0f,-40.0f);

        Debug.Log("After: pos "+htransform.position+" rot + "+htransform.rotation+" scale "+htransform.lossyScale);
        
        Debug.Log("Should be zero: pos "+parent2.position+" " +" rot + "+parent2.rotation+" scale "+parent2.lossyScale);

        //Make hero unclickable while previewing part creation/editing:
        hero.baseModelTransform.GetComponent<BoxCollider>().enabled=false;
        hero.baseModelTransform.GetComponent<MeshCollider>().enabled=false;
        

        DesignInfo selectedDesign = null;
        DataModelMesh selectedDesignMesh = null;

        //Snapshot into the editor:
        if(displayedParts[buttonID]!=null && displayedParts[buttonID].GetComponent<DesignDisplay>()!=null)
        {
            selectedDesign=displayedParts[buttonID].GetComponent<DesignDisplay>().displayedDesign;
            selectedDesignMesh=displayedParts[buttonID].GetComponent<DesignDisplay>().relatedMesh;
        }

        //Store mesh uid of current part (for anything but an edit)
        if(action!=EditType.Edit)
        {
            HeroPart item=GetPartInSlot(slotType);
            if(item!=null)
                _removedPartUid=item.meshUid;
            else
                _removedPartUid="clear";
        }

        // The slot is emptied both in the scene and in the data model before the editor opens. The
        // other parts are made transparent so the focused slot stands out.
        ClearPart(null,true,true,slotType);
        RemoveFromDataModel(slotType);

        SetPartsTransparency(true,slotType);

        // Edit points _currentPartMesh at the existing mesh. Duplicate clones it, copies the cost,
        // gives the clone a new GUID and saves it before opening in "Customise" mode.
        if(action==EditType.Create||selectedDesign==null)
        {
            //We're creating. Launch editor and say we're creating...
            Debug.Log("CREATING NEW DESIGN?");
            DesignManager.Instance.StartGoToEditor("Create",null,false,(EnuDesignType)selectedSlot);
        }
        else if(action==EditType.Edit)
        {
            Debug.Log("Edit existing?");
            _currentPartMesh=selectedDesignMesh;
            DesignManager.Instance.selectedDesign=selectedDesign;
            DesignManager.Instance.StartGoToEditor("Edit",null,false,(EnuDesignType)selectedSlot);
        }
        else if(action==EditType.Duplicate)
        {
            Debug.Log("Dupe existing?");
            _currentPartMesh=selectedDesignMesh.Clone();
            _currentPartMesh.cost=selectedDesignMesh.cost;
			_currentPartMesh.uniqueID=SocialManager.Instance.GenerateGUID();
			_currentPartMesh.Save(true,true,false,false);
            DesignManager.Instance.selectedDesign=selectedDesign;
            DesignManager.Instance.StartGoToEditor("Customise",null,false,(EnuDesignType)selectedSlot);
        }

        ShowHidePartsButtonPressed();
        //Set camera to face in the direction the part should be customised.

        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().x+=180.0f;
        // Turns the orbit 180 degrees, centres it on the part and tweens to that slot's preset
        // with 180 added to x and 40 to the distance. For tab 0 the target is (24+180, 32, 42+40),
        // which gives (204, 32, 82).
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateExternalValues();
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().totalPositionShift=GetPartParentTransform(slotType).position;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().TweenTo(partCameraPositions[buttonID].x+180.0f,partCameraPositions[buttonID].y,partCameraPositions[buttonID].z+40);
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();

        // The light is rotated 90 degrees about x for part editing. PartCreateEditCancelComplete
        // sets it back to zero.
        ReferenceManagerEditor.Instance.directionalLighting.transform.localRotation = Quaternion.Euler(90.0f, 0.0f, 0.0f);

        //Ensure the HIDE HAIR button toggle is off.
        showHidePartsButton.ChangeSelection(false);
        hero.SetPartsVisibility(false);


        // The cube offset of 180 matches the orbit's 180 degree turn above. The cancel path resets
        // it to zero.
        ReferenceManagerSplash.Instance.cameraCubeController.GetComponent<CameraCubeController>().SetOffset(new Vector2(180.0f,0.0f));

        yield return null;
    }
    private List<string> activeLookRequests=new List<string>();

    private Dictionary<Renderer,Material[]> _cachedMats=new Dictionary<Renderer,Material[]>();

    private Material[] _tempMat=new Material[2];

    /// <summary>
    /// The flag guards against applying this twice. The base model's mesh is baked and its
    /// BoxCollider disabled, then MeshColliders are added over the whole hero tree.
    /// MakeHeroPartsUnclickable reverses this by removing those colliders before restoring the
    /// BoxCollider.
    /// </summary>
    public void MakeHeroPartsClickable()
    {
        if(heroPartsAreClickable)
            return;

        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        GameObject hero2=hero.baseModelTransform.gameObject;

        BakeHeroMesh(hero2);
        hero2.GetComponent<BoxCollider>().enabled=false;
        UpdateClickabilityOnPart(null,true);

        heroPartsAreClickable=true;
    }

    public void MakeHeroPartsUnclickable()
    {
        if(heroPartsAreClickable==false)
            return;

        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        GameObject hero2=hero.baseModelTransform.gameObject;

        UpdateClickabilityOnPart(null,false);
        hero2.GetComponent<BoxCollider>().enabled=true;
        heroPartsAreClickable=false;
    }

    public bool HeroPartsAreClickable()
    {
        return heroPartsAreClickable;
    }

    //If the state is FALSE, it destroys all mesh colliders on heros parts.
    //If the state is TRUE, it adds in fresh mesh colliders on parts that have meshes
    public void UpdateClickabilityOnPart(Transform root, bool state)
    {
        Hero hero=ReferenceManagerSplash.Instance.editorHero;
        if(GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
            hero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();

        // Breadth-first walk from the given root, or from the whole hero when root is null.
        List<Transform> toDo=new List<Transform>();
        if(root==null)
            toDo.Add(hero.transform);
        else
            toDo.Add(root);

        while(toDo.Count>0)
        {
            Transform t=toDo[0];
            toDo.RemoveAt(0);
            foreach(Transform child in t)
            {
                toDo.Add(child);
            }
            // When state is true, an existing collider on an object with a MeshFilter is destroyed
            // and a fresh one added, so it matches the current mesh. A collider on an object
            // without a MeshFilter is kept. When state is false, every MeshCollider found is
            // destroyed.
            if(t.gameObject.GetComponent<MeshCollider>()!=null)
            {
                if(state==false || t.gameObject.GetComponent<MeshFilter>()!=null)
                    Destroy(t.gameObject.GetComponent<MeshCollider>());
            }

            if(state==true && t.gameObject.GetComponent<MeshFilter>()!=null)
            {
                t.gameObject.AddComponent<MeshCollider>();
            }
        }
    }

    /// <summary>
    /// Places the orbit at the slot's preset immediately instead of tweening, as PartCreateEdit
    /// does. Only the Hands slot adds the matching partCameraOffset entry to the orbit centre.
    /// </summary>
    public void SetCameraForPart (MeshType slotType)
    {
        int buttonID=(int)slotType-100;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().x+=180.0f;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateExternalValues();

        if(slotType == MeshType.Hands)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().totalPositionShift = GetPartParentTransform(slotType).position + partCameraOffset[buttonID];
        }
        else
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().totalPositionShift = GetPartParentTransform(slotType).position;
        }
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().x = partCameraPositions[buttonID].x + 180.0f;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().y = partCameraPositions[buttonID].y;
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().distance = (partCameraPositions[buttonID].z+40);
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateExternalValues();
        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateDefaultPosition();
    }

    /// <summary>
    /// Indexed by slot enum value less 100, with 16 entries for tabs 0 to 15. x and y are orbit
    /// angles, and callers add 180 to x; z is a distance, and callers add 40 to it.
    /// </summary>
    public readonly Vector3[] partCameraPositions=
    {
        new Vector3(24.0f, 32.0f, 42.0f),
        new Vector3(0.0f, 0.0f, 16.0f),
        new Vector3(0.0f, 0.0f, 16.0f),
        new Vector3(0.0f, 0.0f, 16.0f),
        new Vector3(45.0f, 20.0f, 30.0f),
        new Vector3(25.0f, 20.0f, 30.0f),
        new Vector3(26.0f, 32.0f, 50.0f),
        new Vector3(0.0f, 10.0f, 50.0f),
        new Vector3(150.0f, 10.0f, 100.0f),
        new Vector3(50.0f, 46.0f, 22.0f),
        new Vector3(30.0f, 45.0f, 42.0f),
        new Vector3(30.0f, 45.0f, 42.0f),
        new Vector3(30.0f, 45.0f, 42.0f),
        new Vector3(30.0f, 45.0f, 42.0f),
        new Vector3(-50.0f, 46.0f, 22.0f),
        new Vector3(0.0f, 10.0f, 50.0f)
    };

    //Camera offset is a blanket shift once it's targetted by the calculated partcamera positions
    public readonly Vector3[] partCameraOffset =
    {
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(8.0f, -8.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 20.0f),
        new Vector3(0.0f, 0.0f, -10.0f),
        new Vector3(0.0f,0.0f,-50.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f, 0.0f, 0.0f),
        new Vector3(0.0f,0.0f,-50.0f)
    };

    /// <summary>
    /// Pairs a hero with a mount slot. When no slot is given, the override is MeshType's zero
    /// value.
    /// </summary>
    private struct HeroPartMountInfo
    {
        public Hero heroToUse;
        public MeshType mountPointOverride;
        public HeroPartMountInfo(Hero h,MeshType m = default)
        {
            heroToUse=h;
            mountPointOverride=m;
        }
    }

    Dictionary<string,HeroPartMountInfo> _fetchingPartsForHero = new Dictionary<string,HeroPartMountInfo>();

    /// <summary>
    /// "clear" stands for an empty slot. It is what PartCreateEditCancelComplete hands back to
    /// SelectPartFromHeroEditor when the slot held nothing.
    /// </summary>
    string _removedPartUid="clear";

    /// <summary>
    /// Reset to "clear" at the start of every PartCreateEdit.
    /// </summary>
    private string partRemovedForCustomisation="clear";

    //This class creates a state that sets clickability on when the indicator loads...
    private class HeroPartLoadingState
    {
        private Hero heroToUse;
        private MeshType partType;
        private string meshUid;

        /// <summary>
        /// A null hero falls back to the editor hero.
        /// </summary>
        public HeroPartLoadingState(Hero h, MeshType type, string uid)
        {
            if(h==null)
                heroToUse=ReferenceManagerSplash.Instance.editorHero;
            else
                heroToUse=h;

            partType=type;
            meshUid=uid;
        }

        /// <summary>
        /// A part that finishes loading while clickability is on gets colliders too, but only for
        /// the editor hero. The loading indicator is always removed, which lifts the still-loading
        /// block that PartCreateEdit checks. PartLoaded is skipped for an empty uid.
        /// </summary>
        public void LoadCompleteCallback(GameObject gobj)
        {
            if(heroToUse==ReferenceManagerSplash.Instance.editorHero && HeroEditor.Instance.HeroPartsAreClickable())
            {
                HeroEditor.Instance.UpdateClickabilityOnPart(gobj.transform, true);
            }

            if(!string.IsNullOrEmpty(meshUid))
                heroToUse.PartLoaded(meshUid);

            heroToUse.RemoveLoadingIndicator(partType);
        }
    }

}

/// <summary>
/// A primary and a secondary colour, plus an array of replacement colours.
/// </summary>
public class ColorPreset
{
    public Color primary;
    public Color secondary;
    public Color[] replacements;
}
