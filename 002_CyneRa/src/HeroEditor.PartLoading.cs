/*
 * Loads the pieces of a hero's look (costume, pose, sound and whole saved looks) and drives the
 * editor controls that colour parts and block buttons. The three load methods look up a mesh by
 * uid in MeshManager and apply it to a Hero. They record a new part through AddToDataModel or
 * RemoveFromDataModel, then clear that part's key in loadingParts, which is the slot name followed
 * by the uid. Costume work that cannot finish at once is handed off to SocialManager requests, a
 * DesignDisplay with a load callback, or an asset bundle coroutine; LoadLook instead polls
 * DesignManager until the design's hero data arrives. State shared across methods includes
 * displayedParts (indexed by MeshType value minus 100), loadingParts, activeLookRequests,
 * _fetchingPartsForHero and the five preset colour buttons, whose enabled state and colours later
 * decide which shields RefreshUndoRedoClearButtons raises.
 */
using DataModel;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;

using VacuumShaders.TextureAdjustments;


public partial class HeroEditor : MonoBehaviour
{
    #region Looks

    /// <summary>
    /// Applies a costume mesh to the hero's main renderer and returns a marker for the costume it
    /// replaced. The returned string is the renderer's previous object name, "clear" when the
    /// editor hero had no textured costume, or empty for any hero that is not the editor hero.
    /// </summary>
    string LoadCostume(Hero heroToUse, bool isInEditor, bool isEditorHero, DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null)
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);
        
        // Builds the slot prefix for the loadingParts key: Hand maps to "hand", and any other type
        // drops the first four characters of its enum name and lowercases the rest. The same
        // prefix must be used when the key is removed, or LoadingPartInSlot keeps reporting the
        // slot as loading.
        string stringSlot = meshType == MeshType.Hand ? "hand" : meshType.ToString().Substring(4).ToLower();

        string wasHand = string.Empty;
        // The editor hero shown in the editor uses the shared _heroMat and the splash editor
        // hero's renderer; any other case uses the given hero's own renderer.
        Material heroMat = (isInEditor && isEditorHero) ? _heroMat : heroToUse.GetComponentInChildren<Renderer>().material;
        Renderer editorRend = (isInEditor && isEditorHero) ? ReferenceManagerSplash.Instance.editorHero.GetComponentInChildren<Renderer>() : heroToUse.GetComponentInChildren<Renderer>();

        if (isEditorHero)
        {
            // A main texture or a second material means a costume is already on; its renderer name
            // is captured before the renderer is renamed further down.
            if (heroMat.mainTexture != null || heroToUse.GetComponentInChildren<Renderer>().materials.Length > 1)
            {
                wasHand = heroToUse.GetComponentInChildren<Renderer>().gameObject.name;

                // displayedParts is indexed by MeshType value minus 100, so this is the costume's
                // design display slot; it is destroyed so a new design can take its place.
                int slot = (int)DataModel.MeshType.Machinery - 100;
                if (displayedParts[slot] != null)
                {
                    Destroy(displayedParts[slot]);
                    displayedParts[slot] = null;
                }

                if (isInEditor)
                {
                    RemoveFromDataModel(DataModel.MeshType.Machinery);
                }
            }
            else
            {
                // "clear" tells the caller that no costume was on before this call.
                wasHand = "clear";
            }
        }

        

        Transform parent = GetPartParentTransform(meshType);

        // If mesh not already cached load mesh and apply fetched data received after
        if (mesh == null)
        {


            // The mesh is not cached: mark the renderer as this uid's part now and ask
            // SocialManager for the mesh info, which is routed back to HandleSocialEvents; the
            // mount is finished later from _fetchingPartsForHero.
            heroToUse.AddLoadingIndicator(DataModel.MeshType.Machinery);
            HeroPart newPart = editorRend.gameObject.GetComponent<HeroPart>();
            if (newPart == null)
            {
                newPart = editorRend.gameObject.AddComponent<HeroPart>();
            }
            newPart.meshUid = meshUid;
            // Renaming the renderer object to the uid matters, because RefreshUndoRedoClearButtons
            // looks up the costume mesh by the editor hero's base model name.
            editorRend.gameObject.name = meshUid;

            

            SocialManager.Instance.GetBasicMeshInfo(new List<string>() { meshUid }, HandleSocialEvents.Instance.gameObject);

            Debug.Log("Adding " + meshUid + " to _fetchingPartsForHero");
            // If this uid is already waiting, the newest request replaces the earlier entry.
            _fetchingPartsForHero[meshUid] = new HeroPartMountInfo(heroToUse);



            // The key is removed here even though the fetch is still pending, so this slot no
            // longer counts as loading.
            loadingParts.Remove(stringSlot + meshUid);
        }
        else
        {
            Texture2D customTex = mesh.GetExtraTexture();
            // A custom costume needs either a texture already in memory or a URL to download one
            // from.
            if (customTex != null || !string.IsNullOrEmpty(mesh.extraTextureUrl))
            {
                // If there's a custom texture, we want to load up the current design
                HeroPart newPart = editorRend.gameObject.GetComponent<HeroPart>();
                if (newPart == null)
                {
                    newPart = editorRend.gameObject.AddComponent<HeroPart>();
                }
                newPart.meshUid = meshUid;
                SwitchToCustomCostumeMaterials(heroToUse, editorRend);
                editorRend.gameObject.name = meshUid;

                // If we're sitting on a design uid, fetch and display it
                if (!String.IsNullOrEmpty(mesh.designUid))
                {
                    string designId = mesh.designUid;

                    Debug.Log("Doing design load " + designId + " on " + meshType + " on " + heroToUse.gameObject.name);

                    // Get our 'parent'
                    Transform parent2 = GetPartParentTransform(meshType, heroToUse);

                    // Make a holder for designInfo to render into
                    GameObject design = new GameObject(meshUid);
                    // The design holder sits under the costume parent, which for Machinery is the
                    // renderer's own transform.
                    design.transform.parent = parent2;

                    // Attach a displayer
                    DesignDisplay dd = design.gameObject.AddComponent<DesignDisplay>();

                    // Call DisplayDesign
                    bool isCurrentlyDisplayedHero = PopupManager.Instance.currentUserPopup != null && PopupManager.Instance.currentUserPopup.hero == heroToUse;
                    // The loading state carries hero, type and uid so its callback can finish this
                    // exact part once the design has rendered.
                    HeroPartLoadingState lss = new HeroPartLoadingState(heroToUse, meshType, meshUid);
                    dd.DisplayDesign(designId,
                        mesh.modificationDate,
                        -1,
                        isCurrentlyDisplayedHero,
                        lss.LoadCompleteCallback,
                        mesh.ownerID == SocialManager.Instance.m_nUserID, // Editable if user owned mesh,
                        true);
                    // The DesignDisplay also keeps the mesh it belongs to.
                    dd.relatedMesh = mesh;

                    HeroPart lsart = design.gameObject.AddComponent<HeroPart>();
                    lsart.meshUid = meshUid;  // Just to make sure we equip the right thing after

                    // Add it to our displays array
                    int slot = (int)DataModel.MeshType.Machinery - 100;
                    // Storing the holder lets OnCostumeLoaded, the next LoadCostume call and the
                    // shield logic find this design.
                    displayedParts[slot] = design;
                }

                // Custom costumes have no preset colours: all five buttons get the same grey
                // (0.914) in both sprites and are disabled, so SelectedPartHasOneColour returns
                // false while this costume is selected.
                for (int i = 0; i < 5; i++)
                {
                    presetColourButtons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
                    presetColourButtons[i].SetEnabled(false);
                }

                // Only a new equip on the editor hero inside the editor is written to the data
                // model; reloading an existing part leaves the model unchanged.
                if (existingPart == null && isEditorHero && isInEditor)
                {
                    AddToDataModel(DataModel.MeshType.Machinery, meshUid);
                }

                // With the texture already in memory, the costume finishes at once and
                // OnCostumeLoaded(true) moves any design display to Unassigned.
                if (customTex != null)
                {
                    loadingParts.Remove(stringSlot + meshUid);
                    editorRend.material.mainTexture = customTex;
                    heroToUse.PartLoaded(meshUid);
                    OnCostumeLoaded(true);
                }
                else
                {
                    // Otherwise the texture is downloaded by a SocialManager coroutine, and the
                    // loading indicator stays up until then.
                    heroToUse.AddLoadingIndicator(DataModel.MeshType.Machinery);
                    StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(mesh.extraTextureUrl, mesh.uniqueID, null, false, heroToUse));
                }


            }
            else
            {

                SwitchToRegularCostumeMaterial(heroToUse, editorRend);
              
                
                // The asset bundle base directory is set before the texture coroutine starts.
                AssetBundles.AssetBundleManager.SetSourceAssetBundleDirectoryBase();


                StartCoroutine(assetBundleLoader.LoadTextureAsync(stringSlot, mesh.meshName, meshUid, editorRend, heroToUse, existingPart, isEditorHero));


                    

                // PartLoaded is called as soon as the coroutine starts, not when the texture
                // arrives.
                heroToUse.PartLoaded(meshUid);
            }
        }

        return wasHand;
    }

    /// <summary>
    /// Moves the costume's design display to Unassigned on success or Failed on failure. This does
    /// nothing when no costume design is shown.
    /// </summary>
    public void OnCostumeLoaded(bool succeeded)
    {
        int slot = (int)DataModel.MeshType.Machinery - 100;
        if (displayedParts[slot] != null)
        {
            displayedParts[slot].GetComponent<DesignDisplay>().SetState(succeeded ? DesignDisplay.State.Unassigned : DesignDisplay.State.Failed);
        }
    }

    /// <summary>
    /// Sets a hero's pose by playing an animator state named by the pose mesh, and returns the uid
    /// of the pose that was playing on the editor hero, or empty.
    /// </summary>
    string LoadPose(Hero heroToUse, bool isInEditor, bool isEditorHero, DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null)
    {
        string returnString = string.Empty;

        string stringSlot = meshType == MeshType.Hand ? "hand" : meshType.ToString().Substring(4).ToLower();

        // Game-made heroes pass a pose's meshName instead of a uid, so when the uid lookup fails
        // every pose mesh is scanned for a name match. The loop does not break, so with duplicate
        // names the last match wins.
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);

        if (mesh == null)
        {
            List<DataModelMesh> meshes = MeshManager.Instance.GetHeroMeshesForSlot(DataModel.MeshType.Pose);
            // Look through all the poses and see if there's a meshName that matches.
            // We don't get meshNames from game makers, only mesh UIDs.
            foreach (DataModelMesh m in meshes)
            {
                Debug.Log("POSE: " + m.meshName + " == " + meshUid);
                if (meshUid == m.meshName)
                {
                    mesh = m; //bypassing SocialManger's request token system because we don't hold any meshes except extraTextured ones in MeshManger
                }
            }
        }

        // This will make all avatars without a pose T pose.
        if (mesh == null)
        {
            loadingParts.Remove(stringSlot + meshUid);
            return ClearPose(heroToUse, isInEditor, isEditorHero);
        }

        // Layer 0's current clip name is mapped back to a pose uid through GetPartMeshUID, which
        // gives the caller the pose being replaced.
        if (isEditorHero && heroToUse.GetComponent<Animator>().GetCurrentAnimatorClipInfo(0).Length != 0)
        {
            var animationClip = heroToUse.GetComponent<Animator>().GetCurrentAnimatorClipInfo(0)[0];

            returnString = GetPartMeshUID(DataModel.MeshType.Pose, animationClip.clip.name);

            if (isInEditor)
            {
                RemoveFromDataModel(DataModel.MeshType.Pose);
            }
        }

        // Other heroes switch at once with Animator.Play and only if they have an Animator; the
        // editor hero gets the crossfade and collider update.
        if (!isEditorHero)
        {
            if (heroToUse.GetComponent<Animator>())
            {

                heroToUse.GetComponent<Animator>().Play(mesh.meshName);
            }


        }
        else
        {
            if (!heroToUse.in3d)
            {
                // StartCoroutine runs the coroutine up to its first yield right away, and
                // ChangeAnimation runs before that yield, so it still sees the flag; resetting it
                // next keeps later crossfades from playing the editor sounds.
                _loadingPoseInEditor = isInEditor;
                StartCoroutine(ChangeAnimationAndUpdateColliders(heroToUse.GetComponent<Animator>(), mesh.meshName));
                _loadingPoseInEditor = false;
            }

            // The animation name is stored even for a 3D hero, where no crossfade is started.
            heroToUse.animationName = mesh.meshName;
        }

        // Unlike costumes, a new pose is added to the data model for the editor hero whether or
        // not the editor is open.
        if (existingPart == null && isEditorHero)
        {
            AddToDataModel(DataModel.MeshType.Pose, meshUid);
        }

        heroToUse.PartLoaded(meshUid);
        loadingParts.Remove(stringSlot + meshUid);

        return returnString;
    }

    /// <summary>
    /// Sets the hero's voice from a sound mesh. It always returns an empty string unless the sound
    /// is unknown, in which case ClearSound's result is returned.
    /// </summary>
    string LoadSound(Hero heroToUse, bool isInEditor, bool isEditorHero, string meshUid, DataHeroPartSetup existingPart = null)
    {
        string returnString = string.Empty;

        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);

        if (mesh == null)
        {
            // Same name fallback as poses: a meshName match is accepted as the uid, and the last
            // match wins.
            List<DataModelMesh> meshes = MeshManager.Instance.GetHeroMeshesForSlot(DataModel.MeshType.Sound);

            foreach (DataModelMesh m in meshes)
            {
                Debug.Log("SOUND: " + m.meshName + " == " + meshUid);
                if (meshUid == m.meshName)
                {
                    mesh = m; //bypassing SocialManger's request token system because we don't hold any meshes except extraTextured ones in MeshManger
                }
            }
        }

        if (mesh == null)
        {
            // Sound keys use the literal "sound" prefix instead of a slot string built from the
            // type.
            loadingParts.Remove("sound" + meshUid);
            return ClearSound(heroToUse, isInEditor, isEditorHero);
        }

        

            // voiceName is the prefix for voice clips, e.g. a voiceName of "V" plays "VLaugh" here
            // and "VCreate" in ChangeAnimation.
            heroToUse.voiceName = mesh.meshName;
            
            
            if (isInEditor)
            {
                DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget(heroToUse.voiceName + "Laugh");

            }

        if (existingPart == null && isEditorHero)
        {
            AddToDataModel(DataModel.MeshType.Sound, meshUid);
        }

       
        heroToUse.PartLoaded(meshUid);
        loadingParts.Remove("sound" + meshUid);

        return returnString;
    }

    /// <summary>
    /// Called when a design data reply arrives, and removes the design uid from activeLookRequests.
    /// LoadLook reads that removal as a sign that the reply came back. The list is viewed as
    /// IEnumerable&lt;object&gt; so that LINQ Contains can test the untyped dictionary value.
    /// </summary>
    public void DesignInfoReceived(Dictionary<string, object> aData)
    {
        if (aData.ContainsKey("DesignUID") && ((IEnumerable<object>)activeLookRequests).Contains(aData["DesignUID"]))
        {
            activeLookRequests.Remove(aData["DesignUID"] as string);
        }
    }

    /// <summary>
    /// Coroutine that waits for a look design's hero data and then loads that whole hero. When
    /// designUid is empty, the mesh must already be in MeshManager because its designUid is read.
    /// </summary>
    IEnumerator LoadLook(Hero heroToUse, bool isInEditor, bool isEditorHero, DataModel.MeshType meshType, string meshUid, DataHeroPartSetup existingPart = null, string designUid = "")
    {
        DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUid);

        string designId = designUid != "" ? designUid : mesh.designUid;

        DesignInfo design = DesignManager.Instance.GetDesign(designId);


        // Polling budget: the request counter starts at 0, so the first pass requests at once and
        // then every 50 passes. The timeout allows 200 passes; at 0.1 s per pass that is a
        // re-request about every 5 s and a give-up after about 20 s.
        int timeSinceDataRequest = 0;
        int timeout = 200;
        // The wait ends only when both the design and its heroData exist; a design with no data
        // yet keeps polling.
        while (design == null || design.heroData == null)
        {
            Debug.Log("LOADLOOK: Waiting for data");

            if (design == null) Debug.Log("LOADLOOK: design is null");
            else if (design.heroData == null) Debug.Log("LOADLOOK: Datamodelhero is null.");
            else if (design.heroData.parts == null) Debug.Log("LOADLOOK: Parts is null.");

            if (design != null) Debug.Log("LOADLOOK: is data loaded " + design.isDataLoaded);

            // Try to request the data if we didn't find it, but not so often that it overloads the database
            timeSinceDataRequest--;
            if (timeSinceDataRequest <= 0)
            {
                activeLookRequests.Add(designId);
                SocialManager.Instance.GetDesignData(designId);

                timeSinceDataRequest = 50;
            }

            // Timeout
            timeout--;
            if (timeout <= 0)
            {
                Debug.LogError("Could not fetch look design: " + designId);
                yield break;
            }

            yield return new WaitForSeconds(0.1f);

            // Get Dataset
            design = DesignManager.Instance.GetDesign(designId);

            // The uid leaves activeLookRequests only through DesignInfoReceived, so a missing
            // design with no pending request means the reply had no data, and waiting longer would
            // not help.
            if (design == null && !activeLookRequests.Contains(designId))
            {
                Debug.LogError("Design request returned but didn't give me any data for " + designId);
                yield break;
            }
        }

        DataModelHero heroData = design.heroData;
        Debug.Log("LOADLOOK: Mesh: " + meshUid + " design + " + designId + " name: " + design.title + " type " + design.designType + " Got a heroData with " + (heroData != null && heroData.parts != null ? heroData.parts.Count.ToString() : "NULL") + " parts");
        if (heroData == null) Debug.Log("LOADLOOK: Datamodelhero is null.");
        if (heroData != null) if (heroData.parts == null) Debug.Log("LOADLOOK: Parts is null.");
        if (heroData != null) if (heroData.parts != null) foreach (var p in heroData.parts) Debug.Log("LOADLOOK:    Part: " + p.meshUID + " on " + p.mountPointOverride);
        // The design's hero data is passed to LoadHeroFromData on Instance with all four flags
        // set.
        Instance.LoadHeroFromData(heroData, true, true, true, true);

    }

    

    /// <summary>
    /// Starts the pose change, then rebakes the editor hero's mesh collider. Outside the image
    /// maker it first waits 1.5 s, the same length as the crossfade, so the bake sees the finished
    /// pose. The bake always targets the splash editor hero, whatever animator was passed.
    /// </summary>
    public IEnumerator ChangeAnimationAndUpdateColliders(Animator anim, string animationName)
    {
        ChangeAnimation(anim, animationName);

        if (!SocialManager.Instance.isImageMaker)
        {
            yield return new WaitForSeconds(1.5f);
        }

        if (ReferenceManagerSplash.Instance.editorHero.baseModelTransform.GetComponent<MeshCollider>() != null)
        {
            BakeHeroMesh(ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject);
        }
    }

    /// <summary>
    /// Outside the image maker it crossfades over 1.5 s with a scale punch on the editor hero. The
    /// image maker instead jumps straight to the end of the state.
    /// </summary>
    public void ChangeAnimation(Animator anim, string animationName)
    {
        if (!SocialManager.Instance.isImageMaker)
        {
            // updateWhenOffscreen makes the skinned mesh keep updating even when it is off screen.
            ReferenceManagerSplash.Instance.editorHero.baseModelTransform.GetComponent<SkinnedMeshRenderer>().updateWhenOffscreen = true;

            // Stopping running tweens first keeps punches from stacking when poses change quickly.
            iTween.Stop(ReferenceManagerSplash.Instance.editorHero.gameObject);
            iTween.PunchScale(ReferenceManagerSplash.Instance.editorHero.gameObject, iTween.Hash("amount", (Vector3.one * 1.5f), "time", 1f));
            anim.CrossFade(animationName, 1.5f);

            // Editor sounds play only for a pose load started with _loadingPoseInEditor set (see
            // LoadPose) while the shape editor is on.
            if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && _loadingPoseInEditor)
            {
                DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget(ReferenceManagerSplash.Instance.editorHero.voiceName + "Create");  //voice
                DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("Snapshot");
            }
        }
        else
        {
            // Layer -1 plays the first state with this name, and normalized time 1 starts it at
            // its end, so a still image shows the final pose.
            anim.Play(animationName, -1, 1);
        }
    }

    /// <summary>
    /// Maps a slot number (MeshType value) to its tab icon sprite. Both hand slots share one icon,
    /// and any slot not listed returns an empty string.
    /// </summary>
    public string GetSpriteNameForHeroSlot(int slot)
    {
        switch (slot)
        {
            case 100: //Hair
                return "MAK_Avatar buttons-02";

            case 106: //Head
                return "MAK_Avatar buttons-08";

            case 103: //Mouth
                return "MAK_Avatar buttons-05";

            case 104: //Ears
                return "MAK_Avatar buttons-06";

            case 101: //Eyes
                return "MAK_Avatar buttons-03";

            case 110: //Body
                return "MAK_Avatar buttons-12";

            case 102: //Nose
                return "MAK_Avatar buttons-04";

            case 108: //Back
                return "MAK_Avatar buttons-10";

            case 111: //Aura
                return "MAK_Avatar buttons-13";

            case 107: //Costume
                return "MAK_Avatar buttons-09";

            case 109: //Hand1
            case 114: //Hand2
                return "MAK_Avatar buttons-11";

            case 112: //Pose
                return "MAK_Avatar buttons-14";

            case 105: //Facial Hair
                return "MAK_Avatar buttons-07";

            case 115: //Hanger
                return "hanger";
        }

        return "";
    }

    #endregion

    #region Shapes

    /// <summary>
    /// Returns true only if at least one preset button is enabled and every enabled button shows
    /// the same colour in both sprites. E.g. after LoadCostume greys out and disables all five, the
    /// second loop finds nothing enabled and the result is false.
    /// </summary>
    public bool SelectedPartHasOneColour()
    {
        for (int i = 0; i < 5; i++)
        {
            if (presetColourButtons[i].IsEnabled == true && presetColourButtons[i].sprites[0].color != presetColourButtons[i].sprites[1].color)
            {
                return false;
            }
        }

        for (int i = 0; i < 5; i++)
        {
            if (presetColourButtons[i].IsEnabled == true)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Hides the iso world right away; the tutorial challenge itself starts only once the user's
    /// hero data has loaded.
    /// </summary>
    public void StartCustomPartTutorial()
    {
        IsoWorld.Instance.ToggleVisibility(false);

        StartCoroutine(StartCustomPartTutorialWhenLoaded());
    }

    public IEnumerator StartCustomPartTutorialWhenLoaded()
    {
        // Checked every frame: owned designs must have finished loading and the user hero must
        // exist with hero data before the challenge can be pressed.
        while (HandleSocialEvents.Instance.isWaitingForOwnedDesigns || DesignManager.Instance.GetUserHero() == null || DesignManager.Instance.GetUserHero().heroData == null)
        {
            yield return null;
        }

        Challenge hereCustomPart = ChallengeManager.Instance.GetHeroCustomPartChallenge();

        ChallengeManager.Instance.ChallengeActionButtonPressed(null, hereCustomPart, false);
    }

    /// <summary>
    /// Turns every preset selected-parent object on or off together.
    /// </summary>
    public void SetSelectedParentsActiveState(bool isActive)
    {
        foreach (GameObject g in presetSelectedParents)
        {
            g.SetActive(isActive);
        }
    }

    /// <summary>
    /// show/hide shields for situations where these buttons cant be pressed.
    /// </summary>
    public void RefreshUndoRedoClearButtons()
    {
        // A shield that is active covers its button and blocks it. Nothing changes while
        // ShapeManager has no instance.
        if (ShapeManager.Instance != null)
        {
            foreach (GameObject g in undoButtonShields)
            {
                g.SetActive(ShapeManager.Instance.shapeCanvas.undoStates.Count == 0);
            }

            foreach (GameObject g in redoButtonShields)
            {
                g.SetActive(ShapeManager.Instance.shapeCanvas.redoStates.Count == 0);
            }

            // The value is IsHeroEmpty's result, so clear and finish stay covered while that
            // returns true.
            bool hasParts = IsHeroEmpty();

            foreach (GameObject g in clearButtonShields)
            {
                g.SetActive(hasParts);
            }

            foreach (GameObject g in finishButtonShields)
            {
                g.SetActive(hasParts);
            }

            // The shop is blocked for a temporary hero, offline, during the tutorial of challenge
            // index 0, and for the pose, aura and sound slots.
            bool isShopShield = LoginManager.Instance.EditingTempHero || SocialManager.Instance.m_bIsConnectedToInternet == false || (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.idx == 0 && PopupTutorials.Instance.PopupTutorialActive) || selectedSlot == DataModel.MeshType.Pose || selectedSlot == DataModel.MeshType.Aura || selectedSlot == DataModel.MeshType.Sound;


            foreach (GameObject g in shopButtonShields)
            {
                g.SetActive(isShopShield);
            }

            looksShield.SetActive(LoginManager.Instance.EditingTempHero);

            // Creating, editing and duplicating are all blocked under the same slot, temp-hero and
            // tutorial conditions; past this point create is always allowed.
            if (selectedSlot == DataModel.MeshType.Aura || selectedSlot == DataModel.MeshType.Pose || selectedSlot == DataModel.MeshType.Sound || LoginManager.Instance.EditingTempHero || (ChallengeManager.Instance.activeChallenge != null && ChallengeManager.Instance.activeChallenge.idx == 0 && PopupTutorials.Instance.PopupTutorialActive))
            {
                createPartShield.SetActive(true);
                editPartShield.SetActive(true);
                duplicatePartShield.SetActive(true);
            }
            else
            {
                createPartShield.SetActive(false);

                if (selectedSlot == DataModel.MeshType.Machinery)
                {
                    // The costume's uid is read from the base model object's name, the name
                    // LoadCostume gives the renderer.
                    string enumString = ReferenceManagerSplash.Instance.editorHero.baseModelTransform.name;
                    DataModelMesh mesh = MeshManager.Instance.GetMeshData(enumString);

                    // Prevent editing parts not created by the user
                    if (mesh == null || mesh.ownerID != SocialManager.Instance.m_nUserID)
                    {
                        editPartShield.SetActive(true);
                    }
                    else
                    {
                        editPartShield.SetActive(false);
                    }
                    
                    // A costume can be duplicated whenever its mesh data is known, even if another
                    // user owns it.
                    if (mesh != null)
                    {
                        duplicatePartShield.SetActive(false);
                    }
                    else
                    {
                        duplicatePartShield.SetActive(true);
                    }
                }
                else
                {
                     // Other slots start blocked and are opened only when a design display is
                     // mounted. With no slot selected, the value is negative and the guard below
                     // keeps both shields up.
                     int slot = (int)selectedSlot - 100;

                    duplicatePartShield.SetActive(true);
                    editPartShield.SetActive(true);


                    // This prevents the user from editing looks / pictures that they don't own. With no
                    // hero slot selected (None) there is no part, so both shields stay up.
                    if (slot >= 0 && displayedParts[slot] != null && displayedParts[slot].GetComponent<DesignDisplay>() != null)
                    {

                        // Parts listed by IsRewardedPart can never be duplicated or edited. Other
                        // designs can be duplicated, and can be edited only if their author is the
                        // current user.
                        if (!IsRewardedPart(displayedParts[slot].GetComponent<DesignDisplay>().displayUid))
                        {
                            duplicatePartShield.SetActive(false);

                            if (displayedParts[slot].GetComponent<DesignDisplay>().displayedDesign != null && displayedParts[slot].GetComponent<DesignDisplay>().displayedDesign.authorID == SocialManager.Instance.m_nUserID)
                            {
                                editPartShield.SetActive(false);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Matches a display uid against a fixed set of six uids; RefreshUndoRedoClearButtons keeps
    /// duplicate and edit blocked for these.
    /// </summary>
    private bool IsRewardedPart(string uid) {

        return uid == "2882de3f-1bae-42ff-8af6-a48c7ac74134"
            || uid == "7027aa64-da7f-47c9-90da-830974296dc7"
            || uid == "fe2e1a05-7078-4a6a-9c98-74aa83486883"
            || uid == "4f85f9aa-e310-4e52-9171-861668c3268f"
            || uid == "2fc1df39-e269-4267-b976-efd168578d8a"
            || uid == "ed9e349b-56d1-4155-9271-90ea592eedfa";
    }

    /// <summary>
    /// Keys in loadingParts are a slot prefix followed by a uid, so a prefix test tells whether any
    /// part for that slot is still loading. An empty list returns false.
    /// </summary>
    bool LoadingPartInSlot(string assetKey) 
    {
        for (int i = 0; i < loadingParts.Count; i ++) 
        {
            string bundle = loadingParts[i];
            if (bundle.StartsWith(assetKey)) 
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the transform a part of the given type mounts under, using the editor hero by default.
    /// Machinery and Hanger both use the main renderer's transform, and any type not listed returns
    /// null.
    /// </summary>
    public Transform GetPartParentTransform(DataModel.MeshType meshType, Hero heroToUse = null)
    {
        if (heroToUse == null)
        {
            heroToUse = ReferenceManagerSplash.Instance.editorHero;
        }

        if (meshType == DataModel.MeshType.BackAttachment)
        {
            return heroToUse.backTransform;
        }
        if (meshType == DataModel.MeshType.Hand)
        {
            return heroToUse.rightHandTransform;
        }
        if (meshType == DataModel.MeshType.OffHand)
        {
            return heroToUse.leftHandTransform;
        }
        if (meshType == DataModel.MeshType.Aura)
        {
            return heroToUse.auraTransform;
        }
        if (meshType == DataModel.MeshType.Body)
        {
            return heroToUse.baseTransform;
        }
        if (meshType == DataModel.MeshType.Machinery)
        {
            return heroToUse.GetComponentInChildren<Renderer>().transform;
        }
        if (meshType == DataModel.MeshType.Head)
        {
            return heroToUse.headTransform;
        }
        if (meshType == DataModel.MeshType.Hair)
        {
            return heroToUse.hairTransform;
        }
        if (meshType == DataModel.MeshType.Face)
        {
            return heroToUse.eyeTransform;
        }
        if (meshType == DataModel.MeshType.Nose)
        {
            return heroToUse.noseTransform;
        }
        if (meshType == DataModel.MeshType.Mouth)
        {
            return heroToUse.mouthTransform;
        }
        if (meshType == DataModel.MeshType.Ear)
        {
            return heroToUse.earTransform;
        }
        if (meshType == DataModel.MeshType.FacialHair)
        {
            return heroToUse.beardTransform;
        }
        if (meshType == DataModel.MeshType.Hanger)
        {
            return heroToUse.GetComponentInChildren<Renderer>().transform;
        }
        return null;
    }



    private List<string> GetPartsForSlot(MeshType meshType)
    {
        return MeshManager.Instance.GetMeshIdsByType(meshType);
    }

    /// <summary>
    /// gets the HeroPart mounted in the given slot
    /// </summary>
    /// <param name="meshType">the mesh slot</param>
    /// <returns>null if not found</returns>
    public HeroPart GetPartInSlot(DataModel.MeshType meshType)
    {
        HeroPart part = null;

        Transform parent = GetPartParentTransform(meshType);

        // The costume HeroPart sits on the renderer object itself, where LoadCostume adds it;
        // other slots search the mount point and its children.
        if (meshType == DataModel.MeshType.Machinery)
        {
            part = parent.gameObject.GetComponent<HeroPart>();
        }
        else
        {
            part = parent.gameObject.GetComponentInChildren<HeroPart>();
        }

        return part;
    }

    /// <summary>
    /// Applies a preset colour to the selected slot and records undo state first. Clicking the
    /// preset that is already selected opens the colour picker instead.
    /// </summary>
    public void SetColourPreset(GameObject button, bool ignoreUndo = false)
    {
        if (button.GetComponent<ColourPreset>().selected.activeInHierarchy == true)
        {
            ShapeManager.Instance.ShowColourPicker();
            return;
        }

        SelectColourPreset(button.GetComponent<ColourPreset>());

        // The hair colour path is skipped when any part's object name contains "medusa"; hair is
        // then coloured as a normal part through its HeroPart.
        bool hasMedusaHead = false;
        HeroPart[] heroParts = ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>();
        foreach (HeroPart part in heroParts)
        {
            if (part.gameObject.name.Contains("medusa"))
            {
                hasMedusaHead = true;
            }
        }

        HeroPart partInSlot = GetPartInSlot(selectedSlot);
        if (partInSlot != null || (selectedSlot == DataModel.MeshType.Hair && !hasMedusaHead) || selectedSlot == DataModel.MeshType.FacialHair)
        {
            // The preset index is the single character after '(' in the button name, e.g. "Preset
            // (3)" gives 3. Only indices 0 to 9 can be read this way.
            int selectedColour = int.Parse(button.name.Substring(button.name.IndexOf('(') + 1, 1));

            if ((selectedSlot == DataModel.MeshType.Hair && !hasMedusaHead) || selectedSlot == DataModel.MeshType.FacialHair)
            {
                // Hair and facial hair share one colour, and the undo entry is stored under Hair
                // for both, with the colour before the change.
                ShapeManager.Instance.AddToUndo(DataModel.MeshType.Hair, selectedHairColour);

                selectedHairColour = hairColours[selectedColour];
                HeroPart[] heroParts2 = ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>();
                foreach (HeroPart part in heroParts2)
                {
                    // Every part on the editor hero is recoloured, not only the selected slot, and
                    // the user hero design's hairColor is kept in step.
                    part.SetColourSkinHair(hairColours[selectedColour], false);
                }

                DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
                if (heroDesign != null && heroDesign.heroData != null)
                {
                    heroDesign.heroData.hairColor = DataModelShape.Color32ToSerializableColor(selectedHairColour);
                }
                ReferenceManagerSplash.Instance.editorHero.hairColour = hairColours[selectedColour];
            }
            else
            {
                // This branch is reached only when partInSlot is not null. The undo snapshot
                // copies each replacement target colour and each hue adjustment before
                // SetColourPreset changes them.
                if (ignoreUndo == false)
                {
                    //add to undo before changing the colour
                    Color[] arrayForColorReps = new Color[partInSlot.crep.Length];
                    for (int i = 0; i < arrayForColorReps.Length; i++)
                    {
                        arrayForColorReps[i] = partInSlot.crep[i].targetColor;
                    }

                    Adjust_HueSaturateLightness[] arrayForHues = new Adjust_HueSaturateLightness[partInSlot.hue.Length];
                    for (int i = 0; i < arrayForHues.Length; i++)
                    {
                        arrayForHues[i] = new Adjust_HueSaturateLightness(partInSlot.hue[i]);
                    }

                    ShapeManager.Instance.AddToUndo(selectedSlot, arrayForColorReps, arrayForHues);
                }

                partInSlot.SetColourPreset(selectedColour);
                RefreshUndoRedoClearButtons();
            }
        }

        // The design's change time and the sound are updated even when no part was coloured.
        DesignInfo myHero = DesignManager.Instance.GetUserHero();            //update design last change
        if (myHero != null)
        {
            myHero.lastChange = DateTime.Now.Ticks;
        }

        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("SetColour");
    }

    /// <summary>
    /// Stores the preset and shows the selection marker only on the matching button.
    /// </summary>
    public void SelectColourPreset(ColourPreset preset)
    {
        selectedPreset = preset;

        foreach (ColourPreset button in presetColourButtons)
        {
            button.selected.SetActive(button == preset);
        }
    }

    public int GetIdxOfSelectedPresetButton()
    {
        // Returns -1 when no preset or an unlisted preset is selected.
        return System.Array.IndexOf(presetColourButtons, selectedPreset);
    }

    public UIButtonSelectable GetSelectedSkinButton()
    {
        // Returns the first selected child button, or null. Each child must carry a
        // UIButtonSelectable.
        foreach (Transform button in skinButtonParent)
        {
            UIButtonSelectable buttonRef = button.GetComponent<UIButtonSelectable>();

            if (buttonRef.isSelected == true)
            {
                return buttonRef;
            }
        }

        return null;
    }

    public DataModel.MeshType GetSelectedTab()
    {
        // Tab i stands for MeshType 100 + i, the same offset used by displayedParts; with no tab
        // selected, Skin is returned.
        for (int i = 0; i < slotTabButtons.Length; i++)
        {
            if (slotTabButtons[i].isSelected == true)
            {
                return (DataModel.MeshType)(100 + i);
            }
        }

        return DataModel.MeshType.Skin;
    }

    public void SetSkinColourButtonPressed(UISprite colourSprite)
    {
        // Pressing the current skin colour opens the picker instead of re-applying it.
        if (selectedSkinColour == colourSprite.color)
        {
            ShapeManager.Instance.ShowColourPicker();
            return;
        }

        SetSkinColour(colourSprite.color, false, true);

        DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("SetColour");
    }

    /// <summary>
    /// Sets the skin colour on the active game's avatar if there is one, otherwise on the editor
    /// hero. When saving, the colour is always written to the user hero design, whichever hero was
    /// coloured.
    /// </summary>
    public void SetSkinColour(Color colour, bool ignoreUndo = false, bool saveToDataModel = true, bool processParts = true)
    {
        Hero heroToUse = ReferenceManagerSplash.Instance.editorHero;
        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            heroToUse = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }


        if (ignoreUndo == false)
        {
            // The previous skin colour is pushed to undo before it is overwritten.
            ShapeManager.Instance.AddToUndo(DataModel.MeshType.Skin, heroToUse.skinColour);
        }

        heroToUse.skinColour = colour;
        selectedSkinColour = colour;

        if (processParts)
        {
            HeroPart[] heroParts = heroToUse.GetComponentsInChildren<HeroPart>();
            foreach (HeroPart part in heroParts)
            {
                part.SetColourSkinHair(colour);
            }
        }

        if (saveToDataModel)
        {
            DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
            if (heroDesign != null && heroDesign.heroData != null)
            {
                heroDesign.heroData.skinColor = DataModelShape.Color32ToSerializableColor(selectedSkinColour);
            }
        }

        RefreshUndoRedoClearButtons();

        //needed for setting medusa skin, normally part colour doesnt use materials[1] on medusa
        if (heroToUse.GetComponentInChildren<Renderer>().materials.Length > 1)
        {
            heroToUse.GetComponentInChildren<Renderer>().materials[1].color = selectedSkinColour;
        }
    }

    /// <summary>
    /// Same target choice as SetSkinColour, but no undo entry is recorded and the colour is always
    /// saved to the user hero design.
    /// </summary>
    public void SetHairColour(Color colour)
    {
        selectedHairColour = colour;

        Hero heroToUse = ReferenceManagerSplash.Instance.editorHero;
        if (GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null)
        {
            heroToUse = GameMaker.Instance.activeGame.avatar.GetComponent<Hero>();
        }

        heroToUse.hairColour = colour;
        HeroPart[] heroParts = heroToUse.GetComponentsInChildren<HeroPart>();
        foreach (HeroPart part in heroParts)
        {
            part.SetColourSkinHair(colour, false);
        }

        DesignInfo heroDesign = DesignManager.Instance.GetUserHero();
        if (heroDesign != null && heroDesign.heroData != null)
        {
            heroDesign.heroData.hairColor = DataModelShape.Color32ToSerializableColor(selectedHairColour);
        }
    }

    /// <summary>
    /// Hides the delete controls on hero parts before ResetHero runs.
    /// </summary>
    public void ResetHeroWithUndo()
    {
        HideDeleteOnHeroParts();

        ResetHero();
    }

    #endregion
}
