/*
 * Handles the hero editor's look actions: committing colour picks, keeping the user hero's data
 * model in step with equipped parts, and saving or buying a whole outfit as a HeroLook design.
 * Equipped parts are stored on DesignManager's user hero as DataHeroPartSetup entries keyed by
 * mesh UID, and AddToDataModel calls RemoveFromDataModel first when the slot already shows a part.
 * Saving a look clones the current hero data and creates a HeroLook mesh in _currentPartMesh. It
 * then clones and saves, read-only, the mesh and design of each part except hair colour parts and
 * meshes with owner ID -1. SaveThisLookCoroutine then takes the snapshots, saves the look mesh and
 * caches it in meshesBySlot. LoadHeroFromData rebuilds the editor hero from stored data, asks the
 * server for meshes it lacks and puts "clear" in empty slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DataModel;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class HeroEditor : MonoBehaviour
{
  /// <summary>
  /// Commits the ColorPicker result. Skin colour pushes selectedSkinColour onto ShapeManager's
  /// undo, and Hair or Hairstyle pushes selectedHairColour under Hairstyle. Any other slot, while
  /// not painting, writes the picked colour into the selected preset and rewrites that part's hex
  /// code file.
  /// </summary>
  public void AcceptedColourPicker()
  {
    if (selectedSlot == MeshType.SkinColor)
    {
      ShapeManager.Instance.AddToUndo
        (MeshType.SkinColor, selectedSkinColour);
    }
    else if (selectedSlot == MeshType.Hair || selectedSlot == MeshType.Hairstyle)
    {
      ShapeManager.Instance.AddToUndo
        (MeshType.Hairstyle, selectedHairColour);
    }
    else if (!_painting)
    {
      // An empty slot gives null here, so no preset changes and no file is written.
      HeroPart heroPart = GetPartInSlot(selectedSlot);
      if (heroPart != null)
      {
        // Primary, secondary and the first replacement all get the same colour, so a preset set
        // this way is one flat colour. The preset must have at least one replacement entry.
        int idx = GetIdxOfSelectedPresetButton();
        heroPart.presets[idx].primary = ColorPicker.Instance.activeColor;
        heroPart.presets[idx].secondary = ColorPicker.Instance.activeColor;
        heroPart.presets[idx].replacements[0] = ColorPicker.Instance.activeColor;

        #region HEX FILE WRITER

        // The file name part is the slot's enum name minus its first four characters, in lower
        // case. LeftHand is mapped to "hand" by name instead.
        string partName =
          selectedSlot == MeshType.LeftHand
            ? "hand"
            : selectedSlot.ToString().Substring(4).ToLower();
        string meshName = MeshManager.Instance.GetMeshData(heroPart.meshUid).meshName;
        // The path is PATH_HEX_CODES + part + "_" + mesh name + "_hex_codes", with no extension.
        // For example, the hand slot with a mesh named "glove" gives "hand_glove_hex_codes".
        FileInfo fileInfo = new FileInfo(MakerAssets.PATH_HEX_CODES + partName + "_" + meshName + "_hex_codes");
        string s = String.Empty;

        string colourString = String.Empty;
        // The first line of the file is every part colour as six-digit RGB hex, comma-separated,
        // with no trailing comma. Alpha is dropped by ToHtmlStringRGB.
        for (int i = 0; i < heroPart.colours.Count; i++)
        {
          string hex = ColorUtility.ToHtmlStringRGB(heroPart.colours[i]);
          colourString += hex + (i < heroPart.colours.Count - 1 ? "," : "");
        }

        // Each preset becomes two lines: "primary,secondary", then its replacement colours
        // comma-separated.
        string[] presetStrings = new string[heroPart.presets.Count];
        for (int i = 0; i < heroPart.presets.Count; i++)
        {
          string everythingExceptReplacements =
            ColorUtility.ToHtmlStringRGB(heroPart.presets[i].primary) +
            "," +
            ColorUtility.ToHtmlStringRGB(heroPart.presets[i].secondary);
          string replacementString = String.Empty;
          for (int j = 0; j < heroPart.presets[i].replacements.Length; j++)
          {
            replacementString +=
              ColorUtility.ToHtmlStringRGB(heroPart.presets[i].replacements[j]) +
              (j < heroPart.presets[i].replacements.Length - 1 ? "," : "");
          }
          presetStrings[i] = everythingExceptReplacements + "\n" + replacementString;
        }

        // Example trace: one colour FF0000 and one preset with primary and secondary FF0000 and
        // replacements FF0000 and 00FF00 give "FF0000\nFF0000,FF0000\nFF0000,00FF00\n". Every line
        // ends with a newline.
        s = colourString + "\n";
        for (int i = 0; i < presetStrings.Length; i++)
        {
          s += presetStrings[i] + "\n";
        }

        // Replaces the whole file on each accepted pick, so the file always mirrors the part's
        // current colours and presets.
        File.WriteAllText(fileInfo.FullName, s);

        #endregion
      }
    }
  }

  /// <summary>
  /// Resets the sort buttons: child 0 is forced selected, and every other child that has a
  /// UIButtonSelectable and is selected is deselected.
  /// </summary>
  public void ResetPanel()
  {
    for (int i = 0; i < sortButtonParent.childCount; i++)
    {
      if (i == 0)
      {
        sortButtonParent.GetChild(i)
          .GetComponent<UIButtonSelectable>()
          .ChangeSelection(true);
        continue;
      }
      UIButtonSelectable slotButton =
        sortButtonParent.GetChild(i).GetComponent<UIButtonSelectable>();
      if (slotButton && slotButton.isSelected)
      {
        slotButton.ChangeSelection(false);
      }
    }
  }

  /// <summary>
  /// Picks the active game's avatar Hero when one exists, or else the splash editor hero. It then
  /// halts iTween motion on the spawn transform and resets its rotation.
  /// </summary>
  public void ClearEditorHero()
  {
    Hero editorHero = ReferenceManagerSplash.Instance.editorHero;
    if (GameMaker.Instance.activeGame != null &&
        GameMaker.Instance.activeGame.avatar != null)
    {
      editorHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
    }
    if (editorHero != null)
    {
      //just incase the hero animates his way out of the editor
      iTween.Stop(ReferenceManagerSplash.Instance.heroSpawnTransform.gameObject);
      ReferenceManagerSplash.Instance.heroSpawnTransform.transform.rotation =
        Quaternion.identity;
    }
  }

  /// <summary>
  /// Records a part as worn in the user hero's data. It does nothing in image maker mode or without
  /// a user hero, and it creates heroData on first use.
  /// </summary>
  public void AddToDataModel(MeshType meshType, string partUid)
  {
    if (SocialManager.Instance.isImageMaker)
    {
      return;
    }
    DesignInfo userHero = DesignManager.Instance.GetUserHero();
    if (userHero == null)
    {
      return;
    }
    if (userHero.heroData == null)
    {
      userHero.heroData = new DataModelHero();
    }

    //first remove the informtion to the corresponding mesh type for this part - if it exists in the current setup of parts
    int slotIndex = (int)meshType - 100;
    // displayedParts is indexed by enum value minus 100; for example, a type with value 103 uses
    // index 3. Old entries for the slot are removed only when that slot currently shows a part.
    if (displayedParts[slotIndex] != null)
    {
      RemoveFromDataModel(meshType);
    }
    DataHeroPartSetup partSetup = new DataHeroPartSetup();
    partSetup.meshUID = partUid;
    // When the mesh is unknown, the error is only logged and the entry is still added, holding
    // just the mesh UID without an owner ID.
    DataModelMesh meshData = MeshManager.Instance.GetMeshData(partUid);
    if (meshData != null)
    {
      partSetup.meshUserId = meshData.ownerID;
    }
    else
    {
      UnityEngine.Debug.LogError("don't have a mesh for this part " + partUid);
    }

    // Back parts carry a Back mount override, so the removal and loading code treat them as the
    // Back slot whatever their mesh's own type is.
    if (meshType == MeshType.Back)
    {
      partSetup.mountPointOverride = MeshType.Back;
    }
    if (userHero.heroData.parts == null)
    {
      userHero.heroData.parts = new List<DataHeroPartSetup>();
    }
    // New entries are appended, so the list order is the order in which parts were added.
    userHero.heroData.parts.Add(partSetup);
  }

  /// <summary>
  /// Drops every entry for a slot. An entry matches if its mesh's type equals meshType or if its
  /// mount override does. Entries whose mesh is unknown can only match by override.
  /// </summary>
  public void RemoveFromDataModel(MeshType meshType)
  {
    if (SocialManager.Instance.isImageMaker)
    {
      return;
    }
    DesignInfo userHero = DesignManager.Instance.GetUserHero();
    if (userHero == null
        || userHero.heroData == null
        || userHero.heroData.parts == null)
    {
      return;
    }

    // Matches are collected first and removed afterwards, because removing from a List inside its
    // own foreach throws InvalidOperationException.
    var removeQueue = new List<DataHeroPartSetup>();
    foreach (DataHeroPartSetup dataHeroPartSetup in userHero.heroData.parts)
    {
      DataModelMesh meshData = MeshManager.Instance.GetMeshData(dataHeroPartSetup.meshUID);
      if ((meshData != null && meshData.meshType == meshType) ||
          dataHeroPartSetup.mountPointOverride == meshType)
      {
        removeQueue.Add(dataHeroPartSetup);
      }
    }

    foreach (DataHeroPartSetup partSetup in removeQueue)
    {
      userHero.heroData.parts.Remove(partSetup);
    }
  }

  /// <summary>
  /// Copies a part's current colour replacements into the data model. It finds each stored entry
  /// whose mesh type equals this part's mesh type, not its UID, so every entry of that type gets
  /// the same replacements.
  /// </summary>
  public void UpdateColoursOnDataModelPart(HeroPart heroPart)
  {
    if (SocialManager.Instance.isImageMaker)
    {
      return;
    }
    DesignInfo userHero = DesignManager.Instance.GetUserHero();
    if (userHero == null
        || userHero.heroData == null || heroPart == null)
    {
      return;
    }
    DataModelMesh meshData = MeshManager.Instance.GetMeshData(heroPart.meshUid);
    if (meshData == null)
    {
      return;
    }
    if (userHero.heroData.parts != null)
    {
      foreach (DataHeroPartSetup dataHeroPartSetup in userHero.heroData.parts)
      {
        if (dataHeroPartSetup != null)
        {
          DataModelMesh partMeshData = MeshManager.Instance.GetMeshData(dataHeroPartSetup.meshUID);
          if (partMeshData != null && partMeshData.meshType == meshData.meshType)
          {
            // The list is cleared rather than appended to, so the stored replacements always equal
            // GetColorReplacements exactly.
            if (dataHeroPartSetup.colorReplacements != null)
            {
              dataHeroPartSetup.colorReplacements.Clear();
            }
            else
            {
              dataHeroPartSetup.colorReplacements = new List<DataColorReplacement>();
            }
            foreach (KeyValuePair<Color, Color> colourReplacements in heroPart
              .GetColorReplacements())
            {
              DataColorReplacement rep = new DataColorReplacement();
              // Colours go through Color32 before serialising, so each channel is stored as a
              // 0–255 byte.
              rep.colorToReplace = DataModelShape.Color32ToSerializableColor((Color32)colourReplacements.Key);
              rep.targetColor = DataModelShape.Color32ToSerializableColor((Color32)colourReplacements.Value);
              dataHeroPartSetup.colorReplacements.Add(rep);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Leaves the editor. During a tutorial in part sub-edit it only advances the tutorial and stays;
  /// otherwise it ends the tutorial. It then settles any active challenge and calls
  /// OnBackButtonClicked.
  /// </summary>
  public void FinishButtonPressed()
  {
    if (PopupTutorials.Instance.PopupTutorialActive)
    {
      //if in part subedit, just go to next step in tutorial
      if (inPartSubedit)
      {
        PopupTutorials.Instance.NextPressed(false);
        return;
      }
      PopupTutorials.Instance.EndCurrentTutorial();
    }

    HideDeleteOnHeroParts();


    // Challenge handling is skipped when editing a temporary hero.
    if (!LoginManager.Instance.EditingTempHero)
    {
      if (ChallengeManager.Instance.activeChallenge != null)
      {
        // A challenge not yet "complete" is rewarded through the server when online, and is only
        // completed locally when offline.
        if (ChallengeManager.Instance.activeChallenge.Status != "complete")
        {
          if (SocialManager.Instance.m_bIsConnectedToInternet)
          {
            ChallengeManager.Instance.GrantActiveReward(false);
          }
          else
          {
            ChallengeManager.Instance.CompleteActiveChallenge();
          }
        }

        if (ChallengeManager.Instance.activeChallenge.newlyCompleted)
        {
          ChallengeManager.Instance.CenterOnChallengeObject(ChallengeManager.Instance
            .activeChallenge.id);
        }

        // The active challenge is cleared after every finish, so the next editor session starts
        // without one.
        ChallengeManager.Instance.activeChallenge = null;
      }
    }

    if (LoginManager.Instance.EditingTempHero)
    {
      finishedHero = true;
    }

    LoginManager.Instance.OnBackButtonClicked();
  }

  /// <summary>
  /// Prices the current outfit and opens the save panel. Each displayed part's name is used as its
  /// mesh UID, and "clear" or empty names are skipped.
  /// </summary>
  public void SaveThisLookPressed()
  {
    HeroLookPriceInfo heroLookPriceInfo = new HeroLookPriceInfo();
    heroLookPriceInfo.partsInfo = new List<DataModelMesh>();
    foreach (var part in displayedParts)
    {
      if (part != null && part.name != "clear" && !String.IsNullOrEmpty(part.name))
      {
        DataModelMesh meshData = MeshManager.Instance.GetMeshData(part.name);
        if (meshData != null)
        {
          // Only positive costs on meshes whose owner is not -1 are added, and cost -1 marks the
          // look as holding a not-for-sale part. Example: owned parts costing 10 and 25 plus one
          // costing -1 give totalPrice 35 and hasNotForSalePart true. Every found mesh is listed
          // in partsInfo regardless of cost.
          if (meshData.cost > 0 && meshData.ownerID != -1)
          {
            heroLookPriceInfo.totalPrice += meshData.cost;
          }
          else if (meshData.cost == -1)
          {
            heroLookPriceInfo.hasNotForSalePart = true;
          }
          heroLookPriceInfo.partsInfo.Add(meshData);
        }
      }
    }

    HeroLookSavePanelUI.InitUI(heroLookPriceInfo);
  }

  /// <summary>
  /// Saves the look with the title, sale type and price from the save panel. Any sale type other
  /// than ForSale stores price -1. It needs ShapeManager's design and its heroData to be set.
  /// </summary>
  public void OnHeroLookSaveNextBtnClickListener(string titleName, SellType sellType, int sellPrice)
  {
    int thePrice = sellType == SellType.ForSale ? sellPrice : -1;
    
    DesignInfo heroDesign = ShapeManager.Instance.GetDesign();
    // Logs the incoming design. The null checks here guard only the log string.
    UnityEngine.Debug.Log(" Hero design in " +
                          (heroDesign == null
                            ? "NULL"
                            : heroDesign.globalUID + ", " + heroDesign.title +
                              ", " + heroDesign.designType + ", " +
                              (heroDesign.heroData == null ? "NULL" : heroDesign.heroData.parts.Count.ToString())));

    //make a new design
    DesignInfo cantoDesign = new DesignInfo();
    // The look gets a fresh GUID and a cloned copy of the hero data, so the part UIDs rewritten
    // below change the look, not the hero.
    cantoDesign.globalUID = SocialManager.Instance.GenerateGUID();
    cantoDesign.heroData = heroDesign.heroData.Clone();
    cantoDesign.designType = EnuDesignType.HeroLook;
    cantoDesign.title = titleName;
    cantoDesign.cost = thePrice;
    cantoDesign.authorID = SocialManager.Instance.m_nUserID;
    cantoDesign.authorName = SocialManager.Instance.m_sUsername;
    cantoDesign.creationDate = DateTime.Now;
    cantoDesign.modificationDate = DateTime.Now;



    //make a mesh for the new hero design
    _currentPartMesh =
      MeshManager.Instance.CreateDataModelMesh(MeshType.HeroLook, "", cantoDesign.globalUID);
    // Both the plain and localised names are set to the chosen title.
    _currentPartMesh.meshName = titleName;
    _currentPartMesh.SetLocalisedName(titleName);
    _currentPartMesh.cost = thePrice;
    _currentPartMesh.designUid = cantoDesign.globalUID;
    _currentPartMesh.ownerID = SocialManager.Instance.m_nUserID;
    _currentPartMesh.ownerName = SocialManager.Instance.m_sUsername;
    _currentPartMesh.modificationDate = DateTime.Now;
    UnityEngine.Debug.Log("Set design UID to " + cantoDesign.globalUID);

    _currentPartMesh.isInHeroDrawer = true;
    // Together with designUid above, this links the look design and its mesh to each other.
    cantoDesign.meshUid = _currentPartMesh.uniqueID;

    // Each setup is read from heroDesign and its cloned mesh UID is written into cantoDesign at
    // the same index i.
    for (int i = 0; i < cantoDesign.heroData.parts.Count; i++)
    {
      DataHeroPartSetup partSetup = heroDesign.heroData.parts[i];
      DataModelMesh partMesh = MeshManager.Instance.GetMeshData(partSetup.meshUID);
      if (partMesh == null)
      {
        UnityEngine.Debug.Log("Mesh was null for hero part " + partSetup.meshUID + " index " + i);
        continue;
      }
      // Hair colour parts and meshes with owner ID -1 are not cloned and keep their original mesh
      // UID in the look.
      if (partMesh.meshType == MeshType.HairColor ||
          partMesh.ownerID == -1)
      {
        continue;
      }
      // The clone gets a new GUID, points back to its source through parentUID, and derives its
      // image URLs from the new ID. For example, ID "abc" gives "img/mesh/thumbnail/abc.jpg" and
      // "img/mesh/abc_lrg.jpg". Paint colour meshes also get "img/mesh/extra/abc.png".
      DataModelMesh clonedMesh = partMesh.Clone();
      clonedMesh.uniqueID = SocialManager.Instance.GenerateGUID();
      clonedMesh.parentUID = partMesh.uniqueID;
      clonedMesh.cost = partMesh.cost;
      clonedMesh.originalCost = partMesh.cost;
      clonedMesh.pictureUrl = "img/mesh/thumbnail/" + clonedMesh.uniqueID + ".jpg";
      clonedMesh.largePictureUrl = "img/mesh/" + clonedMesh.uniqueID + "_lrg.jpg";
      if (partMesh.meshType == MeshType.PaintColour)
      {
        clonedMesh.extraTextureUrl = "img/mesh/extra/" + clonedMesh.uniqueID + ".png";
      }
      // Each texture present on the source (normal, large, extra) is set on the clone. Absent ones
      // are left unset.
      if (partMesh.GetTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetTexture(), true, false, true);
      }
      if (partMesh.GetLargeTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetLargeTexture(), false, false, true);
      }
      if (partMesh.GetExtraTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetExtraTexture(), false, true, true);
      }
      
      
      clonedMesh.readOnly = true;

      cantoDesign.heroData.parts[i].meshUID = clonedMesh.uniqueID;

      DesignInfo designPartFromMesh = null;
      // The part's design comes from the DesignDisplay under its mount transform. The mount
      // override is used when its enum value is 100 or more; otherwise the mesh's own type is
      // used.
      Transform xform = GetPartParentTransform(((int)partSetup.mountPointOverride >= 100
        ? partSetup.mountPointOverride
        : partMesh.meshType));
      DesignDisplay designDisplay = xform.GetComponentInChildren<DesignDisplay>();
      if (designDisplay == null)
      {
        UnityEngine.Debug.LogFormat("null designDisplay when saving a look with part mesh_uid {0}",
          partSetup.meshUID);
        // Returning here skips cantoDesign.Save and the coroutine. Clones saved in earlier
        // iterations stay saved, but no look is stored.
        return;
      }
      // In this method a missing displayed design is only logged. The lookup by mesh UID below
      // then supplies the design.
      if (designDisplay == null || designDisplay.displayedDesign == null)
      {
        UnityEngine.Debug.LogFormat("missing designDisplay.design with mesh_uid {0} when saving a look...",
          partSetup.meshUID);
      }
      designPartFromMesh = designDisplay.displayedDesign;
      if (designPartFromMesh == null)
      {
        designPartFromMesh = DesignManager.Instance.GetDesignWithMeshUid(partSetup.meshUID);
        if (designPartFromMesh == null)
        {
          UnityEngine.Debug.LogErrorFormat("design is null for mesh part {0}",
            partMesh.uniqueID);
          return;
        }
      }
      // The cloned design records its source's title, author and language as parent data and keeps
      // the source's price. It is marked read-only like the cloned mesh.
      DesignInfo clonedDesign = designPartFromMesh.Clone();
      clonedDesign.parentUID = designPartFromMesh.parentUID;
      clonedDesign.parentTitle = designPartFromMesh.title;
      clonedDesign.parentAuthorID = designPartFromMesh.authorID;
      clonedDesign.parentAuthorName = designPartFromMesh.authorName;
      clonedDesign.parentLanguageCode = designPartFromMesh.languageCode;
      clonedDesign.cost = designPartFromMesh.cost;
      clonedDesign.readOnly = true;

      // Cross-links the cloned mesh and design before both are saved, so each saved record points
      // to the other.
      clonedMesh.designUid = clonedDesign.globalUID;
      clonedDesign.meshUid = clonedMesh.uniqueID;

      clonedMesh.Save(true, true, false, true);
      clonedDesign.Save(false, true);

      HandleSocialEvents.Instance.SaveChanges(clonedDesign, false, 0.0f);
    }

    // The look design is saved before the coroutine takes its snapshots and finishes the mesh.
    cantoDesign.Save(false, true);

    StartCoroutine(SaveThisLookCoroutine(cantoDesign));
  }

  /// <summary>
  /// Saves the look using the title and price typed into the mesh title panel. It follows the same
  /// cloning steps as OnHeroLookSaveNextBtnClickListener, with extra bookkeeping at the end.
  /// </summary>
  public void SaveThisLookComplete()
  {
    meshTitlePanel.SetActive(false);

    string title = meshTitleInput.value.Trim();
    if (title == string.Empty)
    {
      title = "";
    }

    // A hidden not-for-sale marker means the price field is parsed; CompleteNewPart has made
    // sure that it holds a number.
    int price = notForSaleObject.activeSelf ? -1 : int.Parse(meshPriceInput.value);

    //here, we make a copy of the hero design
    //add all the part uids to the hero design
    //save all the actual parts with the price of the new hero look
    DesignInfo heroDesign = ShapeManager.Instance.GetDesign();
    // Logs the incoming design. The null checks cover only the log, and heroDesign.heroData is
    // used directly below.
    UnityEngine.Debug.Log(" Hero design in " +
                          (heroDesign == null
                            ? "NULL"
                            : heroDesign.globalUID + ", " + heroDesign.title +
                              ", " + heroDesign.designType + ", " +
                              (heroDesign.heroData == null ? "NULL" : heroDesign.heroData.parts.Count.ToString())));

    //make a new design
    DesignInfo cantoDesign = new DesignInfo();
    cantoDesign.globalUID = SocialManager.Instance.GenerateGUID();
    cantoDesign.heroData = heroDesign.heroData.Clone();
    cantoDesign.designType = EnuDesignType.HeroLook;
    cantoDesign.title = title;
    cantoDesign.cost = price;
    cantoDesign.authorID = SocialManager.Instance.m_nUserID;
    cantoDesign.authorName = SocialManager.Instance.m_sUsername;
    cantoDesign.creationDate = DateTime.Now;
    cantoDesign.modificationDate = DateTime.Now;



    //make a mesh for the new hero design
    _currentPartMesh =
      MeshManager.Instance.CreateDataModelMesh(MeshType.HeroLook, "", cantoDesign.globalUID);
    _currentPartMesh.meshName = title;
    _currentPartMesh.SetLocalisedName(title);
    _currentPartMesh.cost = price;
    _currentPartMesh.designUid = cantoDesign.globalUID;
    _currentPartMesh.ownerID = SocialManager.Instance.m_nUserID;
    _currentPartMesh.ownerName = SocialManager.Instance.m_sUsername;
    _currentPartMesh.modificationDate = DateTime.Now;
    UnityEngine.Debug.Log("Set design UID to " + cantoDesign.globalUID);

    _currentPartMesh.isInHeroDrawer = true;
    cantoDesign.meshUid = _currentPartMesh.uniqueID;

    for (int i = 0; i < cantoDesign.heroData.parts.Count; i++)
    {
      DataHeroPartSetup partSetup = heroDesign.heroData.parts[i];
      DataModelMesh partMesh = MeshManager.Instance.GetMeshData(partSetup.meshUID);
      // Unknown meshes, hair colour parts and meshes with owner ID -1 are skipped and keep their
      // original UID in the look.
      if (partMesh == null
          || partMesh.meshType == MeshType.HairColor
          || partMesh.ownerID == -1)
      {
        continue;
      }
      DataModelMesh clonedMesh = partMesh.Clone();
      clonedMesh.uniqueID = SocialManager.Instance.GenerateGUID();
      clonedMesh.parentUID = partMesh.uniqueID;
      clonedMesh.cost = partMesh.cost;
      clonedMesh.originalCost = partMesh.cost;
      clonedMesh.pictureUrl = "img/mesh/thumbnail/" + clonedMesh.uniqueID + ".jpg";
      clonedMesh.largePictureUrl = "img/mesh/" + clonedMesh.uniqueID + "_lrg.jpg";
      if (partMesh.meshType == MeshType.PaintColour)
      {
        clonedMesh.extraTextureUrl = "img/mesh/extra/" + clonedMesh.uniqueID + ".png";
      }
      if (partMesh.GetTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetTexture(), true, false, true);
      }
      if (partMesh.GetLargeTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetLargeTexture(), false, false, true);
      }
      if (partMesh.GetExtraTexture() != null)
      {
        clonedMesh.SetTexture(partMesh.GetExtraTexture(), false, true, true);
      }
      
      
      clonedMesh.readOnly = true;

      cantoDesign.heroData.parts[i].meshUID = clonedMesh.uniqueID;

      DesignInfo designPartFromMesh = null;
      Transform xform = GetPartParentTransform(((int)partSetup.mountPointOverride >= 100
        ? partSetup.mountPointOverride
        : partMesh.meshType));
      DesignDisplay designDisplay = xform.GetComponentInChildren<DesignDisplay>();
      if (designDisplay == null)
      {
        UnityEngine.Debug.LogFormat("null designDisplay when saving a look with part mesh_uid {0}",
          partSetup.meshUID);
        return;
      }
      // Unlike OnHeroLookSaveNextBtnClickListener, a missing displayed design here ends the whole
      // save, so the fallback lookup below is reached only when displayedDesign is set.
      if (designDisplay == null || designDisplay.displayedDesign == null)
      {
        UnityEngine.Debug.LogFormat("missing designDisplay.design with mesh_uid {0} when saving a look...",
          partSetup.meshUID);
        return;
      }
      designPartFromMesh = designDisplay.displayedDesign;
      if (designPartFromMesh == null)
      {
        designPartFromMesh = DesignManager.Instance.GetDesignWithMeshUid(partSetup.meshUID);
        if (designPartFromMesh == null)
        {
          UnityEngine.Debug.LogErrorFormat("design is null for mesh part {0}",
            partMesh.uniqueID);
          return;
        }
      }
      DesignInfo clonedDesign = designPartFromMesh.Clone();
      clonedDesign.parentUID = designPartFromMesh.parentUID;
      clonedDesign.parentTitle = designPartFromMesh.title;
      clonedDesign.parentAuthorID = designPartFromMesh.authorID;
      clonedDesign.parentAuthorName = designPartFromMesh.authorName;
      clonedDesign.parentLanguageCode = designPartFromMesh.languageCode;
      clonedDesign.cost = designPartFromMesh.cost;
      clonedDesign.readOnly = true;

      clonedMesh.designUid = clonedDesign.globalUID;
      clonedDesign.meshUid = clonedMesh.uniqueID;

      clonedMesh.Save(true, true, false, true);
      clonedDesign.Save(false, true);

      HandleSocialEvents.Instance.SaveChanges(clonedDesign, false, 0.0f);
    }

    // The SaveLook objective is credited with the number of part entries in the look, skipped
    // parts included.
    TODOList.Instance.DidTask(TODOList.Objective.SaveLook, cantoDesign.heroData.parts.Count);

    cantoDesign.Save(false, true);


    // The look design is pushed through SaveChanges here and again in the coroutine after its
    // snapshots.
    HandleSocialEvents.Instance.SaveChanges(cantoDesign, false, 0.0f);

    StartCoroutine(SaveThisLookCoroutine(cantoDesign));
  }


  /// <summary>
  /// Finishes a look save. Each snapshot runs to completion before the next step: first the
  /// snapshot for _currentPartMesh, then the one for the look design itself. After that come
  /// SaveImages, the mesh save and caching.
  /// </summary>
  private IEnumerator SaveThisLookCoroutine(DesignInfo lookDesign)
  {
    yield return
      StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(lookDesign, false, false, false, false, false, null, false, _currentPartMesh));
    yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(lookDesign, false, false, false, false, false, null, false, null, lookDesign));
    lookDesign.SaveImages("");
    _currentPartMesh.Save(true, true, false, true);
    #region MESHMANAGER


    //add new mesh to local cache
    if (meshesBySlot[MeshType.HeroLook] != null)
    {
      // Inserting at index 0 puts the new look first in the HeroLook list.
      meshesBySlot[MeshType.HeroLook].Insert(0, _currentPartMesh);
    }

    MeshManager.Instance.AddMeshData(_currentPartMesh);

    #endregion

    // The editor then treats HeroLook as the type being edited.
    heroPartEditingType = MeshType.HeroLook;


    HandleSocialEvents.Instance.SaveChanges(lookDesign, false, 0.0f);


    // Restores the shapes camera viewport's bottom-right corner to the editor layout and calls the
    // orbit with a zero vector.
    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport>().bottomRight =
      ReferenceManagerSplash.Instance.editorBottomRight;
    ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>()
      .DoOrbit(Vector2.zero);
    // savingLook is cleared only after every save step, then SwitchSlotWhenReady runs as its own
    // coroutine.
    savingLook = false;
    StartCoroutine(SwitchSlotWhenReady());
  }

  /// <summary>
  /// Cancels the title panel and clears savingLook. On the paint slot it brings back the paint
  /// tools and painting mode.
  /// </summary>
  public void BackFromMeshTitlePanel()
  {
    meshTitlePanel.SetActive(false);
    savingLook = false;
    if (selectedSlot == MeshType.PaintColour)
    {
      paintComponentParent.SetActive(true);
      EnableBrushes();
      _painting = true;
    }
  }

  /// <summary>
  /// Fills the not-for-sale panel with one PartInfoRow per mesh, then resets the scroll view and
  /// repositions the grid.
  /// </summary>
  private void ShowNotForSalePartsPanel(List<DataModelMesh> notForSaleParts)
  {
    partNotForSalePanel.SetActive(true);
    foreach (var notForSalePart in notForSaleParts)
    {
      GameObject newInfo = NGUITools.AddChild(partNotForSaleGrid.gameObject, partNotForSaleInfoPrefab);
      newInfo.GetComponent<PartInfoRow>().SetData(notForSalePart);
    }
    partNotForSaleScrollView.ResetPosition();
    partNotForSaleGrid.Reposition();
  }

  public void NotForPartsPanelCancelPressed()
  {
    // Rows are destroyed from last to first so the panel starts empty next time. The title panel
    // is shown again.
    for (int i = partNotForSaleGrid.GetChildList().Count - 1; i >= 0; i--)
    {
      Destroy(partNotForSaleGrid.GetChild(i).gameObject);
    }
    partNotForSalePanel.SetActive(false);
    meshTitlePanel.SetActive(true);
    

  }

  public void NotForPartsPanelNextPressed()
  {
    // Each row saves its mesh before it is destroyed. The outfit is then priced again, so the
    // updated meshes are counted.
    for (int i = partNotForSaleGrid.GetChildList().Count - 1; i >= 0; i-- )
    {
      partNotForSaleGrid.GetChild(i).GetComponent<PartInfoRow>().SaveMesh();
      Destroy(partNotForSaleGrid.GetChild(i).gameObject);
    }
    partNotForSalePanel.SetActive(false);
    // The typed title is kept across SaveThisLookPressed and put back afterwards, so reopening the
    // save panel keeps it.
    string title = meshTitleInput.value;
    SaveThisLookPressed();
    meshTitleInput.value = title;
    
  }

  /// <summary>
  /// Buys a look and returns the UID of the local copy. It adds a placeholder design and mesh
  /// marked waitingForResponse right away, then asks the server to purchase the look into that UID.
  /// The title is the source title plus " copy", and the thumbnail comes from DesignManager's
  /// selected design.
  /// </summary>
  public string PurchaseHeroLook(string lookDesignUid)
  {
    //create new previewable design uid
    DesignInfo newPreviewableDesign = new DesignInfo();
    newPreviewableDesign.globalUID = SocialManager.Instance.GenerateGUID();
    newPreviewableDesign.designType = EnuDesignType.HeroLook;
    newPreviewableDesign.authorID = SocialManager.Instance.m_nUserID;
    newPreviewableDesign.authorName = SocialManager.Instance.m_sUsername;
    newPreviewableDesign.title = DesignManager.Instance.GetDesign(lookDesignUid).title + " copy";
    newPreviewableDesign.snapshotThumbnail =
      DesignManager.Instance.selectedDesign.snapshotThumbnail;
    newPreviewableDesign.waitingForResponse = true;
    newPreviewableDesign.creationDate = DateTime.UtcNow;
    newPreviewableDesign.hotScore = DateTime.UtcNow;


    //make mesh for that uid
    DataModelMesh newMesh = new DataModelMesh();
    newMesh.uniqueID = SocialManager.Instance.GenerateGUID();
    newMesh.meshType = MeshType.HeroLook;
    newMesh.ownerID = SocialManager.Instance.m_nUserID;
    newMesh.designUid = newPreviewableDesign.globalUID;
    newPreviewableDesign.meshUid = newMesh.uniqueID;

    DesignManager.Instance.AddNewOwnedDesign(newPreviewableDesign);
    DataModelMesh meshData = MeshManager.Instance.GetMeshData(
      DesignManager.Instance.selectedDesign.meshUid);
    if (meshData != null)
    {
      // The placeholder mesh uses the selected design's mesh texture when that mesh is known.
      newMesh.texture = meshData.texture;
    }
    newMesh.waitingForResponse = true;
    MeshManager.Instance.Meshes.Add(newMesh.uniqueID, newMesh);

    //Add to the slot, and re-select?
    if (meshesBySlot[newMesh.meshType] != null)
    {
      // The placeholder goes first in the HeroLook list, and the slot is reselected only if
      // HeroLook is open and its scroller is active.
      meshesBySlot[newMesh.meshType].Insert(0, newMesh);
      if (selectedSlot == MeshType.HeroLook && CurrentScroller.gameObject.activeInHierarchy)
      {
        ReselectSelectedSlot();
      }
    }

    SocialManager.Instance
      .PurchaseDesign(lookDesignUid, newPreviewableDesign.globalUID, false, HandleSocialEvents.Instance.gameObject, newMesh.uniqueID);


    HomeMenu.Instance.newDesignsBadge.SetActive(true);

    return newPreviewableDesign.globalUID;
  }

  /// <summary>
  /// Stores the design UID to put on and hides the "wear it now" loading indicator.
  /// </summary>
  public void SetDesignUidToWear(string designUid)
  {
    Debug.LogFormat("setting uid to wear to {0}", designUid);
    _designUidToWear = designUid;
    DesignManager.Instance.wearItNowLoadingIndicator.SetActive(false);
  }

  /// <summary>
  /// Rebuilds the editor hero from saved data. Known parts are worn, and unknown ones are queued
  /// for a batch server fetch. Every slot left empty, except HeroLook and SkinColor, gets "clear".
  /// Depending on the flags, it also copies the data into the user hero and stores it.
  /// </summary>
  public void LoadHeroFromData(DataModelHero dataModelHero, bool storeHeroData = true,
    bool setEditorHeroData = true, bool loadingLook = false, bool saveToDataModel = true)
  {
    Hero editorHero = ReferenceManagerSplash.Instance.editorHero;
    if (GameMaker.Instance.activeGame != null &&
        GameMaker.Instance.activeGame.avatar != null)
    {
      editorHero = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
    }

    // Clears loading state from any earlier load before this one starts.
    loadingParts.Clear();
    ForgetPendingParts(editorHero);

    // Missing skin colour defaults to white, and missing hair colour defaults to the fixed colour
    // below.
    editorHero.skinColour = dataModelHero.skinColor == null
      ? Color.white
      : (Color)DataModelShape.SerializableColorToColor32(dataModelHero.skinColor);
    editorHero.hairColour = dataModelHero.hairColor == null
      ? new Color(0.60784316f, 0.37254903f, 0.05490196f)
      : (Color)DataModelShape.SerializableColorToColor32(dataModelHero.hairColor);
    UpdateSelectedSkinButton(editorHero.skinColour);

    // One flag per slot, at enum value minus 100; 1 means a part was worn from the data.
    int[] selectedIndexes = new int[17];
    if (dataModelHero.parts != null)
    {
      DataHeroPartSetup[] partSetups = dataModelHero.parts.ToArray();
      List<string> missingPartUids = new List<string>();
      List<MeshType> loadedPartTypes = new List<MeshType>();
      foreach (DataHeroPartSetup partSetup in partSetups)
      {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(partSetup.meshUID);
        if (mesh != null)
        {
          MeshType meshType = mesh.meshType;
          // A mount override of 100 or more replaces the mesh's own type, as with Back parts.
          if ((int)partSetup.mountPointOverride >= 100)
          {
            meshType = partSetup.mountPointOverride;
          }
          if (meshType == MeshType.HeroLook)
          {
            continue;
          }
          // Only the first setup for each slot is worn, and later setups of the same type are
          // ignored.
          if (!loadedPartTypes.Contains(meshType))
          {
            loadedPartTypes.Add(meshType);
						UnityEngine.Debug.Log ("SELECTEDSLOT: (from data) " + meshType);
            SelectPart(meshType, mesh.uniqueID, partSetup, true, editorHero, loadingLook,
              true, saveToDataModel);
            selectedIndexes[(int)meshType - 100] = 1;
          }
        }
        else
        {
          UnityEngine.Debug.Log("Selected part " + partSetup.meshUID + " NOT FOUND IN MeshManager");
          missingPartUids.Add(partSetup.meshUID);
          // Each missing UID is queued once with its hero and mount override, so the part can be
          // mounted when its mesh info arrives.
          if (!_fetchingPartsForHero.ContainsKey(partSetup.meshUID))
          {
            UnityEngine.Debug.Log("Added " + partSetup.meshUID + " to _fetchingPartsForHero");
            _fetchingPartsForHero.Add(partSetup.meshUID,
              new HeroPartMountInfo(editorHero, partSetup.mountPointOverride));
          }
        }
      }
      if (missingPartUids.Count > 0)
      {
        // All missing meshes go in one request, with replies handled by HandleSocialEvents.
        SocialManager.Instance.GetBasicMeshInfo(missingPartUids, HandleSocialEvents.Instance.gameObject);
      }
    }

    if (selectedIndexes[(int)MeshType.PaintColour - 100] == 0)
    {
      //only need the clear paint colour
      SelectPart(MeshType.PaintColour, "clear", null, true, editorHero, false, false,
        saveToDataModel);
    }

    // Every unflagged slot is cleared. For example, index 3 maps back to (MeshType)103.
    for (int i = 0; i < selectedIndexes.Length; i++)
    {
      if (selectedIndexes[i] == 0)
      {
        MeshType meshType = (MeshType)(i + 100);
        if (meshType != MeshType.HeroLook && meshType != MeshType.SkinColor)
        {
          SelectPart(meshType, "clear", null, true, editorHero, false, false, saveToDataModel);
        }
      }
    }

    if (setEditorHeroData && DesignManager.Instance.GetUserHero() != null)
    {
      DesignInfo userHero = DesignManager.Instance.GetUserHero();
      if (userHero.heroData == null)
      {
        userHero.heroData = new DataModelHero();
      }
      userHero.heroData.animationFrame = dataModelHero.animationFrame;
      userHero.heroData.animationName = dataModelHero.animationName;
      userHero.heroData.hairColor = dataModelHero.hairColor;
      // The user hero gets a new list holding the same part entries, so later adds and removes do
      // not change dataModelHero's list.
      userHero.heroData.parts = dataModelHero.parts == null
        ? null
        : new List<DataHeroPartSetup>(dataModelHero.parts);
      userHero.heroData.skinColor = dataModelHero.skinColor;
      userHero.SaveMetadata();
    }
    if (storeHeroData)
    {
      StoreHeroData(dataModelHero);
    }

    // Called at the end of every load, so the challenge manager is told once the hero is rebuilt.
    ChallengeManager.Instance.HeroReady();
  }

  /// <summary>
  /// Selects the skin button whose first child's sprite colour equals targetColour and deselects
  /// every other button. If nothing matches, all buttons end up deselected.
  /// </summary>
  public void UpdateSelectedSkinButton(Color targetColour)
  {
    foreach (Transform skinButton in skinButtonParent)
    {
      if (targetColour == skinButton.GetChild(0).GetComponent<UISprite>().color)
      {
        skinButton.GetComponent<UIButtonSelectable>().ChangeSelection(true);
        skinButton.GetComponent<UIButtonSelectable>().UpdateColor(true, true);
      }
      else
      {
        skinButton.GetComponent<UIButtonSelectable>().ChangeSelection(false);
        skinButton.GetComponent<UIButtonSelectable>().UpdateColor(false, true);
      }
    }
  }
}
