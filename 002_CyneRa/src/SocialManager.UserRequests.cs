using System.Collections;

using UnityEngine;
using UnityEngine.Networking;
using SmartLocalization;
#if !NETFX_CORE
using System;
#endif

public partial class SocialManager : MonoBehaviour 
{
    public void SetUserCurriculum(int curriculum, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("curriculum", curriculum);
        form.AddField("method", "SetUserCurriculum");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "SetUserCurriculum", 
            pReceiver
        ));
    }

    public void SetProfileSettings(
        string sDescription,
        GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("option", 3);
        form.AddField("Description", sDescription);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "SetProfileSettings",
            pReceiver
        ));
    }

    public void SendMemberEmail(string sEmail, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("Email", sEmail);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SendMemberEmail");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form, 
            "SendMemberEmail",
            pReceiver
        ));
    }

    public void IncrementStlDownloads(GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        form.AddField("method", "IncrementStlDownloads");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "IncrementStlDownloads", 
            pReceiver
        ));
    }

    public void FetchCompetitionEntryDescription(int cId, string design_id, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("competition_id", cId);
        form.AddField("design_id", design_id);

        form.AddField("method", "FetchCompetitionEntryDescription");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "FetchCompetitionEntryDescription", 
            pReceiver
        ));
    }

    public void SubmitDesignToCompetition(int cId, string design_id, string submission_description, string age_group, bool notFinalized, GameObject pReceiver, string id_to_replace = "")
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("competition_id", cId);
        form.AddField("design_id", design_id);
        form.AddField("description", submission_description);
        form.AddField("age_group", age_group);
        form.AddField("id_to_replace", id_to_replace);
        if (notFinalized == true)
        {
            form.AddField("not_finalized", 1);
        }

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SubmitDesignToCompetition");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "SubmitDesignToCompetition", 
            pReceiver
        ));
    }

    public void GetCompetitionEntries(int cId, int num, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("competition_id", cId);
        form.AddField("num_to_return", num);

        form.AddField("method", "GetCompetitionEntries");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "GetCompetitionEntries", 
            pReceiver
        ));
    }

    public void GetDesignCompetitionStatus(string designUID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("design_id", designUID);

        form.AddField("method", "GetDesignCompetitionStatus");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "GetDesignCompetitionStatus", 
            pReceiver
        ));
    }

    public void GetDesignHeirarchy(string designUid, int limit, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("designUid", designUid);
        form.AddField("limit", limit);

        form.AddField("method", "GetDesignHeirarchy");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "GetDesignHeirarchy", 
            pReceiver
        ));
    }
    
    public void SetStudentInfo(
        string sNewPassword,
        string sFullName,
        int nCategoryID,
        GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        form.AddField("newPassword", sNewPassword);
        
        form.AddField("option", 1);
        form.AddField("DisplayName", sFullName);
        form.AddField("CategoryUID", nCategoryID);
        form.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("version", appVersion);
        
        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "SetStudentInfo", 
            pReceiver
        ));
    }

    public void SetNonStudentInfo(
        string sNewPassword,
        string sEmail, 
        string schoolName,
        GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        form.AddField("newPassword", sNewPassword);
        
        form.AddField("option", 2);
        form.AddField("Email", sEmail);
        form.AddField("schoolName", schoolName);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetUserInfo");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "SetNonStudentInfo", 
            pReceiver
        ));
    }

    public void UserHasLevelledUp(GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "UserHasLevelledUp");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UserHasLevelledUp",
            pReceiver
        ));
    }

    public void AwardPoints(string completionName, GameObject pReceiver = null, bool silent = false, int pointsValue = -1)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("user_id", m_nUserID);

        if (pointsValue != -1)
        {
            form.AddField("pointsValue", pointsValue);
        }

        if (silent == true)
        {
            form.AddField("silent", 1);
        }

        form.AddField("completionName", completionName);

        form.AddField("method", "AwardPoints");

        StartCoroutine(PerformQuery(
            m_sServiceUrl, 
            form, 
            "AwardPoints", 
            pReceiver
        ));
    }

    public void AwardTokens(int tokens, GameObject pReceiver = null)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("user_id", m_nUserID);

        form.AddField("tokens", tokens);

        form.AddField("method", "AwardTokens");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "AwardTokens",
            pReceiver
        ));
    }

    public void RemoveTokensFromTeacherGroup(int tokens, GameObject pReceiver = null)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("user_id", m_nUserID);

        form.AddField("tokens", tokens);

        form.AddField("method", "RemoveTokensFromTeacherGroup");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "RemoveTokensFromTeacherGroup",
            pReceiver
        ));
    }

    public void UserCompletedTutorial(string tutorialName, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("tutorialName", tutorialName);
        form.AddField("method", "UserCompletedTutorial");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UserCompletedTutorial",
            pReceiver
        ));
    }

    public void UserCreatedFirstDesign(GameObject pReceiver = null)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "UserCreatedFirstDesign");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UserCreatedFirstDesign",
            pReceiver
        ));
    }

    public void AddUserCompletionByName(string completionName, string designUID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("user_id", m_nUserID);
        form.AddField("completionName", completionName);
        form.AddField("method", "AddUserCompletionByName");
        form.AddField("designUID", designUID);
        
        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "AddUserCompletionByName",
            pReceiver
        ));
    }

    public void UserPlayedVideo(string videoType, int videoID, int watchedSeconds, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }
        
        form.AddField("method", "UserPlayedVideo");

        form.AddField("videoType", videoType);
        form.AddField("videoID", videoID);
        form.AddField("watchedSeconds", watchedSeconds);

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UserPlayedVideo",
            pReceiver
        ));
    }

    public void UserEditingDesign(bool duplicated, GameObject pReceiver = null)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("duplicated", duplicated ? 1 : 0);
        form.AddField("method", "UserEditingDesign");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UserEditingDesign",
            pReceiver
        ));
    }
    
    public void GetUserLevelTitle(string languageCode, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        if (m_bIsLoggedIn)
        {
            string sManagementToken = GetToken(false);
            string sSessionToken = m_sSessionToken;

            form.AddField("username", m_sUsername);
            form.AddField("password", sSessionToken);
            form.AddField("token", sManagementToken);
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("languageCode", languageCode);
        form.AddField("method", "GetUserLevelTitle");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "GetUserLevelTitle",
            pReceiver
        ));
    }

    public void GetUserInfo(int nUserID, GameObject pReceiver, string guid = "")
    {
        WWWForm form = new WWWForm();
        
        if (m_bIsLoggedIn)
        {
            string sManagementToken = GetToken(false);
            string sSessionToken = m_sSessionToken;

            form.AddField("username", m_sUsername);
            form.AddField("password", sSessionToken);
            form.AddField("token", sManagementToken);
            form.AddField("user_id", m_nUserID);
        }
     
        form.AddField("UserUID", nUserID.ToString());
        form.AddField("method", "GetUserInfo");
        
        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "GetUserInfo",
            pReceiver, 
            wwwTimeout: 20f,
            clientData: guid
        ));
    }
    
    public void GetUserName(int nUserID, string sItemID, int nItemType, GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        
        if (m_bIsLoggedIn)
        {
            string sManagementToken = GetToken(false);
            string sSessionToken = m_sSessionToken;

            form.AddField("username", m_sUsername);
            form.AddField("password", sSessionToken);
            form.AddField("token", sManagementToken);
            form.AddField("user_id", m_nUserID);
        }
     
        form.AddField("UserUID", nUserID.ToString());
        form.AddField("ItemUID", sItemID);
        form.AddField("ItemType", nItemType.ToString());
        form.AddField("method", "GetUserName");
        
        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "GetUserName",
            pReceiver
        ));
    }

    public void SetExportFlags(
        bool bExportKeychain, 
        bool bExportDoodler,
        bool bExportAvatar,
        bool bExportBlocker,
        bool bExportToyDesigner,
        bool bExportGears,
        GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        if (bExportKeychain)
        {
			form.AddField("CanExportKeychain", "True");
        }

        if (bExportDoodler)
        {
			form.AddField("CanExportDoodler", "True");
        }

        if (bExportAvatar)
        {
			form.AddField("CanExportAvatar", "True");
        }

        if (bExportBlocker)
        {
			form.AddField("CanExportBlocker", "True");
        }

        if (bExportToyDesigner)
        {
			form.AddField("CanExportToyDesigner", "True");
        }

        if (bExportGears)
        {
			form.AddField("CanExportGears", "True");
        }

        form.AddField("method", "SetExportFlag");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "SetExportFlag",
            pReceiver
        ));
    }

    public void ClearCodes()
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "ClearCodes");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "ClearCodes",
            null
        ));
    }

    public void VerifyCode(string sCode, GameObject pReceiver, int classId = -1)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("Code", sCode);

        if(classId != -1)
        {
            form.AddField("classId", classId);
        }

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        // Device specific data
        form.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));

        form.AddField("method", "VerifyCode");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "VerifyCode",
            pReceiver
        ));
    }

    public void VerifyClassCode(string sCode, GameObject pReceiver, bool fromMemberPopup = false)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        if (sCode != null)
        {
            form.AddField("Code", sCode);
        }

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        // Device specific data
        form.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        form.AddField("deviceModel", WWW.EscapeURL(SystemInfo.deviceModel));
        form.AddField("deviceOS", WWW.EscapeURL(SystemInfo.operatingSystem));

        if (fromMemberPopup)
        {
            form.AddField("from_member_popup", 1);
        }

        form.AddField("method", "VerifyClassCode");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "VerifyClassCode",
            pReceiver
        ));
    }

    public void AddTeacherEmail(string email, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("teacherEmail", email);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "AddTeacherEmail");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "AddTeacherEmail",
            pReceiver
        ));
    }

    public void SetCategory(int nCategoryID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("CategoryUID", nCategoryID);
        
        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }
        
        form.AddField("method", "SetCategory");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "SetCategory",
            pReceiver
        ));
    }

    public void SetLanguage(string languageCode, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);

        form.AddField("language_code", languageCode);

        if (m_bIsLoggedIn)
        {
            form.AddField("user_id", m_nUserID);
        }

        form.AddField("method", "SetLanguage");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "SetLanguage",
            pReceiver
        ));
    }

    public void CheckTeacherPin(GameObject pReceiver)
    {
        WWWForm form = new WWWForm();
        form.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));
        form.AddField("method", "CheckTeacherPin");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "CheckTeacherPin",
            pReceiver
        ));
    }

    public void UpdateTeacherPinIfNewer(string pin, string setAt)
    {
        var currentSetAt = PlayerPrefs.GetString("TeacherPinSetAt");
        if (!String.IsNullOrEmpty(currentSetAt))
        {
            try
            {
                var currentDT = DateTime.Parse(currentSetAt);
                var newPinDT = DateTime.Parse(setAt);
                if (currentDT > newPinDT)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Couldn't parse datetimes to compare. Exception " + e + ". Assuming newer.");

            }
        }

        teacherPIN = pin;
        PlayerPrefs.SetString("TeacherPin", pin);
        PlayerPrefs.SetString("TeacherPinSetAt", setAt);
    }

    public void SearchForUserAndFollow(string username, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("toFollowUsername", username);

        form.AddField("method", "SearchForUserAndFollow");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "SearchForUserAndFollow",
            pReceiver
        ));
    }

    public void GetAdvancedChallengeTags(GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("method", "GetAdvancedChallengeTags");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "GetAdvancedChallengeTags",
            pReceiver
        ));
    }

    public void FollowUser(int nUserID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("toFollowId", nUserID.ToString());

        form.AddField("method", "FollowUser");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "FollowUser",
            pReceiver
        ));
    }

    public void UnfollowUser(int nUserID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("toUnfollowId", nUserID.ToString());

        form.AddField("method", "UnfollowUser");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UnfollowUser",
            pReceiver
        ));
    }

    public void BlockUser(int nUserID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("blockUserId", nUserID.ToString());

        form.AddField("method", "BlockUser");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "BlockUser",
            pReceiver
        ));
    }

    public void UnblockUser(int nUserID, GameObject pReceiver)
    {
        string sManagementToken = GetToken(false);
        string sSessionToken = m_sSessionToken;

        WWWForm form = new WWWForm();
        form.AddField("username", m_sUsername);
        form.AddField("password", sSessionToken);
        form.AddField("token", sManagementToken);
        
        form.AddField("user_id", m_nUserID);

        form.AddField("blockedUserId", nUserID.ToString());

        form.AddField("method", "UnblockUser");

        StartCoroutine(PerformQuery(
            m_sServiceUrl,
            form,
            "UnblockUser",
            pReceiver
        ));
    }

    public IEnumerator PreviewDesign(string sDesignUID, DateTime updatedAt, GameObject pReceiver, bool force = false, bool newPurchase = false, string clientData = null)
    {
        DesignInfo design = MakerAssets.Instance.GetCachedDesign(sDesignUID, updatedAt);
        if (design != null)
        {
            HandleSocialEvents.Instance.CompletePreviewDesignReply(design, false, clientData);
        }
        else
        {
            DesignInfo defaultDesign = DesignInfo.GetDefaultDesignWIthUid(MakerAssets.Instance.defaultDesigns, sDesignUID);
            if (defaultDesign != null && (!m_bIsConnectedToInternet || (defaultDesign.modificationDate - updatedAt).TotalSeconds > -10))
            {
                // The local default design has the same or newer version than the update
                HandleSocialEvents.Instance.CompletePreviewDesignReply(defaultDesign, false, clientData);
            }
            else
            {
                // There is not a default design matching this UID, or there is, but an update is called for
                if (offlineFromLogin && !SocialManager.IsConnectedToInternet)
                {
                    yield break;
                }

                WWWForm form = new WWWForm();
                if (m_bIsLoggedIn && !isImageMaker)
                {
                    string sManagementToken = GetToken(false);
                    string sSessionToken = m_sSessionToken;

                    form.AddField("username", m_sUsername);
                    form.AddField("password", sSessionToken);
                    form.AddField("token", sManagementToken);
                    form.AddField("user_id", m_nUserID);
                }

                form.AddField("DesignUID", sDesignUID);
                if (isImageMaker || force)
                {
                    form.AddField("Force", 1);
                }

                form.AddField("GetDoodlerData", 1);
                form.AddField("GetNewCharacterData", 1);

                if (isImageMaker)
                {
                    form.AddField("ViewingPolicy", (int)EnuPolicyScope.ExternalViewer);
                    form.AddField("device", SystemInfo.deviceName);
                    form.AddField("version", appVersion);
                    form.AddField("GeneratorType", productCreatorType.ToString());
                    form.AddField("MessageID", ProductCreator.Instance.currentProduct.messageID);
                    form.AddField("DequeueCount", ProductCreator.Instance.currentProduct.dequeueCount);
                }
                else
                {
                    form.AddField("ViewingPolicy", (int)m_eViewingPolicy);
                    if (newPurchase)
                    {
                        form.AddField("newPurchase", 1);
                    }
                    var googleClass = GetActiveGoogleClass();
                    if (googleClass != null)
                    {
                        form.AddField("googleClassId", googleClass.id);
                    }
                }

                form.AddField("tData", 1);
                form.AddField("method", "PreviewDesign");

                if (clientData == null)
                {
                    clientData = sDesignUID;
                }
                yield return StartCoroutine(PerformQuery(
                    m_sServiceUrl,
                    form,
                    "PreviewDesign",
                    pReceiver,
                    60.0f,
                    3,
                    clientData
                ));
            }
        }
    }

    public void GenerateStorageToken()
    {
        if (storageToken == null || storageTokenExpiryTime - 60f < Time.time)
        {
            string sManagementToken = GetToken(false);
            string sSessionToken = m_sSessionToken;

            WWWForm form = new WWWForm();
            form.AddField("username", m_sUsername);
            form.AddField("password", sSessionToken);
            form.AddField("token", sManagementToken);
            form.AddField("user_id", m_nUserID);

            form.AddField("method", "GenerateStorageToken");

            StartCoroutine(PerformQuery(
                m_sServiceUrl,
                form,
                "GenerateStorageToken",
                HandleSocialEvents.Instance.gameObject
            ));
        }
    }
}
