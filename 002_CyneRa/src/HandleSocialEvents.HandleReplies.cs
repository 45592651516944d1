using DataModel;
using System.Collections.Generic;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Linq;
using System.Security.Cryptography;
using SmartLocalization;
using System;
using System.Xml.Serialization;
using UMA;
using ArabicSupport;

#if UNITY_IPHONE || UNITY_IOS
using UnityEngine.Apple.ReplayKit;
using NotificationSamples;
#endif

public partial class HandleSocialEvents : MonoBehaviour 
{
    public void AddMesh(DataModelMesh meshData)
    {
        if (SocialManager.IsLoggedIn == true && SocialManager.IsConnectedToInternet == true)
        {
            if(meshData.meshType != MeshType.Design)
            {
                List<string> tags = new List<string>();
                foreach (DataModelTag tag in meshData.tagDatas)
                {
                    tags.Add(tag.text);
                }

                Texture2D meshTexture = meshData.GetTexture();
                Texture2D meshLargeTexture = meshData.GetLargeTexture();
                Texture2D meshExtraTexture = meshData.GetExtraTexture();

                _addMeshCallsInProgress++;
                SocialManager.Instance.AddMesh(meshData.uniqueID, meshData.meshName,
                    (meshData.GetLocalisedDescription() != null) ? meshData.GetLocalisedDescription() : "",
                    meshData.cost, meshData.designUid, meshData.parentUID, meshData.readOnly, meshData.isPublic, meshData.isInDrawer, meshData.isInToyDesignerDrawer, meshData.isInVoxelDrawer, meshData.isInHeroDrawer, meshData.meshType,
                    String.Join(",", tags.ToArray()), meshData.DoSerializeBase(),
                    meshTexture != null ? meshTexture.EncodeToJPG(95) : null,
                    meshLargeTexture != null ? meshLargeTexture.EncodeToJPG(95) : null,
                    meshExtraTexture != null ? meshExtraTexture.EncodeToPNG() : null,
                    false, -1, false, false, this.gameObject);
            }
        }
    }

    public void EditMesh(DataModelMesh meshData, bool onlyMetadata)
    {
        if (SocialManager.IsLoggedIn == true && SocialManager.IsConnectedToInternet == true)
        {
            List<string> tags = new List<string>();
            foreach (DataModelTag tag in meshData.tagDatas)
            {
                tags.Add(tag.text);
            }

            SocialManager.Instance.EditMesh(meshData.uniqueID, meshData.meshName, "",
                     meshData.cost, String.Join(",", tags.ToArray()), "",
                     onlyMetadata ? null : meshData.DoSerializeBase(),
                     false, meshData.designUid, this.gameObject);
        }
    }

    public void AddMeshTags(DataModelMesh meshData, string[] newTags)
    {
        if (SocialManager.IsLoggedIn == true && SocialManager.IsConnectedToInternet == true)
        {
            SocialManager.Instance.AddOrRemoveMeshTags(true,meshData.uniqueID, String.Join(",", newTags), this.gameObject);
        }
    }

    public void AddOrRemoveTags(bool adding, DesignInfo designInfo, string[] tagsToAlter)
    {    
        if (designInfo.isDataLoaded)
        {
            designInfo.SaveMetadata(true);
        }

        if (SocialManager.IsLoggedIn == true && SocialManager.IsConnectedToInternet == true)
        {
            SocialManager.Instance.AddOrRemoveTags(adding, designInfo.globalUID, String.Join(",", tagsToAlter), designInfo.isShared, this.gameObject);
        }
    }

    private void HandleReplies(Dictionary<string, object> aData)
    {
        if (!aData.ContainsKey("request_type"))
        {
            Debug.LogError("request_type not in aData - how did this happen? ");
            foreach (KeyValuePair<string, object> tKvp in aData)
            {
                Debug.Log(tKvp.Key + " : " + tKvp.Value);
            }
        }

        string tRequestType = (string)aData["request_type"];

        switch (tRequestType)
        {
            case "GetUserInfo":
                this.GetUserInfoReply(aData);
                break;
            case "SetUserInfo":
                this.SetUserInfoReply(aData);
                break;
            case "SetEmail":
                this.SetEmailReply(aData);
                break;
            case "SetProfileSettings":
                this.SetProfileSettingsReply(aData);
                break;
            case "SetStudentInfo":
                this.SetStudentInfoReply(aData);
                break;
            case "SetNonStudentInfo":
                this.SetNonStudentInfoReply(aData);
                break;
            case "ChangePassword":
                this.ChangePasswordReply(aData);
                break;
            case "FollowUser":
                this.ChangeFollowUserReply(aData, true);
                break;
            case "UnfollowUser":
                this.ChangeFollowUserReply(aData, false);
                break;
            case "AddLevel":
                this.AddLevelReply(aData);
                break;
            case "SaveDesign":
                this.SaveDesignReply(aData);
                break;
            case "DeleteLevel":
                this.DeleteLevelReply(aData);
                break;
            case "DeleteMeshAndAssociatedDesign":
                this.DeleteMeshAndAssociatedDesignReply(aData);
                break;
            case "PreviewDesign":
                this.PreviewDesignReply(aData);
                break;
            case "GetDesignData":
                this.GetDesignDataReply(aData);
                break;
            case "GetOwnedDesigns":
                StartCoroutine(this.GetOwnedDesignsReply(aData));
                break;
            case "GetMatchingLevels":
                StartCoroutine(this.GetMatchingLevelsReply(aData, true));
                break;
            case "SearchCustomChallenges":
                SearchCustomChallengesReply(aData, true);
                break;
            case "GetCustomChallenge":
                GetCustomChallengeReply(aData);
                break;
            case "GetClosestDesigns":
                StartCoroutine(this.GetMatchingLevelsReply(aData, true));
                break;
            case "ShareDesign":
                this.ShareDesignReply(aData);
                break;
            case "FavoriteDesign":
                this.ChangeFavoritedLevelReply(aData, true);
                break;
            case "UnfavoriteDesign":
                this.ChangeFavoritedLevelReply(aData, false);
                break;
            case "AddComment":
                this.GetCommentsReply(aData, true);
                break;
            case "UpdateComment":
                this.UpdateCommentReply(aData);
                break;
            case "DeleteComment":
                this.DeleteCommentReply(aData);
                break;
            case "GetComments":
                this.GetCommentsReply(aData, false);
                break;
            case "RateComment":
                this.RateCommentReply(aData);
                break;
            case "AddMesh":
                this.AddMeshReply(aData);
                break;
            case "EditMesh":
                this.EditMeshReply(aData);
                break;
            case "DeleteMeshByName":
                this.DeleteMeshReply(aData);
                break;
            case "GetMeshData":
                this.GetMeshDataReply(aData);
                break;
            case "GetMissingMeshes":
                StartCoroutine(this.GetMissingMeshesReply(aData));
                break;
            case "GetMeshInfoForCategory":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshInfoForVoxelCategory":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshInfoForHeroCategory":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshInfoOnLogin":
                StartCoroutine(this.GetMeshInfoOnLoginReply(aData));
                break;
            case "GetBasicMeshInfo":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshTopDesignsAndRelated":
                this.GetMeshTopDesignsAndRelatedReply(aData);
                break;
            case "GetShapePacks":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshForLuckyDip":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "GetMeshTags":
                this.GetMeshTagsReply(aData);
                break;
            case "GetMatchingMeshes":
                this.GetMatchingMeshesReply(aData);
                break;
            case "MakeMeshesPublic":
                this.MakeMeshesPublicReply(aData);
                break;
            case "SendForgetPasswordLink":
                this.SendForgetPasswordLinkReply(aData);
                break;
            case "ReportAbuse":
                this.SendMessageReply(aData);
                break;
            case "SendQuestion":
                this.SendMessageReply(aData);
                break;
            case "GetUserName":
                this.GetUserNameReply(aData);
                break;
            case "ExportDesignToSTL":
                this.ExportDesignToSTLReply(aData);
                break;
            case "VerifyCode":
                this.VerifyCodeReply(aData);
                break;
            case "VerifyClassCode":
                this.VerifyCodeReply(aData);
                break;
            case "AddQrCodeAtCheckpoint":
                this.VerifyCodeReply(aData);
                break;
            case "SetCategory":
                this.SetCategoryReply(aData);
                break;
            case "AddDesignPhoto":
                this.AddDesignPhotoReply(aData);
                break;
            case "GetTestMeshId":
                this.GetTestMeshIdReply(aData);
                break;
            case "UploadMeshForValidation":
                this.UploadMeshForValidationReply(aData);
                break;
            case "GetFavouriteUsers":
                this.GetFavouriteUsersReply(aData);
                break;
            case "AddUserChallenge":
                this.AddUserChallengeReply(aData);
                break;
            case "GetUserChallenges":
                StartCoroutine(this.GetUserChallengesReply(aData));
                break;
            case "GetPathChallenges":
                this.GetPathChallengesReply(aData);
                break;
            case "GetDailyChallengesToSave":
                this.GetDailyChallengesToSaveReply(aData);
                break;
            case "GetUserChallengeInfo":
                this.GetUserChallengeInfoReply(aData);
                break;
            case "SyncUserChallenge":
                this.SyncUserChallengeReply(aData);
                break;
            case "SyncUserTODOTask":
                this.SyncUserTODOTaskReply(aData);
                break;
            case "PurchaseDesign":
                this.PurchaseDesignReply(aData);
                break;
            case "GetMeshesToSync":
                this.GetMeshesToSyncReply(aData);
                break;
            case "GetUserLevelTitle":
                this.GetUserLevelTitleReply(aData);
                break;
            case "GetInitialHeroMeshUids":
                this.GetInitialHeroMeshUidsReply(aData);
                break;
            case "TestOfflineCredentials":
                this.TestOfflineCredentialsReply(aData);
                break;
            case "CheckTeacherPin":
                this.CheckTeacherPinReply(aData);
                break;
            case "GetHeroSlotMeshes":
                this.GetBasicMeshInfoReply(aData);
                break;
            case "RemoveMeshFromDrawer":
                this.RemoveMeshFromDrawerReply(aData);
                break;
            case "EmailUserQuestion":
                this.EmailUserQuestionReply(aData);
                break;
            case "GetGroupNotifications":
                this.GetGroupNotificationsReply(aData);
                break;
            case "GetSelectedGroupNotificationInfo":
                this.GetSelectedGroupNotificationInfoReply(aData);
                break;
            case "ConsumeGroupNotificationReward":
                this.ConsumeGroupNotificationRewardReply(aData);
                break;
            case "GetUpdatedDialogue":
                this.GetUpdatedDialogueReply(aData);
                break;
            case "GetTextToSpeech":
                this.GetTextToSpeechReply(aData);
                break;
            case "GenerateStorageToken":
                this.GenerateStorageTokenReply(aData);
                break;
            case "GetAdvancedChallengeTags":
                this.GetAdvancedChallengeTagsReply(aData);
                break;
            case "UpdateWhoCanComment":
                this.UpdateWhoCanCommentReply(aData);
                break;
            case "SendMemberEmail":
                this.SendMemberEmailReply(aData);
                break;
            case "CompleteTODOTask":
                this.CompleteTODOTaskReply(aData);
                break;
            case "GetOnboardingTasks":
                this.GetOnboardingTasksReply(aData);
                break;
            case "CompleteOnboardingTasks":
                this.CompleteOnboardingTasksReply(aData);
                break;
            case "RefreshTODOTasks":
                this.RefreshTODOTasksReply(aData);
                break;
        }
    }

    private void GetUserInfoReply(Dictionary<string, object> aData)
    {
        if (SocialManager.Instance.m_bIsLoggedIn == false) return;

        if (!aData.ContainsKey("UserUID")) return;

        int tUserUID = int.Parse((string)aData["UserUID"]);

        if (UserPopup.Instance != null && UserPopup.Instance.currentUserId == tUserUID )
        {
            if ((int)aData["result"] != 0)
            {
                string tDescription = (string)aData["Description"];
                string tLocation = (string)aData["Location"];
                string tRoName = (aData.ContainsKey("UserName")) ? (string)aData["UserName"] : UserPopup.Instance.userNameLabel.text;

                DateTime tAccountCreationDate = DateTime.MaxValue;
                if (DateTime.TryParse((string)aData["AccountCreationDate"], out tAccountCreationDate))
                {
                    tAccountCreationDate = DateTime.SpecifyKind(tAccountCreationDate, DateTimeKind.Utc).ToLocalTime();
                }
                else
                {
                    tAccountCreationDate = DateTime.Now;
                }

                string tMemberSince = "";
                if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
                {
                    tMemberSince = DesignManager.Instance.GetRelativeTimespan(tAccountCreationDate) + " " + LanguageManager.Instance.GetTextValue("PopupUserJoined");
                }
                else
                {
                    tMemberSince = LanguageManager.Instance.GetTextValue("PopupUserJoined") + " " + DesignManager.Instance.GetRelativeTimespan(tAccountCreationDate);
                }

                int tDesigns = (int)aData["Designs"];
                int tViews = (tDesigns > 0) ? (int)aData["Views"] : 0;
                int tLikes = (tDesigns > 0) ? (int)aData["Likes"] : 0;
                int tFollowers = int.Parse((string)aData["Followers"]);
                int tComments = (aData.ContainsKey("Comments")) ? (int)aData["Comments"] : 0;
                bool tIsFollowedByMe = (string) aData["IsFollowedByMe"] != "0";
                bool tBlocked = (string)aData["Blocked"] == "t";

                string tLevelName = (string)aData["LevelName"];
                int tLevelNum = int.Parse((string)aData["LevelNum"]);

                int tTokens = int.Parse((string)aData["tokens"]);
                int tMentions = (int)aData["mentions"];

                string tHeroUID = (string) aData["heroUID"];

                DateTime tHeroUpdatedAt = DateTime.MaxValue;
                //need extra condition of contains the key so we don't change the server API for all clients when this is created/added (and we are missing the update on initial build)
                if (aData.ContainsKey("heroUpdatedAt") && DateTime.TryParse((string)aData["heroUpdatedAt"], out tHeroUpdatedAt))
                {
                    tHeroUpdatedAt = DateTime.SpecifyKind(tHeroUpdatedAt, DateTimeKind.Utc).ToLocalTime();
                }

                int tTrophyGold = 0;
                int tTrophyOther = 0;

                if (aData.ContainsKey("Medals") && aData["Medals"] != null)
                {
                    Dictionary<string, object>[] trophyInfo = (Dictionary<string, object>[])aData["Medals"];

                    foreach (Dictionary<string, object> aTrophy in trophyInfo)
                    {
                        string status = (string)aTrophy["status"];

                        if (status.ToLower().Contains("winner"))
                        {
                            tTrophyGold += 1;
                        }
                        else
                        {
                            tTrophyOther += 1;
                        }
                    }
                }
               
                UserPopup.Instance.FillUserData(tHeroUID, tRoName, tDescription, tComments, tDesigns, tViews, tLikes, tFollowers, tIsFollowedByMe, tBlocked, tLevelNum, tLevelName, tMemberSince, tTokens, tMentions, tTrophyGold, tTrophyOther, tHeroUpdatedAt);
            }
            else
            {
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), (string)aData["msg"], lm.GetTextValue("ButtonOk"));
            }
        }
        else if(UserSettings.Instance.profileMasterPanel.activeSelf)
        {
            if ((int)aData["result"] != 0)
            {
                int tComments = (aData.ContainsKey("Comments")) ? (int)aData["Comments"] : 0;
                int tDownloads = (aData.ContainsKey("Downloads")) ? (int)aData["Downloads"] : 0;
                int tViews = (int)aData["Views"];
                int tLikes = (int)aData["Likes"];
                int tFollowers = int.Parse((string)aData["Followers"]);
                int tMentions = (int)aData["mentions"];

                UserSettings.Instance.FillUserData(tComments, tDownloads, tViews, tLikes, tFollowers, tMentions);
            }
            else
            {
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), (string)aData["msg"], lm.GetTextValue("ButtonOk"));
            }
        }
    }
    
    private void SetUserInfoReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            LoginManager.Instance.OnBackButtonClicked();
        }
        else
        {
            LanguageManager lm = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle19"),
                (aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11")),
                lm.GetTextValue("ButtonOk"));
        }
        DesignManager.Instance.HideLoadingIndicator();
        LoginManager.Instance.HideLoadingIndicator();
    }

    private void SetEmailReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            LoginManager.Instance.OnBackButtonClicked();
        }
        else
        {
            LanguageManager lm = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle20"),
                (aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11")),
                lm.GetTextValue("ButtonOk"));
        }
        DesignManager.Instance.HideLoadingIndicator();
        LoginManager.Instance.HideLoadingIndicator();
    }

    private void SetProfileSettingsReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] == 0)
        {
            LanguageManager lm = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle19"),
                (aData.ContainsKey("msg") ? (string)aData["msg"] : lm.GetTextValue("PopupContent11")),
                lm.GetTextValue("ButtonOk"));
        }
        DesignManager.Instance.HideLoadingIndicator();
        LoginManager.Instance.HideLoadingIndicator();
    }

    private void SetStudentInfoReply(Dictionary<string, object> aData)
    {
        if ((int)aData["result"] != 0)
        {
            int tCategoryUID = int.Parse((string)aData["CategoryUID"]);
            UserSettings.Instance.UpdateUserCategorySettings(tCategoryUID);
            
			int tSharingPolicy = int.Parse((string)aData["SharingPolicy"]);
            if(tSharingPolicy>=0 && tSharingPolicy<System.Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eSharingPolicy = (EnuPolicyScope)tSharingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eSharingPolicy = EnuPolicyScope.Class;
            }

			int tViewingPolicy = int.Parse((string)aData["ViewingPolicy"]);
			if(tViewingPolicy>=0 && tViewingPolicy<System.Enum.GetNames(typeof(EnuPolicyScope)).Length)
            {
                SocialManager.Instance.m_eViewingPolicy = (EnuPolicyScope)tViewingPolicy;
            }
            else
            {
                SocialManager.Instance.m_eViewingPolicy = EnuPolicyScope.Class;
            }

            if (Competition.Instance != null && aData.ContainsKey("ValidCompetition"))
            {
                Dictionary<string, object> tCompetition = (Dictionary<string, object>)aData["ValidCompetition"];
                Competition.Instance.SetCompetitionFromArray(tCompetition);
            }

            SocialManager.Instance.m_sPassword = SocialManager.Instance.GetMd5Hash(LoginManager.Instance.passwordInputText);

            Instance.OnLoggedIn(true);
            bool willAutoLogin = LoginManager.Instance.UpdateAutoLoginFlag();
            PlayerPrefs.SetString("PasswordHash", willAutoLogin ? SocialManager.Instance.m_sPassword : "");
            PlayerPrefs.Save();
        }
        else
        {
            LanguageManager lm = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(
                lm.GetTextValue("PopupTitle19"),
                (string)aData["msg"],
                lm.GetTextValue("ButtonOk"));

            DesignManager.Instance.HideLoadingIndicator();
            LoginManager.Instance.HideLoadingIndicator();
        }
    }
}
