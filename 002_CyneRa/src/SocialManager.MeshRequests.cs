/*
 * Sends mesh-related requests to the game's web service and downloads mesh, design and gcode files
 * into local storage. Most request methods build a WWWForm with the same credentials: username,
 * user_id only when logged in, the session token in the "password" field, and a token from
 * GetToken(false). They then add their own fields and a "method" name, and start PerformQuery with
 * that same name, the receiver and a float of 20, 60, 180 or larger. GetFile runs
 * GetFileCoroutine, which records each download in shared active lists so that OnDownloadProgress
 * can drive one progress bar. The coroutine then writes the bytes to disk and tells design
 * loading, the mesh importer, the shape manager or notifications. The shared _abortMesh flag is
 * set by CancelAddShape or by logout, and is cleared after an aborted download reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using LitJson;
using ICSharpCode.SharpZipLib.Zip;
using SmartLocalization;
using Vectrosity;
using BestHTTP;

public partial class SocialManager : MonoBehaviour
{
    /// <summary>
    /// Identifies the mesh by its display name, not its UID. The query name passed to PerformQuery
    /// repeats the "method" field.
    /// </summary>
    public void DeleteMeshByName(string sMeshName, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        // The "password" field carries the session token kept in m_sSessionToken, not a password
        // typed by the user.
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        // user_id is added only for a logged-in session, so an anonymous call sends just username,
        // password and token.
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("DisplayName", sMeshName);
        pForm.AddField("method", "DeleteMeshByName");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "DeleteMeshByName", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Targets the mesh by UID under the "meshUid" key. The method name says the service also
    /// removes the linked design, but that is done server-side.
    /// </summary>
    public void DeleteMeshAndAssociatedDesign(string meshUid, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("meshUid", meshUid);
        pForm.AddField("method", "DeleteMeshAndAssociatedDesign");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "DeleteMeshAndAssociatedDesign", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Sends no credentials at all: only the mesh UID and the method name.
    /// </summary>
    public void DeleteMeshIfNotUsed(string sMeshUID, GameObject pReceiver)
    {
        WWWForm pForm = new WWWForm();
        pForm.AddField("MeshUID", sMeshUID);
        pForm.AddField("method", "DeleteMeshIfNotUsed");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "DeleteMeshIfNotUsed", pReceiver, 20.0f, 3));
    }

    public void AddOrRemoveMeshTags(bool adding, string sMeshID, string sTags, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        // bool.ToString() gives "True" or "False" with a capital letter, so the service receives
        // those words, not 1 or 0.
        pForm.AddField("adding", adding.ToString());
        pForm.AddField("MeshUID", sMeshID);
        pForm.AddField("Tags", sTags);
        pForm.AddField("method", "AddOrRemoveMeshTags");
        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "AddOrRemoveMeshTags", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Unlike most methods here, user_id is always sent, even when not logged in. pReceiver
    /// defaults to null and is passed on as given.
    /// </summary>
    public void RemoveMeshTagByUser (string tagText, GameObject pReceiver = null)
    {
        string sToken = GetToken (false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm ();
        pForm.AddField ("username", m_sUsername);
        pForm.AddField ("user_id", m_nUserID);
        pForm.AddField ("password", sPasswordHash);
        pForm.AddField ("token", sToken);
        pForm.AddField ("tagText", tagText);
        pForm.AddField ("method", "RemoveMeshTagByUser");
        StartCoroutine (PerformQuery (m_sServiceUrl, pForm, "RemoveMeshTagByUser", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Sends no user_id field, whatever the login state.
    /// </summary>
    public void SetMeshPicture(string sMeshID, byte[] aData, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("MeshUID", sMeshID);
        // The image is attached as a file part named with the mesh UID, typed "image/jpg".
        pForm.AddBinaryData("ImageData", aData, sMeshID, "image/jpg");
        pForm.AddField("method", "SetMeshPicture");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "SetMeshPicture", pReceiver, 20.0f, 3));
    }

    public void AddMeshToDrawer(string sMeshID, EnuDesignType eDesignType, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("MeshUID", sMeshID);

        // Only ToyDesigner and Voxel add a flag, each set to 1. Any other design type sends
        // neither field.
        if (eDesignType == EnuDesignType.ToyDesigner)
        {
            pForm.AddField("IsToyDesigner", 1);
        }

        else if (eDesignType == EnuDesignType.Voxel)
        {
            pForm.AddField("IsVoxel", 1);
        }
        
        pForm.AddField("method", "AddMeshToDrawer");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "AddMeshToDrawer", pReceiver, 20.0f, 3));
    }

    public void RemoveMeshFromDrawer(string sMeshID, DataModel.MeshType meshType, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("MeshUID", sMeshID);
        // The mesh type goes out as the enum's integer value.
        pForm.AddField("meshType", (int)meshType);

        pForm.AddField("method", "RemoveMeshFromDrawer");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "RemoveMeshFromDrawer", pReceiver, 20.0f, 3));
    }

    public void GetShapePacks(EnuDesignType designType, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        // Maps the design type to a pack code: Voxel gives 1, Hero gives 2, and every other type
        // gives 0 (ToyDesigner sends pack_type=0).
        pForm.AddField("pack_type", designType == EnuDesignType.Voxel ? 1 : designType == EnuDesignType.Hero ? 2 : 0);
        pForm.AddField("method", "GetShapePacks");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetShapePacks", pReceiver, 20.0f, 3));
    }

    public void GetMeshInfoForCategory(string category, bool shapeExplorer, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        // The flag is sent only when true. False leaves the field out rather than sending 0.
        if (shapeExplorer)
        {
            pForm.AddField("shapeExplorer", 1);
        }
        pForm.AddField("category", category);
        pForm.AddField("method", "GetMeshInfoForCategory");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshInfoForCategory", pReceiver, 20.0f, 3));
    }

    public void GetHeroSlotMeshes(DataModel.MeshType meshType, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
            pForm.AddField("user_id", m_nUserID);
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("meshType", (int)meshType);
        pForm.AddField("method", "GetHeroSlotMeshes");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetHeroSlotMeshes", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Builds the same form as GetMeshInfoForCategory. Only the method name differs.
    /// </summary>
    public void GetMeshInfoForHeroCategory(string category, bool shapeExplorer, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        if (shapeExplorer)
        {
            pForm.AddField("shapeExplorer", 1);
        }
        pForm.AddField("category", category);
        pForm.AddField("method", "GetMeshInfoForHeroCategory");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshInfoForHeroCategory", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Same form again, with the voxel method name.
    /// </summary>
    public void GetMeshInfoForVoxelCategory(string category, bool shapeExplorer, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        if (shapeExplorer)
        {
            pForm.AddField("shapeExplorer", 1);
        }
        pForm.AddField("category", category);
        pForm.AddField("method", "GetMeshInfoForVoxelCategory");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshInfoForVoxelCategory", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Uses 60 in place of the usual 20 in the PerformQuery call.
    /// </summary>
    public void GetMeshForLuckyDip(EnuDesignType designType, GameObject pReceiver, string forcedMeshId = "")
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);

        // Voxel sends isVoxelMesh=1 and Hero sends isHeroMesh=1. Other types send neither, which
        // leaves the choice to the service's default.
        if (designType == EnuDesignType.Voxel)
        {
            pForm.AddField("isVoxelMesh", 1);
        }
        else if (designType == EnuDesignType.Hero)
        {
            pForm.AddField("isHeroMesh", 1);
        }

        // The default empty string means no mesh is forced, so the field is left out.
        if (forcedMeshId != string.Empty)
        {
            pForm.AddField("forcedMeshId", forcedMeshId);
        }

        pForm.AddField("method", "GetMeshForLuckyDip");
        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshForLuckyDip", pReceiver, 60.0f, 3));
    }

    public void GetMeshTopDesignsAndRelated(string meshId, int packId, string internalCategory, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        // Each filter has a sentinel meaning "absent": "" for the strings and -1 for packId. For
        // example, meshId "", packId 7 and internalCategory "" send only packId=7.
        if (meshId != "")
        {
            pForm.AddField("meshId", meshId);
        }
        if (packId != -1)
        {
            pForm.AddField("packId", packId);
        }
        if (internalCategory != "")
        {
            pForm.AddField("internalCategory", internalCategory);
        }

        pForm.AddField("method", "GetMeshTopDesignsAndRelated");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshTopDesignsAndRelated", pReceiver, 20.0f, 3));
    }

    public void GetMeshInfoOnLogin(GameObject pReceiver)
    {
        // PlayerPrefs.GetString returns "" for a missing key, so a first login sends no sinceDate.
        // This key is read here but not written in this file.
        string lastUpdateDate = PlayerPrefs.GetString("LastMeshInfoUpdateForCurrentUser");
        DateTime lastDate = DateTime.MinValue;

        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;
        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        if (lastUpdateDate != "")
        {
            // If parsing fails, TryParse sets lastDate to DateTime.MinValue, and that value is
            // sent. ToString() formats the date in the current culture.
            DateTime.TryParse(lastUpdateDate, out lastDate);
            pForm.AddField("sinceDate", lastDate.ToString());
        }
        pForm.AddField("method", "GetMeshInfoOnLogin");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshInfoOnLogin", pReceiver, 60.0f, 3));
    }

    public void GetBasicMeshInfo(List<string> meshIds, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        // Tells the service whether this client is the image maker (1) or not (0).
        pForm.AddField("isGenerator", Instance.isImageMaker? 1 : 0);
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        // The ids are joined with commas, so ["a","b"] becomes "a,b" and an empty list sends "".
        pForm.AddField("meshIds", String.Join(",", meshIds.ToArray()));
        pForm.AddField("method", "GetBasicMeshInfo");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetBasicMeshInfo", pReceiver, 60.0f, 3));
    }

    public void UnlockShapes(List<string> meshIds, int cost, GameObject pReceiver)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("meshIds", String.Join(",", meshIds.ToArray()));
        // The cost is sent exactly as the caller gives it. Nothing here checks it against a
        // balance.
        pForm.AddField("cost", cost);
        pForm.AddField("method", "UnlockShapes");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "UnlockShapes", pReceiver, 20.0f, 3));
    }

    /// <summary>
    /// Has no receiver parameter: replies are routed to HandleSocialEvents' GameObject. user_id is
    /// always added.
    /// </summary>
    public void GetMeshesToSync(string sOwnedMeshIDs)
    {
        string sToken = GetToken(false);
        string sPasswordHash = m_sSessionToken;

        WWWForm pForm = new WWWForm();
        pForm.AddField("username", m_sUsername);
        pForm.AddField("user_id", m_nUserID);
        pForm.AddField("password", sPasswordHash);
        pForm.AddField("token", sToken);
        pForm.AddField("MeshIDs", sOwnedMeshIDs);
        pForm.AddField("method", "GetMeshesToSync");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshesToSync", HandleSocialEvents.Instance.gameObject, 20.0f, 3));
    }

    public void GetMissingMeshes(bool bInGroups, string sDesignUID, string sMissingIDs, GameObject pReceiver, bool data = true)
    {
        // In group mode nothing is requested and the receiver gets no reply from this call.
        if (bInGroups)
            return;

        WWWForm pForm = new WWWForm();
        pForm.AddField("DesignUID", sDesignUID);
        pForm.AddField("MeshIDs", sMissingIDs);
        // Sends no credentials. It sends the loaded language code and the app version instead.
        pForm.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
        pForm.AddField("version", appVersion);
        pForm.AddField("method", "GetMissingMeshes");

        // saveDefaultMeshData chooses 100000 instead of 180 for the float argument. The design UID
        // is passed as an extra trailing argument.
        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMissingMeshes", pReceiver, ProductCreator.saveDefaultMeshData ? 100000 : 180, 3, sDesignUID));
    }

    public void GetMatchingMeshes(string sSearchKeywords, int type, int nMaxResults, int nOffset, bool bGetOwnedMeshes, GameObject pReceiver)
    {
        WWWForm pForm = new WWWForm();
        // Credentials are attached only when logged in, so searches also work without a session.
        if (m_bIsLoggedIn)
        {
            string sToken = GetToken(false);
            string sPasswordHash = m_sSessionToken;
            pForm.AddField("username", m_sUsername);
            pForm.AddField("password", sPasswordHash);
            pForm.AddField("token", sToken);
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("Keywords", sSearchKeywords);
        pForm.AddField("Limit", nMaxResults);
        pForm.AddField("Offset", nOffset);
        pForm.AddField("Type", type);
        // These two fields are fixed for every search: in-drawer meshes are not skipped, and
        // popular/own tags are requested.
        pForm.AddField("SkipInDrawer", 0);
        pForm.AddField("popularAndMyTags", 1);
        pForm.AddField("method", "GetMatchingMeshes");

        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMatchingMeshes", pReceiver, 20.0f, 3));
    }

    public void GetMeshData(string sMeshID, GameObject pReceiver)
    {
        WWWForm pForm = new WWWForm();
        if (m_bIsLoggedIn)
        {
            string sToken = GetToken(false);
            string sPasswordHash = m_sSessionToken;
            pForm.AddField("username", m_sUsername);
            pForm.AddField("password", sPasswordHash);
            pForm.AddField("token", sToken);
            pForm.AddField("user_id", m_nUserID);
        }
        pForm.AddField("MeshUID", sMeshID);
        pForm.AddField("method", "GetMeshData");

        // Passes 240, the largest such value among the ordinary queries here.
        StartCoroutine(PerformQuery(m_sServiceUrl, pForm, "GetMeshData", pReceiver, 240.0f, 3));
    }

    public void GetFile(string uid, string url, string filenameSuffix = "", bool importingMesh = false, bool loadingDesign = false, bool designDownload = false, bool gcodeDownload = false, bool isZip = false, ShapeCanvas canvas = null, GroupNotification groupNotification = null)
    {
        // Runs the download on this MonoBehaviour, so it stops if this component's GameObject is
        // disabled or destroyed.
        StartCoroutine(GetFileCoroutine(uid, url, filenameSuffix, importingMesh, loadingDesign, designDownload, gcodeDownload, isZip, canvas, groupNotification));
    }

    // Request progress
    public void OnDownloadProgress(HTTPRequest originalRequest, int downloaded, int downloadLength)
    
    {
        // Both values are cast to float so that, for example, 512/1024 gives 0.5 instead of
        // integer 0.
        float progress = (float)downloaded / (float)downloadLength;
        if (downloadProgressBar)
        {
            // With one mesh download, the bar shows that request's own fraction.
            if (_activeMeshDownloadRequests.Count == 1)
            {
                downloadProgressBar.sliderValue = progress;
            }
            else
            {
                // Averages over every tracked request. The calling request adds its fraction,
                // finished ones add 1, and the rest add 0. Example: three requests, one finished,
                // this one at 0.5 and one still running give (1+0.5+0)/3 = 0.5.
                float totalProgress = 0;
                foreach (HTTPRequest request in _activeMeshDownloadRequests)
                {
                    if (request == originalRequest)
                    {
                        totalProgress += progress;
                    }
                    else
                    {
                        totalProgress += request.State == HTTPRequestStates.Finished ? 1 : 0;
                    }
                }
                float averageProgress = totalProgress / _activeMeshDownloadRequests.Count;
                downloadProgressBar.sliderValue = averageProgress;
            }
        }
        else
        {
            // With no download bar shown, only a request whose URL contains ".gcode" updates the
            // printer's bar. Other progress is dropped.
            if (originalRequest.Uri.OriginalString.Contains(".gcode"))
            {
                PrinterManager.Instance.printingProgressBar.sliderValue = progress;
            }
        }
    }

    // Request progress
    public void OnDownloadProgress(WWW www, bool gcodeDownload)

    {
        if (downloadProgressBar)
        {
            // With several WWW downloads the bar is left as is, because this overload has no
            // per-request average.
            if (_activeMeshDownloads.Count == 1) // Update the progress bar if there is only one active downloads.
            {
                downloadProgressBar.sliderValue = www.progress;
            }
        }
        else if (gcodeDownload)
        {
            // A gcode download with no download bar drives the printer bar and also updates the
            // print status timing from the same fraction.
            PrinterManager.Instance.printingProgressBar.sliderValue = www.progress;
            PrinterManager.Instance.SetPrintStatusInfoForTime(www.progress);
        }        
    }

    public IEnumerator GetFileCoroutine(string uid, string url, string filenameSuffix = "", bool importingMesh = false, bool loadingDesign = false, bool designDownload = false, bool gcodeDownload = false, bool isZip = false, ShapeCanvas canvas = null, GroupNotification groupNotification = null)
    {
        // A relative path is prefixed with the asset root. "http" also matches "https". For
        // example, "m/abc.msh" becomes m_sAssetRootUrl + "m/abc.msh".
        if (!url.StartsWith("http") && !url.StartsWith("file"))
        {
            url = m_sAssetRootUrl + url;
        }

        // A mesh import always uses the importer's own bar, replacing whatever bar was stored
        // before.
        if (importingMesh)
        {
            downloadProgressBar = MeshImporter.Instance.loadingProgressBar;

        }
        else if (downloadProgressBar == null && designDownload == false && gcodeDownload == false && canvas == null)
        {
            // A popup bar is created only when none exists and this is a plain mesh download with
            // no canvas. Concurrent mesh downloads therefore share one popup. The label and cancel
            // callback depend on whether a design is loading.
            if (loadingDesign)
            {
                downloadProgressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("ProgressBarLoadingDesign"), CancelLoadDesign).GetComponent<UploadProgressBar>();
            }
            else
            {
                downloadProgressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("ProgressBarAddingShape"), CancelAddShape).GetComponent<UploadProgressBar>();
            }
        }

        bool wasError = false;
        byte[] data = null;
        NativeWebRequest requestNative = null;
        WWW requestWWW = null;
        object request = null;
        BestHTTP.HTTPRequest requestBestHTTP = null;
        if (_useWWW == false)
        {
            requestBestHTTP = new BestHTTP.HTTPRequest(new Uri(url));
            if (designDownload || gcodeDownload)
            {
                // The request is listed before Send so that progress averages include it from the
                // first callback. Design and gcode files go in a separate list from meshes.
                _activeFileDownloadRequests.Add(requestBestHTTP);
            }
            else
            {
                _activeMeshDownloadRequests.Add(requestBestHTTP);
            }
            requestBestHTTP.OnProgress += OnDownloadProgress;
            requestBestHTTP.Send();
            // Waits until BestHTTP finishes. This branch does not watch _abortMesh while waiting,
            // but a flag set meanwhile still sends the result down the failure path below.
            yield return StartCoroutine(requestBestHTTP);

            // Success means a response exists and its status code is 200 through 298. A missing
            // response counts as an error.
            wasError = (!(requestBestHTTP.Response != null && requestBestHTTP.Response.StatusCode >= 200 && requestBestHTTP.Response.StatusCode < 299));

        }
        else
        {
            if (usingWebPipe)
            {
                // The web pipe path sends a "POST" request. The plain WWW path fetches the URL
                // with no form.
                requestNative = webPipe.SendHttpWebRequest(url, null, null, 20, "POST");
                request = requestNative;
            }
            else
            {
                requestWWW = new WWW(url);
                request = requestWWW;
            }

            if (designDownload || gcodeDownload)
            {
                // `request` holds whichever backend object was created, so the lists and helpers
                // below work with either.
                _activeFileDownloads.Add(request);
            }
            else
            {
                _activeMeshDownloads.Add(request);
            }
            // Polls every 0.1 s. Logging out forces an abort. Loading a design also aborts once
            // DesignManager stops fetching meshes for it. On abort the request is disposed and the
            // loop exits before completion.
            while (!RequestIsDone(request))
            {
                if (HandleSocialEvents.Instance.isLoggedIn == false)
                {
                    _abortMesh = true;
                }
                if (_abortMesh || (loadingDesign && !DesignManager.Instance.gettingMeshesForDesign))
                {
                    _abortMesh = true;
                    DisposeRequest(request);
                    break;
                }
                yield return new WaitForSeconds(0.1f);
            }

            if (_abortMesh || GetRequestFailed(request))
            {
                wasError = true;
            }
            
        }

        // With a canvas, this uid is removed from its missing list before success is checked, so
        // failed files also count toward completion. The download is complete once the list is
        // empty.
        bool bFileIsDoneDownloading = false;
        if (canvas != null)
        {
            if (canvas.missingMeshes.Contains(uid))
            {
                canvas.missingMeshes.Remove(uid);
            }
            else
            {
                Debug.Log("Design " + canvas.GetDesign().globalUID + " wasn't waiting for mesh " + uid);
            }
            if (canvas.missingMeshes.Count == 0)
            {
                bFileIsDoneDownloading = true;
            }

            Debug.Log("Download " + url + " remaining meshes is now = " + canvas.missingMeshes.Count);
        }

        else
        {
            Debug.Log ("Download " + url + " remaining downloads = " + (_useWWW ? _activeMeshDownloads.Count : _activeMeshDownloadRequests.Count));
            // The request is still listed at this point, so a count of 1 means this is the last
            // mesh download. For example, with two active, the first to finish sees 2 and is not
            // the last. Design and gcode downloads always count as done.
            bFileIsDoneDownloading = (_useWWW ? _activeMeshDownloads.Count : _activeMeshDownloadRequests.Count) == 1 || designDownload || gcodeDownload;
        }
        

        // The importer's bar is only hidden, because it belongs to the importer. A popup bar is
        // deleted only when the last download completes.
        if (importingMesh)
        {
            downloadProgressBar.gameObject.SetActive(false);
        }
        else if (bFileIsDoneDownloading && downloadProgressBar != null)
        {
            downloadProgressBar.DeleteMe();
        }

        if (_abortMesh || wasError)
        {

            if (_abortMesh)
            {
                Debug.Log("aborted downloading mesh - isLoggedIn: " + HandleSocialEvents.Instance.isLoggedIn.ToString() + " loadingDesign: " + loadingDesign.ToString() + " gettingMeshesForDesign: " + DesignManager.Instance.gettingMeshesForDesign.ToString());
            }
            else
            {
                Debug.Log("Failed to get .msh file from " + url);
            }

            // The flag is cleared so that downloads started later are not aborted by a cancel that
            // has already been handled.
            _abortMesh = false;

            // Even after a failure, design loading is finished once the last file has reported, so
            // the loader does not wait forever. Otherwise a canvas drops its pending list and
            // stops waiting.
            if (bFileIsDoneDownloading && DesignManager.Instance.gettingMeshesForDesign)
            {
                if (isImageMaker)
                {
                    ProductCreator.Instance.FinishLoadingDesign();
                }
                else
                {
                    DesignManager.Instance.FinishLoadingDesign();
                }
            }
            else if (canvas != null)
            {
                Debug.LogWarningFormat("failed getting missing mesh files for {0}", canvas.name);
                canvas.missingMeshes.Clear();
                canvas.bIsWaitingForMissingMeshes = false;
            }
        }
        else
        {
            if (_useWWW == false)
            {
                data = requestBestHTTP.Response.Data;
            }
            else
            {
                // A null requestWWW means the web pipe request was used.
                data = (requestWWW != null) ? requestWWW.bytes : requestNative.bytes;
            }

            if (designDownload || gcodeDownload)
            {
                string filePath = "";
                if (!designDownload)
                {
                    // A gcode file is named from the first six characters of the uid, so a shorter
                    // uid makes Substring throw. A design is saved as uid + suffix + ".zip" or
                    // ".stl": uid "abc123" with suffix "_v2" gives "abc123_v2.stl".
                    filePath = PrinterManager.Instance.gcodePath + Path.DirectorySeparatorChar + uid.Substring(0, 6) + ".gcode";
                }
                else
                {
                    filePath = MakerAssets.PATH_DESIGNS + uid + filenameSuffix + (isZip ? ".zip" : ".stl");
                }

                FileInfo pFile = new FileInfo(filePath);
                // OpenWrite does not truncate an existing file. SetLength(0) removes old content
                // that could otherwise remain past the end of shorter new data.
                FileStream o = pFile.OpenWrite();
                o.SetLength(0);
                o.Flush();
                bool gcodeFailed = false;
                if (gcodeDownload)
                {
                    // Gcode arrives gzip-compressed and is inflated into the file in 8192-byte
                    // chunks. Design bytes are written as received.
                    try
                    {
                        using (MemoryStream fileDataStream = new MemoryStream(data))
                        {
                            using (ICSharpCode.SharpZipLib.GZip.GZipInputStream zipStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(fileDataStream))
                            {
                                int size = 8192;
                                int count = 0;
                                byte[] buffer = new byte[size];

                                while ((count = zipStream.Read(buffer, 0, size)) > 0)
                                {
                                    o.Write(buffer, 0, count);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.Log("Exception decompressing gcode " + e.Message);
                        gcodeFailed = true;
                    }
                }
                else
                {
                    o.Write(data, 0, data.Length);
                }
                o.Close();
                // If decompression failed, the partly written file is deleted after closing, so no
                // truncated gcode is left behind.
                if (gcodeFailed)
                {
                    pFile.Delete();
                }
                
                if (gcodeDownload)
                {
                    if (!gcodeFailed)
                    {
                        // The suffix is remembered under the uid key, and the printer receives uid
                        // + suffix as the name of the gcode.
                        PlayerPrefs.SetString(uid, filenameSuffix);
                        PrinterManager.Instance.OnGcodeReceived(uid + filenameSuffix);
                    }
                }
                else
                {
                    // The display name comes from the design's title, then from the group
                    // notification's param1, and falls back to "untitled".
                    DesignInfo designInfo = DesignManager.Instance.GetDesign(uid);
                    string designName = "";
                    if (designInfo != null)
                    {
                        designName = designInfo.title;
                    }
                    else if (groupNotification != null)
                    {
                        designName = groupNotification.param1;
                    }

                    if (designName == string.Empty)
                    {
                        designName = "untitled";
                    }

                    string message = isZip? "NotificationZipReady" : "NotificationStlReady";
                    string id = isZip ? "design_zip_ready" : "design_stl_ready";

                    // For a group download the notification's downloading flag is cleared. If
                    // messages are open on it, the file input is shown directly. Otherwise an
                    // in-app notification is added.
                    if (groupNotification != null)
                    {
                        groupNotification.downloading = false;
                        if (NotificationsManager.Instance.MessagesOpenOnGroupNotification(groupNotification))
                        {
                            StartCoroutine(MakerAssets.Instance.ShowFileInput(FileInputType.Stl, 0));
                        }
                        else
                        {
                            NotificationsManager.Instance.AddInAppNotification(-97, id, "", LanguageManager.Instance.GetTextValue(message).Replace("<arg>", designName), "", uid, designName, "", "", 0, false, MakerAssets.PATH_DESIGNS + uid + (isZip ? ".zip" : ".stl"));
                        }
                    }
                    else
                    {
                        NotificationsManager.Instance.AddInAppNotification(-97, id, "", LanguageManager.Instance.GetTextValue(message).Replace("<arg>", designName), "", uid, designName, "", "", 0, false, MakerAssets.PATH_DESIGNS + uid + (isZip ? ".zip" : ".stl"));
                    }
                }
            }
            else
            {
                // Meshes are stored as PATH_MESHES + uid + ".msh" and overwritten with the same
                // truncate-then-write steps.
                string sAssetPath = MakerAssets.PATH_MESHES + uid + ".msh";


                FileInfo pFile = new FileInfo(sAssetPath);
                FileStream fs = pFile.OpenWrite();
                fs.SetLength(0);
                fs.Flush();
                fs.Write(data, 0, data.Length);
                fs.Close();


                DataModelMesh mesh = MeshManager.Instance.GetMeshData(uid);
                // Loads base data only for a mesh that is known but not yet loaded, so a fresh
                // file is read once.
                if ((mesh != null) && !mesh.isBaseDataLoaded)
                {
                    mesh.GetBaseData(true);
                }

                // The importer is notified only while its panel is open, it is waiting on this
                // uid, and the mesh is known.
                if (MeshImporter.Instance.panel.activeSelf && MeshImporter.Instance.IsWaitingOnMesh(uid) && (mesh != null))
                {
                    MeshImporter.Instance.OnMeshDataReceived();
                }
                if (canvas != null)
                {
                    canvas.missingMeshes.Remove(uid);

                    // The canvas stops waiting once its missing list is empty.
                    if (canvas.missingMeshes.Count == 0)
                    {
                        canvas.bIsWaitingForMissingMeshes = false;
                    }
                }
                // If the shape manager asked for this mesh, it is placed according to the design
                // type. Voxel designs capture it into the world. A toy design with an occupied
                // selected attachment point replaces that shape. Otherwise the shape is added at
                // the origin and selected.
                if (ShapeManager.Instance.shapeToAdd == uid && ShapeManager.Instance.GetDesign() != null)
                {
                    if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
                    {
                        StartCoroutine(World.Instance.AddCapture(mesh));
                    }
                    else if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.ToyDesigner && ShapeManager.Instance.selectedAttachmentPoint != null && ShapeManager.Instance.ShapeAtPosition(ShapeManager.Instance.selectedAttachmentPoint.transform.position) != null)
                    {
                        ShapeManager.Instance.ReplaceShape(uid);
                    }
                    else
                    {
                        ShapeManager.Instance.AddAndSelectShape(Vector3.zero, uid, true, ShapeManager.Instance.shouldStackOnOtherShapes, false, false);
                    }
                    // The request is cleared so that a later download of the same uid does not add
                    // the shape again.
                    ShapeManager.Instance.shapeToAdd = "";
                }

                // After the last file of a design arrives, the image maker finishes only for no
                // canvas or the shape manager's own canvas. The editor finishes only if it is
                // waiting to open. The fetching flag is cleared in either case.
                if (bFileIsDoneDownloading && DesignManager.Instance.gettingMeshesForDesign)
                {
                    if (Instance.isImageMaker)
                    {
                        if (canvas == null || canvas == ShapeManager.Instance.canvas)
                        {
                            ProductCreator.Instance.FinishLoadingDesign();
                        }
                    }
                    else if (ShapeManager.Instance.bWaitingToGoToEditor)
                    {
                        DesignManager.Instance.FinishLoadingDesign();
                    }
                    DesignManager.Instance.gettingMeshesForDesign = false;
                }
            }
        }

        // Entries are removed from the active lists only here at the end, which is what makes the
        // count of 1 above mean "last download".
        if (_useWWW == false)
        {
            if (designDownload || gcodeDownload)
            {
                _activeFileDownloadRequests.Remove(requestBestHTTP);
            }
            else
            {
                _activeMeshDownloadRequests.Remove(requestBestHTTP);

            }
        }

        // `request` stays null on the BestHTTP path, so that path only prunes null entries from
        // the WWW mesh list.
        if (request == null)
        {
            _activeMeshDownloads = _activeMeshDownloads.Where(item => item != null).ToList();
        }
        else
        {
            if (designDownload || gcodeDownload)
            {
                _activeFileDownloads.Remove(request);
            }
            else
            {
                _activeMeshDownloads.Remove(request);
            }
        }
    }

    /// <summary>
    /// Used as the cancel callback of the "adding shape" bar. It aborts the pending download and
    /// clears shapeToAdd so that an arriving mesh is not placed.
    /// </summary>
    public void CancelAddShape()
    {
        _abortMesh = true;
        ShapeManager.Instance.shapeToAdd = string.Empty;
    }
}
