using UnityEngine;
using System.Collections.Generic;
using System.IO;
using DataModel;
using System;

public partial class HandleSocialEvents : MonoBehaviour
{
    /// <summary>
    /// Fills the selected notification group's scroller with one page of results beginning at
    /// startIdx. The reply is dropped unless the scroller is still active in the hierarchy and
    /// still showing the same group type and target, because the selection may have changed while
    /// the request was pending.
    /// </summary>
    private void GetSelectedGroupNotificationInfoReply(Dictionary<string, object> aData)       {
        // startIdx may arrive as a boxed int or as a string, so both forms are accepted; focusIdx
        // below is read the same way.
        int nStartIndex = (aData["startIdx"] is int) ? (int)aData["startIdx"] : int.Parse((string)aData["startIdx"]);
        var groupType = (string)aData["groupType"];
        var targetUID = (string)aData["targetId"];

        //check this is still the group we should be seeing
        if (NotificationsManager.Instance.messageScroller.gameObject.activeInHierarchy && NotificationsManager.Instance.messageScroller.IsSelectedGroup(groupType, targetUID))
        {
            // A nonzero result with info present is a page of data; anything else is reported to
            // the scroller as an empty page at nStartIndex.
            if ((int)aData["result"] != 0 && aData["info"] != null)
            {
                // If info is not an array of dictionaries, the as-cast yields null and the list is
                // treated as having reached its end.
                var notifListDictionary = aData["info"] as Dictionary<string, object>[];
                if (notifListDictionary == null)
                {
                    //end of results! set the max size of the scroller
                    Debug.Log("no more results... setting end of notification scroller");
                    // An empty list with focus index -1 tells the scroller that nothing exists
                    // from nStartIndex onward.
                    NotificationsManager.Instance.messageScroller.selectedMessageScroll.AddSearchResults(new List<ISearchable>(), nStartIndex, -1);
                    return;
                }
                var notifList = new List<SelectedNotificationInfo>();

                foreach (var notifItemDictionary in notifListDictionary)
                {
                    // The last argument is true only for the very first item of the first page,
                    // that is start index 0 with nothing parsed yet.
                    var notif = NotificationsManager.Instance.ParseSelectedNotificationInfo(groupType, notifItemDictionary, nStartIndex == 0 && notifList.Count == 0);
                    notifList.Add(notif);
                }

                //if it's some types of notification, we need to get the info about whether to show an underline beneath each one
                if (groupType == "design_comment" || groupType == "user_mention" || groupType == "comment_reply")
                {
                    // An item is underlined when it is the last in the page or the next item has
                    // rootComent set. Example: three items where only item 2 has rootComent give
                    // underlines on items 1 and 2 but not item 0.
                    for (int i = 0; i < notifList.Count; i++)
                    {
                        bool lastRead = (i == notifList.Count - 1 || notifList[i + 1].rootComent);
                        notifList[i].underline = lastRead;
                    }
                }

                // The converter only upcasts each item to ISearchable, the element type
                // AddSearchResults takes.
                List<ISearchable> listToAdd = notifList.ConvertAll(new Converter<SelectedNotificationInfo, ISearchable>(x => x));
                // With a focus index, SetVisibleIndexes runs before AddSearchResults and both
                // receive the same nFocusIdx; without one, focus -1 is passed.
                bool hasFocusIdx = aData.ContainsKey("focusIdx");
                if (hasFocusIdx)
                {
                    int nFocusIdx = (aData["focusIdx"] is int) ? (int)aData["focusIdx"] : int.Parse((string)aData["focusIdx"]);
                    NotificationsManager.Instance.messageScroller.selectedMessageScroll.SetVisibleIndexes(nStartIndex, nFocusIdx);
                    NotificationsManager.Instance.messageScroller.selectedMessageScroll.AddSearchResults(listToAdd, nStartIndex, nFocusIdx);
                }
                else
                {
                    NotificationsManager.Instance.messageScroller.selectedMessageScroll.AddSearchResults(listToAdd, nStartIndex, -1);
                }
                Debug.LogFormat("InfiniteScrollSelectedMessages filling results {0} to {1} {2}", nStartIndex, nStartIndex + listToAdd.Count, hasFocusIdx ? "focusing index" : "");
            }
            else
            {
                //tell it search came back empty
                NotificationsManager.Instance.messageScroller.selectedMessageScroll.AddSearchResults(new List<ISearchable>(), nStartIndex, -1);
            }
        }
        else
        {
            Debug.LogFormat("got response for selected notification group {0} / {1} but it's not selected anymore... ignoring", groupType, targetUID);
        }
    }

    /// <summary>
    /// On success, adds the tokens the server reports; tokensAdded arrives as a string and is
    /// parsed, and a reply without that key grants nothing. Failure is only logged.
    /// </summary>
    private void ConsumeGroupNotificationRewardReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            if (aData.ContainsKey("tokensAdded"))
            {
                int tokensAdded = int.Parse((string)aData["tokensAdded"]);
                
                SocialManager.Instance.GainedTokens(tokensAdded, true, true);
            }
        }
        else
        {
            Debug.Log("FAILED ConsumeGroupNotificationReward... what do we do");
        }
    }

    /// <summary>
    /// Stores a downloaded dialogue as languageCode_sceneName.txt in the dialogues folder and hands
    /// the text to MECharacterManager. For example, languageCode en and dialogueFileName intro give
    /// en_intro.txt.
    /// </summary>
    private void GetUpdatedDialogueReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            string text = (string) aData["text"];
            string lang = (string) aData["languageCode"];
            string sceneName = (string) aData["dialogueFileName"];
            string dialogueFileName = lang + "_" + sceneName + ".txt";
            // The file is written only if the name passes IsPlainFileName; ReceivedDialogue is
            // called either way, so the text still reaches the character manager when nothing is
            // written to disk.
            if (IsPlainFileName(dialogueFileName))
            {
                File.WriteAllText(MakerAssets.PATH_DIALOGUES + dialogueFileName, text);
            }
            else
            {
                Debug.LogWarning("Invalid dialogue file name " + dialogueFileName);
            }
            MECharacterManager.Instance.ReceivedDialogue(sceneName, text);
        }
    }

    /// <summary>
    /// Decodes a base64 audio clip and writes it to the audio folder under languageCode immediately
    /// followed by shortCode plus .ogg, with no separator between them, then raises
    /// audioReceivedEvent with the short code.
    /// </summary>
    private void GetTextToSpeechReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            string shortCode = (string) aData["shortCode"];
            string languageCode = (string) aData["languageCode"];
            string audioFileName = languageCode + shortCode + ".ogg";
            // Unlike the dialogue handler, a rejected name stops here, so no file is written and
            // no event is raised.
            if (!IsPlainFileName(audioFileName))
            {
                Debug.LogWarning("Invalid audio file name " + audioFileName);
                return;
            }
            // The clip is decoded before the file is opened, so malformed base64 throws before any
            // existing file is touched.
            var clipData = Convert.FromBase64String((string) aData["clip"]);
            FileStream f = new FileInfo(MakerAssets.PATH_AUDIO + audioFileName).OpenWrite();
            // OpenWrite does not truncate an existing file, so its length is reset to zero first;
            // otherwise a shorter new clip would leave bytes of the old one at the end.
            f.SetLength(0);
            f.Flush();
            f.Write(clipData, 0, clipData.Length);
            f.Close();

            // The null check covers the case where nothing has subscribed to the event.
            if (audioReceivedEvent != null)
            {
                audioReceivedEvent(shortCode);
            }
        }
    }

    /// <summary>
    /// True when name is a single file-name component: not empty, not . or .., with no characters
    /// the platform forbids in file names and no directory separators. Callers append the name
    /// directly to a folder path, so a name that passes cannot point outside that folder.
    /// </summary>
    private static bool IsPlainFileName(string name)
    {
        return !string.IsNullOrEmpty(name) && name != "." && name != ".."
            && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            && name.IndexOf(Path.DirectorySeparatorChar) < 0
            && name.IndexOf(Path.AltDirectorySeparatorChar) < 0;
    }

    /// <summary>
    /// Turns a mesh search reply into DataModelMesh objects and passes them to ShapeExplorer. Here
    /// result is the number of matches rather than a success flag; zero still calls
    /// SearchResultsReceived, with an empty list. The whole reply is ignored when there is no
    /// ShapeExplorer or its awaitingSearch is empty.
    /// </summary>
    private void GetMatchingMeshesReply(Dictionary<string, object> aData)
    {
        if (ShapeExplorer.Instance != null && ShapeExplorer.Instance.awaitingSearch != "")
        {
            //get an array of the meshes
            int nNumResults = (int) aData["result"];
            List<DataModelMesh> aMeshList = new List<DataModelMesh>();
            if (nNumResults != 0)
            {
                //check that this result is for the current search
                if (aData.ContainsKey("searchTerms"))
                {
                    // A reply for a different search term than the one awaited, or one arriving
                    // after the cards panel is hidden, returns without calling
                    // SearchResultsReceived; a reply without searchTerms skips this check.
                    string search = (string)aData["searchTerms"];
                    if (ShapeExplorer.Instance.awaitingSearch != search || !ShapeExplorer.Instance.cardsPanel.activeInHierarchy)
                    {
                        return;
                    }

                }

                Dictionary<string, object>[] aMeshes = (Dictionary<string, object>[]) aData["meshes"];
                foreach (Dictionary<string, object> aData2 in aMeshes)
                {
                    string meshUID = (string) aData2["MeshUID"];

                    //compare the last modification time of the data we have stored
                    
                    DateTime modificationDate;
                    // Server dates are read as UTC and converted to local time so they are
                    // comparable with the locally stored modificationDate; an unparsable date
                    // falls back to the current local time.
                    if (DateTime.TryParse((string)aData2["ModificationDate"], out modificationDate))
                    {
                        modificationDate = DateTime.SpecifyKind(modificationDate, DateTimeKind.Utc).ToLocalTime();
                    }
                    else
                    {
                        modificationDate = DateTime.Now;
                    }

                    // A mesh MeshManager already holds is updated in place; otherwise a full
                    // record is built from the reply and registered.
                    DataModelMesh m = MeshManager.Instance.GetMeshData(meshUID);

                    //if we don't have the data, create a new data model item for it
                    if (m == null)
                    {
                        m = new DataModelMesh();
                        m.uniqueID = meshUID;
                        m.meshName = (string)aData2["DisplayName"];
                        // Optional fields fall back to defaults: the display name with underscores
                        // turned into spaces, the plain description, type 0, and empty URLs and
                        // language code.
                        if (aData2.ContainsKey("localised_name"))
                        {
                            m.SetLocalisedName((string)aData2["localised_name"]);
                        }
                        else
                        {
                            m.SetLocalisedName(m.meshName.Replace('_', ' '));
                        }
                        if (aData2.ContainsKey("localised_description"))
                        {
                            m.SetLocalisedDescription((string)aData2["localised_description"]);
                        }
                        else
                        {
                            m.SetLocalisedDescription((string)aData2["description"]);
                        }
                        // type arrives as a numeric string and is cast straight to MeshType.
                        m.meshType = (DataModel.MeshType)(aData2.ContainsKey("type") ? int.Parse((string)aData2["type"]) : 0);
                        m.pictureUrl = aData2.ContainsKey("picture_url") ? (string)aData2["picture_url"] : "";
                        m.largePictureUrl = aData2.ContainsKey("large_picture_url") ? (string) aData2["large_picture_url"] : "";
                        m.languageCode = aData2.ContainsKey("language_code") ? (string)aData2["language_code"] : "";
                        m.ownerID = int.Parse((string)aData2["OwnerUID"]);
                        // Flag columns arrive as strings and only the exact value t counts as
                        // true; the same rule applies to unlocked below.
                        m.isPublic = ((string)aData2["IsPublic"] == "t");
                        m.useCount = int.Parse((string)aData2["UseCount"]);
                        m.modificationDate = modificationDate;
                        m.source_link = (string)aData2["source_link"];
                        m.cost = int.Parse((string)aData2["cost"]);
                        // By operator precedence this reads as (Block or Prop and listed in
                        // _basicShapeIds) or (Classic and listed in _classicShapeIds); such meshes
                        // are always unlocked, and every other mesh follows the server's unlocked
                        // flag.
                        if ((m.meshType == DataModel.MeshType.Block || m.meshType == DataModel.MeshType.Prop) && _basicShapeIds.Contains(meshUID) || m.meshType == DataModel.MeshType.Classic && _classicShapeIds.Contains(meshUID))
                        {
                            m.unlocked = true;
                        }
                        else
                        {
                            m.unlocked = (string)aData2["unlocked"] == "t";
                        }
                        m.category = (string) aData2["category"];

                        // Marked as on the server because the record was built from a server
                        // search result.
                        m.isOnServer = true;

                        // Popular tags and the user's own tags are both merged into the mesh
                        // through ExtractMeshTags, popular tags first.
                        if (aData2.ContainsKey("PopularTags"))
                        {
                            var tags = (Dictionary<string, object>[])aData2["PopularTags"];
                            HandleSocialEvents.ExtractMeshTags(m, tags);
                        }
                        if (aData2.ContainsKey("MyTags"))
                        {
                            var tags = (Dictionary<string, object>[])aData2["MyTags"];
                            HandleSocialEvents.ExtractMeshTags(m, tags);
                        }

                        MeshManager.Instance.AddMeshData(m);

                    }
                    else
                    {
                        // For a known mesh, tags, category and unlocked state are refreshed on
                        // every reply, but those changes alone do not set bNeedsSave.
                        if (aData2.ContainsKey("PopularTags"))
                        {
                            var tags = (Dictionary<string, object>[])aData2["PopularTags"];
                            HandleSocialEvents.ExtractMeshTags(m, tags);
                        }
                        if (aData2.ContainsKey("MyTags"))
                        {
                            var tags = (Dictionary<string, object>[])aData2["MyTags"];
                            HandleSocialEvents.ExtractMeshTags(m, tags);
                        }

                        m.category = (string)aData2["category"];
                        if ((m.meshType == DataModel.MeshType.Block || m.meshType == DataModel.MeshType.Prop) && _basicShapeIds.Contains(meshUID) || m.meshType == DataModel.MeshType.Classic && _classicShapeIds.Contains(meshUID))
                        {
                            m.unlocked = true;
                        }
                        else
                        {
                            m.unlocked = (string)aData2["unlocked"] == "t";
                        }

                        //update the data we have with any new data sent from the server
                        bool bNeedsSave = false;

                        // Public status only moves from private to public here; a server value
                        // other than t leaves a local public flag untouched.
                        if (m.isPublic == false && ((string)aData2["IsPublic"] == "t") )
                        {
                            m.isPublic = true;
                            bNeedsSave = true;
                        }

                        // Any change in the use count, up or down, replaces the local value and
                        // triggers a save.
                        int nUseCount = int.Parse((string)aData2["UseCount"]);
                        if (m.useCount != nUseCount)
                        {
                            m.useCount = nUseCount;
                            bNeedsSave = true;
                        }

                        // Dates less than one millisecond (10,000 ticks) apart count as equal; two
                        // values 0.5 ms apart differ by 5,000 ticks and skip the name comparison.
                        // Only a larger difference leads to checking whether the display name
                        // changed.
                        if (Math.Abs(m.modificationDate.Ticks - modificationDate.Ticks) >= TimeSpan.TicksPerMillisecond)
                        {
                            string sDisplayName = (string)aData2["DisplayName"];
                            if (sDisplayName != m.meshName)
                            {
                                m.meshName = sDisplayName;
                                if (aData2.ContainsKey("localisedName"))
                                {
                                    m.SetLocalisedName((string) aData2["localisedName"]);
                                }
                                else
                                {
                                    m.SetLocalisedName(m.meshName.Replace('_', ' '));
                                }
                                m.languageCode = aData2.ContainsKey("language_code") ? (string)aData2["language_code"] : "";


                                bNeedsSave = true;
                            }
                        }

                        // Saved with bUploadToServer false, since the values came from the server;
                        // isOnServer is set first so the saved metadata carries it.
                        if (bNeedsSave)
                        {
                            m.isOnServer = true;
                            m.SaveMetadata(bUploadToServer: false);
                        }
                    }

                    // The owner name is cleared when ownerID is -1 or the key is absent, and a
                    // null value from the server becomes an empty string, so ownerName is never
                    // null after this for either a new or a known mesh.
                    m.ownerName = m.ownerID != -1 && aData2.ContainsKey("OwnerName") ? (string)aData2["OwnerName"] : "";
                    if (m.ownerName == null)
                    {
                        m.ownerName = "";
                    }

                    //add to the list of meshes to return to the shape explorer
                    aMeshList.Add(m);

                }
            }

            ShapeExplorer.Instance.SearchResultsReceived(aMeshList);
        }
    }

    /// <summary>
    /// Merges a mesh's tag list into its record; a reply for a mesh MeshManager does not hold is
    /// ignored.
    /// </summary>
    private void GetMeshTagsReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            string meshUID = (string)aData["mesh_id"];
            var mesh = MeshManager.Instance.GetMeshData(meshUID);
            if (mesh != null)
            {
                var tags = (Dictionary<string, object>[])aData["MeshTags"];
                ExtractMeshTags(mesh, tags);
            }
        }
    }

    /// <summary>
    /// On success, removes each confirmed mesh ID from meshesToShare, the pending collection filled
    /// by MakeShapeElementsPublic. MeshIDs is a single comma-separated string, the same format
    /// MakeShapeElementsPublic joins the request with.
    /// </summary>
    private void MakeMeshesPublicReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            string[] meshUIDs = (aData["MeshIDs"] as string).Split(new[] {','});
            foreach (var meshUID in meshUIDs)
            {
                meshesToShare.Remove(meshUID);
            }
        }
    }

    /// <summary>
    /// Builds a temporary design around a single mesh returned for testing and loads it into the
    /// editor. ProductCreator.meshTypeForTest picks the layout: 100 or more makes a hero whose only
    /// part is the mesh, Classic makes a voxel design, and any other value makes a shaper design
    /// that shows the mesh with two shadow copies.
    /// </summary>
    public void GetTestMeshIdReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            string meshUID = (string)aData["MeshUID"];

            DesignInfo test = new DesignInfo();
            test.globalUID = meshUID;
            
            DataModelMesh m = new DataModelMesh();
            m.uniqueID = meshUID;
            m.meshName = (string)aData["MeshName"];
            m.meshType = (DataModel.MeshType) ProductCreator.meshTypeForTest;

            // Below 100 the reply carries the mesh geometry as base64 under encode, which is
            // decoded into the new mesh before it is registered.
            if (ProductCreator.meshTypeForTest < 100)
            {
                var byteArray = Convert.FromBase64String((string)aData["encode"]);
                m.DoDeserializeBase(byteArray);
            }

            if (aData.ContainsKey("localised_name"))
            {
                m.SetLocalisedName((string)aData["localised_name"]);
            }
            else
            {
                m.SetLocalisedName(m.meshName.Replace('_', ' '));
            }

            if (aData.ContainsKey("localised_description"))
            {
                m.SetLocalisedDescription((string)aData["localised_description"]);
            }
            else
            {
                // A missing description falls back to an empty string here, whereas
                // LargePictureUrl below is read without a presence check.
                m.SetLocalisedDescription(aData.ContainsKey("description") ? (string)aData["description"] : "");
            }
            m.largePictureUrl = (string) aData["LargePictureUrl"];

            // The mesh is registered with MeshManager before any design that references its
            // meshUID is loaded.
            MeshManager.Instance.AddMeshData(m);

            if (ProductCreator.meshTypeForTest >= 100)
            {
                test.designType = EnuDesignType.Hero;
                test.heroData = new DataModelHero();
                // The hero gets white skin and the first entry of the editor's hair colours, with
                // the test mesh as its single part.
                test.heroData.skinColor =
                    DataModelShape.Color32ToSerializableColor(Color.white);

                test.heroData.hairColor = DataModelShape.Color32ToSerializableColor(HeroEditor.Instance.hairColours[0]);
                test.heroData.parts = new List<DataHeroPartSetup>();
                var part = new DataHeroPartSetup();
                part.meshUID = meshUID;
                test.heroData.parts.Add(part);

                ProductCreator.Instance.LoadDesign(test.GetAnimationLength(), test);

            }
            else if (ProductCreator.meshTypeForTest != (int) DataModel.MeshType.Classic)
            {
                test.designType = EnuDesignType.Shaper;
                // The shape is stretched to 1 x 1 x 10 only for a Block mesh while meshRendering
                // is on and the product type is neither Babylon mesh variant; otherwise it is unit
                // size. Either way it is multiplied by initialScale, so initialScale 2 gives 2 x 2
                // x 20 in the stretched case.
                Vector3 size = (ProductCreator.meshRendering && ProductCreator.meshTypeForTest == (int) DataModel.MeshType.Block && SocialManager.Instance.productCreatorType != EnuProductType.BabylonMesh && SocialManager.Instance.productCreatorType != EnuProductType.BabylonMeshFromDesign) ? new Vector3(1, 1, 10) : Vector3.one;
                DataModelShape s = DataModelShape.CreateShape(meshUID, "", Vector3.zero, size * m.initialScale);
                s.SetColor(new Color(1, 1, 1, 1), "_Color");
                test.shapeList.Add(s);

                Vector3 pos = new Vector3(0f, 0f, 0f);
                var sc = 1f;
                // Two translucent black copies of the same mesh at the origin follow the main
                // white shape, the first more opaque than the second; sc is 1, so both match the
                // main shape's size.
                DataModelShape shadow1 = DataModelShape.CreateShape(meshUID, "", Vector3.zero, size * m.initialScale * sc);
                shadow1.SetColor(new Color(0f, 0f, 0f, 0.313725501f), "_Color");
                test.shapeList.Add(shadow1);
                DataModelShape shadow = DataModelShape.CreateShape(meshUID, "", pos, size * m.initialScale * sc);
                shadow.SetColor(new Color(0f, 0f, 0f, 0.196078435f), "_Color");
                test.shapeList.Add(shadow);
                
                // Edit rights are granted when the design's authorID equals the current user's ID.
                DesignManager.Instance.ConfigureEditor(test.designType, test.authorID == SocialManager.Instance.m_nUserID);
                ProductCreator.Instance.LoadDesign(test.GetAnimationLength(), test);
                Debug.Log("Shape positions "+ s.GetPosition(0) + " "+ shadow.GetPosition(0));
            }
            else
            {
                test.designType = EnuDesignType.Voxel;
                DesignManager.Instance.ConfigureEditor(test.designType, test.authorID == SocialManager.Instance.m_nUserID);
                ProductCreator.Instance.LoadDesign(test.GetAnimationLength(), test);

                // The voxel case also starts a World coroutine with the new mesh after loading the
                // design.
                StartCoroutine(World.Instance.AddCapture(m));
            }
        }
    }

    private void UploadMeshForValidationReply(Dictionary<string, object> aData)
    {
    }

    /// <summary>
    /// On success stores the storage account, container and sas string and records an expiry in
    /// Time.time seconds: expiryMins 30 gives Time.time + 1800. On failure image generation is
    /// paused for 600 seconds; SaveChanges only uploads images once timeToResumeGeneratingImages is
    /// in the past.
    /// </summary>
    private void GenerateStorageTokenReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            SocialManager.Instance.storageAccount = (string) aData["name"];
            SocialManager.Instance.storageContainer = (string) aData["container"];
            SocialManager.Instance.storageToken = (string) aData["sas"];
            int nExpiryMins = (int) aData["expiryMins"];

            SocialManager.Instance.storageTokenExpiryTime = Time.time + (nExpiryMins*60);
        }
        else
        {
            SocialManager.Instance.timeToResumeGeneratingImages = Time.time + 600f;
        }
    }

    /// <summary>
    /// Adds each non-empty advanced tutorial tag, trimmed, then marks the advanced challenges
    /// location as fetched for this session and shows the tags. On failure only the loading
    /// indicator is hidden, and fetchingTagInfo is cleared on both paths.
    /// </summary>
    private void GetAdvancedChallengeTagsReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            var tags = (Dictionary<string, object>[]) aData["tags"];

            for (int i = 0, c = tags.Length; i < c; ++ i) {

                string text = (string) tags[i]["tag_text"];

                if (!string.IsNullOrEmpty(text))
                {
                    ChallengeManager.Instance.AddAdvancedTutorialTag(text.Trim());
                }
            }

            ChallengeManager.Instance.locationsFetchedThisSession[(int)ChallengeManager.ChallengeLocation.advancedChallenges] = true;
            ChallengeManager.Instance.ShowAdvancedTutorialTags();
        } 
        else 
        {
            ChallengeManager.Instance.advancedChallengeTagLoading.SetActive(false);
        }
        ChallengeManager.Instance.fetchingTagInfo = false;
    }

    /// <summary>
    /// Only failure is surfaced, through an info popup; success needs no further action.
    /// </summary>
    private void UpdateWhoCanCommentReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] == 0)
        {
            PopupManager.Instance.ShowInfoPopup("Error",
                "Failed to update who can comment on your designs. Please try again.", "Ok", null, "", PopupType.message);
        }
    }

    /// <summary>
    /// A non-empty email in the reply sets memberLevel to 1 and saves the local user info whether
    /// or not result reports success; the open members-only popup, if there is one, then receives
    /// the success flag. An empty or null email skips both steps.
    /// </summary>
    private void SendMemberEmailReply(Dictionary<string, object> aData)
    {
            var success = ((int) aData["result"] != 0);
            if (!string.IsNullOrEmpty((string)aData["email"]))
            {
                SocialManager.Instance.localUserInfo.memberLevel = 1;
                SocialManager.Instance.localUserInfo.Save();
            
                if (PopupManager.Instance.currentMembersOnlyPopup != null)
                {
                    PopupManager.Instance.currentMembersOnlyPopup.SendMemberEmailResult(success);
                }
            }
    }

    /// <summary>
    /// Tells the current task-complete popup whether the reward was collected, based only on the
    /// result flag.
    /// </summary>
    public void CompleteTODOTaskReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] == 0)
        {
            TODOList.Instance.ui.currentTaskCompletePopup.FailedToCollectReward();
        }
        else
        {
            TODOList.Instance.ui.currentTaskCompletePopup.RewardReceived();
        }
    }

    /// <summary>
    /// Creates and saves a DataModelTODOTask for each task in the reply. Numeric fields arrive as
    /// strings; a null i_value or parent_id becomes -1, a null s_value becomes an empty string, and
    /// only t marks onboarding and cumulative as true.
    /// </summary>
    public void GetOnboardingTasksReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            var tasks = (Dictionary<string, object>[]) aData["tasks"];

            foreach (var taskData in tasks)
            {
                DataModelTODOTask task = new DataModelTODOTask();
                task.id = int.Parse((string) taskData["id"]);
                task.title = (string) taskData["title"];
                task.objective = (string) taskData["objective"];
                task.points = int.Parse((string) taskData["points"]);
                task.onboarding = (string) taskData["onboarding"] == "t";
                task.iValue = taskData["i_value"] != null ? int.Parse((string) taskData["i_value"]) : -1;
                task.sValue = taskData["s_value"] != null ? (string) taskData["s_value"] : "";
                task.parentId = taskData["parent_id"] != null ? int.Parse((string) taskData["parent_id"]) : -1;
                task.cumulative = (string) taskData["cumulative"] == "t";
                task.iconType = (string) taskData["icon_type"];

                task.Save();
            }
        }
    }

    /// <summary>
    /// A failed reply, or one without tasks, puts the to-do list UI into the Offline state instead
    /// of adding tasks.
    /// </summary>
    public void RefreshTODOTasksReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0 && aData.ContainsKey("tasks"))
        {
            TODOList.Instance.AddTasks((Dictionary<string, object>[]) aData["tasks"]);
        }
        else
        {
            TODOList.Instance.ui.SetState(TODOListUI.UIState.Offline);
        }
    }

    public void CompleteOnboardingTasksReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            if (aData.ContainsKey("todo_tasks"))
            {
                TODOList.Instance.AddTasks((Dictionary<string, object>[]) aData["todo_tasks"]);
            }
        }
    }

    /// <summary>
    /// Marks the local copy of the task synced and saves it, so SyncLocalToServerUserTasks will not
    /// send it again, then refills the task UI. A task ID with no local record is ignored.
    /// </summary>
    public void SyncUserTODOTaskReply(Dictionary<string, object> aData)
    {
        if ((int) aData["result"] != 0)
        {
            int taskId = int.Parse((string) aData["taskId"]);
            DataModelUserTODOTask task = MakerAssets.Instance.GetUserTODOTaskForTaskId(taskId);
            if (task != null)
            {
                task.isSynced = true;
                task.Save();
                Debug.Log("user task sync successful");

                // update the UI now that it's done
                TODOList.Instance.ui.RefillTasks();
            }
        }
    }

    //mark design as edited, for syncing to cloud
    public void SaveChanges(DesignInfo canvasInfo, bool bIsAutoSave = false, float fSnapshotTime = 0f, bool savingNewHero = false, bool localOnly = false)
    {
        // Saves the design locally, updates any active challenge record and, unless this is a
        // local-only autosave, uploads it. Editing a temporary hero returns at once unless
        // savingNewHero is set, and designs loaded to play a game are never saved.
        if (!savingNewHero && canvasInfo.designType == EnuDesignType.Hero && LoginManager.Instance.EditingTempHero)
            return;

        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
            return;

        // A design saved for the first time is registered as owned, which also puts it in the set
        // RemoveDeletedDesigns walks.
        if (!DesignManager.Instance.ownedDesigns.ContainsKey(canvasInfo.globalUID))
        {
            DesignManager.Instance.AddNewOwnedDesign(canvasInfo);
        }

        // Cleared before anything is written, so the local copy records that the server does not
        // yet hold these changes.
        canvasInfo.isSynced = false;

        //working with dates, so 2 cases:
        // old empty design : modification date = 0001/01/01 and creation date = 2010/08/02
        // any real design : modification date and creation date are set to the same time at manager.save
        DateTime modDate = canvasInfo.modificationDate;
        // Modification dates earlier than a fixed floor are raised to it, so a design with a
        // default date does not produce a huge age. The result is the age in seconds sent to
        // SaveDesign: a design last changed 90 seconds ago sends 90.
        DateTime maxDate = DateTime.Parse("2010-01-01");
        if ( modDate < maxDate )
        {
            modDate = maxDate;
        }
        int secondsSinceLastDateChange = (int)( System.DateTime.Now - modDate).TotalSeconds;

        // A local-only autosave does not count as an edit; every other save increments editCount.
        if (!(bIsAutoSave && localOnly))
        {
            canvasInfo.editCount++;
        }
        
        // Autosaves and designs whose content is not loaded write only metadata; a manual save of
        // loaded content writes everything, marked unsynced.
        if (bIsAutoSave || !canvasInfo.isDataLoaded)
        {
            canvasInfo.SaveMetadata(true);
        }
        else
        {
            canvasInfo.Save(synced:false);
        }

        // While a challenge is active, a save that is not a local-only autosave either rewrites
        // the user's challenge record or, when that test fails, tags a matching tutorial design;
        // the link fields below are checked on every save.
        if (ChallengeManager.Instance.activeChallenge != null)
        {
            if (!(bIsAutoSave && localOnly))
            {
                //update the user challenge if this is a new user design
                if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.profile || ChallengeManager.Instance.activeChallenge.UserDesignUID != canvasInfo.globalUID
                    || ChallengeManager.Instance.activeChallenge.Status == null || ChallengeManager.Instance.activeChallenge.Status == Challenge.CompleteStatus || ChallengeManager.Instance.activeChallenge.Status == Challenge.FailStatus)
                {
                    // The record is rewritten for profile challenges, for a design other than the
                    // one stored on the challenge, or when the status is null, complete or failed.
                    // An empty status is sent as started, and a complete, passed or failed
                    // curriculum status is sent as started as well.
                    string status = ChallengeManager.Instance.activeChallenge.Status;
                    string downloadStatus = status;
                    if (string.IsNullOrEmpty(status))
                    {
                        downloadStatus = Challenge.StartedStatus;
                    }

                    //curriculum can be repeated, so this shouldn't be fully completed if we save another branch
                    if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.curriculum &&
                        (status == Challenge.CompleteStatus || status == Challenge.PassStatus || status == Challenge.FailStatus))
                    {
                        downloadStatus = Challenge.StartedStatus;
                    }

                    // The local record is always updated; the server call follows only when
                    // connected and carries the existing three scores unchanged.
                    MakerAssets.Instance.UpdateUserChallenge(ChallengeManager.Instance.activeChallenge,
                        SocialManager.Instance.m_nUserID, canvasInfo.globalUID, downloadStatus, null, -1, -1, -1, -1);
                    if (SocialManager.Instance.m_bIsConnectedToInternet)
                    {
                        SocialManager.Instance.UpdateUserChallenge(canvasInfo.globalUID, downloadStatus, ChallengeManager.Instance.activeChallenge.id,
                            gameObject, -1, false, true,
                            ChallengeManager.Instance.activeChallenge.UserChallenge.score,
                            ChallengeManager.Instance.activeChallenge.UserChallenge.score2,
                            ChallengeManager.Instance.activeChallenge.UserChallenge.score3);
                        
                    }
                }

                else if (ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.tutorial && canvasInfo.tagDatas.Count == 0 && canvasInfo.designType == ChallengeManager.Instance.activeChallenge.module)
                {
                    //keep track of which tutorial this was based on with a tag so this design
                    //can show up in more places
                    canvasInfo.tagDatas.Add(new DataModelTag
                    {
                        text = (DesignInfo.CHALLENGE_TAG + ChallengeManager.Instance.activeChallenge.id), userID = SocialManager.Instance.m_nUserID, languageCode = SmartLocalization.LanguageManager.Instance.CurrentlyLoadedCulture.languageCode
                    });
                }
            }

            // The design's link fields follow the active challenge; metadata is saved again only
            // when the ID or title differs.
            if (canvasInfo.linkedId != ChallengeManager.Instance.activeChallenge.id || canvasInfo.linkedTitle != ChallengeManager.Instance.activeChallenge.title)
            {
                canvasInfo.challengeType = (int)ChallengeManager.Instance.activeChallenge.challengeType;
                canvasInfo.linkedId = ChallengeManager.Instance.activeChallenge.id;
                canvasInfo.linkedTitle = ChallengeManager.Instance.activeChallenge.title;
                canvasInfo.SaveMetadata();
            }
        }
        
        // Everything from here on is skipped by a local-only autosave. When offline or logged out,
        // only the save icon is shown and the method returns before reaching the autosave counter
        // below.
        if (!(bIsAutoSave && localOnly))
        {
            if (!SocialManager.IsConnectedToInternet || !SocialManager.IsLoggedIn)
            {
                if (ShapeManager.Instance != null)
                {
                    ShapeManager.Instance.ShowSaveIcon();
                }
                return;
            }

            // Shared designs also mark the meshes used by their shapes public through
            // MakeShapeElementsPublic.
            if (canvasInfo.isShared)
            {
                MakeShapeElementsPublic(canvasInfo.shapeList);
            }

            // Challenge tags are kept only if the ID after CHALLENGE_TAG names a challenge or
            // tutorial whose module matches this design type; a tag of CHALLENGE_TAG followed by
            // 42 survives only if challenge or tutorial 42 exists with the same module. Other tags
            // pass through, and the filtered list replaces tagDatas before upload.
            List<DataModelTag> filteredTags = new List<DataModelTag>();
            foreach (DataModelTag tag in canvasInfo.tagDatas)
            {
                // Ensure that third-party content isn't offered to other authors
                if (tag.text.StartsWith(DesignInfo.CHALLENGE_TAG) == false)
                {
                    filteredTags.Add(tag);
                    continue;
                }

                int id = int.Parse(tag.text.Substring(DesignInfo.CHALLENGE_TAG.Length));
                Challenge checkChallenge = ChallengeManager.Instance.GetChallengeById(id);
                if (checkChallenge == null)
                {
                    checkChallenge = MakerAssets.Instance.GetTutorialWithId(id);
                }

                if (checkChallenge == null || checkChallenge.module != canvasInfo.designType)
                {
                    Debug.Log("Removing tag " + tag.text);
                }
                else
                {
                    Debug.Log("Keeping tag " + tag.text);
                    filteredTags.Add(tag);
                }
            }
            canvasInfo.tagDatas = filteredTags;

            //create list of tags in string format
            var tags = new List<string>();
            foreach (DataModelTag tag in canvasInfo.tagDatas)
            {
                tags.Add(tag.text);
            }

            if (canvasInfo.globalUID == "")
            {
                Debug.LogError("UID is empty when saving design");
            }

            // Content is serialized only when loaded, otherwise null is sent; the format depends
            // on design type: doodle data, bone info for avatars, hero data for Hero and HeroLook,
            // and the shape list for everything else.
            var serializedShapes =
                    (canvasInfo.isDataLoaded
                        ? (canvasInfo.designType == EnuDesignType.Doodler
                            ? canvasInfo.DoodleToByteArray()
                            : (canvasInfo.designType == EnuDesignType.Avatar
                                ? canvasInfo.BoneInfoToByteArray()
                                : (canvasInfo.designType == EnuDesignType.Hero || canvasInfo.designType == EnuDesignType.HeroLook
                                    ? canvasInfo.HeroDataToByteArray()
                                    : canvasInfo.ShapesToByteArray())))
                        : null);

            // Voxel designs with game data send that instead of the shape list.
            if (canvasInfo.designType == EnuDesignType.Voxel && canvasInfo.gameData != null)
            {
                serializedShapes = canvasInfo.ItemsToGameData();
            }

            // linkedId goes in the challenge slot or the profile slot depending on challengeType,
            // with 0 in the other; voxel saves also send the comma-joined meshes World has used,
            // and the replay flag is set when replay data or any undo entries exist.
            SocialManager.Instance.SaveDesign(canvasInfo.globalUID, canvasInfo.parentUID, canvasInfo.baseParentUID,
                canvasInfo.title, canvasInfo.description, canvasInfo.bgColor, canvasInfo.cost, canvasInfo.originalCost, (int)canvasInfo.designType,
                canvasInfo.otherData, serializedShapes,
                canvasInfo.GetCameraData(), secondsSinceLastDateChange, canvasInfo.editCount, Mathf.RoundToInt(canvasInfo.editingTime), canvasInfo.hasImportedData, string.Join(",", tags.ToArray()), canvasInfo.isShared, canvasInfo.isCustomisable, bIsAutoSave, 
                    canvasInfo.hasReplayData || canvasInfo.undoList.Count>0,
                canvasInfo.designType == EnuDesignType.Voxel ? string.Join(",", World.Instance.meshesUsed.ToArray()) : "", canvasInfo.meshUid, canvasInfo.readOnly,
                (canvasInfo.challengeType != (int) Challenge.ChallengeType.profile ? canvasInfo.linkedId : 0), canvasInfo.challengeType, (canvasInfo.challengeType == (int) Challenge.ChallengeType.profile ? canvasInfo.linkedId : 0), gameObject);

            // An existing PlayerPrefs entry keyed by the design UID is blanked once the upload
            // request has been made.
            if (PlayerPrefs.HasKey(canvasInfo.globalUID))
            {
                PlayerPrefs.SetString(canvasInfo.globalUID, string.Empty);
            }

            // Images upload only when a snapshot exists and any pause set by a failed storage
            // token reply has ended.
            if (canvasInfo.snapshotTexture != null && SocialManager.Instance.timeToResumeGeneratingImages < Time.time)
            {
                StartCoroutine(SocialManager.Instance.UploadDesignImages(canvasInfo));
            }
        }

        // Counts autosaves per design, restarting at zero when a different design is autosaved.
        // The twentieth autosave on the same design awards ten_minutes_on_a_design once, if
        // online; later saves pass 20 and do not award again.
        if (bIsAutoSave)
        {
            if (canvasInfo.globalUID != _lastSavedDesignId)
            {
                _numSavesOnThisDesign = 0;
                _lastSavedDesignId = canvasInfo.globalUID;
            }
            
            _numSavesOnThisDesign++;
            if (_numSavesOnThisDesign == 20)
            {
                if (SocialManager.Instance.m_bIsConnectedToInternet)
                {
                    SocialManager.Instance.AwardPoints("ten_minutes_on_a_design");
                }
            }
        }
    }

    /// <summary>
    /// Marks each mesh used by the design's shapes as public, saves its metadata locally and queues
    /// its ID, then asks the server to publish every pending ID. Text shapes, empty meshUIDs,
    /// unknown meshes, generated meshes and meshes already public are skipped. IDs stay in
    /// meshesToShare until MakeMeshesPublicReply confirms them, so IDs from earlier calls are
    /// included again in the next request.
    /// </summary>
    public void MakeShapeElementsPublic(List<DataModelShape> shapeList)
    {
        foreach (DataModelShape shape in shapeList)
        {
            string meshUID = shape.modelBase.meshUID;

            //test mesh, or blank mesh for text shape, don't make this direct public cause it will be in test folder and deleted when exiting it
            if (!shape.modelBase.isText && meshUID != "")
            {
                DataModelMesh m = MeshManager.Instance.GetMeshData(meshUID);

                if (m != null)
                {
                    if (m.isPublic == false && m.isGenerated == false)
                    {
                        m.isPublic = true;
                        m.SaveMetadata(false);
                        meshesToShare.Add(meshUID);
                    }
                }
            }
        }
        // Local changes are kept even when offline; the queued IDs go out on a later call once
        // logged in and connected.
        if (!SocialManager.IsLoggedIn || !SocialManager.IsConnectedToInternet)
            return;

        if (meshesToShare.Count > 0)
        {
            SocialManager.Instance.MakeMeshesPublic(string.Join(",", meshesToShare.ToArray()), gameObject);
        }
    }

    /// <summary>
    /// Requests server deletion of each owned design flagged isDeleted, only when online. The
    /// values are copied into a list first, so changes to ownedDesigns during the loop do not
    /// disturb its enumeration.
    /// </summary>
    private void RemoveDeletedDesigns()
    {
        List<DesignInfo> designList = new List<DesignInfo>(DesignManager.Instance.ownedDesigns.Values);

        foreach (DesignInfo entry in designList)
        {
            if (entry.isDeleted)
            {
                if (SocialManager.IsConnectedToInternet)
                {
                    SocialManager.Instance.DeleteLevel(entry.globalUID, gameObject);
                }
            }
        }
    }

    /// <summary>
    /// Reads every file in the user challenges folder, deserializes it, and sends each record not
    /// marked synced to the server. Each file is read into a buffer sized to its length, and files
    /// that fail to deserialize are logged and skipped.
    /// </summary>
    public void SyncLocalToServerUserChallenges()
    {
        DirectoryInfo challengesDir = new DirectoryInfo(MakerAssets.PATH_USER_CHALLENGES);
        FileInfo[] challengeFiles = challengesDir.GetFiles();

        foreach (FileInfo file in challengeFiles)
        {
            FileStream stream = file.OpenRead();
            UserChallenge userChallenge = new UserChallenge();
            var bytes = new byte[file.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Close();
            if (userChallenge.Deserialize(bytes))
            {
                if (!userChallenge.isSynced)
                {
                    Debug.Log("user challenge " + userChallenge.userId +"_"+ userChallenge.challengeId+"_"+userChallenge.designUID + " not synced! syncing...");
                    SocialManager.Instance.SyncUserChallenge(userChallenge,gameObject);
                }
            }
            else
            {
                Debug.Log("Deserializing challenge " + file.FullName + " failed");
            }
        }
    }

    /// <summary>
    /// Runs the same pass over stored user to-do tasks; SyncUserTODOTaskReply sets isSynced on
    /// success, so those tasks are skipped on the next pass.
    /// </summary>
    public void SyncLocalToServerUserTasks()
    {
        DirectoryInfo tasksDir = new DirectoryInfo(MakerAssets.PATH_USER_TODO_TASKS);
        FileInfo[] taskFiles = tasksDir.GetFiles();

        foreach (FileInfo file in taskFiles)
        {
            FileStream stream = file.OpenRead();
            DataModelUserTODOTask task = new DataModelUserTODOTask();
            var bytes = new byte[file.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Close();
            if (task.Deserialize(bytes))
            {
                if (!task.isSynced)
                {
                    Debug.Log("user task " + task.userId + "_" + task.taskId + " not synced! syncing...");
                    SocialManager.Instance.SyncUserTODOTask(task, gameObject);
                }
            }
            else
            {
                Debug.Log("Deserializing user task " + file.FullName + " failed");
            }
        }
    }
}
