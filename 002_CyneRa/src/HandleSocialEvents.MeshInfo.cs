/*
 * Processes server replies about meshes, user titles, hero unlock lists, offline sign-in checks,
 * teacher pins, mesh sync and group notifications, and pushes the results into the singleton
 * managers and UI panels. Each handler takes the reply dictionary, treats a non-zero "result" as
 * success, and reads the request-specific keys. The largest handler parses mesh entries into
 * DataModelMesh objects and registers them with MeshManager. It then rebuilds the drawer id lists
 * and the per-category id dictionaries that ShapeExplorer and PopulateAssets fill their panels
 * from. These lists and dictionaries are fields of this class shared across handlers; the handler
 * clears the drawer lists before the parse loop refills them and copies them into the dictionaries
 * only after the loop, so that order must be kept. Failed category requests either ask the server
 * again or fall back to locally stored meshes, depending on connectivity.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using DataModel;
using System.Linq;
using UnityEngine.Audio;
using SmartLocalization;
using ArabicSupport;

public partial class HandleSocialEvents : MonoBehaviour {

    //===============================================================CALLED BACK FUNCTIONS..........

    void GetBasicMeshInfoReply(Dictionary<string, object> aData)
    {
        // The request type is read before the result check so that the pack-loading flag on
        // ShapeExplorer is cleared whether the GetShapePacks reply succeeded or failed.
        string requestType = (string)aData["request_type"];
        if(requestType == "GetShapePacks")
        {
            ShapeExplorer.Instance.packsLoading = false;
        }
        //===============================================Get my mesh info in ShapeExplorer
        if ((int)(aData["result"]) != 0)
        {
            // meshesInfo stays null when a reply carries no mesh payload, for example a hero
            // request without "meshesFound"; the parse loop below is then skipped and the hero
            // slot finalisation further down does not run.
            Dictionary<string, object>[] meshesInfo = null;
            // Collects the uids of every Hero-type mesh parsed from this reply; only the
            // GetMeshInfoForHeroCategory branch after the loop uses it, to build that category's
            // id list.
            List<string> heroMeshIds = new List<string>();
            MeshType fType;

            //==========================for GetMeshInfoForCategory
            if (requestType == "GetMeshInfoForCategory")
            {
                // Category replies nest the mesh array under meshesFound.meshes. The drawer id
                // list is emptied so that after the loop it holds only this category's meshes,
                // which are then copied into meshInCategoriesIds.
                meshesInfo = (Dictionary<string, object>[])((Dictionary<string, object>)aData["meshesFound"])["meshes"];
                meshInDrawerIDs.Clear();
            }
            else if (requestType == "GetMeshInfoForVoxelCategory")
            {
                // Same shape as the category reply, but it resets the voxel drawer list that later
                // feeds meshInVoxelCategoriesIds.
                meshesInfo = (Dictionary<string, object>[])((Dictionary<string, object>)aData["meshesFound"])["meshes"];
                meshInVoxelDrawerIDs.Clear();
            }
            else if (requestType == "GetMeshInfoForHeroCategory" || requestType == "GetHeroSlotMeshes")
            {
                // With no meshes for this slot, the slot gets an empty list and SlotMeshesReceived
                // is called here, because the GetHeroSlotMeshes branch after the loop only runs
                // when meshesInfo is non-null.
                if ( !aData.ContainsKey("meshesFound") || aData["meshesFound"] == null)
                {
                    // this is a category request where the do not have any meshes in the network
                    fType = MeshType.Hero;
                    if (aData.ContainsKey("meshType"))
                    {
                        // The mesh type arrives as a string holding the enum's integer value;
                        // int.Parse throws if it is not numeric.
                        fType = (DataModel.MeshType)int.Parse((string)aData["meshType"]);
                    }
                    // FaceFeature meshes share the Hero slot list; the same mapping is repeated in
                    // the loop and in the slot finalisation after it.
                    if (fType == MeshType.FaceFeature)
                        fType = MeshType.Hero;
                    
                    if (HeroEditor.Instance.meshesBySlot[fType] == null)
                    { HeroEditor.Instance.meshesBySlot[fType] = new List<DataModelMesh>(); }

                    HeroEditor.Instance.SlotMeshesReceived(fType);
                }
                else
                    meshesInfo = (Dictionary<string, object>[])((Dictionary<string, object>)aData["meshesFound"])["meshes"];
            }
            else if (requestType == "GetShapePacks")
            {
                // Flattens each pack's nested meshes.meshes array into one array in pack order, so
                // two packs holding 3 and 5 meshes give 8 entries to parse, the first pack's 3
                // first.
                Dictionary<string, object>[] packsInfo = (Dictionary<string, object>[])aData["shapePacks"];
                List<Dictionary<string, object>> combinedMeshesInfo = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> pack in packsInfo)
                {
                    Dictionary<string, object>[] packMeshes = (Dictionary<string, object>[])((Dictionary<string, object>)pack["meshes"])["meshes"];
                    foreach(Dictionary<string, object> mesh in packMeshes)
                    {
                        combinedMeshesInfo.Add(mesh);
                    }
                }
                meshesInfo = combinedMeshesInfo.ToArray();
            }
            else if (requestType == "GetMeshTopDesignsAndRelated")
            {
                // An empty array is used when "meshes" is absent so meshesInfo is never null here;
                // the related-meshes branch after the loop reads meshesInfo.Length to decide which
                // slots get a result.
                Dictionary<string, object> relatedMeshesInfo = (Dictionary<string, object>)aData["relatedMeshes"];
                if (relatedMeshesInfo.ContainsKey("meshes"))
                    meshesInfo = (Dictionary<string, object>[])relatedMeshesInfo["meshes"];
                else
                    meshesInfo = new Dictionary<string, object>[] { };
            }
            else if (requestType == "GetMeshInfoOnLogin")
            {
                // Stores the local time of this login refresh in PlayerPrefs under a fixed key.
                string sKey = "LastMeshInfoUpdateForCurrentUser";
                PlayerPrefs.SetString(sKey, DateTime.Now.ToString());
                // Both drawer id lists are emptied so the login reply rebuilds them only from
                // meshes in the current shape and voxel categories.
                meshInDrawerIDs.Clear();
                meshInVoxelDrawerIDs.Clear();
                if (aData.ContainsKey("meshes"))
                    meshesInfo = (Dictionary<string, object>[])aData["meshes"];
            }
            else if (aData.ContainsKey("meshes")) // for request of meshes by UID
            {
                // Fallback for any other request type whose reply carries a top-level "meshes"
                // array, such as a lookup by uid.
                meshesInfo = (Dictionary<string, object>[])aData["meshes"];
            }

            if (meshesInfo != null)
            {
                // Entries that ParseMesh turns into null are skipped without any bookkeeping.
                foreach (Dictionary<string, object> meshInfo in meshesInfo)
                {
                    DataModelMesh mesh = ParseMesh(meshInfo);
                    if (mesh != null)
                    {
						// The mesh is registered before any drawer handling, so later lookups by
						// uid, such as GetMeshData in the related-meshes branch or the login scan
						// of MeshManager.Instance.Meshes, can find it.
						MeshManager.Instance.AddMeshData(mesh);

                        string eventUId = mesh.uniqueID;

                        // Rarity is one value for the whole reply, so every mesh in a lucky-dip
                        // reply receives the same rarity.
                        if (requestType == "GetMeshForLuckyDip" && aData.ContainsKey("rarity"))
                            mesh.rarity = (string)aData["rarity"];

                        // only for parts for the current category.....
                        if (requestType == "GetMeshInfoOnLogin" && mesh.category != UserSettings.Instance.currentCategoryVoxel) { }
                        else
                        {
                            // is in the user's drawer ...
                            if (mesh.meshType == MeshType.Voxel)
                            {
                                // For login replies only meshes in the current voxel category
                                // reach this block; other request types mark every voxel mesh as
                                // in the drawer. The uid is added once even if it appears twice in
                                // the reply.
                                if (!meshInVoxelDrawerIDs.Contains(eventUId))
                                    meshInVoxelDrawerIDs.Add(eventUId);

                                mesh.isInVoxelDrawer = true;
                                // vmd_id is optional; a missing or empty value gives drawerID 0,
                                // while a non-numeric value makes int.Parse throw.
                                string drawerID = (string)(meshInfo.ContainsKey("vmd_id") ? meshInfo["vmd_id"] : "");
                                if (drawerID != null && drawerID != "")
                                {
                                    mesh.drawerID = int.Parse((string)meshInfo["vmd_id"]);
                                }
                                else
                                {
                                    mesh.drawerID = 0;
                                }
                            }
                        }

                        // only for parts for the current category.....
                        if (requestType == "GetMeshInfoOnLogin" && mesh.category != UserSettings.Instance.currentCategory) { }
                        else
                        {
                            // is in the user's drawer ...
                            if (mesh.meshType == MeshType.Shape || mesh.meshType == MeshType.MaterialImage)
                            {
                                // Shape and MaterialImage meshes are marked as in the drawer and
                                // take their drawer id from md_id; for login replies this only
                                // happens for the current shape category.
                                mesh.isInDrawer = true;
                                string drawerID = (string)(meshInfo.ContainsKey("md_id") ? meshInfo["md_id"] : "");
                                if (drawerID != null && drawerID != "")
                                {
                                    mesh.drawerID = int.Parse((string)meshInfo["md_id"]);
                                }
                                else
                                {
                                    mesh.drawerID = 0;
                                }
                                if (!meshInDrawerIDs.Contains(eventUId))
                                    meshInDrawerIDs.Add(eventUId);
                            }
                        }

                        // The hero test matches any MeshType whose enum name contains "Hero", and
                        // it is not limited by category on login. Such meshes read hmd_id into
                        // drawerID, with 0 when it is missing or empty.
                        if (mesh.meshType.ToString().Contains("Hero"))
                        {
                            string drawerID = (string)(meshInfo.ContainsKey("hmd_id") ? meshInfo["hmd_id"] : "");
                            if (drawerID != null && drawerID != "")
                            {
                                mesh.drawerID = int.Parse((string)meshInfo["hmd_id"]);
                            }
                            else
                            {
                                mesh.drawerID = 0;
                            }
                            // heroMeshIds keeps each uid once, so duplicated entries in the reply
                            // do not duplicate the hero category list.
                            if (!heroMeshIds.Contains(eventUId))
                                heroMeshIds.Add(eventUId);
                        }

                        // Only the first matching case in this chain runs for a mesh: slot list,
                        // lucky dip, importer waiting on the uid, then hero part by type value.
                        if (requestType == "GetHeroSlotMeshes")
                        {
                            // Each mesh is appended to its slot list here; sorting by name and the
                            // SlotMeshesReceived call happen once after the loop.
                            fType = (DataModel.MeshType)int.Parse((string)aData["meshType"]);
                            if (fType == MeshType.FaceFeature)
                                fType = MeshType.Hero;

                            if (HeroEditor.Instance.meshesBySlot[fType] == null)
                            { HeroEditor.Instance.meshesBySlot[fType] = new List<DataModelMesh>(); }

                            HeroEditor.Instance.meshesBySlot[fType].Add(mesh);
                        }

                        else if (requestType == "GetMeshForLuckyDip")
                        {
                            // Only the first award of a locked mesh marks it unlocked, stamps it
                            // with the current local time and saves its metadata; awarding an
                            // already unlocked mesh skips this.
                            if (!mesh.unlocked)
                            {
                                // first time awarding, update meta data
                                mesh.unlocked = true;
                                mesh.modificationDate = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc).ToLocalTime();
                                mesh.SaveMetadata(false);
                            }

                            // When a challenge reward is awaited, the mesh is shown only if the
                            // standard reward panel is active; if it is not, nothing is shown and
                            // the lucky-dip award path is not used either.
                            if (ChallengeManager.Instance.awaitingMeshReward)
                            {
                                if (CompleteStepsHandler.Instance.standardRewardPanel.activeSelf) // standardRewardPanel or specialRewardPanel
                                {
                                    ChallengeManager.Instance.RewardResponseReceived();
                                    ChallengeManager.Instance.ShowMeshReward(mesh);
                                }
                            }
                            else
                            {
                                ShapeExplorer.Instance.AwardLuckyDip(mesh);
                            }
                            // "noUnlocksLeft" shows the out-of-order sign, swings it only while
                            // the lucky-dip panel is visible, and sets the exhausted flag matching
                            // the awarded mesh: voxel, hero by name, or shaper for everything
                            // else.
                            if (aData.ContainsKey("noUnlocksLeft"))
                            {
                                ShapeExplorer.Instance.outOfOrderSign.SetActive(true);
                                if (ShapeExplorer.Instance.VisibleRightPanel == "luckyDip")
                                    ShapeExplorer.Instance.SwingSign();

                                if (mesh.meshType == MeshType.Voxel)
                                    ShapeExplorer.Instance.userHasNoBlockerUnlocksLeft = true;
                                else if (mesh.meshType.ToString().Contains("Hero"))
                                    ShapeExplorer.Instance.userHasNoHeroUnlocksLeft = true;
                                else
                                    ShapeExplorer.Instance.userHasNoShaperUnlocksLeft = true;
                            }
                        }
                        else if (MeshImporter.Instance.IsWaitingOnMesh(eventUId))
                        {
                            // The importer waiting on this uid gets the parsed mesh as its current
                            // mesh before its metadata is displayed.
                            MeshImporter.Instance.CurrentMesh = mesh;
                            MeshImporter.Instance.ShowMeshMetaData();
                        }
                        else if ((int)mesh.meshType >= 100)
                        {
                            // Meshes whose type value is 100 or more, and that matched none of the
                            // cases above, are reported to HeroEditor as received hero parts.
                            HeroEditor.Instance.HeroPartReceived(mesh.uniqueID);
                        }
                    }
                }
            }

            if (requestType == "GetMeshInfoOnLogin")
            {
                // If the user logged out while the request was running, the reply is dropped
                // before any category list or panel is touched; the meshes were already added to
                // MeshManager in the loop.
                if (!isLoggedIn)
                    return;
                // Both drawer lists are sorted with ComparerMeshOrder before the category lists
                // are rebuilt.
                meshInDrawerIDs.Sort(new ComparerMeshOrder());
                meshInVoxelDrawerIDs.Sort(new ComparerMeshOrder());
                //================pass to mesh explorer ids of meshes loaded for all categories
                string shaperCode = UserSettings.Instance.currentCategory;
                // The current category entries are replaced with fresh lists, filled below from
                // every mesh MeshManager knows, not only those in this reply.
                if (meshInCategoriesIds.ContainsKey(shaperCode))
                    meshInCategoriesIds.Remove(shaperCode);
                meshInCategoriesIds.Add(shaperCode, new List<string>());
                string voxelCode = UserSettings.Instance.currentCategoryVoxel;
                if (meshInVoxelCategoriesIds.ContainsKey(voxelCode))
                    meshInVoxelCategoriesIds.Remove(voxelCode);
                meshInVoxelCategoriesIds.Add(voxelCode, new List<string>());

                // create a list of meshes of the correct type for each category

                List<DataModelMesh> shapeParts = new List<DataModelMesh>();
                List<DataModelMesh> voxelParts = new List<DataModelMesh>();

                // Walks all registered meshes and splits those matching the current shape or voxel
                // category by type; the Contains checks keep a mesh object that appears under more
                // than one key from being added twice.
                foreach (KeyValuePair<string, DataModelMesh> partInfo in MeshManager.Instance.Meshes)
                {
                    DataModelMesh mesh = partInfo.Value;
                    if (mesh.category == shaperCode
                        && (mesh.meshType == MeshType.Shape || mesh.meshType == MeshType.MaterialImage))
                    {
                        if (shapeParts.Contains(mesh))
                            continue;
                        shapeParts.Add(mesh);
                    }
                    else if(mesh.category == voxelCode && mesh.meshType == MeshType.Voxel)
                    {
                        if (voxelParts.Contains(mesh))
                            continue;
                        voxelParts.Add(mesh);
                    }
                }

                // GetLocalMeshListForCategory produces the id strings appended to each category
                // list; these feed the FillPackMeshes calls that follow.
                meshInCategoriesIds[shaperCode].AddRange(MakerAssets.Instance.GetLocalMeshListForCategory(shapeParts, true));
                meshInVoxelCategoriesIds[voxelCode].AddRange(MakerAssets.Instance.GetLocalMeshListForCategory(voxelParts, true));

                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Shaper, shaperCode);
                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, voxelCode);
                
                // Clears the waiting flag once the login mesh lists are in place.
                if (isWaitingForMeshes)
                {
                    isWaitingForMeshes = false;
                }

                //======================if this is the login there might be some creation that couldn't be open at the end of the tutorial because meshes were not loaded yet
                if (ShapeManager.Instance != null && ShapeManager.Instance.isEditorEnabled && !PopulateAssets.Instance.hasPopulatedDrawers)
                {
                    // Drawers that could not be filled earlier because meshes were still loading
                    // are populated now, but only while the editor is enabled and the drawers have
                    // not been populated yet.
                    StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, true, false, ""));
                }
				if (aData.ContainsKey ("OwnedMeshesHash"))
				{
					// The owned-meshes hash from the reply is handed to MeshManager to check
					// whether a mesh sync is needed.
					string OwnedMeshesHash = (string)aData["OwnedMeshesHash"];
					MeshManager.Instance.CheckMeshSyncRequired(OwnedMeshesHash, true);
				}
            }
            else if (requestType == "GetMeshInfoForCategory")
            {
                // Any older list for this category is removed first so Add does not throw on a
                // duplicate key.
                string category = (string)aData["category"];

                if (meshInCategoriesIds.ContainsKey(category))
                    this.meshInCategoriesIds.Remove(category);

                // add loaded meshes ids to the list corresponding to current category for meshExplorer panel
                meshInCategoriesIds.Add(category, new List<string>(meshInDrawerIDs));

                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Shaper, category);
              
                // The "shapeExplorer" key marks the request as an explorer query. The drawer panel
                // is repopulated only if the user is still on this category.
                bool isQuery = aData.ContainsKey("shapeExplorer");

                if (UserSettings.Instance.currentCategory == category)
                    StartCoroutine(PopulateAssets.Instance.PopulateShapes(isQuery, EnuDesignType.Shaper, true, false, ""));
            }
            else if (requestType == "GetMeshInfoForVoxelCategory")
            {
                string category = (string)aData["category"];
                if (meshInVoxelCategoriesIds.ContainsKey(category))
                    meshInVoxelCategoriesIds.Remove(category);
                // Stored as a copy for the same reason as the shape category list; the voxel
                // drawer list is cleared on the next voxel category reply.
                meshInVoxelCategoriesIds.Add(category, new List<string>(meshInVoxelDrawerIDs));

                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, category);

                bool isQuery = aData.ContainsKey("shapeExplorer");
                    
                if (UserSettings.Instance.currentCategoryVoxel == category)
                    StartCoroutine(PopulateAssets.Instance.PopulateShapes(isQuery, EnuDesignType.Voxel, true, false, ""));
            }
            else if (requestType == "GetMeshInfoForHeroCategory")
            {
                string category = (string)aData["category"];
                if (meshInHeroCategoriesIds.ContainsKey(category))
                    meshInHeroCategoriesIds.Remove(category);
                // The hero category list is built from this reply's hero uids only, replacing any
                // previous list for the category.
                meshInHeroCategoriesIds.Add(category, new List<string>(heroMeshIds));
                
                ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Hero, category);
            }
            else if (requestType == "GetShapePacks")
            {
                // Pack tiles are regenerated using the sort button currently selected in
                // ShapeExplorer.
                ShapeExplorer.Instance.GenerateShapePacks(ShapeExplorer.Instance._selectedSortButton);
            }
            else if (requestType == "GetMeshTopDesignsAndRelated")
            {
                // Each related-mesh slot first drops its texture handler from the mesh it showed
                // before, so a reused slot does not react to that mesh's texture changes. Slots
                // past the result count show the no-result object; with 4 slots and 2 results,
                // slots 2 and 3 show it.
                for (int i = 0; i < ShapeExplorer.Instance.onDragShapeRelatedMeshes.Length; ++i)
                {
                    OnDragShape shape = ShapeExplorer.Instance.onDragShapeRelatedMeshes[i];
                    if (shape.GetMesh != null)
                        shape.GetMesh.onTextureChangedE -= shape.OnTextureChanged;

                    if (i < meshesInfo.Length)
                    {
                        string eventUId = (string)meshesInfo[i]["MeshUID"];
                        DataModelMesh mesh = MeshManager.Instance.GetMeshData(eventUId);

                        UITexture texture = shape.iconTexture;
                        // Gear meshes get a fixed icon chosen by whether their name contains
                        // "involute" or "custom"; a gear name with neither leaves the slot's
                        // texture as it was.
                        if (mesh.meshType == MeshType.GearMaker)
                        {
                            if (mesh.meshName.Contains("involute")) texture.mainTexture = PopulateAssets.Instance.involuteGearIcon; else
                            if (mesh.meshName.Contains("custom")) texture.mainTexture = PopulateAssets.Instance.customGearIcon;
                        }
                        else
                        {
                            // The handler is subscribed every time a slot is filled, after the
                            // slot's earlier mesh was unsubscribed above.
                            mesh.onTextureChangedE += shape.OnTextureChanged;
                            texture.mainTexture = mesh.GetTexture();
                            // A download starts only when no texture is available, a picture URL
                            // exists and no request for this mesh is already running; the running
                            // flag prevents duplicate downloads.
                            if (texture.mainTexture == null && !string.IsNullOrEmpty(mesh.pictureUrl) && !mesh.isTextureRequestRunning)
                            {
                                mesh.isTextureRequestRunning = true;
                                // A URL without a .jpg or .png ending gets ".jpg" appended before
                                // download, and the mesh keeps the changed URL.
                                if(!mesh.pictureUrl.EndsWith(".jpg") && !mesh.pictureUrl.EndsWith(".png"))
                                    mesh.pictureUrl = mesh.pictureUrl + ".jpg";
                                StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(mesh.pictureUrl, mesh.uniqueID, texture, false, null, null));
                            }
                        }

                        shape.inShapeExplorer = true;
                        shape.SetMeshInfo(MeshManager.Instance.GetMeshData(eventUId));    
                        shape.noResultObject.SetActive(false);
                    }
                    else
                    {
                        shape.noResultObject.SetActive(true);
                    }
                }
            }
            else if( requestType == "GetHeroSlotMeshes" && meshesInfo != null)
            {
                // The slot list is sorted by mesh name once, after the loop appended every mesh,
                // and then HeroEditor is told the slot is ready.
                fType = (DataModel.MeshType)int.Parse((string)aData["meshType"]);
                if (fType == MeshType.FaceFeature)
                    fType = MeshType.Hero;

                if (HeroEditor.Instance.meshesBySlot[fType] == null)
                {
                    // A missing list is created empty, so SlotMeshesReceived always finds a list
                    // for the slot.
                    HeroEditor.Instance.meshesBySlot[fType] = new List<DataModelMesh>();
                }
                else
                {
                    HeroEditor.Instance.meshesBySlot[fType].Sort((a, b) => a.meshName.CompareTo(b.meshName));
                }
                HeroEditor.Instance.SlotMeshesReceived(fType);
        }
        }
        //=======================================================for #GetMeshInfoForCategory we failed and use will use local files (if exist)
        else if (requestType == "GetMeshInfoForCategory")
        {
            // requested category
            string category = UserSettings.Instance.currentCategory;

            // requested category could have beed explicitly specified with a parameter @catType
            if (aData.ContainsKey("category"))
                category = (string)aData["category"];

            // currect category may be different from the request one. 
            // there is no point to perfom UI operations, if it is not relevant anymore.
            // only operations modifying data are required (like this.meshInCategoriesIds update)
            if (category == UserSettings.Instance.currentCategory)
            {
                // On failure for the current category while online, the category is requested
                // again and the panel is cleared with its loading indicator on; offline, the panel
                // is cleared and filled from locally stored meshes.
                if (SocialManager.Instance.m_bIsConnectedToInternet)  //======================load only part of saved meshes saving loading time
                {
                    SocialManager.Instance.GetMeshInfoForCategory(category, false, Instance.gameObject);//sets isLoading to true for the category
                    PopulateAssets.Instance.ClearShapes(false);
                    ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(true);
                }
                else
                {
                    PopulateAssets.Instance.ClearShapes(false);  
                    ShapePanelManager.Instance.shapesLoadingIndicator.SetActive(false);
                    StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, true, false, ""));
                }
            }
        }
        else if (requestType == "GetMeshInfoForVoxelCategory")
        {
            // A failed voxel category request uses the category from the reply when present,
            // otherwise the current voxel category.
            string category = UserSettings.Instance.currentCategoryVoxel;
            if (aData.ContainsKey("category") )
            {
                category = (string)aData["category"];
            }
            // "_mine" is not requested again: an empty list is ensured for it, then either the
            // explorer is filled or, for the current voxel panel, the loading indicator is hidden
            // and the no-results object shown.
            if (category == "_mine")
            {
                if (!meshInVoxelCategoriesIds.ContainsKey(category))
                    meshInVoxelCategoriesIds.Add(category, new List<string>());

                bool isQuery = aData.ContainsKey("shapeExplorer");

                if(isQuery)
                    ShapeExplorer.Instance.FillPackMeshes(EnuDesignType.Voxel, category);
                else
                {
                    if (UserSettings.Instance.currentCategoryVoxel == category)
                    {
                        if (VoxelPanelManager.Instance != null)
                        {
                            VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
                            VoxelPanelManager.Instance.noResultsObject.SetActive(true);
                        }
                    }
                }
            }
            else
            {
                // Other voxel categories mirror the shape failure path, and only for the current
                // voxel category: ask again when online, otherwise clear and repopulate from local
                // meshes.
                if (category == UserSettings.Instance.currentCategoryVoxel)
                {
                    if (SocialManager.Instance.m_bIsConnectedToInternet)  //======================load only part of saved meshes saving loading time
                    {
                        SocialManager.Instance.GetMeshInfoForCategory(category, false, Instance.gameObject);//sets isLoading to true for the category
                        PopulateAssets.Instance.ClearShapes(false, true);
                        VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(true);
                    }
                    else
                    {
                        PopulateAssets.Instance.ClearShapes(false);
                        VoxelPanelManager.Instance.shapesLoadingIndicator.SetActive(false);
                        StartCoroutine(PopulateAssets.Instance.PopulateShapes(false, EnuDesignType.NoModule, true, false, ""));
                    }
                }
            }
        }
    }

    void GetUserLevelTitleReply(Dictionary<string, object> aData)
    {
        // The title is applied only on success and when its language code matches the currently
        // loaded culture, so a reply for a language that is no longer loaded is ignored.
        if ((int)(aData["result"]) != 0
            && (string)aData["languageCode"] == LanguageManager.Instance.CurrentlyLoadedCulture.languageCode)
        {
            string title = (string)aData["title"];
            if (ArabicFixer.IsCurrentLanguageArabic)
            {
                // Arabic titles go through ArabicFixer before being shown on the profile label.
                title = ArabicFixer.Fix(title, true);
            }
            UserSettings.Instance.profileSettingsLevelNameLabel.text = title;
        }
    }

    void GetInitialHeroMeshUidsReply(Dictionary<string, object> aData)
    {
        if ((int)(aData["result"]) != 0)
        {
            // On success the initial hero uid list is replaced with the uids in this reply.
            MeshManager.Instance.initialHeroMeshUids.Clear();
            foreach (Dictionary<string, object> uidInfo in (Dictionary<string, object>[])aData["uids"])
            {
                MeshManager.Instance.initialHeroMeshUids.Add((string)uidInfo["uid"]);
            }
        }
        // The temporary hero reset and the clearing of the fetching flag happen whatever the
        // result was, so a failed request still ends the fetch.
        if (LoginManager.Instance.EditingTempHero) // reset even if request fails
        {
            HeroEditor.Instance.ResetUnlockedShapesToInitial();
        }
        isFetchingInitialHeroMeshUids = false;
    }
    
    void TestOfflineCredentialsReply(Dictionary<string, object> aData)
    {
        // startSync is true only when the key exists and parses to 1; a non-numeric value makes
        // int.Parse throw.
        bool startSync = aData.ContainsKey("startSync") && int.Parse((string)aData["startSync"]) == 1;
        if ((int)(aData["result"]) != 0)
        {
            // login success, proceed to sync
            if (PopupManager.Instance.currentSyncUserPopup != null)
                PopupManager.Instance.currentSyncUserPopup.TestOfflineCredentialsReply(true, startSync);
        }
        else
        {
            // A failed check is ignored when no sync popup is open, since every outcome below is
            // reported to that popup.
            if (PopupManager.Instance.currentSyncUserPopup == null) return;
            
            if (aData.ContainsKey("enterPassword"))
            {
                // This is reached after we say the email doesn't have a matching account for a Teacher.
                // We know it's a teacher because it is the only way to get this reply
                // from the service
                PopupManager.Instance.currentSyncUserPopup.ShowTeacherEnterPassword();
            }
            else if ((PopupManager.Instance.currentSyncUserPopup.enterPasswordPanel.activeSelf && PopupManager.Instance.currentSyncUserPopup.enterPasswordLoadingIndicator.activeSelf)
            || (aData.ContainsKey("suggested_teacher_username") && PopupManager.Instance.currentSyncUserPopup.loadingPanel.activeSelf))
            {
                // we are entering password but that was incorrect checking for existing students
                // or no account with that email OR 
                
                if (aData.ContainsKey("suggested_teacher_username"))
                {
                    // This is reached when we submit the password on the student screen
                    // and that doesn't match any student account, but it does match
                    // the email we entered.
                    // We know it's a teacher because we know the student couldn't been created
                    // with their email address.
                    
                    string teacherUsername = (string)aData["suggested_teacher_username"];
                    // teacherEmail is read whenever a suggested teacher username is present; a
                    // reply missing it makes the lookup throw KeyNotFoundException.
                    string teacherEmail = (string)aData["teacherEmail"];

                    PopupManager.Instance.currentSyncUserPopup.TeacherWithNoUserAccount(teacherUsername, teacherEmail);
                }
                else
                {
                    // we are entering password but that was incorrect
                    PopupManager.Instance.currentSyncUserPopup.EnterPasswordIncorrectPassword();
                }
            }
            else
            {
                // No data in our DB for that email
                if (aData.ContainsKey("teacher_existing_username"))
                {
                    // This is reached when no account for that email OR student username exists
                    // It returns the teacher username from FB so we can help them see if they
                    // exist or not. But only reached for Teachers so far.
                    // This is reached after we enter their credentials at FB (which are correct)
                    // but do not exist in our DB yet.
                    // The suggested username allows them to check if they already have an account with us already.
                    PopupManager.Instance.currentSyncUserPopup.TestOfflineCredentialsReply(false, startSync, (string)aData["teacher_existing_username"]);
                }
                else
                {
                    // For students as they can't be created with an email address,
                    // because this is this student request reply screen, we know they don't exist
                    PopupManager.Instance.currentSyncUserPopup.TestOfflineCredentialsReply(false, startSync);
                }
            }
        }
    }

    /// <summary>
    /// This is to check a teacher pin on a student account, if its different to the one we are about to enter, we
    /// ask the student if they want to update their pin to the one for the current classroom.
    /// </summary>
    /// <param name="aData"></param>
    void CheckTeacherPinReply(Dictionary<string, object> aData)
    {
        // The pin is marked as checked before the result test, so a failed request still counts as
        // checked.
        SocialManager.Instance.teacherPinChecked = true;
        if ((int)(aData["result"]) != 0)
        {
            // The pin and its set-at value are passed on as strings; the comparison with the
            // stored pin happens in SocialManager.
            SocialManager.Instance.UpdateTeacherPinIfNewer((string)aData["teacher_pin"], (string)aData["teacher_pin_set_at"]);
        }
    }

    void GetMeshesToSyncReply(Dictionary<string, object> aData)
    {
        if ((int)(aData["result"]) != 0)
        {
            // have to mark all returned meshes for sync
            if (aData.ContainsKey("MissingMeshesOnServer"))
            {
                // For each uid the server lacks, base data is loaded if needed, and the mesh is
                // saved only if that load succeeded, so meshes without base data are skipped.
                string[] mmos = (string[])aData["MissingMeshesOnServer"];
                foreach (string uid in mmos)
                {
                    DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);

                    if (!mesh.isBaseDataLoaded)
                        mesh.GetBaseData();

                    if (mesh.isBaseDataLoaded)
                    {
                        mesh.Save(false, false, false, true);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// This coroutine waits one frame at a time until ReferenceManagerStart.Instance exists before
    /// reading the reply.
    /// </summary>
    IEnumerator GetMissingMeshesReply(Dictionary<string, object> aData)
    {
        while( ReferenceManagerStart.Instance == null)
        {
            yield return null;
        }
        
        // clientData is read before the result check because the failure path passes it to
        // SkipCurrentDesign.
        string designGlobalUID = (string)aData["clientData"];
        if ((int)(aData["result"]) != 0)
        {
            // An empty clientData means the request came from the edit screen; otherwise a reply
            // that lists missing meshes copies the design, and its new uid is taken below.
            bool wasOnEditScreen = designGlobalUID == "";
            // moreMissingMeshes records whether the reply has the "not_all" key.
            moreMissingMeshes = aData.ContainsKey("not_all");

            SocialManager.Instance.GenerateGUID();
            GameObject renderReceiverObj = aData["receiver"] as GameObject;
            Dictionary<string, object>[] meshInfos;

            if (aData.ContainsKey("meshes"))
                meshInfos = (Dictionary<string, object>[])aData["meshes"];
            else
                meshInfos = new Dictionary<string, object>[] { };
            
            foreach (Dictionary<string, object> entry in meshInfos)
            {
                // ModificationDate is treated as UTC and turned into local time; a value that does
                // not parse falls back to the current local time.
                string eventUId = (string)entry["MeshUID"];
                string dataUrl = (string)entry["data_url"] ;
                DateTime meshModificationDate;
                if (DateTime.TryParse((string)entry["ModificationDate"], out meshModificationDate))
                {
                    meshModificationDate = DateTime.SpecifyKind(meshModificationDate, DateTimeKind.Utc).ToLocalTime();
                }
                else
                    meshModificationDate = DateTime.Now;

                // An existing mesh object is reused and its fields overwritten, so other holders
                // of that object see the new values.
                DataModelMesh mesh = MeshManager.Instance.GetMeshData(eventUId);
                if (mesh == null)
                    mesh = new DataModelMesh();
                mesh.uniqueID = eventUId;
                mesh.meshName = (string)entry["DisplayName"];
                if(entry.ContainsKey("localised_name"))
                {
                    mesh.SetLocalisedName((string)entry["localised_name"]);
                }
                else
                {
                    // Without a localised name, the display name is used with underscores as
                    // spaces, so "big_gear" becomes "big gear".
                    mesh.SetLocalisedName(mesh.meshName.Replace('_', ' '));
                }
                if (entry.ContainsKey("localised_description"))
                {
                    mesh.SetLocalisedDescription((string)entry["localised_description"]);
                }
                else
                {
                    mesh.SetLocalisedDescription((string)entry["description"]);
                }
                // A missing "type" key gives the MeshType with value 0; "IsPublic" counts as true
                // only when it is exactly "t".
                mesh.meshType = (DataModel.MeshType)(entry.ContainsKey("type") ? int.Parse((string)entry["type"]) : 0);
                mesh.pictureUrl = entry.ContainsKey("picture_url") ? (string)entry["picture_url"] : "";
                mesh.largePictureUrl = entry.ContainsKey("large_picture_url") ? (string)entry["large_picture_url"] : "";
                mesh.languageCode = entry.ContainsKey("language_code") ? (string)entry["language_code"] : "";
                mesh.ownerID = int.Parse((string)entry["OwnerUID"]);
                mesh.isPublic = (string)entry["IsPublic"] == "t";
                mesh.useCount = int.Parse((string)entry["UseCount"]);
                mesh.modificationDate = meshModificationDate;
                mesh.source_link = (string)entry["source_link"];
                mesh.isOnServer = true;
                mesh.SaveMetadata(false);
                MeshManager.Instance.AddMeshData(mesh);
                // ownerName is set after SaveMetadata and AddMeshData; an owner id of -1 or a
                // missing OwnerName gives an empty string, and the null check turns a null value
                // into "" as well.
                mesh.ownerName = mesh.ownerID != -1 && entry.ContainsKey("OwnerName") ? (string)entry["OwnerName"] : "";
                if(string.IsNullOrEmpty(mesh.ownerName))
                    mesh.ownerName = "";
            }
            
            // The design is copied only when the request did not come from the edit screen, the
            // reply lists missing meshes and image-maker mode is off. designGlobalUID then takes
            // the copy's uid so the canvas check below matches it.
            if (!wasOnEditScreen && aData.ContainsKey("missingMeshes") && !SocialManager.Instance.isImageMaker)
            {
                ShapeManager.Instance.CopyDesignIntoEditCanvasSaveInfo();
                designGlobalUID = ShapeManager.Instance.GetDesign().globalUID;
            }

            // The receiver may be absent or lack a DesignDisplay, in which case design is null and
            // the main canvas branch is tried instead.
            DesignDisplay design = renderReceiverObj == null ? null : renderReceiverObj.GetComponent<DesignDisplay>();

            // A design display waiting on meshes gets one file request per returned mesh, aimed at
            // its own canvas.
            if (design != null && design.canv.bIsWaitingForMissingMeshes)
            {
                if(meshInfos.Count() > 0)
                {
                    foreach (Dictionary<string, object> entry in meshInfos)
                    {
                        string eventUId = (string)entry["MeshUID"];
                        string fileName = (string)entry["data_url"];

                        //Now add files to download
                        SocialManager.Instance.GetFile(eventUId, fileName, "", false, false, false, false, false, design.canv, null);
                    }
                }
            }
            else if (ShapeManager.Instance != null && ShapeManager.Instance.shapeCanvas.bIsWaitingForMissingMeshes && ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().globalUID == designGlobalUID)
            {
                // For the main canvas showing this design, the indicators are hidden and each mesh
                // file is requested with gettingMeshesForDesign set; with no meshes returned,
                // loading finishes straight away.
                DesignManager.Instance.HideLoadingIndicator();
                ShapeManager.Instance.HideLoadingIndicator();
                SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
                if(meshInfos.Count() > 0)
                {
                    foreach (Dictionary<string, object> entry in meshInfos)
                    {
                        string eventUId = (string)entry["MeshUID"];
                        string fileName = (string)entry["data_url"];
                        //Now add files to download
                        DesignManager.Instance.gettingMeshesForDesign = true;
                        SocialManager.Instance.GetFile(eventUId, fileName, "", false, true, false, false, false, null, null);
                    }
                }
                else
                {
                    if (SocialManager.Instance.isImageMaker)
                        ProductCreator.Instance.FinishLoadingDesign();
                    else if (ShapeManager.Instance.bWaitingToGoToEditor)
                        DesignManager.Instance.FinishLoadingDesign();
                }
                // The waiting flag and missing-mesh list are cleared once the requests are sent,
                // whether or not any meshes were returned.
                ShapeManager.Instance.shapeCanvas.bIsWaitingForMissingMeshes = false;
                ShapeManager.Instance.shapeCanvas.missingMeshes.Clear();
            }
        }
        else
        {
            // On failure, image-maker mode skips the design with the reply's message or "unknown";
            // otherwise the design is copied and loading finishes without the missing meshes.
            if (SocialManager.Instance.isImageMaker)
                ProductCreator.Instance.SkipCurrentDesign("GetMissingMeshes", aData.ContainsKey("msg") ? (string)aData["msg"] : "unknown", designGlobalUID);
            else
            {
                ShapeManager.Instance.CopyDesignIntoEditCanvasSaveInfo();
                DesignManager.Instance.HideLoadingIndicator();
                ShapeManager.Instance.HideLoadingIndicator();
                SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
                if (SocialManager.Instance.isImageMaker)
                    ProductCreator.Instance.FinishLoadingDesign();
                else
                    DesignManager.Instance.FinishLoadingDesign();
            }
        }
    }

    void GetGroupNotificationsReply(Dictionary<string, object> aData)
    {
        // startIdx defaults to 0 when absent, while groupNum is required and must parse as an
        // integer.
        int startIdx = aData.ContainsKey("startIdx") ? int.Parse((string)aData["startIdx"]) : 0;
        int groupNum = int.Parse((string)aData["groupNum"]);
        // A reply for a group that the message scroller is no longer showing is dropped.
        if (NotificationsManager.Instance.messageScroller.GetCurrentGroupNum() != groupNum)
        {
            return;
        }
        if ((int)(aData["result"]) != 0 && aData["groupNotifications"] != null)
        {
            List<GroupNotification> notifications = new List<GroupNotification>();
            foreach (Dictionary<string, object> gn in ((Dictionary<string, object>[])aData["groupNotifications"]))
            {
                GroupNotification notification = NotificationsManager.Instance.ParseGroupNotification(gn);
                notifications.Add(notification);
            }
            // Parsed notifications are passed to the scroller at startIdx; a failed reply or a
            // null list adds an empty list at the same index.
            List<ISearchable> searchables = notifications.ConvertAll<ISearchable>(x => x);
            Debug.LogFormat("InfiniteScrollMessages results received {0}, {1}", startIdx, startIdx + searchables.Count);
            NotificationsManager.Instance.messageScroller.AddSearchResults(searchables, startIdx);
        }
        else
        {
            NotificationsManager.Instance.messageScroller.AddSearchResults(new List<ISearchable>(), startIdx);
        }
    }
}
