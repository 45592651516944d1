/*
 * Handles server replies for comments, design purchases, favourite users and challenges, and
 * merges each reply into the app's cached state before refreshing the UI. Every handler receives
 * the reply as a string-keyed dictionary whose values arrive mostly as strings and are parsed with
 * int.Parse, so a missing key or a non-numeric value throws. Where a handler checks the integer
 * "result" entry, 0 is treated as failure. The handlers share state only through singletons:
 * DesignManager's cached designs and their comment lists, HeroEditor's mesh slots,
 * ChallengeManager's challenge list and MakerAssets' on-disk user challenges. After the data
 * changes, the matching UI objects are told to redraw.
 */
using Pathfinding.Serialization.JsonFx;
using SmartLocalization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

#pragma warning disable 0168 // variable declared but not used.

public partial class HandleSocialEvents : MonoBehaviour {

	#region SOCIAL EVENTS

	/// <summary>
	/// On success the comment count is decremented only when the comment is still in the cached
	/// design's list, so a repeated delete reply or a design that is not cached leaves the count
	/// alone. SingleOrDefault throws if two cached comments share the id.
	/// </summary>
	private void DeleteCommentReply(Dictionary<string, object> aData) {

		if ((int)aData["result"] == 0) {
			// A failure reply may lack comment_id; "unknown" is used only for the log message.
			string commentID = aData.ContainsKey("comment_id") ? (string)aData["comment_id"] : "unknown";
			Debug.Log("There was an error deleting comment '" + commentID + "' from the server");
		} else {
			Debug.Log("comment successfully deleted... subtracting from local design comment count");
			string designUID = (string)aData["design_uid"];
			string comment_id = (string)aData["comment_id"];
			DesignInfo design = DesignManager.Instance.GetDesign(designUID);
			if (design != null) {
				Comment.CommentData commentData = design.commentList.Where(s => s.id == int.Parse(comment_id)).SingleOrDefault();
				if (commentData != null) {
					design.comments--;					// Decrement the comment count
					design.RemoveComment(int.Parse(comment_id));			// Remove the comment from the design
					SelectedGalleryItem.Instance.UpdateCountLabel();        // Update the comment count for the UI
				}
			}
		}
	}

	/// <summary>
	/// The comment_id cast runs before the result check, so a reply without that key throws even on
	/// the failure path.
	/// </summary>
	private void UpdateCommentReply(Dictionary<string, object> aData) {

		string comment_id = (string)aData["comment_id"];

		if ((int)aData["result"] == 0) {
			Debug.Log("There was an error updating comment '" + comment_id + "' on the server");
		} else {
			int update_id = int.Parse((string)aData["comment_id"]);
			string update_text = (string)aData["updated_text"];
			string designUID = (string)aData["design_id"];
			// GetDesign can return null when the design is not cached. The loop below is then
			// skipped.
			DesignInfo design = DesignManager.Instance.GetDesign(designUID);
			if (design != null)
			foreach (Comment.CommentData commentData in design.commentList) {
				if (commentData.id == update_id) {
					commentData.text = update_text;
					design.Save();
				}
			}

			Debug.Log("comment " + update_id + " has been updated to " + update_text);
		}
	}

	/// <summary>
	/// Three paths: a successful reply whose clientData starts with "reply" (a reply posted from
	/// the notifications screen), any other successful reply (merge a fetched comment list into the
	/// cached design), and a failure (reset loading UI and maybe show an error). When bAddingNew is
	/// true, incoming comments are first matched against local placeholder comments.
	/// </summary>
	private void GetCommentsReply(Dictionary<string, object> aData, bool bAddingNew = false) {

		if ((int)aData["result"] != 0) {
			// A missing DesignUID becomes "", and GetDesign is then asked for that empty UID.
			string designUID = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : "";

			if ((aData.ContainsKey("clientData") && (((string)aData["clientData"]) != null && ((string)aData["clientData"]).StartsWith("reply")))) {
				// If the notifications scroller is open on a design_comment, comment_reply or
				// user_mention group for this design, the whole group is reselected to reload it;
				// otherwise only the placeholder id in the gallery comment list is swapped for the
				// server id.
				if (NotificationsManager.Instance.messageScroller.gameObject.activeInHierarchy && NotificationsManager.Instance.messageScroller._selectedGroupNotification != null
					&& (NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "design_comment" || NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "comment_reply" || NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "user_mention")
					&& NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId.Contains(designUID)) {

					NotificationsManager.Instance.messageScroller.ReselectGroupNotification();
				} else {
					int commentID = int.Parse((string)aData["addedID"]);
					// Substring(6) skips the five letters of "reply" plus one more character, so a
					// clientData of "reply-17" yields a temporary id of 17.
					int tempID = Int32.Parse(((string)aData["clientData"]).Substring(6));

					SelectedGalleryItem.Instance.commentList.UpdateCommentId(tempID, commentID);
				}
			} else {
				DesignInfo design = DesignManager.Instance.GetDesign(designUID);
				// Returning here also skips the UpdateComments refresh at the end of this branch.
				if (design == null)
					return;

				Dictionary<string, object>[] comments = (Dictionary<string, object>[])aData["comments"];
				List<Comment.CommentData> parsedCommentList = new List<Comment.CommentData>();
				// Stays true unless an incoming comment replaces a local placeholder. It then
				// decides both whether the new batch is sorted by likes and whether the whole
				// comment list is redrawn.
				bool isInitialCommentList = true;
				
				if (design != null) {

					for (int cc = 0; cc < comments.Length; cc++) {
						int nCommentID = Int32.Parse((string)comments[cc]["CommentUID"]);
						int nUserID = int.Parse((string)comments[cc]["UserUID"]);
						string userName = (string)comments[cc]["UserName"];
						string userPictureUrl = (string)comments[cc]["PictureUrl"];
						string sText = (string)comments[cc]["Text"];

						DateTime date = DateTime.Now;
						// A parsed date is relabelled as UTC and then converted to the device's
						// local time.
						if (DateTime.TryParse((string)comments[cc]["Date"], out date)) {
							date = DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
						}

						int likes = int.Parse((string)comments[cc]["Likes"]);
						int dislikes = int.Parse((string)comments[cc]["Dislikes"]);
						short myRate = short.Parse((string)comments[cc]["MyRate"]);
						string language_code = comments[cc].ContainsKey("language_code") ? ((string)comments[cc]["language_code"]) : "";
						// A missing parent_id becomes -1. Only positive values are copied onto a
						// new comment below, so 0 and -1 both leave the constructor's default.
						int parent_id = comments[cc].ContainsKey("parent_id") ? int.Parse((string)comments[cc]["parent_id"]) : -1;
						// Only the key's presence matters; its value is ignored.
						bool hideLikeCount = comments[cc].ContainsKey("HideLikeCount");

						if (bAddingNew) {
							// A placeholder is a cached comment with id 0 or less from the same
							// user with identical text. SingleOrDefault throws if two such
							// placeholders exist. The match is updated in place, and its text is
							// kept because it already matched.
							Comment.CommentData match = design.commentList.Where(s => s.id <= 0 && s.userId == nUserID && s.text == sText).SingleOrDefault();
							if (match != null) {
								match.id = nCommentID;
								match.userId = nUserID;
								match.username = userName;
								match.userPictureUrl = userPictureUrl;
								match.date = date;
								match.likes = likes;
								match.dislikes = dislikes;
								match.myRate = myRate;
								match.languageCode = language_code;
								match.parentId = parent_id;
								// Any match switches the reply into "adding one comment" mode: no
								// sort and no full redraw, only that comment's summary is
								// refreshed.
								isInitialCommentList = false;
								SelectedGalleryItem.Instance.commentList.UpdateCommentSummary(nCommentID);
							}
						}
						bool found = false;
						// Because a matched placeholder already received nCommentID above, this
						// lookup finds it and the comment is not appended a second time. Comments
						// already cached from an earlier fetch are skipped the same way.
						if (design.commentList.Where(s => s.id == nCommentID).SingleOrDefault() != null) {
							found = true;
						}

						if (!found) {
							Comment.CommentData comment = new Comment.CommentData(
								nCommentID,
								sText,
								nUserID,
								userName,
								userPictureUrl,
								date,
								likes,
								dislikes,
								myRate,
								language_code,
								hideLikeCount
							);
							if (parent_id > 0)
								comment.parentId = parent_id;

							parsedCommentList.Add(comment);
						}
					}
				

					if(isInitialCommentList)
					{
						// Compare(b, a) orders by likes from high to low; for example 3, 10, 7
						// becomes 10, 7, 3. Only this new batch is sorted, and it is appended
						// after any comments already cached.
						parsedCommentList.Sort((Comment.CommentData a, Comment.CommentData b) => { return Comparer<int>.Default.Compare(b.likes, a.likes); });
					}

					design.commentList.AddRange(parsedCommentList);
				}
				if (isInitialCommentList) {
					// lookingForId is optional; -1 is passed when it is absent.
					int nScrollIfWeAddCommentID = -1;
					if (aData.ContainsKey("lookingForId")) {
						nScrollIfWeAddCommentID = Int32.Parse((string)aData["lookingForId"]);
					}

					SelectedGalleryItem.Instance.commentList.UpdateComments(nScrollIfWeAddCommentID, null);
				}
			}
		} else {
			// CHECK IF THIS IS DUE TO A POST COMMENT FAIL
			bool bCloseNotificationsPopup = false;

			// For a failed reply post, the current popup is closed only if the notifications
			// scroller shows a comment-type group. The error popup flag is set either way.
			if ((aData.ContainsKey("clientData") && (((string)aData["clientData"]) != null && ((string)aData["clientData"]).StartsWith("reply")))) {
				//if this is an empty comment fail, then we need to close the current notifications popup
				if (NotificationsManager.Instance.messageScroller.gameObject.activeInHierarchy && NotificationsManager.Instance.messageScroller._selectedGroupNotification != null
						&& (NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "design_comment"
						|| NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "comment_reply"
						|| NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "user_mention"
						)) {

					PopupManager.Instance.CurrentPopup.Close();
				}
				bCloseNotificationsPopup = true;
			}

			// These checks use Unity's object truthiness, so destroyed gallery objects count as
			// absent and the UI updates are skipped.
			if (SelectedGalleryItem.Instance && SelectedGalleryItem.Instance.commentList && DesignManager.Instance.selectedDesign != null) {
				SelectedGalleryItem.Instance.commentList.HideLoadingIndicator();
				SelectedGalleryItem.Instance.commentList.endLoadingIndicatorAnchor.gameObject.SetActive(false);

				// The presence of ValidUsers means comments are switched off for this design, so
				// the unavailable panel replaces the comment list.
				if (aData.ContainsKey("ValidUsers")) {

					// CASE: Comments are not available flag is marked but comments object still was in user scene.
					SelectedGalleryItem.Instance.commentsAvailablePanel.SetActive(false);
					SelectedGalleryItem.Instance.commentsUnavailablePanel.SetActive(true);
					SelectedGalleryItem.Instance.MarkCommentsAsOff();

				} else if (SelectedGalleryItem.Instance.commentList.transform.childCount == 0) {
					string noComments = LanguageManager.Instance.GetTextValue("GalleryNoComments");
					noComments = noComments.Replace("<arg>", "[c][F27B7D]" + DesignManager.Instance.selectedDesign.authorName + "[-][/c]");

					SelectedGalleryItem.Instance.commentList.noCommentsLabel.text = noComments;
					SelectedGalleryItem.Instance.commentList.noCommentsLabel.gameObject.SetActive(true);
				}
			}

			// A plain fetch failure shows no popup. Only a failed post (bAddingNew) or a failed
			// notification reply shows the connection error.
			if (bAddingNew || bCloseNotificationsPopup) {
				//since GetCommentsReply doubles as the Get All Comments function, if this is due to an error in posting a comment,
				//then we need to show a connection error popup
				LanguageManager lm = LanguageManager.Instance;
				PopupManager.Instance.ShowInfoPopup(
					lm.GetTextValue("PopupTitle41"),  //Connection Error
					lm.GetTextValue("ConnectionErrorTryAgain"), //Please check your signal and try again
					lm.GetTextValue("ButtonOk"), null);
			}
		}
	}

	/// <summary>
	/// Returns quietly when the design is not cached. A missing DesignUID is looked up as "".
	/// </summary>
	private void RateCommentReply(Dictionary<string, object> aData) {
		string designUID = aData.ContainsKey("DesignUID") ? (string)aData["DesignUID"] : "";
		DesignInfo design = DesignManager.Instance.GetDesign(designUID);
		if (design == null)
			return;

		int nCommentID = Int32.Parse((string)aData["CommentUID"]);

		design.commentList.Find(m => m.id == nCommentID);
	}

	/// <summary>
	/// On success, the purchased design is previewed if it is not cached or is still waiting, the
	/// returned part and look meshes are merged into HeroEditor's slot lists, and any look part
	/// designs are added to the owned set. On failure, the local design and its mesh are removed,
	/// any cost is refunded and a popup is shown.
	/// </summary>
	private void PurchaseDesignReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			string newUID = (string)aData["newUID"];
			string originalUID = (string)aData["originalUID"];

			DesignInfo design = DesignManager.Instance.GetDesign(newUID);
			if (design == null || design.waitingForResponse) {
				// The preview is a coroutine run on this component.
				StartCoroutine(SocialManager.Instance.PreviewDesign(newUID, DateTime.MaxValue, gameObject, false, true, null));
			}

			if (aData.ContainsKey("partMesh")) {
				Dictionary<string, object> partMeshData = aData["partMesh"] as Dictionary<string, object>;
				if (partMeshData != null && partMeshData.ContainsKey("meshes")) {
					Dictionary<string, object>[] meshes = partMeshData["meshes"] as Dictionary<string, object>[];
					if (meshes != null && meshes.Length > 0) {
						DataModelMesh mesh = ParseMesh(meshes[0]);
						// decoHat meshes are stored in the hat slot list.
						DataModel.MeshType type = mesh.meshType == DataModel.MeshType.decoHat ? DataModel.MeshType.hat : mesh.meshType;
						if (HeroEditor.Instance.meshesBySlot[type] != null) {
							// Replaces a mesh in place, or adds it at the front. With [A, B, C]
							// and an incoming B' sharing B's uniqueID, B is removed at index 1 and
							// B' is inserted there, giving [A, B', C]; a new D gives [D, A, B, C].
							int nReplaceIndex = 0;
							for (int nMesh = 0; nMesh < HeroEditor.Instance.meshesBySlot[type].Count; nMesh++) {
								if (HeroEditor.Instance.meshesBySlot[type][nMesh].uniqueID == mesh.uniqueID) {
									HeroEditor.Instance.meshesBySlot[type].RemoveAt(nMesh);
									nReplaceIndex = nMesh;
									break;
								}
							}
							HeroEditor.Instance.meshesBySlot[type].Insert(nReplaceIndex, mesh);
						}
						// The editor is reselected only when the part panel is showing the slot of
						// the original mesh type, not the mapped hat slot.
						if (ShapeManager.Instance.isEditorEnabled && HeroEditor.Instance.partPanel.activeInHierarchy && HeroEditor.Instance.selectedSlot == mesh.meshType) {
							HeroEditor.Instance.ReselectSelectedSlot();
						}

						Debug.LogFormat("added mesh {0}",mesh.uniqueID);

					}
				}
			}

			if (aData.ContainsKey("lookPartMeshes")) {
				Dictionary<string, object> lookPartMeshData = aData["lookPartMeshes"] as Dictionary<string, object>;
				if (lookPartMeshData.ContainsKey("meshes")) {
					Dictionary<string, object>[] meshes = lookPartMeshData["meshes"] as Dictionary<string, object>[];
					if (meshes != null) {
						// Each look mesh goes through the same replace-in-place-or-prepend logic
						// as the single part mesh above.
						foreach (Dictionary<string, object> meshData in meshes) {
							DataModelMesh mesh = ParseMesh(meshData);
							DataModel.MeshType type = mesh.meshType == DataModel.MeshType.decoHat ? DataModel.MeshType.hat : mesh.meshType;
							int nReplaceIndex = 0;
							if (HeroEditor.Instance.meshesBySlot[type] != null) {
								for (int nMesh = 0; nMesh < HeroEditor.Instance.meshesBySlot[type].Count; nMesh++) {
									if (HeroEditor.Instance.meshesBySlot[type][nMesh].uniqueID == mesh.uniqueID) {
										HeroEditor.Instance.meshesBySlot[type].RemoveAt(nMesh);
										nReplaceIndex = nMesh;
										break;
									}
								}
							}

							if (HeroEditor.Instance.meshesBySlot[type] != null) {
								HeroEditor.Instance.meshesBySlot[type].Insert(nReplaceIndex, mesh);
							}
							Debug.LogFormat("PD added mesh {0}",mesh.uniqueID);

						}
					}
				}
			}

			if (aData.ContainsKey("lookPartDesigns")) {
				Dictionary<string, object> lookPartDesignsObj = new Dictionary<string,object>();
				// If decoding throws, lookPartDesignsObj stays the empty dictionary created above,
				// and the Count check skips the design parsing; an "as" cast that yields null is
				// caught by the null check.
				try {
						lookPartDesignsObj = JsonReader.Deserialize(SocialManager.Instance.CleanUnicode((string)aData["lookPartDesigns"])) as Dictionary<string, object>;
				} catch (Exception e) {
						Debug.Log("failed to decode lookPartDesigns in PurchaseDesignReply... this can happen if a look is comprised of only default parts");
				}

				if (lookPartDesignsObj != null && lookPartDesignsObj.Count>0) {
					Dictionary<string, object>[] designList = (Dictionary<string, object>[])lookPartDesignsObj["designs"];
					// The callback runs when the ParseDesigns coroutine finishes. ContainsKey
					// guards Dictionary.Add, which would throw on a design that is already owned.
					StartCoroutine(ParseDesigns(designList, (List<DesignInfo> aParsedDesigns) => {
						foreach (DesignInfo design in aParsedDesigns) {
							if (!DesignManager.Instance.ownedDesigns.ContainsKey(design.globalUID)) {
								DesignManager.Instance.ownedDesigns.Add(design.globalUID, design);
							}
							Debug.LogFormat("PD added design {0}", design.globalUID);
						}
					}));
					return;
				}
			}
		} else {
			// The design UID comes from designUid, falling back to clientData and then to "". An
			// empty UID skips all rollback and the popup.
			string designUID = aData.ContainsKey("designUid")
				? (string)aData["designUid"]
				: aData.ContainsKey("clientData") ? (string)aData["clientData"]
				: "";

			if (!string.IsNullOrEmpty(designUID)) {
				DesignInfo design = DesignManager.Instance.GetDesign(designUID);
				if (design != null) {
					string meshUID = design.meshUid;
					if (!string.IsNullOrEmpty(meshUID)) {
						// The mesh data is fetched before removal so that its meshType is still
						// available for the slot check after it is deleted from MeshManager and
						// MakerAssets.
						DataModelMesh mesh = MeshManager.Instance.GetMeshData(meshUID);
						if (mesh != null) {
							meshesToShare.Remove(meshUID);
							MeshManager.Instance.RemoveMesh(meshUID);
							MakerAssets.Instance.DeleteMesh(meshUID);
							if (ShapeManager.Instance.isEditorEnabled && HeroEditor.Instance.selectedSlot == mesh.meshType) {
								HeroEditor.Instance.ReselectSelectedSlot();
							}
						}
					}
					DesignManager.Instance.DeleteDesign(design);
					// If a browser item for the deleted UID is still found, the gallery is
					// switched back to My Designs.
					if (DesignManager.Instance.GetBrowserItemByDesignUid(designUID)) {
						DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns, true, false, false);
					}

					if (aData.ContainsKey("cost")) {
						// The cost is added back to the local token count and the profile label;
						// for example 50 tokens with a cost of 20 shows 70.
						int nCost = Int32.Parse((string)aData["cost"]);
						SocialManager.Instance.tokens += nCost;

						UserSettings.Instance.profileSettingsTokenCountLabel.text = SocialManager.Instance.tokens.ToString();
					}
				}

				LanguageManager lm = LanguageManager.Instance;
				// This popup appears whenever the UID is non-empty, even if the design was not
				// cached locally.
				PopupManager.Instance.ShowInfoPopup(
					lm.GetTextValue("PopupTitleStlDownload"),   //Purchase Failed
					lm.GetTextValue("PopupContentPurchaseFail"),    //Something went wrong with purchase. Please try again later.
					lm.GetTextValue("ButtonOk"), null);
			}
		}
	}

	private void GetFavouriteUsersReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] == 0)
			return;

		if (aData.ContainsKey("users")) {
			List<FavouriteUser> favourites = new List<FavouriteUser>();
			// A missing or mistyped users value becomes an empty array, so an empty list is still
			// passed to the browser.
			Dictionary<string, object>[] usersData = aData["users"] as Dictionary<string, object>[] ?? new Dictionary<string, object>[0];

			foreach (Dictionary<string, object> data in usersData) {
				FavouriteUser user = new FavouriteUser();
				user.id = Int32.Parse((string)data["id"]);
				user.username = (string)data["username"];
				user.pictureUrl = (string)data["picture_url"];
				favourites.Add(user);
			}

			// Favourites go to GameBrowser while a game is active, and otherwise to
			// ChallengeBrowser.
			if (GameMaker.Instance.activeGame != null) {
				GameBrowser.Instance.AddFavouriteUsers(favourites);
			} else {
				ChallengeBrowser.Instance.AddFavouriteUsers(favourites);
			}
		}
	}

	private void AddUserChallengeReply(Dictionary<string, object> aData) {
		// Both loading indicators are hidden on failure because the request may have come from
		// either browser.
		if ((int)aData["result"] == 0) {

			ChallengeBrowser.Instance.createChallengeLoading.SetActive(false);
			GameBrowser.Instance.createGameLoading.SetActive(false);

			LanguageManager lm = LanguageManager.Instance;
			PopupManager.Instance.ShowInfoPopup(
				lm.GetTextValue("PopupTitleStlDownload"),   //Purchase Failed
				lm.GetTextValue("PopupAddMazeFail"),    //Something went wrong adding your maze. Please try again later.
				lm.GetTextValue("ButtonOk"), null);
		} else {
			int challengeId = int.Parse((string)aData["challengeId"]);
			int challengeType = int.Parse((string)aData["challengeType"]);
			string templateUID = (string)aData["templateUid"];
			// Any type other than userChallenges or exampleTask is handled as a game: the template
			// design is linked to the new id and its metadata saved, the template is cleared and
			// GameBrowser is told.
			if (challengeType == (int)Challenge.ChallengeType.userChallenges) {
				ChallengeBrowser.Instance.createChallengeLoading.SetActive(false);
				ChallengeBrowser.Instance.AddedChallenge(challengeId);
			} else if (challengeType == (int)Challenge.ChallengeType.exampleTask) {
				ShapeManager.Instance.HideLoadingIndicator();
				LoginManager.Instance.OnBackButtonClicked();

				PopupManager.Instance.ShowInfoPopup("Hooray!",
					"Success! Go check it out in the advanced tutorial room",
					"Great", null);
			} else {
				DesignInfo design = DesignManager.Instance.GetDesign(templateUID);
				design.linkedId = challengeId;
				design.SaveMetadata(true);

				if (GameMaker.Instance.activeGame != null) {
					GameMaker.Instance.activeGame.templateDesign = null;
				}

				GameBrowser.Instance.createGameLoading.SetActive(false);
				GameBrowser.Instance.AddedGame(challengeId);
				if (GameMaker.Instance.activeGame != null) {
					GameMaker.Instance.activeGame.SetTemplateDesign(null);
				}
			}
		}
	}

	private void SyncUserChallengeReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] == 0)
			return;

		int challenge_id = Int32.Parse((string)aData["challengeId"]);
		string design_uid = aData["designUid"] != null ? (string)aData["designUid"] : "";

		// The challenge is looked up first in ChallengeManager's loaded challenges and then in the
		// on-disk store. If neither has it, the reply is ignored.
		UserChallenge challenge = ChallengeManager.Instance.GetUserChallengeFromChallenges(SocialManager.Instance.m_nUserID, challenge_id, design_uid);
		if (challenge == null) {
			challenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenge_id, design_uid);
		}

		if (challenge != null) {
			challenge.isSynced = true;
			challenge.Save();

			Debug.Log("user challenge sync successful");
		}
	}

	private void SyncUserTaskReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] == 0)
			return;

		int task_id = Int32.Parse((string)aData["taskId"]);
		// If no local task has this id, nothing is marked or saved.
		DataModelUserTODOTask task = MakerAssets.Instance.GetUserTODOTaskForTaskId(task_id);

		if (task != null) {

			task.isSynced = true;
			task.Save();

			Debug.Log("user task sync successful");
		}
	}

	private void GetUserChallengeInfoReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] == 0) {
			ChallengeManager.Instance.HideChallengeLoadingIndicators();
		} else {
			// A missing challengeType becomes -1, which also selects which fetched flag and
			// challenge set are updated below.
			int challengeType = aData.ContainsKey("challengeType") ? Int32.Parse((string)aData["challengeType"]) : -1;

			if (aData.ContainsKey("userChallenges")) {
				//foreach token found in the result, parse it
				Dictionary<string, object>[] challenges = (Dictionary<string, object>[])aData["userChallenges"];
				for (int c = 0; c < challenges.Length; c++) {
					int challenge_id = Int32.Parse((string)challenges[c]["challenges_id"]);
					string design_uid = challenges[c].ContainsKey("design_uid") && challenges[c]["design_uid"] != null ? (string)challenges[c]["design_uid"] : string.Empty;
					// Daily challenges are stored with an empty design UID, so there is one record
					// per challenge regardless of the design the server reports.
					if (challengeType == (int)Challenge.ChallengeType.dailyChallenges) {
						design_uid = string.Empty;
					}
					string status = (string)challenges[c]["status"];
					// A null best time becomes -1.
					int bestTimeMs = challenges[c]["best_time_ms"] != null ? Int32.Parse((string)challenges[c]["best_time_ms"]) : -1;

					DateTime createdAt;
					if (DateTime.TryParse((string)challenges[c]["created_at"], out createdAt)) {
						createdAt = DateTime.SpecifyKind(createdAt, DateTimeKind.Utc).ToLocalTime();
					} else createdAt = DateTime.Now;

					DateTime updatedAt;
					if (DateTime.TryParse((string)challenges[c]["updated_at"], out updatedAt)) {
						updatedAt = DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc).ToLocalTime();
					} else updatedAt = DateTime.Now;

					UserChallenge challenge = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenge_id, design_uid);
					if (challenge != null) {
						// Local data is overwritten only when the server copy is more than five
						// seconds newer. An update 4 s later is ignored, while one 6 s later
						// replaces status and best score.
						if (updatedAt > challenge.updatedAt.AddSeconds(5)) {
							challenge.isSynced = true;
							challenge.updatedAt = updatedAt;
							challenge.status = status;
							challenge.bestScore = bestTimeMs;
							challenge.Save();
						}
					} else {
					Debug.Log("New UserChallenge saved to disk: " + challenge_id + "/" + design_uid);
						challenge = new UserChallenge();
						challenge.userId = SocialManager.Instance.m_nUserID;
						challenge.challengeId = challenge_id;
						challenge.designUID = design_uid;
						challenge.status = status;
						challenge.bestScore = bestTimeMs;
						challenge.isSynced = true;
						challenge.createdAt = createdAt;
						challenge.updatedAt = updatedAt;

						challenge.Save();
					}
				}
			}

			// After merging, the challenge list is reloaded from local storage for this type and
			// the user's curriculum, so the redraw reflects the saved records.
			ChallengeManager.Instance.locationsFetchedThisSession[challengeType] = true;
			ChallengeManager.Instance.challenges = MakerAssets.Instance.GetChallenges(challengeType, SocialManager.Instance.localUserInfo.curriculum);
			ChallengeManager.Instance.FillChallenges();
		}
		// Cleared on both success and failure so that another fetch can start.
		ChallengeManager.Instance.fetchingChallengeInfo = false;
	}

	/// <summary>
	/// The result code is not checked. Each challenge is saved with its position in the reply as
	/// idx, under the first two letters of the loaded language code, so "en-US" saves as "en".
	/// </summary>
	private void GetDailyChallengesToSaveReply(Dictionary<string, object> aData) {
		
		if (aData.ContainsKey("challenges")) {
			//iterate over all the challenges
			int nIndex = 0;
			Dictionary<string, object>[] challenges = (Dictionary<string, object>[])aData["challenges"];
			foreach (Dictionary<string, object> value in challenges) {
				Challenge challenge = ChallengeManager.Instance.ParseChallenge(value);
				
				challenge.idx = nIndex;

				string culture = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);
				challenge.Save(culture);

				nIndex++;
			}
		}
	}

	private void GetPathChallengesReply(Dictionary<string, object> aData) {
		if ((int)aData["result"] != 0) {
			// A reply that arrives after the user has left the curriculum screen is dropped
			// without changes.
			if (ChallengeManager.Instance.currentLocation != ChallengeManager.ChallengeLocation.curriculumChallenges) {
				Debug.Log("Ignoring GetPathChallengesReply as curriculum challenges no longer open");
				return;
			}
			if (aData.ContainsKey ("title")) {
				ChallengeManager.Instance.worldLocationCurriculumTitle = (string)aData ["title"];
				if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic) {
					ChallengeManager.Instance.worldLocationCurriculumTitle = ArabicSupport.ArabicFixer.Fix (ChallengeManager.Instance.worldLocationCurriculumTitle, true);
				}
				ChallengeManager.Instance.headerLabel.text = ChallengeManager.Instance.worldLocationCurriculumTitle;
			}
			// A minVersion key hides the challenge list and asks for an app update instead of
			// loading challenges.
			if (aData.ContainsKey ("minVersion")) {
				ChallengeManager.Instance.scrollView.gameObject.SetActive (false);
				PopupManager.Instance.ShowNeedNewVersionForCoursePopup ((string)aData ["title"]);
			} else if (aData.ContainsKey("challenges")) {
				int nCurriculum = Int32.Parse((string)aData["curriculum"]);
				string sLanguage = (string)aData["language"];

				// A changed curriculum number is stored on SocialManager and persisted in the
				// local user info.
				if (SocialManager.Instance.curriculum != nCurriculum) {
					SocialManager.Instance.curriculum = nCurriculum;
					SocialManager.Instance.localUserInfo.curriculum = nCurriculum;
					SocialManager.Instance.localUserInfo.Save();
				}

				//iterate over all the challenges
				int nIndex = 0;
				// Holds the position just after the last completed challenge in list order, not a
				// count. Completions at indices 0, 1 and 4 give 5.
				int numCompleted = 0;
				Dictionary<string, object>[] challenges = (Dictionary<string, object>[])aData["challenges"];
				foreach (Dictionary<string, object> value in challenges) {
					Challenge challenge = ChallengeManager.Instance.ParseChallenge(value);

					challenge.idx = nIndex;

					// This extra per-culture cache is written only when dev caching is enabled.
					// Every challenge is still saved by language and curriculum below.
					if (ChallengeManager.Instance.enableDevChallengeCaching) {
						string culture = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);
						challenge.Save(culture);
					}

					if (value["status"] != null) {
						string design_uid = value["user_design_uid"] != null ? (string)value["user_design_uid"] : string.Empty;
						string status = (string)value["status"];
						DateTime createdAt;
						if (DateTime.TryParse((string)value["uc_created_at"], out createdAt)) {
							createdAt = DateTime.SpecifyKind(createdAt, DateTimeKind.Utc).ToLocalTime();
						} else createdAt = DateTime.Now;

						DateTime updatedAt;
						if (DateTime.TryParse((string)value["uc_updated_at"], out updatedAt)) {
							updatedAt = DateTime.SpecifyKind(updatedAt, DateTimeKind.Utc).ToLocalTime();
						} else updatedAt = DateTime.Now;

						// assume complete state if server is authoratitive?
						bool authCompleteState = (challenge.challengeType == Challenge.ChallengeType.advanced
						                          || challenge.challengeType == Challenge.ChallengeType.quiz)
						                         && status != "complete"
						                         && ((string)value["is_complete"]) == "t";

						if (authCompleteState) {
							status = "complete";
						}

						UserChallenge uc = MakerAssets.Instance.GetLocalUserChallenge(SocialManager.Instance.m_nUserID, challenge.id, design_uid);
						if (uc != null) {
							if (updatedAt > uc.updatedAt.AddSeconds(5) | authCompleteState) {
								uc.isSynced = true;
								uc.updatedAt = updatedAt;
								uc.status = status;
								uc.Save();
							}
						} else {
							Debug.Log("New UserChallenge saved to disk: " + challenge.id + "/" + design_uid);
							uc = new UserChallenge();
							uc.userId = SocialManager.Instance.m_nUserID;
							uc.challengeId = challenge.id;
							uc.designUID = design_uid;
							uc.status = status;
							uc.isSynced = true;
							uc.createdAt = createdAt;
							uc.updatedAt = updatedAt;

							uc.Save();
						}

						// parse assessment results if any
						if (value.ContainsKey("assessment_result") && value["assessment_result"] != null) {
							string result = (string)value ["assessment_result"];
							//optional feedback
							string feedback = (string)value ["assessment_feedback"];

							DataModel.DataModelAssessment assessment = uc.assessment != null
								? uc.assessment
								: new DataModel.DataModelAssessment ();
							assessment.ChallengeId = challenge.id;
							assessment.Feedback = feedback;
							// ResultIndex 2 is fail, 0 is pass
							assessment.ResultIndex = result == "fail"
								? 2
								: 0;

							uc.assessment = assessment;
						}

						challenge.userChallenges.Add(uc);

						if (status == "complete") {
							numCompleted = nIndex + 1;
						}
					}

					// Challenges without user state are still added and saved; only the status
					// block is skipped.
					ChallengeManager.Instance.AddChallenge(nIndex, challenge);
					challenge.Save(sLanguage, nCurriculum);

					nIndex++;
				}

				ChallengeManager.Instance.numCompleted = numCompleted;
				ChallengeManager.Instance.locationsFetchedThisSession[1] = true;
				ChallengeManager.Instance.currentLoadedChallenges = ChallengeManager.ChallengeLocation.curriculumChallenges;

				//if there is clientData, this means we should automatically fill the panel with a specific challenge.
				if (aData.ContainsKey("clientData")) {
					// clientData holds a challenge id to open. If the loaded list has it, the page
					// containing it is filled and the tab is configured for it; otherwise a
					// wrong-curriculum popup is shown.
					int seekId = Int32.Parse((string)aData["clientData"]);

					if (ChallengeManager.Instance.challenges.Exists(x => x.id == seekId)) {
						int pageStart = ChallengeManager.Instance.GetPageForId(seekId);
						ChallengeManager.Instance.FillChallenges(pageStart, "", seekId);
						ChallengeManager.Instance.ConfigureChallengeTab(true, false, true, ChallengeManager.ChallengeLocation.navigationMap);
					} else {
						LanguageManager lm = LanguageManager.Instance;
						PopupManager.Instance.ShowInfoPopup(
							lm.GetTextValue("PopupTitleStlDownload"),
							lm.GetTextValue("PopupMessageWrongCurriculum"),
							lm.GetTextValue("ButtonOk"), null);
					}
				}

				ChallengeManager.Instance.FillChallenges();
				// The local path challenge cache is cleaned against the challenge list just
				// loaded, for this language and curriculum.
				MakerAssets.Instance.CleanPathChallenges(ChallengeManager.Instance.challenges, sLanguage, nCurriculum);
			}
		} else {
			// On failure, the list is redrawn from whatever is already loaded, but only if the
			// challenge screen is visible.
			if (ChallengeManager.Instance.rootObject.activeInHierarchy) {
				ChallengeManager.Instance.FillChallenges();
			}
		}
	} // GetPathChallengesReply
	#endregion // SOCIAL EVENTS
}
