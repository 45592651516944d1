/*
 * A scrolling tile for one hero part mesh. SetData takes the mesh, highlights the tile when that
 * part is worn in the selected slot, and shows the delete overlay in delete mode. SetImage shows
 * the clear or back icon, a loaded texture, a spinner, or starts a download that returns through
 * ImageReceived. Deleting asks for confirmation, marks the mesh and its design deleted, informs
 * the server when online and removes the part.
 */
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using DarkTonic.MasterAudio;
using DataModel;

public class HeroPartButton : WrapObject
{
	/// <summary>
	/// Null until SetData and after Clear; the three getters then return "" or -1.
	/// </summary>
	private DataModelMesh _mesh;

	public string GetPartId
	{
		get
		{
			if (_mesh == null)
			{
				return "";
			}
			return _mesh.GetId();
		}
	}

	public string GetDesignUid
	{
		get
		{
			if (_mesh == null)
			{
				return "";
			}
			return _mesh.designUid;
		}
	}

	public int GetPartUserId
	{
		get
		{
			if (_mesh == null)
			{
				return -1;
			}
			return _mesh.ownerID;
		}
	}

	public UISprite clearSprite;
	public GameObject backIconObject;
	public GameObject[] disableForBackButton;
	public GameObject deletePanel;

	/// <summary>
	/// Resets the tile to an empty image with the loading indicator, and hides the clear and back
	/// icons.
	/// </summary>
	public override void Clear()
	{
		_mesh = null;
		clearSprite.gameObject.SetActive(false);
		backIconObject.SetActive(false);
		foreach (var o in disableForBackButton)
		{
			o.SetActive(true);
		}
		uiTexture.gameObject.SetActive(true);
		uiTexture.mainTexture = null;
		loadingIndicator.SetActive(true);
	}

	public override void SetData(ISearchable iSearchable)
	{
		_mesh = iSearchable.GetValue() as DataModelMesh;
        //check if this is the part which is selected for the slot, if so highlight it
		if (HeroEditor.Instance.WearingPartInSelectedSlot(_mesh.uniqueID))
        {   
            HeroEditor.Instance.SelectButtonWithUid(_mesh.uniqueID);
        }
        else //remove highlight if it doesnt equal SelectButtonWithUid
        {
            // Resets the background and drops HeroEditor's selected-button reference to this tile,
            // so a tile not showing the worn part is not left highlighted.
            UISprite background = this.transform.GetChild(0).GetComponent<UISprite>();
            background.color = Color.white;
            background.spriteName = "2pixelborder";
            if (HeroEditor.Instance.selectedPartButton == this.gameObject)
            {
                HeroEditor.Instance.selectedPartButton = null;
            }
        }
        // The overlay appears only in delete mode, never on the clear entry, and only for parts
        // that come from a design.
        deletePanel.SetActive(HeroEditor.Instance._showingDeleteOnPartButtons && GetPartId != "clear" && !string.IsNullOrEmpty(GetDesignUid));

		base.SetData(iSearchable);
	}

    /// <summary>
    /// Sets the selected part. Called from the button in the HeroEditorPanel.
    /// </summary>
    public void SelectPart()
    {
        // Taps are ignored while a response for this mesh is pending; in delete mode the clear
        // entry acts as a back button.
        if (_mesh == null || _mesh.waitingForResponse)
        {
            return;
        }

        if (_mesh.uniqueID == "clear" && HeroEditor.Instance._showingDeleteOnPartButtons)
        {
            HeroEditor.Instance.HideDeleteOnHeroParts();
            return;
        }
        
        HeroEditor.Instance.SelectPartFromHeroEditor(HeroEditor.Instance.selectedSlot, _mesh.uniqueID);
    }

    public void SetPictureUrl(string url)
    {
        _mesh.pictureUrl = url;
        HeroEditor.Instance.CurrentScroller.SetImageForWrapObject(this, _mesh);
    }

	public override IEnumerator SetImage(ISearchable iSearchable)
	{
		// In delete mode the clear entry swaps its clear icon for a back icon and hides
		// disableForBackButton.
		if (_mesh.uniqueID == "clear")
		{
			loadingIndicator.SetActive(false);
			uiTexture.gameObject.SetActive(false);
			clearSprite.gameObject.SetActive(!HeroEditor.Instance._showingDeleteOnPartButtons);
			backIconObject.SetActive(HeroEditor.Instance._showingDeleteOnPartButtons);
			foreach (GameObject o in disableForBackButton)
			{
				o.SetActive(!HeroEditor.Instance._showingDeleteOnPartButtons);
			}
		}
		else
		{
			clearSprite.gameObject.SetActive(false);
			uiTexture.gameObject.SetActive(true);
			// A loaded texture is shown at once, a pending response keeps the spinner, and
			// otherwise a picture URL starts a download with this tile as receiver.
			Texture2D itemImage = _mesh.GetTexture();
			if (itemImage != null)
			{
				itemImage.name = _mesh.uniqueID;
				loadingIndicator.SetActive(false);
				uiTexture.mainTexture = itemImage;
			}
			else if (_mesh.waitingForResponse)
			{
				loadingIndicator.SetActive(true);
			}
            else if (!string.IsNullOrEmpty(_mesh.pictureUrl))
            {
                StartCoroutine(
                    SocialManager.Instance.LoadMeshTextureWWW(_mesh.pictureUrl, _mesh.uniqueID, null, false, null, this));
                loadingIndicator.SetActive(true);
            }

            yield return null;
        }
	}

	public override void ImageReceived(string id, Texture2D tex)
	{
		// Every received texture is saved as <id>.png, but it is shown only while the id still
		// matches this tile's mesh.
		File.WriteAllBytes(string.Concat(MakerAssets.PATH_MESHES, id, ".png"), tex.EncodeToPNG());
		if (id == _mesh.uniqueID)
		{
			uiTexture.mainTexture = tex;
			MasterAudio.PlaySoundAndForget("MeshPopIn", 1, HelperExtension.GetRandomMusicalPitch());
			loadingIndicator.SetActive(false);
		}
	}

	public void DeletePart()
	{
		var lm = SmartLocalization.LanguageManager.Instance;
		// The popup is given this object and the name ConfirmDeleteMesh to call with the answer.
		PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("DialogTitle7"),
											 lm.GetTextValue("DialogContent8"),
											 lm.GetTextValue("ButtonYes"), lm.GetTextValue("ButtonNo"), gameObject,
											 "ConfirmDeleteMesh", PopupType.delete, 10, false);
	}

    private List<MeshType> _clearTypesOnDelete = new List<MeshType>();

	public void ConfirmDeleteMesh(bool confirmed)
	{
		if (confirmed)
		{
			// Parts without a design are not deleted; confirming only leaves delete mode.
			if (string.IsNullOrEmpty(GetDesignUid))
			{
			     HeroEditor.Instance.HideDeleteOnHeroParts();
			     return;
			}
            // The mesh is marked deleted and saved first; its design is then flagged, cleared from
            // last-edited, saved if owned and loaded, and removed from challenges and the
            // competition.
            _mesh.isInHeroDrawer = false;
			_mesh.wasDeleted = true;
			_mesh.SaveMetadata(false);

			if (!string.IsNullOrEmpty(_mesh.designUid))
			{
				DesignInfo design = DesignManager.Instance.GetDesign(_mesh.designUid);
				if (design != null)
				{
					design.isDeleted = true;
					if (ShapeManager.Instance.lastEditedDesignId == design.globalUID)
					{
						ShapeManager.Instance.lastEditedDesignId = "";
					}
					if (DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID) && design.isDataLoaded)
					{
						design.SaveMetadata(true);
					}
					
					ChallengeManager.Instance.RemoveDesignFromAnyChallenges(design.globalUID);
					Competition.Instance.RemoveDesignFromCompetition(design.globalUID);
				}
			}
            if (SocialManager.Instance.m_bIsConnectedToInternet)
            {
                SocialManager.Instance.DeleteMeshAndAssociatedDesign(_mesh.uniqueID, HandleSocialEvents.Instance.gameObject);
            }

            // Face and Chest depend on each other, so when clearing one leaves the part still
            // worn, the other slot is cleared too.
            if (HeroEditor.Instance.WearingPartInSelectedSlot(_mesh.uniqueID))
            {
                HeroEditor.Instance.ClearPart(ReferenceManagerSplash.Instance.editorHero, true, true, _mesh.meshType);
                if (HeroEditor.Instance.WearingPartInSelectedSlot(_mesh.uniqueID))
                {
                    if (_mesh.meshType == MeshType.Face) //face wont remove if it just set to clear so we need to clear chest
                    {
                        HeroEditor.Instance.ClearPart(ReferenceManagerSplash.Instance.editorHero, true, true, MeshType.Chest);
                    }
                    else if (_mesh.meshType == MeshType.Chest) //if face is set we need to remove face if chest gets deleted
                    {
                        HeroEditor.Instance.ClearPart(ReferenceManagerSplash.Instance.editorHero, true, true, MeshType.Face);
                    }
                }
                DesignManager.Instance.GetUserHero().lastChange = System.DateTime.Now.Ticks;
            }

            // The mesh leaves the selected slot's list, and the slot is reselected.
            HeroEditor.Instance.meshesBySlot[HeroEditor.Instance.selectedSlot].Remove(_mesh);
            HeroEditor.Instance.ReselectSelectedSlot();
        }
	}
}
