/*
 * Handles server replies for challenge lists, meshes, tags, owned designs, hero mesh unlocks and
 * log emails, and turns each reply dictionary into changes on the shared singletons
 * (ChallengeManager, MeshManager, ShapeManager, ShapeExplorer, HeroEditor). Most handlers read an
 * int "result" first. For mesh, edit, delete and email replies, non-zero is the success path and
 * zero the failure path. The coroutine handlers first wait for startup or local mesh loading to
 * finish, so replies are not merged into half-loaded state. ParseMesh merges server fields into an
 * existing or new DataModelMesh and saves its metadata, using ExtractMeshTags to rebuild tags.
 * ProcessMeshes deserializes queued meshes one group per call.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DataModel;
using SmartLocalization;
using UnityEngine;

public partial class HandleSocialEvents : MonoBehaviour
{
	/// <summary>
	/// Waits a frame at a time until ReferenceManagerStart.Instance exists, then clears the waiting
	/// and fetching flags before looking at the reply, so they are cleared on every path, including
	/// the type-mismatch exit.
	/// </summary>
	private IEnumerator GetUserChallengesReply(Dictionary<string, object> aData)
	{
		while (ReferenceManagerStart.Instance == null)
		{
			yield return null;
		}
		isWaitingForChallenges = false;
		// num is the requested challenge type parsed from a string, or -1 when the reply names
		// none; it picks the indexing scheme below.
		int num = ((!aData.ContainsKey("challenge_type")) ? (-1) : int.Parse((string)aData["challenge_type"]));
		ChallengeManager.Instance.fetchingChallengeInfo = false;
		// With result 0 the page key is removed from fetchingPages, or the whole set is emptied
		// when no page is named, and the list is redrawn only if its root object is active.
		if ((int)aData["result"] == 0)
		{
			if (aData.ContainsKey("page"))
			{
				int key = (int)aData["page"];
				ChallengeManager.Instance.fetchingPages.Remove(key);
			}
			else
			{
				ChallengeManager.Instance.fetchingPages.Clear();
			}
			if (ChallengeManager.Instance.rootObject.activeInHierarchy)
			{
				ChallengeManager.Instance.FillChallenges(-1, "", -1);
			}
		}
		else if (aData.ContainsKey("challenges"))
		{
			if (aData.ContainsKey("challenge_type") && (int)ChallengeManager.Instance.currentLocation != int.Parse((string)aData["challenge_type"]))
			{
				Debug.Log("Ignoring GetUserChallengesReply as challenge type doesn't match");
				yield break;
			}
			// On this path "page" must be present, because the cast is unguarded.
			int num2 = (int)aData["page"];
			ChallengeManager.Instance.fetchingPages.Remove(num2);
			int num3 = -1;
			if (aData.ContainsKey("numCompleted"))
			{
				num3 = (int)aData["numCompleted"];
				ChallengeManager.Instance.numCompleted = num3;
			}
			Dictionary<string, object>[] array = (Dictionary<string, object>[])aData["challenges"];
			int num4 = 0;
			Dictionary<string, object>[] array2 = array;
			foreach (Dictionary<string, object> dictionary in array2)
			{
				Challenge challenge = ChallengeManager.Instance.ParseChallenge(dictionary);
				// Types 0 to 2 index challenges from 0 within this reply. Every other type,
				// including -1, gets a page-based index: if PerPage were 12, the second challenge
				// (num4 = 1) on page 3 lands at 12 * 2 + 1 = 25. Dev caching saves types 0 to 2
				// and type 4 only.
				if (num >= 0 && num <= 2)
				{
					// For type 1 the first challenge's curriculumLevel becomes the user's
					// curriculum, both in SocialManager and in the saved local user info.
					if (num == 1 && num4 == 0)
					{
						SocialManager.Instance.curriculum = challenge.curriculumLevel;
						SocialManager.Instance.localUserInfo.curriculum = challenge.curriculumLevel;
						SocialManager.Instance.localUserInfo.Save();
					}
					challenge.idx = num4;
					ChallengeManager.Instance.AddChallenge(num4, challenge);
					num4++;
					if (ChallengeManager.Instance.enableDevChallengeCaching)
					{
						// The first two characters of the culture code are the cache key;
						// Substring throws if the code is shorter than two characters.
						string languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);
						challenge.Save(languageCode, -1);
					}
				}
				else
				{
					int num5 = ChallengeManager.PerPage * (num2 - 1) + num4;
					challenge.idx = num5;
					ChallengeManager.Instance.AddChallenge(num5, challenge);
					num4++;
					if (ChallengeManager.Instance.enableDevChallengeCaching && num == 4)
					{
						string languageCode2 = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);
						challenge.Save(languageCode2, -1);
					}
				}
			}
			// When a type was given, it is recorded as fetched this session and as the loaded
			// location; the parsed type is used directly as an index into
			// locationsFetchedThisSession.
			if (num != -1)
			{
				ChallengeManager.Instance.locationsFetchedThisSession[int.Parse((string)aData["challenge_type"])] = true;
				ChallengeManager.Instance.currentLoadedChallenges = (ChallengeManager.ChallengeLocation)num;
			}
			if (LoginManager.Instance.creatingUser)
			{
				ChallengeManager.Instance.CompleteHeroChallenge();
			}
			// Only the presence of "setPage" matters; its value is never read.
			if (aData.ContainsKey("setPage"))
			{
				ChallengeManager.Instance.openPage = num2;
			}
			// An empty string means no challenge is highlighted when the list is filled.
			string highlightChallenge = ((!aData.ContainsKey("designUID")) ? "" : ((string)aData["designUID"]));
			ChallengeManager.Instance.FillChallenges(num2, highlightChallenge, -1);
		}
	}

	/// <summary>
	/// On success the locally known mesh is marked as on the server and its metadata saved.
	/// _addMeshCallsInProgress is decremented whatever the result.
	/// </summary>
	private void AddMeshReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] != 0)
		{
			string name = (string)aData["MeshUID"];
			DataModelMesh meshData = MeshManager.Instance.GetMeshData(name);
			meshData.isOnServer = true;
			meshData.SaveMetadata(false);
		}
		_addMeshCallsInProgress--;
	}

	/// <summary>
	/// Only a successful edit is passed on to MeshImporter; failures are ignored silently.
	/// </summary>
	private void EditMeshReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] != 0)
		{
			string name = (string)aData["MeshUID"];
			MeshImporter.Instance.MeshEdited(name);
		}
	}

	/// <summary>
	/// On success, deletes the local mesh file, its metadata and both preview images, but only
	/// after IsInMeshesFolder confirms the name resolves inside the meshes folder.
	/// </summary>
	private void DeleteMeshReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] == 0)
		{
			return;
		}
		string name = (string)aData["MeshUID"];
		if (!IsInMeshesFolder(name))
		{
			return;
		}
		FileInfo fileInfo = new FileInfo(MakerAssets.PATH_MESHES + name + ".msh");
		if (fileInfo.Exists)
		{
			fileInfo.Delete();
		}
		fileInfo = new FileInfo(MakerAssets.PATH_MESHES + name + ".mshmeta");
		if (fileInfo.Exists)
		{
			fileInfo.Delete();
		}
		// The .png preview is preferred; the .jpg is tried only when no .png exists, so if both
		// exist only the .png is deleted.
		string text = MakerAssets.PATH_MESHES + name + ".png";
		fileInfo = new FileInfo(text);
		if (!fileInfo.Exists)
		{
			fileInfo = new FileInfo(text.Replace(".png", ".jpg"));
		}
		if (fileInfo.Exists)
		{
			fileInfo.Delete();
		}
		text = MakerAssets.PATH_MESHES + name + "_lrg.png";
		fileInfo = new FileInfo(text);
		if (!fileInfo.Exists)
		{
			fileInfo = new FileInfo(text.Replace(".png", ".jpg"));
		}
		if (fileInfo.Exists)
		{
			fileInfo.Delete();
		}
	}

	/// <summary>
	/// Resolves both the folder itself (the "_" file name makes GetDirectoryName return the folder)
	/// and the mesh path to full paths and compares their directories ordinally. A name such as
	/// "../x" or "sub/x" resolves to another directory and returns false.
	/// </summary>
	private static bool IsInMeshesFolder(string name)
	{
		string folder = Path.GetDirectoryName(Path.GetFullPath(MakerAssets.PATH_MESHES + "_"));
		string target = Path.GetDirectoryName(Path.GetFullPath(MakerAssets.PATH_MESHES + name + ".msh"));
		return string.Equals(folder, target, System.StringComparison.Ordinal);
	}

	/// <summary>
	/// On failure, shows a popup with the server's "msg" or a localized fallback. On success, loads
	/// the base64 mesh payload into the known mesh, or into one built by MeshImporter when its
	/// panel waits for this UID. In both cases the "receiver" object is notified at the end.
	/// </summary>
	private void GetMeshDataReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] == 0)
		{
			SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(instance.GetTextValue("PopupTitle50"), aData.ContainsKey("msg") ? ((string)aData["msg"]) : instance.GetTextValue("PopupContent11"), instance.GetTextValue("ButtonOk"));
		}
		else
		{
			string text = (string)aData["MeshUID"];
			DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(text);
			if (MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.IsWaitingOnMesh(text))
			{
				if (dataModelMesh == null)
				{
					dataModelMesh = MeshImporter.Instance.DataModelMeshFromData(text, aData);
				}
				else
				{
					MeshImporter.Instance.CurrentMesh = dataModelMesh;
				}
			}
			// When the mesh is unknown and the importer is not waiting on it, the payload is
			// dropped but the receiver is still notified.
			if (dataModelMesh != null)
			{
				byte[] dataToDeserialize = System.Convert.FromBase64String((string)aData["encode"]);
				dataModelMesh.DoDeserializeBase(dataToDeserialize);
				// The server date is treated as UTC and converted to local time; an unparsable
				// date falls back to the current local time.
				if (System.DateTime.TryParse((string)aData["ModificationDate"], out dataModelMesh.modificationDate))
				{
					dataModelMesh.modificationDate = System.DateTime.SpecifyKind(dataModelMesh.modificationDate, System.DateTimeKind.Utc).ToLocalTime();
				}
				else
				{
					dataModelMesh.modificationDate = System.DateTime.Now;
				}
				dataModelMesh.Save(true, true, false, false);
				dataModelMesh.OnMeshChanged();
				// If this mesh is the shape queued for adding, it is placed according to the
				// design type: voxel designs capture it, a ToyDesigner design with an occupied
				// attachment point replaces that shape, and anything else adds it at the origin.
				// shapeToAdd is then cleared so a later reply does not add it again.
				if (ShapeManager.Instance.shapeToAdd == text && ShapeManager.Instance.GetDesign() != null)
				{
					if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
					{
						StartCoroutine(World.Instance.AddCapture(dataModelMesh));
					}
					else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner && ShapeManager.Instance.selectedAttachmentPoint != null && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null)
					{
						ShapeManager.Instance.ReplaceShape(text);
					}
					else
					{
						ShapeManager.Instance.AddAndSelectShape(Vector3.zero, text, true, ShapeManager.Instance.shouldStackOnOtherShapes, false, false, -1f);
					}
					ShapeManager.Instance.shapeToAdd = "";
				}
			}
		}
		// The as-cast yields null for a non-GameObject and the bool conversion also rejects
		// destroyed objects; DontRequireReceiver keeps SendMessage quiet when no
		// OnMeshDataReceived method exists.
		GameObject gameObject = aData["receiver"] as GameObject;
		if ((bool)gameObject && gameObject.activeSelf)
		{
			gameObject.SendMessage("OnMeshDataReceived", SendMessageOptions.DontRequireReceiver);
		}
	}

	/// <summary>
	/// Appends each tag whose (text, user id) pair is not already on the design; a null user id
	/// becomes -1. New tags get the UI's current language code. The "user_id" key must be present,
	/// though its value may be null.
	/// </summary>
	public void ExtractDesignTags(DesignInfo designInfo, Dictionary<string, object>[] aTags)
	{
		for (int i = 0; i < aTags.Length; i++)
		{
			int num = -1;
			if (aTags[i]["user_id"] != null)
			{
				num = int.Parse((string)aTags[i]["user_id"]);
			}
			string text = (string)aTags[i]["TagText"];
			bool flag = false;
			foreach (DataModelTag tagData in designInfo.tagDatas)
			{
				if (tagData.text == text && num == tagData.userID)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				DataModelTag dataModelTag = new DataModel.DataModelTag();
				dataModelTag.text = text;
				dataModelTag.userID = num;
				dataModelTag.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
				designInfo.tagDatas.Add(dataModelTag);
			}
		}
	}

	/// <summary>
	/// Like ExtractDesignTags, but the key checks tolerate missing fields, the language comes from
	/// the tag itself (default "en-GB"), and a duplicate pair updates the existing tag's language
	/// instead of being skipped.
	/// </summary>
	public static void ExtractMeshTags(DataModelMesh dataModelMesh, Dictionary<string, object>[] aTags)
	{
		for (int i = 0; i < aTags.Length; i++)
		{
			int num = -1;
			if (aTags[i].ContainsKey("user_id") && aTags[i]["user_id"] != null)
			{
				num = int.Parse((string)aTags[i]["user_id"]);
			}
			string text = "en-GB";
			if (aTags[i].ContainsKey("language_code") && aTags[i]["language_code"] != null)
			{
				text = (string)aTags[i]["language_code"];
			}
			string text2 = (string)aTags[i]["TagText"];
			bool flag = false;
			foreach (DataModelTag tagData in dataModelMesh.tagDatas)
			{
				if (tagData.text == text2 && num == tagData.userID)
				{
					flag = true;
					tagData.languageCode = text;
					break;
				}
			}
			if (!flag)
			{
				DataModelTag dataModelTag = new DataModel.DataModelTag();
				dataModelTag.text = text2;
				dataModelTag.userID = num;
				dataModelTag.languageCode = text;
				dataModelMesh.tagDatas.Add(dataModelTag);
			}
		}
	}

	/// <summary>
	/// Rebuilds _ownedDesigns from scratch and skips designs ParseDesign returns null for. Any
	/// design tagged "_maze_in_progress" is given the maze challenge type and its metadata is
	/// saved. _parsingOwnedDesigns is cleared only after the loop.
	/// </summary>
	private void ProcessOwnedDesigns(Dictionary<string, object>[] aDesigns)
	{
		_ownedDesigns.Clear();
		Dictionary<string, object>[] array = aDesigns;
		foreach (Dictionary<string, object> aDesignData in array)
		{
			DesignInfo designInfo = ParseDesign(aDesignData);
			if (designInfo != null)
			{
				_ownedDesigns.Add(designInfo);
				bool flag = designInfo.tagDatas.Exists((DataModelTag x) => x.text == "_maze_in_progress");
				if (flag)
				{
					designInfo.challengeType = (int)Challenge.ChallengeType.maze;
					designInfo.SaveMetadata(true);
				}
			}
		}
		_parsingOwnedDesigns = false;
	}

	/// <summary>
	/// Processes only the group of the first entry in meshesToConvert; entries from other groups
	/// are skipped and wait for a later call. Processed entries stay in the list, marked complete,
	/// and the group id is then queued in meshGroupsReadyToProcess.
	/// </summary>
	private void ProcessMeshes()
	{
		string text = null;
		for (int i = 0; i < meshesToConvert.Count; i++)
		{
			ConvertableDataModelMesh convertableDataModelMesh = meshesToConvert[i];
			if (text == null)
			{
				text = convertableDataModelMesh.groupId;
			}
			if (convertableDataModelMesh.groupId != text)
			{
				continue;
			}
			byte[] dataToDeserialize = System.Convert.FromBase64String(convertableDataModelMesh.bufferString);
			convertableDataModelMesh.dataModelMesh.DoDeserializeBase(dataToDeserialize);
			// Drawer flags are only ever set true here from the ID sets; a mesh missing from a set
			// keeps its current flag.
			if (convertableDataModelMesh.bMissingMeshesInDrawer)
			{
				if (meshInDrawerIDs.Contains(convertableDataModelMesh.dataModelMesh.uniqueID))
				{
					convertableDataModelMesh.dataModelMesh.isInDrawer = true;
				}
				if (meshInToyDesignerDrawerIDs.Contains(convertableDataModelMesh.dataModelMesh.uniqueID))
				{
					convertableDataModelMesh.dataModelMesh.isInToyDesignerDrawer = true;
				}
				if (meshInVoxelDrawerIDs.Contains(convertableDataModelMesh.dataModelMesh.uniqueID))
				{
					convertableDataModelMesh.dataModelMesh.isInVoxelDrawer = true;
				}
			}
			convertableDataModelMesh.dataModelMesh.Save(true, true, false, false);
			// On low-memory devices, captured OBJ meshes drop their base data after saving, so
			// only the saved copy keeps it.
			if (convertableDataModelMesh.dataModelMesh.meshType == DataModel.MeshType.CaptureObj && convertableDataModelMesh.bMissingMeshesInDrawer && PerfManager.Instance.IsLowMemoryDevice())
			{
				convertableDataModelMesh.dataModelMesh.ClearBaseData();
			}
			MeshManager.Instance.AddMeshData(convertableDataModelMesh.dataModelMesh);
			convertableDataModelMesh.complete = true;
		}
		meshGroupsReadyToProcess.Add(text);
	}

	/// <summary>
	/// Drops replies that no longer match ShapeExplorer's selection. Only the first target key
	/// present is checked, in the order mesh, pack, then category, and a reply with no target key
	/// is accepted. Pack and category targets set isPack.
	/// </summary>
	private void GetMeshTopDesignsAndRelatedReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] == 0)
		{
			return;
		}
		bool isPack = false;
		if (aData.ContainsKey("targetMeshId"))
		{
			if ((string)aData["targetMeshId"] != ShapeExplorer.Instance.SelectedMeshId)
			{
				return;
			}
		}
		else if (aData.ContainsKey("targetPackId"))
		{
			isPack = true;
			if (int.Parse((string)aData["targetPackId"]) != ShapeExplorer.Instance.SelectedPackId)
			{
				return;
			}
		}
		else if (aData.ContainsKey("targetInternalCategory"))
		{
			isPack = true;
			if ((string)aData["targetInternalCategory"] != ShapeExplorer.Instance.SelectedPackCategory)
			{
				return;
			}
		}
		// index is shared with the ParseDesigns callback. If ParseDesigns calls back only after
		// yielding, index is still 0 when the loop below runs, so every top-design slot is cleared
		// first and filled later.
		int index = 0;
		if (aData.ContainsKey("topDesigns"))
		{
			Dictionary<string, object>[] aDesigns = (Dictionary<string, object>[])aData["topDesigns"];
			StartCoroutine(ParseDesigns(aDesigns, delegate(List<DesignInfo> aMatchingDesigns)
			{
				foreach (DesignInfo item2 in aMatchingDesigns)
				{
					ShapeExplorer.Instance.SetTopDesign(index, item2, isPack);
					index++;
				}
			}));
		}
		if (index < ShapeExplorer.Instance.shapeInfoTopDesigns.Length)
		{
			for (int i = index; i < ShapeExplorer.Instance.shapeInfoTopDesigns.Length; i++)
			{
				ShapeExplorer.Instance.SetTopDesign(i, null, isPack);
			}
		}
		// Related meshes are handed to GetBasicMeshInfoReply with the whole reply; otherwise each
		// related-mesh slot shows its no-result object.
		if (aData.ContainsKey("relatedMeshes"))
		{
			GetBasicMeshInfoReply(aData);
			return;
		}
		for (int j = 0; j < ShapeExplorer.Instance.onDragShapeRelatedMeshes.Length; j++)
		{
			ShapeExplorer.Instance.onDragShapeRelatedMeshes[j].noResultObject.SetActive(true);
		}
	}

	/// <summary>
	/// Delays GetBasicMeshInfoReply until isLoadingLocalMeshes is false.
	/// </summary>
	private IEnumerator GetMeshInfoOnLoginReply(Dictionary<string, object> aData)
	{
		while (MakerAssets.Instance.isLoadingLocalMeshes)
		{
			yield return null;
		}
		GetBasicMeshInfoReply(aData);
	}

	/// <summary>
	/// After local meshes load and only while logged in, sets each mesh of type 100 or higher as
	/// unlocked exactly when its UID appears in unlockedHeroMeshes. Metadata is saved only when the
	/// unlocked flag changes, so an updated unlockedOn alone stays in memory.
	/// </summary>
	private IEnumerator SetLockedStatusOfHeroMeshesCoroutine(Dictionary<string, object> aData)
	{
		while (MakerAssets.Instance.isLoadingLocalMeshes)
		{
			yield return null;
		}
		isWaitingForHeroMeshes = false;
		if (!isLoggedIn)
		{
			yield break;
		}
		Dictionary<string, object>[] unlockedHeroes = (Dictionary<string, object>[])aData["unlockedHeroMeshes"];
		foreach (DataModelMesh mesh in MeshManager.Instance.Meshes.Values)
		{
			if ((int)mesh.meshType < 100)
			{
				continue;
			}
			bool flag = false;
			Dictionary<string, object>[] array = unlockedHeroes;
			foreach (Dictionary<string, object> dictionary in array)
			{
				if ((string)dictionary["mesh_uid"] == mesh.uniqueID)
				{
					flag = true;
					// A null or unparsable created_at falls back to the current local time; a
					// parsed one is treated as UTC.
					if (dictionary["created_at"] != null && System.DateTime.TryParse((string)dictionary["created_at"], out mesh.unlockedOn))
					{
						mesh.unlockedOn = System.DateTime.SpecifyKind(mesh.unlockedOn, System.DateTimeKind.Utc).ToLocalTime();
					}
					else
					{
						mesh.unlockedOn = System.DateTime.Now;
					}
					break;
				}
			}
			if (mesh.unlocked != flag)
			{
				mesh.unlocked = flag;
				mesh.SaveMetadata(false);
			}
		}
		if ((bool)HeroEditor.Instance)
		{
			HeroEditor.Instance.ReselectSelectedSlot();
		}
	}

	/// <summary>
	/// Returns the existing mesh for the UID, or creates one and registers it with MeshManager
	/// before filling it. Meshes flagged wasDeleted return null and are left untouched. Unguarded
	/// keys such as "OwnerUID", "UseCount", "cost" and "design_uid" must be present.
	/// </summary>
	public DataModelMesh ParseMesh(Dictionary<string, object> meshData)
	{
		string text = (string)meshData["MeshUID"];
		System.DateTime result;
		if (System.DateTime.TryParse((string)meshData["ModificationDate"], out result))
		{
			result = System.DateTime.SpecifyKind(result, System.DateTimeKind.Utc).ToLocalTime();
		}
		else
		{
			result = System.DateTime.Now;
		}
		DataModelMesh dataModelMesh = MeshManager.Instance.GetMeshData(text);
		if (dataModelMesh == null)
		{
			dataModelMesh = new DataModelMesh();
			dataModelMesh.uniqueID = text;
			MeshManager.Instance.AddMeshData(dataModelMesh);
		}
		else if (dataModelMesh.wasDeleted)
		{
			return null;
		}
		// A texture loaded while a response was awaited is discarded.
		if (dataModelMesh.waitingForResponse)
		{
			dataModelMesh.texture = null;
		}
		dataModelMesh.waitingForResponse = false;
		dataModelMesh.meshName = (string)meshData["DisplayName"];
		if (meshData.ContainsKey("localised_name"))
		{
			dataModelMesh.SetLocalisedName((string)meshData["localised_name"]);
		}
		else
		{
			dataModelMesh.SetLocalisedName(dataModelMesh.meshName.Replace('_', ' '));
		}
		if (meshData.ContainsKey("localised_description"))
		{
			dataModelMesh.SetLocalisedDescription((string)meshData["localised_description"]);
		}
		else
		{
			dataModelMesh.SetLocalisedDescription((string)meshData["description"]);
		}
		// A missing type maps to 0; numeric fields arrive as strings, and booleans are the string
		// "t".
		dataModelMesh.meshType = (DataModel.MeshType)((!meshData.ContainsKey("type")) ? 0 : int.Parse((string)meshData["type"]));
		dataModelMesh.pictureUrl = ((!meshData.ContainsKey("picture_url")) ? "" : ((string)meshData["picture_url"]));
		dataModelMesh.largePictureUrl = ((!meshData.ContainsKey("large_picture_url")) ? "" : ((string)meshData["large_picture_url"]));
		dataModelMesh.extraTextureUrl = ((!meshData.ContainsKey("extra_picture_url")) ? "" : ((string)meshData["extra_picture_url"]));
		dataModelMesh.languageCode = ((!meshData.ContainsKey("language_code")) ? "" : ((string)meshData["language_code"]));
		dataModelMesh.ownerID = int.Parse((string)meshData["OwnerUID"]);
		dataModelMesh.isPublic = (string)meshData["IsPublic"] == "t";
		dataModelMesh.useCount = int.Parse((string)meshData["UseCount"]);
		dataModelMesh.modificationDate = result;
		dataModelMesh.source_link = (string)meshData["source_link"];
		dataModelMesh.parentUID = ((!meshData.ContainsKey("parent_uid") || meshData["parent_uid"] == null) ? null : ((string)meshData["parent_uid"]));
		// Basic shapes (type 1 or lower, listed in _basicShapeIds) and classic Shape meshes in
		// _classicShapeIds are always unlocked; other meshes take the server's "unlocked" flag.
		if (((int)dataModelMesh.meshType <= 1 && _basicShapeIds.Contains(text)) || (dataModelMesh.meshType == DataModel.MeshType.Shape && _classicShapeIds.Contains(text)))
		{
			dataModelMesh.unlocked = true;
		}
		else
		{
			dataModelMesh.unlocked = meshData.ContainsKey("unlocked") && (string)meshData["unlocked"] == "t";
		}
		dataModelMesh.designUid = (string)meshData["design_uid"];
		dataModelMesh.isOnServer = true;
		// unlockedOn changes only when the key is present and non-null; otherwise the previous
		// value is kept.
		if (meshData.ContainsKey("unlocked_on") && meshData["unlocked_on"] != null)
		{
			if (System.DateTime.TryParse((string)meshData["unlocked_on"], out dataModelMesh.unlockedOn))
			{
				dataModelMesh.unlockedOn = System.DateTime.SpecifyKind(dataModelMesh.unlockedOn, System.DateTimeKind.Utc).ToLocalTime();
			}
			else
			{
				dataModelMesh.unlockedOn = System.DateTime.Now;
			}
		}
		dataModelMesh.cost = int.Parse((string)meshData["cost"]);
		dataModelMesh.originalCost = ((!meshData.ContainsKey("original_cost") || meshData["original_cost"] == null) ? 0 : int.Parse((string)meshData["original_cost"]));
		if (meshData.ContainsKey("category"))
		{
			dataModelMesh.category = (string)meshData["category"];
		}
		if (meshData.ContainsKey("rarity"))
		{
			dataModelMesh.rarity = (string)meshData["rarity"];
		}
		// Tags are rebuilt on every parse: popular tags first, then the user's. A pair found in
		// both keeps one entry with the MyTags language.
		dataModelMesh.tagDatas.Clear();
		if (meshData.ContainsKey("PopularTags"))
		{
			Dictionary<string, object>[] aTags = (Dictionary<string, object>[])meshData["PopularTags"];
			ExtractMeshTags(dataModelMesh, aTags);
		}
		if (meshData.ContainsKey("MyTags"))
		{
			Dictionary<string, object>[] aTags2 = (Dictionary<string, object>[])meshData["MyTags"];
			ExtractMeshTags(dataModelMesh, aTags2);
		}
		// An owner ID of -1 or a missing name gives an empty name, and ?? also turns a null value
		// into "".
		dataModelMesh.ownerName = (((dataModelMesh.ownerID == -1 || !meshData.ContainsKey("OwnerName")) ? "" : ((string)meshData["OwnerName"])) ?? "");
		if (meshInToyDesignerDrawerIDs.Contains(text))
		{
			dataModelMesh.isInToyDesignerDrawer = true;
		}
		dataModelMesh.SaveMetadata(false);
		return dataModelMesh;
	}

	/// <summary>
	/// On success, removes only meshes of type 100 or higher: from meshesToShare, from HeroEditor's
	/// slot list (HeroMaleCatEars lives under the HeroHat slot), then from MeshManager and local
	/// assets. Other mesh types are left alone.
	/// </summary>
	private void RemoveMeshFromDrawerReply(Dictionary<string, object> aData)
	{
		if ((int)aData["result"] != 0)
		{
			string text = (string)aData["MeshUID"];
			DataModelMesh meshData = MeshManager.Instance.GetMeshData(text);
			if (meshData != null && (int)meshData.meshType >= 100)
			{
				DataModel.MeshType meshType = ((meshData.meshType == DataModel.MeshType.HeroMaleCatEars) ? DataModel.MeshType.HeroHat : meshData.meshType);
				meshesToShare.Remove(text);
				if (HeroEditor.Instance != null && HeroEditor.Instance.meshesBySlot != null && HeroEditor.Instance.meshesBySlot.ContainsKey(meshType) && HeroEditor.Instance.meshesBySlot[meshType] != null && HeroEditor.Instance.meshesBySlot[meshType].Contains(meshData))
				{
					HeroEditor.Instance.meshesBySlot[meshType].Remove(meshData);
				}
				MeshManager.Instance.RemoveMesh(text);
				MakerAssets.Instance.DeleteMesh(text);
			}
		}
	}

	/// <summary>
	/// Always hides the loading indicator. On success it shows a confirmation only while logged in.
	/// On failure, if the output log has data, it opens the log file input instead.
	/// </summary>
	private void EmailUserQuestionReply(Dictionary<string, object> aData)
	{
		LoginManager.Instance.HideLoadingIndicator();
		if ((int)aData["result"] != 0)
		{
			if (SocialManager.Instance.m_bIsLoggedIn)
			{
				SmartLocalization.LanguageManager instance = SmartLocalization.LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(instance.GetTextValue("PopupTutorialHair5Header"), instance.GetTextValue("PopupSendLogFileSuccess"), instance.GetTextValue("ButtonOk"));
				UserSettings.Instance.logButtonShield.SetActive(true);
			}
		}
		else if (!string.IsNullOrEmpty(SocialManager.Instance.GetOutputLogData()))
		{
			StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Log, 0));
		}
	}
}
