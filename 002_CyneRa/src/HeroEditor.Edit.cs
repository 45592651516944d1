/*
 * Finishes a hero costume or part edit by saving the mesh and its design, restoring the editor
 * screen and reloading the edited hero. The same code also drives the paint brushes, the slot tab
 * animation and the price controls of the title panel. FinishCompleteNewPart branches on
 * selectedSlot. The base hero path saves the painted texture into CurrentCostumeDesign and strips
 * the painting components. The part path saves the ShapeManager design and leaves the shape
 * editor. The price buttons share state through notForSaleObject, whose active flag stores a price
 * of -1, and _meshMinimumPrice, the lowest value the minus button will step down to.
 */
using DataModel;
using System;
using System.Collections;
using System.Collections.Generic;
using PaintIn3D;
using UnityEngine;

public partial class HeroEditor : MonoBehaviour
{
    /// <summary>
    /// Both branches write the title and price from the title panel, mark the mesh as in the hero
    /// drawer and save it. They then move it to the front of its meshesBySlot list and return the
    /// UI to the part panel. In Edit mode the icons are re-uploaded afterwards, and
    /// PartCreateEditStop always runs last.
    /// </summary>
    public void FinishCompleteNewPart()
    {
        // Puts the saved materials back on every other slot before anything is saved or reloaded.
        // This undoes the transparent look applied while editing.
        SetPartsTransparency(false, selectedSlot);
        // The active game's avatar, when there is one, takes the place of the editor hero for the
        // whole method.
        Hero mainHero = ReferenceManagerSplash.Instance.editorHero;
        if ((GameMaker.Instance.activeGame != null) && (GameMaker.Instance.activeGame.avatar != null))
        {
            mainHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }
        if (selectedSlot == DataModel.MeshType.BaseHero)        // final splat/stain has been applied, save it and update the hero! (also resume animation)
        {
            // The component is fetched before the mesh data is saved, because it is cleared and
            // destroyed further down.
            P3dPaintableTexture paintableTexture = mainHero.baseModelTransform.gameObject.GetComponent<P3dPaintableTexture>();
            StartCoroutine(ResumeAnimation());

            string title = meshTitleInput.value.Trim();
            if (title == string.Empty)
                title = "new costume";

            _currentPartMesh.meshName = title;
            _currentPartMesh.SetLocalisedName(title);
            // The not-for-sale marker stores -1. Otherwise the price input text is parsed, so "25"
            // becomes 25.
            int price = notForSaleObject.activeSelf ? -1 : int.Parse(meshPriceInput.value);
            _currentPartMesh.cost = price;
            _currentPartMesh.isInHeroDrawer = true;

            CurrentCostumeDesign.title = title;
            CurrentCostumeDesign.cost = price;
            CurrentCostumeDesign.meshUid = _currentPartMesh.uniqueID;
            CurrentCostumeDesign.designType = EnuDesignType.HeroCostume;

            HandleSocialEvents.Instance.SaveChanges(CurrentCostumeDesign);
            // designUid is read only after SaveChanges has run on the costume design.
            _currentPartMesh.designUid = CurrentCostumeDesign.globalUID;

            _currentPartMesh.Save(true, true, false, true);
            MeshManager.Instance.AddMeshData(_currentPartMesh);

            // The paint states are cleared and both painting components are removed. The static
            // instance count and first instance are adjusted by hand so the linked list of
            // paintable textures no longer refers to the destroyed one.
            paintableTexture.ClearStates();
            Destroy(paintableTexture);
            P3dLinkedBehaviour<P3dPaintableTexture>.InstanceCount--;
            P3dLinkedBehaviour<P3dPaintableTexture>.FirstInstance = null;
            Destroy(mainHero.baseModelTransform.gameObject.GetComponent<P3dPaintable>());

            // Finds the visible button for the edited mesh, refreshes its thumbnail and moves the
            // mesh to index 0 of its slot list. For example, [A, B, C] with C edited becomes [C,
            // A, B].
            if (_currentEditType == EditType.Edit)
            {
                foreach (Transform thisChild in CurrentScroller.transform)
                {
                    if (thisChild.gameObject.activeSelf)
                    {
                        HeroPartButton thisPartButton = thisChild.GetComponent<HeroPartButton>();
                        if (thisPartButton != null && thisPartButton.GetPartId == _currentPartMesh.uniqueID)
                        {
                            thisChild.GetComponentInChildren<UITexture>().mainTexture = _currentPartMesh.texture;
                            int editedParthIndex = GetPartIndexOfMesh(_currentPartMesh.meshType, thisPartButton.GetPartId);
                            DataModelMesh editedMesh = meshesBySlot[_currentPartMesh.meshType][editedParthIndex];
                            meshesBySlot[_currentPartMesh.meshType].Remove(editedMesh);
                            meshesBySlot[_currentPartMesh.meshType].Insert(0, editedMesh);
                            break;
                        }
                    }
                }
            }
            else
            {
                // A new costume goes to the front of its list and is pushed onto the undo stack
                // together with the uid of the part it replaced.
                meshesBySlot[_currentPartMesh.meshType].Insert(0, _currentPartMesh);

                ShapeManager.Instance.AddToUndo(DataModel.MeshType.BaseHero, _currentPartMesh.uniqueID, _removedPartUid);
            }
            
            meshTitlePanel.SetActive(false);
            RevealSlotTabs(false);
            paintPanel.SetActive(false);

            // Sticker thumbnails are dropped here; EnableBrushes loads them again the next time
            // the sticker panel opens.
            for (int i = 0; i < stickerButtonTextures.Length; i++)
            {
                stickerButtonTextures[i].mainTexture = null;
            }

            partPanel.SetActive(true);
            // The hero is reloaded with the saved costume uid before the part list is filtered and
            // the mesh is baked. This way the bake sees the new texture.
            LoadCostume(mainHero, true, true, DataModel.MeshType.BaseHero, _currentPartMesh.uniqueID);
            FilterCurrentParts();
            RefreshUndoRedoClearButtons();

            BakeHeroMesh(mainHero.baseModelTransform.gameObject);
        }
        else // Finished editing a part, so save the changes
        {
            Debug.Log("Is a part! " + _currentPartMesh.meshName);
            if (_currentPartMesh.meshType == DataModel.MeshType.LeftHand ||
                (_currentPartMesh.meshType == DataModel.MeshType.Sword && selectedSlot == DataModel.MeshType.LeftHand)) // If the saved mesh is a shield that is being editing in the lefthand slot, should be saved as a swordhand/sword for the right hand.
            {
                // Mirrors the shapes and retypes the mesh as Sword before the save, so the stored
                // mesh is the right-hand version.
                FlipDesignForLeftHand();
            }

            // Unlike a costume, a part keeps an empty title when none was typed.
            string title = meshTitleInput.value.Trim();
            if (title == string.Empty)
                title = "";

            _currentPartMesh.meshName = title;
            _currentPartMesh.SetLocalisedName(title);
            int price = notForSaleObject.activeSelf ? -1 : int.Parse(meshPriceInput.value);
            _currentPartMesh.cost = price;
            _currentPartMesh.designUid = ShapeManager.Instance.GetDesign().globalUID;

            Debug.Log("Set design UID to " + _currentPartMesh.designUid);

            _currentPartMesh.isInHeroDrawer = true;
            _currentPartMesh.Save(true, true, false, true);
            MeshManager.Instance.AddMeshData(_currentPartMesh);

            ShapeManager.Instance.GetDesign().title = title;
            ShapeManager.Instance.GetDesign().cost = price;
            ShapeManager.Instance.GetDesign().isShared = true;
            ShapeManager.Instance.GetDesign().meshUid = _currentPartMesh.uniqueID;

            Debug.Log("TYPE WAS " + ShapeManager.Instance.GetDesign().designType);
            // A left-hand design is stored as a right-hand design, matching the flip done above.
            if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.HeroLeftHand)
            {
                ShapeManager.Instance.GetDesign().designType = EnuDesignType.HeroRightHand;
            }
            // The order is: metadata first, then the canvas is prepared, then the design is handed
            // to SaveChanges with the editor's current time.
            ShapeManager.Instance.GetDesign().SaveMetadata();
            ShapeManager.Instance.shapeCanvas.PrepareCanvasToSave();

            HandleSocialEvents.Instance.SaveChanges(ShapeManager.Instance.GetDesign(), false, ShapeManager.Instance.currentTime);

            StartCoroutine(ResumeAnimation());
            // Captured after any flip, so a left-hand edit is listed under Sword here.
            DataModel.MeshType savedType = _currentPartMesh.meshType;
            if (_currentEditType == EditType.Edit)
            {
                foreach (Transform thisChild in CurrentScroller.transform)
                {
                    if (thisChild.gameObject.activeSelf)
                    {
                        HeroPartButton thisPartButton = thisChild.GetComponent<HeroPartButton>();
                        if (thisPartButton != null && thisPartButton.GetPartId == _currentPartMesh.uniqueID)
                        {
                            thisChild.GetComponentInChildren<UITexture>().mainTexture = _currentPartMesh.texture;
                            int editedParthIndex = GetPartIndexOfMesh(savedType, thisPartButton.GetPartId);
                            DataModelMesh editedMesh = meshesBySlot[savedType][editedParthIndex];
                            meshesBySlot[savedType].Remove(editedMesh);
                            meshesBySlot[savedType].Insert(0, editedMesh);
                            break;
                        }
                    }
                }
            }

            else
                meshesBySlot[savedType].Insert(0, _currentPartMesh);

            RevealSlotTabs(false);

            meshTitlePanel.SetActive(false);
            paintPanel.SetActive(false);
            for (int i = 0; i < stickerButtonTextures.Length; i++)
            {
                stickerButtonTextures[i].mainTexture = null;
            }
            partPanel.SetActive(true);
            goToEditHero = true;
            DesignManager.Instance.LeaveEditor(false, false, false,false,null, false, false, true);

            // Reloads the edited slot. If the same mesh uid also sits in the other hand slot
            // (Sword or LeftHand), that slot is reloaded too, so both hands show the saved
            // version.
            LoadPart(mainHero, true, true, heroPartEditingType, _currentPartMesh.uniqueID);
            if (heroPartEditingType == DataModel.MeshType.LeftHand && Instance.GetPartInSlot(MeshType.Sword) != null && Instance.GetPartInSlot(MeshType.Sword).meshUid == _currentPartMesh.uniqueID)
            {
                LoadPart(mainHero, true, true, DataModel.MeshType.Sword, _currentPartMesh.uniqueID);
            }
            if (heroPartEditingType == DataModel.MeshType.Sword && Instance.GetPartInSlot(MeshType.LeftHand) != null && Instance.GetPartInSlot(MeshType.LeftHand).meshUid == _currentPartMesh.uniqueID)
            {
                LoadPart(mainHero, true, true, DataModel.MeshType.LeftHand, _currentPartMesh.uniqueID);
            }
            // Switching slot waits until the scroller is live, because LeaveEditor has only just
            // been called.
            StartCoroutine(SwitchSlotWhenReady());
            RefreshUndoRedoClearButtons();
        }
        if (_currentEditType == EditType.Edit)
        {
            // Icons are re-encoded as JPEG at quality 95. The extra texture is optional and is
            // sent as null when absent.
            StartCoroutine(SocialManager.Instance.EditMeshIcons(_currentPartMesh.uniqueID, _currentPartMesh.texture.EncodeToJPG(95), _currentPartMesh.largeTexture.EncodeToJPG(95), _currentPartMesh.extraTexture != null ? _currentPartMesh.extraTexture.EncodeToJPG(95) : null, null, HandleSocialEvents.Instance.gameObject));
        }
        // Restores the hero's transform, camera and colliders. It returns early when neither
        // sub-edit nor painting is active.
        PartCreateEditStop();
    }

    /// <summary>
    /// Mirrors every ViewShape on the canvas across the X axis. The X position is negated,
    /// isFlipped is toggled, and the Y and Z Euler angles of the snap rotation are negated. For
    /// example, position (2, 1, 0) becomes (-2, 1, 0) and angles (10, 30, 45) become (10, -30,
    /// -45). Running it twice restores the shapes, but meshType stays Sword.
    /// </summary>
    public void FlipDesignForLeftHand()
    {
        _currentPartMesh.meshType = DataModel.MeshType.Sword;
        foreach (GameObject shape in ShapeManager.Instance.shapeCanvas.shapes)
        {
            ViewShape viewShape = shape.GetComponent<ViewShape>();

            if (viewShape)
            {
                DataModelShape shapeData = viewShape.dataModelShape;

                Vector3 pos = shapeData.GetPosition();
                pos.x *= -1;
                shapeData.SetPosition(pos, 0f);

                shapeData.modelBase.isFlipped = !shapeData.modelBase.isFlipped;

                shapeData.SetSnapRotation(Quaternion.Euler(Vector3.Scale(shapeData.GetSnapRotation().eulerAngles, new Vector3(1, -1, -1))));
                viewShape.EvaluateShape(0f);
            }
        }
    }

    /// <summary>
    /// Builds a new, unsaved, shared HeroCostume design for the current user, with a fresh GUID and
    /// every date set to now. The title, cost and mesh uid are filled in later by
    /// FinishCompleteNewPart.
    /// </summary>
    public DesignInfo CreateCostumeDesignInfo()
    {
        DesignInfo costume = new DesignInfo
        {
            designType = EnuDesignType.HeroCostume,

            appVersion = SocialManager.Instance.appVersion,

            modificationDate = DateTime.Now,
            creationDate = DateTime.Now,
            hotScore = DateTime.Now,
            lastChange = DateTime.Now.Ticks,

            authorID = SocialManager.Instance.m_nUserID,
            authorName = SocialManager.Instance.m_sUsername,
            authorPictureUrl = SocialManager.Instance.m_sUserPictureUrl,

            globalUID = SocialManager.Instance.GenerateGUID(),

            neverSaved = true,
            isShared = true,
            title = "",
            cost = 0,
            locked = false
        };

        return costume;
    }

    /// <summary>
    /// Polls once per frame until the scroller is active in the hierarchy, then selects the slot
    /// being edited. It keeps waiting for as long as the scroller stays inactive.
    /// </summary>
    IEnumerator SwitchSlotWhenReady()
    {
        while (!CurrentScroller.gameObject.activeInHierarchy)
        {
            Debug.Log("Waiting for panel to go live");
            yield return null;
        }
        SlotSelected("", heroPartEditingType);
    }

    /// <summary>
    /// Get the index of the mesh in the meshesBySlot dictionary
    /// </summary>
    /// <param name="meshType">The category of the mesh</param>
    /// <param name="meshUid">The unique id of the mesh</param>
    /// <returns>The index of the mesh in it's category in the dictionary, or -1 if it isn't present</returns>
    public int GetPartIndexOfMesh(MeshType meshType, string meshUid)
    {
        if (meshesBySlot[meshType] == null)
        {
            return -1;
        }
        // A linear scan that returns the first match. With [A, B, C] and B's uid it returns 1.
        for (int i = 0; i < meshesBySlot[meshType].Count; i++)
        {
            if (meshesBySlot[meshType][i].uniqueID == meshUid)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Creates a new BaseHero mesh through MeshManager with the given title and an empty third
    /// argument.
    /// </summary>
    DataModelMesh CreateNewCostume(string title)
    {
        return MeshManager.Instance.CreateDataModelMesh(DataModel.MeshType.BaseHero, title, "");
    }

    // ==================== BRUSHES =======================

    /// <summary>
    /// Enable a tool for HeroEditor full body editing
    /// </summary>
    public void EnableBrushes()
    {
        // The brush is chosen by the name of the selected button's GameObject, so at most one of
        // the five brushes is active. A name matching none of them leaves every brush off.
        circleBrush.gameObject.SetActive(_selectedBrush.name == "brushCircle");

        squareBrush.gameObject.SetActive(_selectedBrush.name == "brushSquare");

        sprayBrush.gameObject.SetActive(_selectedBrush.name == "brushSpray");

        stickerBrush.gameObject.SetActive(_selectedBrush.name == "brushSticker");
        eraserBrush.gameObject.SetActive(_selectedBrush.name == "brushEraser");

        paintSubPanel.SetActive(_selectedBrush.name != "brushSticker");
        stickerSubPanel.SetActive(_selectedBrush.name == "brushSticker");
        if (stickerSubPanel.activeSelf)
        {
            // Need to load the stickers and set the Button images and capabilities
            Texture2D[] stickers = Resources.LoadAll<Texture2D>("GameMaker/CrazyCostumes/stickers/");	// array sorting is done based on the names of the objects loaded, which start with a number
            // Loaded stickers are assigned to the buttons in load order, index for index.
            for (int i = 0; i < stickers.Length; i++)
            {
                stickerButtonTextures[i].mainTexture = stickers[i];
            }
        }
        else
        {
            for (int i = 0; i < stickerButtonTextures.Length; i++)
            {
                stickerButtonTextures[i].mainTexture = null;
            }
        }
    }

    /// <summary>
    /// Turn off all tools for changing HeroEditor appearance
    /// </summary>
    public void DisableBrushes()
    {
        circleBrush.gameObject.SetActive(false);
        squareBrush.gameObject.SetActive(false);
        sprayBrush.gameObject.SetActive(false);
        stickerBrush.gameObject.SetActive(false);
        eraserBrush.gameObject.SetActive(false);
    }

    public void BrushSelected(GameObject button)
    {
        _selectedBrush = button;
        EnableBrushes();
    }

    public void BrushSizeChanged()
    {
        // Maps the slider's 0 to 1 range to a radius of 0.5 to 8 for the paint brushes, so 0.5
        // gives 4.25. The sticker brush uses 4 to 12, so the same slider value gives 8.
        float inputValue = Mathf.Lerp(0.5f, 8f, UIProgressBar.current.value);
        circleBrush.Radius = inputValue;
        squareBrush.Radius = inputValue;
        sprayBrush.Radius = inputValue;
        eraserBrush.Radius = inputValue;
        inputValue = Mathf.Lerp(4f, 12f, UIProgressBar.current.value);
        stickerBrush.Radius = inputValue;
    }

    /// <summary>
    /// Only the circle, square and spray brushes take the colour; the sticker and eraser brushes
    /// are untouched.
    /// </summary>
    public void BrushColourChanged(UISprite colourSprite, bool fromColourPicker = false)
    {
        circleBrush.Color = colourSprite.color;
        squareBrush.Color = colourSprite.color;
        sprayBrush.Color = colourSprite.color;

        // A colour coming from the picker changes the brushes but leaves the swatch highlight
        // where it is.
        if (fromColourPicker)
        {
            return;
        }

        Transform sprite = colourSprite.transform.parent;
        // Tapping the swatch that is already selected opens the colour picker. Tapping any other
        // swatch moves the "selected" marker to it.
        if (sprite == _selectedColour)
        {
            // selecting current colour (so show the colour picker instead)
            ShapeManager.Instance.ShowColourPicker();
        }
        else
        {
            if (_selectedColour != null)
            {
                _selectedColour.transform.Find("selected").gameObject.SetActive(false);
            }
            sprite.transform.Find("selected").gameObject.SetActive(true);
            _selectedColour = sprite;
        }
    }

    /// <summary>
    /// Sets the sticker texture and remembers the parent of the tapped texture; the highlight is
    /// not changed here.
    /// </summary>
    public void StickerChanged(UITexture tex)
    {
        stickerBrush.Texture = tex.mainTexture;
        Transform sprite = tex.transform.parent;
        if (sprite != _selectedSticker)
        {
            _selectedSticker = sprite;
        }
    }

    // ==================== BRUSHES =======================


    /// <summary>
    /// Hides the slot tabs on the side of the HeroEditor screen
    /// NOTE: works for the half screen version(for now, maybe not for other orientations)
    /// </summary>
    public void HideSlotTabs()
    {
        // Stops any running tweens and shrinks each unselected tab to zero width over half a
        // second. Every tab, the selected one included, is made unselectable and disabled.
        slotTabsHidden = true;
        for (int i = 0; i < slotTabButtons.Length; i++)
        {
            iTween.Stop(slotTabButtons[i].gameObject);
            if (!slotTabButtons[i].isSelected)
                iTween.ScaleTo(slotTabButtons[i].gameObject, iTween.Hash("x", 0f, "time", .5f, "easetype", "easeOutCubic"));
            slotTabButtons[i].isSelectable = false;
            slotTabButtons[i].isEnabled = false;
        }
        upDownButtonParent.SetActive(false);
    }

    /// <summary>
    /// Reveals the slot tabs on the side of the HeroEditor screen
    /// NOTE: works for the half screen version(for now, maybe not for other orientations)
    /// </summary>
    public void RevealSlotTabs(bool instant)
    {
        // With instant set, scale is written directly; otherwise the tabs bounce back over half a
        // second. Selected tabs keep their current scale.
        slotTabsHidden = false;
        for (int i = 0; i < slotTabButtons.Length; i++)
        {
            if (!slotTabButtons[i].isSelected)
            {
                if (instant)
                    slotTabButtons[i].transform.localScale = Vector3.one;
                else
                    iTween.ScaleTo(slotTabButtons[i].gameObject, iTween.Hash("x", 1f, "time", .5f, "easetype", "easeOutBounce"));
            }
            slotTabButtons[i].isSelectable = true;
            slotTabButtons[i].isEnabled = true;
        }
        upDownButtonParent.SetActive(true);
    }

    //Price stuff

    public void NotForSaleButtonPressed()
    {
        // Hides the price label and shows the marker, which makes FinishCompleteNewPart store a
        // price of -1.
        Debug.Log("MESHPANEL: NotForSaleButtonPressed");

        meshPriceInput.label.gameObject.SetActive(false);
        notForSaleObject.SetActive(true);
    }

    public void PlusPriceButtonPressed()
    {
        Debug.LogFormat("MESHPANEL: PlusPriceButtonPressed - notForSaleObject.activeSelf = {0}, _notForSaleParts.Count {1}", notForSaleObject.activeSelf, _notForSaleParts.Count);
        // While not for sale, parts that block selling open their list panel instead. With no such
        // parts, selling resumes at the minimum price.
        if (notForSaleObject.activeSelf)
        {
            if (_notForSaleParts.Count > 0)
            {
                meshTitlePanel.SetActive(false);
                ShowNotForSalePartsPanel(_notForSaleParts);
            }
            else
            {
                notForSaleObject.SetActive(false);
                meshPriceInput.value = _meshMinimumPrice.ToString();
                meshPriceInput.label.gameObject.SetActive(true);
            }
        }
        else
        {
            // Adds 1 up to a cap of 50, so 49 becomes 50 and 50 stays 50.
            int price = int.Parse(meshPriceInput.value);
            if (price < 50)
            {
                price++;
            }
            meshPriceInput.value = price.ToString();
        }
        if (minimumPriceDetailPanel.activeSelf)
        {
            UpdateMinimumPriceDetailLabel();
        }
    }

    public void MinusPriceButtonPressed()
    {
        Debug.LogFormat("MESHPANEL: MinusPriceButtonPressed - notForSaleObject.activeSelf = {0}, _notForSaleParts.Count {1}", notForSaleObject.activeSelf, _notForSaleParts.Count);
        if (notForSaleObject.activeSelf)
        {
            if (_notForSaleParts.Count > 0)
            {
                meshTitlePanel.SetActive(false);
                ShowNotForSalePartsPanel(_notForSaleParts);
            }
        }
        else
        {
            int price = int.Parse(meshPriceInput.value);
            // At a positive minimum the warning is shown and the price is left unchanged. With a
            // minimum of 10, 11 becomes 10 and 10 raises the warning. Otherwise the price never
            // drops below 0.
            if (_meshMinimumPrice > 0 && price == _meshMinimumPrice)
            {
                ShowMinimumPriceWarning();
                return;
            }
            if (price > 0)
            {
                price--;
            }
            meshPriceInput.value = price.ToString();
        }
        if (minimumPriceDetailPanel.activeSelf)
        {
            UpdateMinimumPriceDetailLabel();
        }
    }

    /// <summary>
    /// Tapping the input while not for sale switches back to selling, starting at the minimum
    /// price.
    /// </summary>
    public void PriceInputSelected()
    {
        Debug.LogFormat("MESHPANEL: PriceInputSelected - notForSaleObject.activeSelf = {0}", notForSaleObject.activeSelf);
        if (notForSaleObject.activeSelf)
        {
            notForSaleObject.SetActive(false);
            meshPriceInput.value = _meshMinimumPrice.ToString();
            meshPriceInput.label.gameObject.SetActive(true);
        }
    }

    public void ShowMinimumPriceWarning()
    {
        Debug.Log("MESHPANEL: ShowMinimumPriceWarning");

        // Both localised texts have their "<arg>" placeholder replaced with the minimum price.
        minimumPriceWarningLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("LabelMinimumPriceWarning").Replace("<arg>", _meshMinimumPrice.ToString());
        minimumPriceDetailedWarningLabel.text = SmartLocalization.LanguageManager.Instance.GetTextValue("LabelMinimumPriceDetailWarning").Replace("<arg>", _meshMinimumPrice.ToString());

        minimumPriceDetailPanel.SetActive(false);
        minimumPriceWarningPanel.SetActive(true);
    }

    public void ShowMinimumPriceDetailPanel()
    {
        Debug.Log("MESHPANEL: ShowMinimumPriceDetailPanel");
        UpdateMinimumPriceDetailLabel();
        minimumPriceDetailPanel.SetActive(true);
    }

    /// <summary>
    /// Builds four parallel columns, one row per displayed part that has a HeroPart, then a totals
    /// row. It then works out what selling at the entered price yields.
    /// </summary>
    private void UpdateMinimumPriceDetailLabel()
    {
        string partListText = "";
        string priceListText = "";
        string costListText = "";
        string profitListText = "";

        int totalPartPrice = 0;
        int totalPartCost = 0;
        int totalPartProfit = 0;
        foreach (GameObject partObject in displayedParts)
        {
            if (partObject == null)
            {
                continue;
            }
            HeroPart heroPart = partObject.GetComponent<HeroPart>();
            if (heroPart == null)
            {
                continue;
            }
            DataModelMesh mesh = MeshManager.Instance.GetMeshData(heroPart.meshUid);

            int price = mesh.cost;
            int cost = mesh.originalCost;
            // A part owned by the current user earns its price minus its original cost. For
            // example, price 30 and original cost 10 give a profit of 20. Another user's part at
            // 15 gives cost 15 and profit 0. Zero is shown as "-".
            if (mesh.ownerID == -1) // It's a base/free part, therefore we want no cost and no profit
            {
                price = 0;
                cost = 0;
            }
            else if (mesh.ownerID != SocialManager.Instance.m_nUserID) // Makers do not pay cost for using another users parts
            {
                cost = price;
            }
            int profit = price - cost;

            partListText += GetSaveSlotName((EnuDesignType)mesh.meshType) + "\n";
            priceListText += (price == 0 ? "-" : price.ToString()) + "\n";
            costListText += (cost == 0 ? "-" : cost.ToString()) + "\n";
            profitListText += (profit == 0 ? "-" : profit.ToString()) + "\n";

            totalPartPrice += price;
            totalPartCost += cost;
            totalPartProfit += profit;
        }

        partListText += "\nParts price";
        priceListText += "\n" + totalPartPrice;
        costListText += "\n" + totalPartCost;
        profitListText += "\n" + totalPartProfit;

        minimumPriceDetailPartsLabel.text = partListText;
        minimumPriceDetailPartsPriceLabel.text = priceListText;
        minimumPriceDetailPartsCostLabel.text = costListText;
        minimumPriceDetailPartsProfitLabel.text = profitListText;

        // With the totals above (price 45, profit 20) and a sell price of 60, sellProfit is 15 and
        // the user gets 35.
        int sellPrice = int.Parse(meshPriceInput.value);
        int sellProfit = sellPrice - totalPartPrice;

        int yourProfit = totalPartProfit + sellProfit;

        minimumPriceDetailPartsSellPriceLabel.text = sellPrice.ToString();
        minimumPriceDetailPartsSellProfitLabel.text = sellProfit.ToString();
        minimumPriceDetailPartsYouGetLabel.text = yourProfit.ToString();
    }

    public void CloseMinimumPricePanel()
    {
        minimumPriceDetailPanel.SetActive(false);
        minimumPriceWarningPanel.SetActive(false);
    }
}
