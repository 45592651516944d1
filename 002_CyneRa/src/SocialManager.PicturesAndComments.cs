using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Net.Http;
#if !UNITY_IOS
using ICSharpCode.SharpZipLib.GZip;
#endif

#if UNITY_EDITOR
using UnityEditor;
#endif

using Firebase.Auth;

using BestHTTP;

public partial class SocialManager : MonoBehaviour
{
	//-------------------------------------------------------------------------
	public IEnumerator GetCoverPicture(DesignInfo canvasInfo, bool bIsThumbnail, bool bSaveDesign, GameObject pReceiver, string filePath = "", int indexInGallery = -1)
	{	
		string sLocation = bIsThumbnail ? canvasInfo.thumbnailUrl : canvasInfo.snapshotUrl;
		
		if (sLocation == string.Empty)
		{
			if (pReceiver && pReceiver == SelectedGalleryItem.Instance.gameObject)
			{
				if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID )
				{
					SelectedGalleryItem.Instance.designImage.mainTexture = null;
					SelectedGalleryItem.Instance.tapMe.SetActive (true);
				}
			}
			else if (pReceiver)
			{
				var comp = pReceiver.GetComponent<BrowserItemClick>();
				if (comp != null && comp.realIndex == indexInGallery)
					comp.OnImageReceived();
			}
			
			yield break;
		}
		
		string filename = "";
		
		var usingPVR = false;
		if (!usingPVR)
		{
			yield return StartCoroutine(LoadTexturePerformQuery(sLocation, filePath, 2, false, filename));
		}

		var loadedTexture = m_dRequestedTextures[sLocation];
		m_dRequestedTextures.Remove(sLocation);

		if (loadedTexture != null)
		{
			if (bIsThumbnail)
			{
				if (canvasInfo.snapshotThumbnail != null)
					GameObject.Destroy(canvasInfo.snapshotThumbnail);
					
				canvasInfo.snapshotThumbnail = loadedTexture;
				canvasInfo.snapshotThumbnail.name = (usingPVR ? "pvr" : "jpg") + " thumb - www " + canvasInfo.thumbnailUrl + " size: " + loadedTexture.width + "x" + loadedTexture.height;
				
			}
			else
			{	
				if (canvasInfo.snapshotTexture != null)
					GameObject.Destroy(canvasInfo.snapshotTexture);
				
				canvasInfo.snapshotTexture = loadedTexture;
				canvasInfo.snapshotTexture.name = (usingPVR ? "pvr" : "jpg") + " full - www " + canvasInfo.snapshotUrl + " size: " + loadedTexture.width + "x" + loadedTexture.height;
			}

			if (bSaveDesign)
			{
				canvasInfo.SaveImages ("");
			}		

			if (SelectedGalleryItem.Instance.gameObject.activeSelf && 
			    DesignManager.Instance.selectedDesign != null && 
			    DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID)
			{
				SelectedGalleryItem.Instance.RefreshDesignImage(true);
			}
			else
			{
				if (GameBrowser.Instance.selectedGamePanel.activeSelf == true && GameBrowser.Instance.GetSelectedGameDesignUID() == canvasInfo.globalUID)
				{
					//
					// this happens when you tap on the game gallery image from the main game gallery, it will load the image in the selectedGame image
				}	
				else if (pReceiver && !pReceiver.name.Contains("Uniflow"))
				{
					//
					// Stop spinner and delete texture when the loaded texture is not needed to show anywhere.
					//
					SelectedGalleryItem.Instance.HideLoadingIndicator();
					if (!bIsThumbnail && canvasInfo.snapshotTexture != null)
					{
						GameObject.Destroy(canvasInfo.snapshotTexture);
						canvasInfo.snapshotTexture = null;
					}
				}
			}
		}
		else
		{
			if (pReceiver == SelectedGalleryItem.Instance.gameObject)
			{
				if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID )
				{
					SelectedGalleryItem.Instance.tapMe.SetActive(true);
				}
			}
			
		}
		
		var sendComplete = false; 
		
		if (pReceiver && pReceiver.activeInHierarchy)
		{
			if (pReceiver == SelectedGalleryItem.Instance.gameObject && DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
			{
				if (DesignManager.Instance.selectedDesign != null && DesignManager.Instance.selectedDesign.globalUID == canvasInfo.globalUID )
				{
					var thumb = canvasInfo.GetThumbnailSnapshot();
					
					// In rare case where this code executes before thumbnail (and/or full-size snapshot) has been set, don't let the tapMe
					// texture replace them.  Instead, wait until the other handler handles it.
					
					SelectedGalleryItem.Instance.RefreshDesignImage(canvasInfo.snapshotTexture != null || thumb != null);
					
					sendComplete = true;
				}
			}
			else
			{
				if (indexInGallery == -1)
					sendComplete = true;
				else
				{
					var comp = pReceiver.GetComponent<BrowserItemClick>();
					if (comp != null && comp.realIndex == indexInGallery)
						sendComplete = true;
				}
				
				if (sendComplete)
					pReceiver.SendMessage("OnImageReceived", SendMessageOptions.DontRequireReceiver);
			}
		}

		if (!sendComplete && PerfManager.Instance != null && PerfManager.Instance.IsInLowMemoryState(15 * 1024 * 1024))
		{
			canvasInfo.DestroyTextures(false);
		}
	}
	
			
	//-------------------------------------------------------------------------
	public IEnumerator GetUserPicture(string sPictureUrl, UITexture targetTex, bool isComment = false, GameObject loadingIndicator = null, string minCacheDate = null)
	{	
		if (isComment)
		{
			if (_fetchingPictureUrls.Contains(sPictureUrl) && _fetchingTimeouts[sPictureUrl] > Time.time)
			{
				yield break;
			}
		}
		
		if (sPictureUrl.Length < 40)
		{
			yield break;
		}

		if (isComment)
		{
			if (!_fetchingPictureUrls.Contains(sPictureUrl))
			{
				_fetchingPictureUrls.Add(sPictureUrl);
				_fetchingTimeouts.Add(sPictureUrl, Time.time + 5);
			}
			else
			{
				_fetchingTimeouts[sPictureUrl] = Time.time + 5;
			}
		}
		
		Texture2D tex = new Texture2D(4, 4);
		bool connected = false;
		bool cached = false;
		
		string heroUid = SocialManager.Instance.GetUIDFromURL(sPictureUrl);
		
		FileInfo gpi = null;
		
		string filePath = MakerAssets.PATH_DESIGNS + heroUid + ".png";
		
		
		if (heroUid != null)
				gpi = new FileInfo(filePath); 
				
		if (gpi != null && !gpi.Exists)
		{
			gpi = new FileInfo(filePath.Replace(".png", ".jpg"));
		}
						
		if (gpi != null && gpi.Exists)
		{
			cached = true;
			
			if (!string.IsNullOrEmpty(minCacheDate))
			{
				DateTime cacheDate = new System.DateTime();
				if (System.DateTime.TryParse(minCacheDate, out cacheDate))
				{
					cacheDate = System.DateTime.SpecifyKind(cacheDate, DateTimeKind.Utc).ToLocalTime();
				}
				else 
				{
					cacheDate = System.DateTime.Now;
				}	
				
				var timeDiff = cacheDate - gpi.LastWriteTime;
				
				if (timeDiff.TotalSeconds > 20.0)
				{
					cached = false;
				}
			}			
			
			if (cached)
			{
				FileStream fsp = gpi.OpenRead();
				byte[] data = new byte[gpi.Length];
				fsp.Read(data, 0, (int)gpi.Length);
				fsp.Close();
				
				tex.LoadImage(data);
			}	
		}
		
		if (!cached)
		{
			if (!sPictureUrl.StartsWith("http") && !sPictureUrl.StartsWith("file"))
			{
				sPictureUrl = m_sAssetRootUrl + sPictureUrl;
			}
				
			if (_useWWW == false)
			{
				HTTPRequest h = HTTPManager.SendRequest(sPictureUrl, HTTPMethods.Get, false, true, null);
				yield return StartCoroutine(h);
				
				if (h.Response != null && h.Response.StatusCode >= 200 && h.Response.StatusCode < 299)
				{	
					GameObject.Destroy(tex);
					tex = h.Response.DataAsTexture2D;
					connected = true;
				}
				else
				{
                    if (h.Exception != null)
						Debug.Log("Exception for GetUserPicture " + sPictureUrl + " - " + h.Exception.Message);
					else
						Debug.Log("Error reply for GetUserPicture " + sPictureUrl + " - " + (h.Response != null ? h.Response.StatusCode + " - " + h.Response.Message : h.ProxyResponse.Message));
				}
				
			}
			else
			{
				NativeWebRequest	requestNative = null;
				object				request = null;
				
				if (usingWebPipe)
				{
					requestNative = webPipe.SendHttpWebRequest(sPictureUrl, null, null, 20, "POST");
					request = requestNative;
				}
				else			
				{
					request = new WWW(sPictureUrl);
					yield return request;
				}
				
				float timer = 0;
				bool bTimedOut = false;
				while (!RequestIsDone(request))
				{
					if (m_bAbortConnectionTest)
					{
						break;
					}
						
					if (timer > 10)
						{
						bTimedOut = true;
						break;
						}
					
					timer += Time.deltaTime;

					yield return null;
				}
				
				if (!bTimedOut)
				{
					if (!GetRequestFailed(request))
					{
						tex.LoadImage(GetRequestBytes(request));
						Debug.Log("texture loaded from url " + sPictureUrl + " size " + tex.width + "x" + tex.height);
						connected = true;
					}
				}
					
				if (requestNative != null)
				{
					CloseHttpWebRequest(requestNative);
				}
			}
		}
		
		if (connected || cached)
		{		
			tex.name = "GetUserPicture (www) " + sPictureUrl + " size: " + tex.width + "x" + tex.height;
			
			if (loadingIndicator)
			{
				loadingIndicator.SetActive(false);
			}
			
				if (tex && !cached)
				{
					FileStream open = new FileInfo(MakerAssets.PATH_DESIGNS + heroUid + ".png").OpenWrite();
					var encoded2 = tex.EncodeToPNG();
					
					open.SetLength(0);
					open.Flush();
					open.Write(encoded2, 0, encoded2.Length);
					open.Close();		
					
	#if UNITY_EDITOR
					EditorUtility.SetDirty(tex);
					EditorUtility.SetDirty(UserSettings.Instance.heroTexture);
	#endif					
				}

			//
			// assign actual content
			//
			if (targetTex != null && tex)
			{
					if (targetTex == UserSettings.Instance.heroTexture)
					{
						UserSettings.Instance.heroTexture.mainTexture = tex;
					}

				if (targetTex == SelectedGalleryItem.Instance.authorPicture)
				{
					if (DesignManager.Instance.selectedGalleryItemRoot != null &&
						DesignManager.Instance.selectedGalleryItemRoot.activeSelf && 
						sPictureUrl != null &&
						DesignManager.Instance.selectedDesign != null && 
						DesignManager.Instance.selectedDesign.authorPictureUrl != null &&
						sPictureUrl.Contains(DesignManager.Instance.selectedDesign.authorPictureUrl))
					{
						SelectedGalleryItem.Instance.authorPictureLoadingIndicator.SetActive (false);
						targetTex.mainTexture = tex;
					}
				}
				else if (isComment)
					{
						if (SelectedGalleryItem.Instance != null && SelectedGalleryItem.Instance.commentList != null)
						{
							var matchingComments = SelectedGalleryItem.Instance.commentList.commentList
								.Where(s => sPictureUrl != null && s.commentData != null &&
								s.commentData.userPictureUrl != null && sPictureUrl.Contains(s.commentData.userPictureUrl))
								.ToList();
							
							if (matchingComments != null)
							{
								foreach (var comment in matchingComments)
								{
									comment.heroPicLoadingIndicator.SetActive(false);
									comment.userPicture.mainTexture = tex;
									comment.userPicture.GetComponentInParent<UIPanel>().Refresh();
								}
							}
						}
					}
					else if (targetTex == ChallengeBrowser.Instance.selectedAuthorTex)
					{
						ChallengeBrowser.Instance.AuthorPicReceived(tex,sPictureUrl);			
					}
					else
					{
						targetTex.mainTexture = tex;
						if (loadingIndicator)
						{
							loadingIndicator.SetActive(false);
						}
					}
			}
			else if (targetTex == UserSettings.Instance.heroTexture)
			{
				UserSettings.Instance.heroTexture.mainTexture = Resources.Load<Texture2D>("default_hero_pics/thumb");
	#if UNITY_EDITOR
				EditorUtility.SetDirty(UserSettings.Instance.heroTexture);
	#endif
			}	
		}
		
		if (isComment)
		{
			_fetchingPictureUrls.Remove(sPictureUrl);
			_fetchingTimeouts.Remove(sPictureUrl);
		}
	}

	public void DeleteLevel(string sLevelID, GameObject pReceiver)
	{
		// Get hashed token
		string sToken = GetToken(false);

		// Get password hash
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);

		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("LevelUID", sLevelID);
		form.AddField("method", "DeleteLevel");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "DeleteLevel", pReceiver));

	}

	public void LikeDesign(string sDesignID, GameObject pReceiver = null)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("method", "LikeDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "LikeDesign", pReceiver));
	}

	public void UnlikeDesign(string sDesignID, GameObject pReceiver = null)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("method", "UnlikeDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UnlikeDesign", pReceiver));
	}


	public void FavoriteDesign(string sDesignID, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("method", "FavoriteDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "FavoriteDesign", pReceiver));
	}

	public void UnfavoriteDesign(string sDesignID, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("method", "UnfavoriteDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UnfavoriteDesign", pReceiver));
	}

	public void ShareDesign(string sLevelID, bool bIsShared, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("LevelUID", sLevelID);
		form.AddField("IsShared", bIsShared.ToString());
		form.AddField("method", "ShareDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "ShareDesign", pReceiver));
	}

	public void IncrementViewCount(string sLevelID)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sLevelID);
		form.AddField("method", "IncrementViewCount");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "IncrementViewCount", null));
	}

	public void WatchedVideo(int challengeId)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("challengeId", challengeId);
		form.AddField("method", "WatchedVideo");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "WatchedVideo", null));
	}

	public void UpdateWhoCanComment(string value, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = GetMd5Hash(sToken + m_sSessionToken);
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("who_can_comment", value);
		form.AddField("method", "UpdateWhoCanComment");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UpdateWhoCanComment", pReceiver));
	}

	public void AddComment(string sDesignID, string sDate, string sCommentText, int nLatestCommentID, GameObject pReceiver, int parentId = -1, string mentions = "", int replyToId = -1, int fakeId = 0)
	{
		// Get hashed token
		string sToken = GetToken(false);
		
		// Get password hash
		string sPasswordHash = m_sSessionToken;
		
		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("Date", sDate);
		form.AddField("Text", sCommentText);
		form.AddField("LatestID", nLatestCommentID);
		
		if (parentId != -1)
			form.AddField("parent_id", parentId);

		if (mentions != "")
			form.AddField("mentions", mentions);

		if (replyToId != -1)
			form.AddField("replyToId", replyToId);
		
		form.AddField("method", "AddComment");

		string extraData = null;

		if(replyToId != -1)
		{
			extraData = "reply";
			
			if(fakeId != 0)
			{				
				extraData += ":" + fakeId;
			}
		}
		
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddComment", pReceiver, 20f, 3, extraData));
	}

	public void UpdateComment(int commentId, string updatedComment, GameObject pReceiver, string mentions = "")
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("comment_id", commentId.ToString());
		form.AddField("updated_text", updatedComment);

		if(mentions != "")
			form.AddField("mentions", mentions);

		form.AddField("method", "UpdateComment");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UpdateComment", pReceiver));
	}

	public void DeleteComment(int commentId,string design_uid, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("comment_id", commentId.ToString());
		form.AddField("design_uid", design_uid);
		form.AddField("method", "DeleteComment");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "DeleteComment", pReceiver));
	}

	public void GetComments(string sDesignID, int limit, string existingCommentIds, GameObject pReceiver, int lookingForId = -1)
	{
		WWWForm form = new WWWForm();
		
		if (m_bIsLoggedIn)
		{
			string sToken = GetToken(false);
			string sPasswordHash = m_sSessionToken;
			
			form.AddField("username", m_sUsername);
			form.AddField("password", sPasswordHash);
			form.AddField("token", sToken);
			form.AddField("user_id", m_nUserID);
		}
		
		form.AddField("DesignUID", sDesignID);
		form.AddField("Limit", limit);

		if (existingCommentIds != "")
		{
			form.AddField("existing_ids", existingCommentIds);
		}

		if(lookingForId != -1)
			form.AddField("lookingForId", lookingForId);
		
		form.AddField("method", "GetComments");

		StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetComments", pReceiver));
	}
	

	public void RateComment(string sDesignID, int nCommentID, int nRate, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;
		
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("DesignUID", sDesignID);
		form.AddField("CommentUID", nCommentID);
		form.AddField("MyRate", nRate);
		form.AddField("method", "RateComment");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "RateComment", pReceiver));
	}

	public void FollowOrUnfollowDesign(bool following, string designId, GameObject pReceiver)
	{
		string sToken = GetToken(false);
		string sPasswordHash = m_sSessionToken;

		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("design_id", designId);
		form.AddField("user_id", m_nUserID);
		form.AddField("follow", following.ToString());
		form.AddField("method", "FollowOrUnfollowDesign");
		StartCoroutine(PerformQuery(m_sServiceUrl, form, "FollowOrUnfollowDesign", pReceiver));
	}

	public IEnumerator EditMeshIcons(string sMeshID, byte[] aImageData, byte[] aLargeImageData, byte[] aExtraTextureData, byte[] aMeshData, GameObject pReceiver)
	{
		// Get hashed token
		string sToken = GetToken(false);

		// Get password hash
		string sPasswordHash = m_sSessionToken;

		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		form.AddField("mesh_id", sMeshID);
		
		if (aImageData != null)
			form.AddBinaryData("image_data", aImageData, sMeshID, "image/jpg");
		if (aLargeImageData != null)
			form.AddBinaryData("large_image_data", aLargeImageData, sMeshID, "image/jpg");		
		if (aExtraTextureData != null)
			form.AddBinaryData("extra_texture_data", aExtraTextureData, sMeshID, "image/jpg");
		if (aMeshData != null)
			form.AddField("mesh_data", System.Convert.ToBase64String(aMeshData));

		form.AddField("method", "EditMeshIcons");

		yield return StartCoroutine(PerformQuery(m_sServiceUrl, form, "EditMeshIcons", pReceiver, 300 /*5 minutes*/));
	}

	public void UpdateMeshInfo(string meshId, string title, string description, GameObject pReceiver)
	{
		// Get hashed token
		string sToken = GetToken(false);

		// Get password hash
		string sPasswordHash = m_sSessionToken;

		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);

		form.AddField("meshId", meshId);
		form.AddField("title", title);
		form.AddField("description", description);
		form.AddField("method", "UpdateMeshInfo");

		StartCoroutine(PerformQuery(m_sServiceUrl, form, "UpdateMeshInfo", pReceiver));
	}

	public void AddMesh(string sMeshID, string sMeshName, string sDescription, int cost, 
		string designUid, string parentUid, bool readOnly, 
		bool bIsPublic, bool bIsInDrawer, bool bIsInToyDesignerDrawer, bool bIsInVoxelDrawer, bool bIsInHeroDrawer, DataModel.MeshType meshType, string sTags, 
		byte[] aData, byte[] aImageData, byte[] aLargeImageData, byte[] aExtraImageData, bool bEnsureUniqueName, int userId, bool beenScaled, bool isImportedMesh,
		GameObject pReceiver)
	{
		
		// Get hashed token
		string sToken = GetToken(false);
		
		// Get password hash
		string sPasswordHash = m_sSessionToken;
		
		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);

		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);

		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);
		
		if (userId != -1)
			form.AddField("requester_id", userId);
		
		form.AddField("MeshUID", sMeshID);
		form.AddField("DisplayName", sMeshName);
		form.AddField("Description", (sDescription != null) ? sDescription : "");

		form.AddField("cost", cost);
		
		if (!string.IsNullOrEmpty(designUid))
			form.AddField("designUid", designUid);
		
		if (!string.IsNullOrEmpty(parentUid))
			form.AddField("parentUid", parentUid);

		form.AddField("readOnly", readOnly.ToString());
		form.AddField("IsPublic", bIsPublic.ToString());
		form.AddField("IsInDrawer", bIsInDrawer ? 1 : 0);
		form.AddField("IsInToyDesignerDrawer", bIsInToyDesignerDrawer ? 1 : 0);
		form.AddField("IsInVoxelDrawer", bIsInVoxelDrawer ? 1 : 0);
		form.AddField("IsInHeroDrawer", bIsInHeroDrawer ? 1 : 0);
		
		form.AddField("MeshType", (int)meshType);
		form.AddField("Tags", sTags);

		form.AddField("Data", System.Convert.ToBase64String(aData));
		form.AddField("method", "AddMesh");
		
		if (bEnsureUniqueName)
			form.AddField("EnsureUniqueName", bEnsureUniqueName ? 1 : 0);
		
		if (aImageData != null)
			form.AddBinaryData("ImageData", aImageData, sMeshID, "image/jpg");
		
		if (aLargeImageData != null)
			form.AddBinaryData("LargeImageData", aLargeImageData, sMeshID, "image/jpg");
		
		if (aExtraImageData != null)
			form.AddBinaryData("ExtraImageData", aExtraImageData, sMeshID, "image/png");

		if (beenScaled)
			form.AddField("has_been_scaled", 1);

		if(isImportedMesh)
			form.AddField("IsImportedMesh", isImportedMesh ? 1 : 0);

		StartCoroutine(PerformQuery(m_sServiceUrl, form, "AddMesh", pReceiver, 300 /*5 minutes*/));
	}

	public void EditMesh(string sMeshID, string sMeshName, string description, int cost, string sTags, string source_link, 
		byte[] aData, bool updateLanguageCode, string sDesignUID,
		GameObject pReceiver)
	{
		// Get hashed token
		string sToken = GetToken(false);
		
		// Get password hash
		string sPasswordHash = m_sSessionToken;
		
		// Add post fields
		WWWForm form = new WWWForm();
		form.AddField("username", m_sUsername);
		if (m_bIsLoggedIn)
			form.AddField("user_id", m_nUserID);
		form.AddField("password", sPasswordHash);
		form.AddField("token", sToken);

		form.AddField("MeshUID", sMeshID);
		form.AddField("DisplayName", sMeshName);
		form.AddField("source_link", source_link);
		form.AddField("Tags", sTags);

		form.AddField("DesignUID", sDesignUID);

		if (aData != null)
		{
			form.AddField("Data", System.Convert.ToBase64String(aData));
		}

		if(updateLanguageCode)
		{
			form.AddField("update_language", 1);
		}
		
		if (cost != -1)
			form.AddField("cost", cost);

		if(description != "")
		{
			form.AddField("description", description);
		}

		form.AddField("method", "EditMesh");

		StartCoroutine(PerformQuery(m_sServiceUrl, form, "EditMesh", pReceiver, aData != null ? 300 /*5 minutes*/ : 20));
	}
}
