/*
 * Builds form-encoded requests for the server's design, challenge, task, tag, colour, location,
 * export and delivery methods, and loads textures. Each request method reads the shared login
 * state (m_bIsLoggedIn, m_sUsername, m_sSessionToken, GetToken), fills a WWWForm whose "method"
 * field names the server call, and hands it to the PerformQuery coroutine with the same name as a
 * tag, the receiver and a timeout. LoadTexturePerformQuery fetches one image with retries and
 * always leaves its result, or null, in m_dRequestedTextures under the requested location.
 * LoadTextureWWW and LoadMeshTextureWWW must wait for that coroutine before they read and remove
 * the entry and apply the texture. GetTextureHttpWebRequestResponse is an async callback that
 * saves JPEG replies to temp files or keeps their bytes, and queues them in tempImages.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using DataModel;
using UnityEngine;
using System;
using UnityEngine.UI;
using System.Text.RegularExpressions;
using System.Linq;
using Firebase.Auth;
using System.Net.Http;
using ICSharpCode.SharpZipLib.BZip2;

// Handles the communication with the server.
public partial class SocialManager : MonoBehaviour
{
    #region -- PERFORM QUERY METHODS --

    /* Searches the Daaata table in Find any designs & levels that match the supplied criteria
     * Searching Method
     *      
     */
    public void GetMatchingLevels(string sSearchKeywords, int nDesignsType, int nChallengeType, bool heroGallery, int nAuthorUID, 
        bool fromMyDesigns, int nMaxResults, int nOffset, string sOrderBy, string sShowBy, string sScope, bool bLiked, 
        bool bFeatured, GameObject pReceiver, string requestInfo = null, bool hallOfFame = false, int competitionId = -1)
    {
        // Credentials and user_id are added only for a logged-in user, so a logged-out search
        // still goes out, without identity fields.
        WWWForm w = new WWWForm();

        // Add Auth parameters if the user is logged in
        if (m_bIsLoggedIn)
        {
            // Password and token travel together; the token comes from GetToken(false) and the
            // password is the stored session token.
            string token = GetToken(false);
            string password = m_sSessionToken;
			
            w.AddField("username", m_sUsername);
            w.AddField("password", password);
            w.AddField("token", token);
            w.AddField("user_id", m_nUserID);
        }
        
        // Add query parameters
        w.AddField("Keywords", sSearchKeywords);            // Keywords to search for
        w.AddField("Limit", nMaxResults);                   // Maximum number of results to return
        w.AddField("Offset", nOffset);                      // The offset for the request (used for pagination)
        w.AddField("OrderBy", sOrderBy);                    // What value to sort the results by
        w.AddField("ShowBy", sShowBy);                      // What value select that you are deriving the results from, IE: All, POPULAR, RECENT
        w.AddField("Scope", sScope);
        // A "Class" scope only gets a googleClassId when an active class is found; with none, the
        // request is still sent with Scope "Class" and no class id.
        if (sScope == "Class")
        {
            GoogleClass gc = GetActiveGoogleClass();
            if (gc != null)
            {
                w.AddField("googleClassId", gc.id);
            }
        }

        // IsFavorited is always sent as bool.ToString(), "True" or "False", while IsFeatured and
        // HallOfFame are sent only when true.
        w.AddField("IsFavorited", bLiked.ToString());       // Is the user querying only the ones they have Liked?
        if (bFeatured)
        {
            w.AddField("IsFeatured", bFeatured.ToString());         // Is the user querying only their featured designs?
        }
        
        // A value of -1 stands for any type. With heroGallery set the field is sent even when
        // nDesignsType is -1, so the form then carries Type = -1.
        if (nDesignsType != -1 || heroGallery)
        {
            w.AddField("Type", nDesignsType);
        }      

        if (nChallengeType != -1)
        {
            w.AddField("ChallengeType", nChallengeType);
        }

        if (nAuthorUID != -1)
        {
            w.AddField("OwnerUID", nAuthorUID);
        }

        if(hallOfFame)
        {
            w.AddField("HallOfFame", hallOfFame.ToString());         // Is the user querying only the ones that have been picked for hall of fame?
        }
       
        if (competitionId != -1)
        {
            w.AddField("competitionId", competitionId);
        }
        
        w.AddField("MyDesigns", fromMyDesigns.ToString());       // Search Policy shows Private designs
      
        w.AddField("GetData", "False");
        // The viewing policy enum goes out as its integer value.
        w.AddField("ViewingPolicy", (int)m_eViewingPolicy);
  w.AddField("tData", 1);	  
        w.AddField("version", appVersion);

        if(heroGallery)
        {
            w.AddField("HeroGallery", 1);
        }

        // Which API Method does this query refer to
        w.AddField("method", "GetMatchingLevels");

        // The third argument is the tag PerformQuery works with, and 20f is the timeout in
        // seconds. requestInfo is passed through unchanged.
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "GetMatchingLevels", pReceiver, 20f, 0, requestInfo));
    }

	
	
	
	
	 /*	
      * Get any designs that match the supplied criteria
		* Searching Method
         *			Is the Designs table has a column with postition that matches the supplied values  
         *           If we have keyword values in our request then search for them in the specific columns of the table 
                     { DesignUID, DisplayName, Description, ModificationDate, CreationDate, ParentUID, DesignType, OwnerUID, OwnerUsername, Price, PricePaid, IsCustomisable, IsShared }
         * 
         */
    public void GetClosestDesigns(string sSearchKeywords, int nMaxResults, int nOffset, bool bFollowed, Vector2 vLocation, GameObject pReceiver)
    {
        // Unlike GetMatchingLevels, this search never sends user_id, even when logged in.
        WWWForm w = new WWWForm();

        // Add Auth parameters if the user is logged in
        if (m_bIsLoggedIn)
        {
            string token = GetToken(false);	
            string password = m_sSessionToken;
			
            w.AddField("username", m_sUsername);
            w.AddField("password", password);
            w.AddField("token", token);
        }
        
        // Add query parameters
        w.AddField("Keywords", sSearchKeywords);            // Keywords to search for
        w.AddField("Limit", nMaxResults);                   // Maximum number of results to return
        w.AddField("Offset", nOffset);                      // The offset for the request (used for pagination)
        w.AddField("FollowedUsers", bFollowed.ToString());  // Only search for designs for people that have been followed
        // vLocation.x is sent as latitude and vLocation.y as longitude, each multiplied by
        // FLOAT_BETTER_PRECISION and rounded to an int. A coordinate of 51.5 with a factor F goes
        // out as round(51.5 * F).
        w.AddField("Latitude", (int)Math.Round(vLocation.x * FLOAT_BETTER_PRECISION));
        w.AddField("Longitude", (int)Math.Round(vLocation.y * FLOAT_BETTER_PRECISION));
        
        // Which API Method does this query refer to
        w.AddField("method", "GetClosestDesigns");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "GetClosestDesigns", pReceiver, 20f));
    }

    /* Handles getting the full design data based off a Unique Design ID
     * Designs Method
     *          Check if the Design has a 'valid' DesignUID
     *          If so then go ahead and read back all *surrounding* data for this design (Look in SocialServices Constructor to see exactly what we ask for)
     *          If the design is in our database then in the C# we decrypt, load in material data and map it to the design object
     */
    public void GetDesignData(string sDesignID, GameObject pReceiver = null)
    {
        // The image maker builds its request without credentials even when a user is logged in.
        WWWForm w = new WWWForm();

        // Add Auth parameters if the user is logged in
        if (m_bIsLoggedIn && !isImageMaker)
        {
            string token = GetToken(false);
            string password = m_sSessionToken;
	
            w.AddField("username", m_sUsername);
            w.AddField("password", password);
            w.AddField("token", token);
            w.AddField("user_id", m_nUserID);
        }
		
        // Add query parameters
        w.AddField("DesignUID", sDesignID);                 // Get data for a given design
        // Both extra data flags are always requested.
        w.AddField("GetDoodlerData", 1);
        w.AddField("GetNewCharacterData", 1);

        w.AddField("method", "GetDesignData");              // Which API Method does this query refer to

        // Full design data gets a 60 second timeout, three times that of the search queries.
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "GetDesignData", pReceiver, 60f));
    }

    /* 
     * SubmitDesignDescription()    
     * Update the design description based on the design id
     */
    public void SubmitDesignDescription(string designId, string description, GameObject pReceiver)
    {
        // The server method is "UpdateDesignDescription", not the C# method name, and the same
        // string is the tag passed to PerformQuery.
        WWWForm w = new WWWForm();

        // Add Auth parameters if the user is logged in
        if (m_bIsLoggedIn)
        {
            string token = GetToken(false);
            string password = m_sSessionToken;

            w.AddField("username", m_sUsername);
            w.AddField("password", password);
            w.AddField("token", token);
            w.AddField("user_id", m_nUserID);
        }

        // Add query parameters
        w.AddField("design_id", designId);                 
        w.AddField("description", description);        

        w.AddField("method", "UpdateDesignDescription");              // Which API Method does this query refer to

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "UpdateDesignDescription", pReceiver, 20f));
    }

    /* Method used to purchase a tutorial if it has a payment value
     * 
     */
    public void PurchaseDesign(string designUID, string newUid, bool ignoreCopy, GameObject pReceiver, string newMeshUid = "")
    {
        // A null or empty design id logs an error and returns before any request, so pReceiver
        // never gets a reply.
        if (string.IsNullOrEmpty(designUID))
        {
            Debug.LogError("empty designUID");
            return;
        }

        // Credentials are sent whether or not the user is logged in; only user_id depends on the
        // login flag.
        string token = GetToken(false);
        string password = m_sSessionToken;
			
        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if(m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);
		
        w.AddField("originalUID", designUID);            // If this a buy action then pass in the design uid that is to be bought
        // A pay-only purchase sends ignoreCopy = 1 and no SharingPolicy; a normal purchase sends
        // the current sharing policy and no ignoreCopy.
        if(ignoreCopy)
        {
            w.AddField("ignoreCopy", 1);                // used when paying for a tutorial , do not make a copy, only increment payment
        }
        else
        {
            w.AddField("SharingPolicy", (int)m_eSharingPolicy);
        }
       
        // With the default empty string the newMeshUid field is left out.
        if (newMeshUid != "")
            w.AddField("newMeshUid", newMeshUid);

        w.AddField("newUid", newUid);
        w.AddField("method", "PurchaseDesign");
    
        // The longest purchase timeout, 160 seconds, is used with 3 where the other calls pass 0
        // or nothing, and newUid is handed on as the request info.
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "PurchaseDesign", pReceiver, 160f, 3, newUid));
    }

    /* Provides a Save State for the given design in the form of a string.
     * This string is basically a dump of the PrimitiveList containing all of the level pieces from the init structure
     */
    public void SaveDesign(string sDesignID, string sParentID, string baseParentUID, string sDisplayName, string sDescription, 
        string bgColor, int nCost, int originalCost, int nDesignType, string sOtherData, byte[] aData, byte[] aCameraData, int secondsSinceModification, int editCount, int editTime, bool hasImportedData, 
        string sTags, bool bIsShared, bool bIsCustomisable, bool isAutoSave, bool bHasReplayData, string sMeshesUsed, string meshUid, 
        bool readOnly, int challengeID, int challengeType, int competitionID, GameObject pReceiver)
    {
        // Credentials are always sent and user_id only when logged in, the same pattern as the
        // purchase and task calls.
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);
        
        w.AddField("DesignUID", sDesignID);
        
        // ParentUID and BaseParentUID are omitted when empty, and bgColor when null, so the server
        // only sees these fields when a value is given.
        if(sParentID != "")
        {
            w.AddField("ParentUID", sParentID);
        }
        
        if (baseParentUID != "")
        {
            w.AddField("BaseParentUID", baseParentUID);
        }

        w.AddField("DisplayName", sDisplayName);
        w.AddField("Description", sDescription);
        if(bgColor != null)
        {
            w.AddField("bgColor", bgColor);
        }
        w.AddField("Cost", nCost);
        w.AddField("OriginalCost", originalCost);
        w.AddField("SecondsSinceModification", secondsSinceModification);
        w.AddField("Tags", sTags);

        w.AddField("IsShared", bIsShared.ToString());
        w.AddField("IsCustomisable", bIsCustomisable.ToString());

        w.AddField("Type", nDesignType);
        w.AddField("OtherData", sOtherData);
        w.AddField("MeshesUsed", sMeshesUsed);
        w.AddField("HasReplayData", bHasReplayData.ToString());
        if (isAutoSave)
        {
            w.AddField("AutoSave", 1);
        }

        // Binary payloads are sent as Base64 text; three bytes {1, 2, 3} become the four
        // characters "AQID". Data is skipped when null.
        if (aData != null)
        {
            w.AddField("Data", Convert.ToBase64String(aData));
        }

        // Convert.ToBase64String throws on a null array, so aCameraData must not be null, unlike
        // aData.
        w.AddField("CameraData", Convert.ToBase64String(aCameraData));
        w.AddField("SharingPolicy", (int)m_eSharingPolicy);
        w.AddField("EditCount", editCount);
        w.AddField("EditingTime", editTime);
        w.AddField("HasImportedData", hasImportedData.ToString());

        // MeshUid is added only for a non-null, non-empty value.
        if(!string.IsNullOrEmpty(meshUid))
            w.AddField("MeshUid", meshUid);
        
        // Booleans in this form go out as "True"/"False" strings, while AutoSave is sent as 1 and
        // only when set.
        w.AddField("readOnly", readOnly.ToString());

        w.AddField("ChallengeID", challengeID);
        w.AddField("ChallengeType", challengeType);
        w.AddField("CompetitionID", competitionID);

        w.AddField("method", "SaveDesign");
        
        // Saving has the longest timeout here, 180 seconds, since the form can carry the whole
        // Base64 design data.
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "SaveDesign", pReceiver, 180f));
    }

    public void UpdateUserChallenge(string designId, string status, int challengeId, GameObject pReceiver = null, int timeMs = -1, bool bestTime = false,
         bool finished = true, int score = 0, int score2 = 0, int score3 = 0)
    {
        // A challenge id of 0 is ignored: the method returns without a request or a reply to
        // pReceiver.
        if(challengeId == 0)
        {
            return;
        }
        string token = GetToken(false);
        string password = m_sSessionToken;

        Debug.Log("UpdateUserChallenge for challengeID " + challengeId + " status " + status +
            " designUID " + designId + " timeMs " + timeMs + ", other scores " + score + "," + score2 + "," + score3);

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        // Here user_id is sent unconditionally, not only when logged in.
        w.AddField("user_id", m_nUserID);
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("designId", designId);
        w.AddField("status", status);
        w.AddField("challengeId", challengeId);
        w.AddField("score", score);          // code to indicate what the error or the save was - see DataModelSerializerUserChallenge.cs for these     
        w.AddField("score2", score2);          
        w.AddField("score3", score3);           

        // -1 means no time was recorded. Otherwise bestTime picks the field name: timeMs 45230
        // with bestTime true sends bestTimeMs = 45230 and no timeMs.
        if (timeMs != -1)
        {
            if (bestTime)
            {
                w.AddField("bestTimeMs", timeMs);
            }
            else
            {
                w.AddField("timeMs", timeMs);
            }
        }

        // finished is encoded as 1 or 0 rather than as a "True"/"False" string.
        w.AddField("finished", finished ? 1 : 0);
        w.AddField("method", "UpdateUserChallenge");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "UpdateUserChallenge", pReceiver, 20f));
    }

    public void IncrementTODOTask(int TODOTaskId, int incrementBy, GameObject pReceiver = null)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("TODOTaskId", TODOTaskId);
        w.AddField("incrementBy", incrementBy);

        w.AddField("method", "IncrementTODOTask");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "IncrementTODOTask", pReceiver, 20f));
    }
    
    /// <summary>
    /// Sends only the task id; no count is involved, unlike IncrementTODOTask.
    /// </summary>
    public void CompleteTODOTask(int TODOTaskId, GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("TODOTaskId", TODOTaskId);

        w.AddField("method", "CompleteTODOTask");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "CompleteTODOTask", pReceiver, 20f));
    }

    /// <summary>
    /// Carries no parameters beyond identity and the method name.
    /// </summary>
    public void RefreshTODOTasks(GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("method", "RefreshTODOTasks");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "RefreshTODOTasks", pReceiver, 20f));
    }
    
    public void GetOnboardingTasks(GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("method", "GetOnboardingTasks");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "GetOnboardingTasks", pReceiver, 20f));
    }
    
    /// <summary>
    /// Sends no task ids, only identity and the method name.
    /// </summary>
    public void CompleteOnboardingTasks(GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("method", "CompleteOnboardingTasks");

        StartCoroutine(PerformQuery(m_sServiceUrl, w, "CompleteOnboardingTasks", pReceiver, 20f));
    }

    /* Method will take a ';' separated string containing the new tags that an author wants on the data values.
     * It will update the data record to reflect this
     */
    public void AddOrRemoveTags(bool adding, string sDesignID, string sTags, bool bIsShared, GameObject pReceiver)
    {
        // The same ';' separated sTags string serves both directions, and the Adding flag, "True"
        // or "False", tells the server which to apply.
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("DesignUID", sDesignID);
        w.AddField("IsShared", bIsShared.ToString());
        w.AddField("Tags", sTags);
        
        w.AddField("Adding", adding.ToString());

        w.AddField("method", "AddOrRemoveTags");
        
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "AddOrRemoveTags", pReceiver, 20f));
    }
    
   /*Update (and persist) the active colours for a given model DataModelMesh
     */
    public void UpdateModelColors(string sDesignID, string sModificationDate, int nColorWheels, int nColorBearings, int nColorTrucks, int nColorBushings, int nColorBase, GameObject pReceiver)
    {
        // This call sends no user_id and no login check, only username, password and token.
        // ModificationDate is left out when empty.
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("DesignUID", sDesignID);
        if (sModificationDate != "")
        {
            w.AddField("ModificationDate", sModificationDate);
        }
        w.AddField("ColorWheels", nColorWheels);
        w.AddField("ColorBearings", nColorBearings);
        w.AddField("ColorTrucks", nColorTrucks);
        w.AddField("ColorBushings", nColorBushings);
        w.AddField("ColorBase", nColorBase);

        w.AddField("method", "UpdateModelColors");
        
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "UpdateModelColors", pReceiver, 20f));
    }

    /**
     * Update (and persist) the latitude and longitude (location) of the tilt trigger value.
     */
    public void UpdateTriggerLocation(string sDesignID, int nLatitude, int nLongitude, string sModificationDate, GameObject pReceiver)
    {
        // Latitude and longitude are sent as the ints given, with no scaling here, unlike
        // GetClosestDesigns, which scales floats itself.
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        w.AddField("password", password);
        w.AddField("token", token);

        w.AddField("DesignUID", sDesignID);
        w.AddField("Latitude", nLatitude);
        w.AddField("Longitude", nLongitude);
        if (sModificationDate != "")
        {
            w.AddField("ModificationDate", sModificationDate);
        }

        w.AddField("method", "UpdateTriggerLocation");
        
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "UpdateTriggerLocation", pReceiver, 20f));
    }

    /* Create a unity mesh based on the current design and send the values back to the server to generate an STL that we send to the receiver
     */
    public void ExportDesignToSTL(string sDesignID, string sEmail, bool viaNotification, GameObject pReceiver)
    {
        // viaNotification is sent as 1 only when true, and the export gets a 60 second timeout.
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        w.AddField("password", password);
        w.AddField("token", token);
        if (m_bIsLoggedIn)
        {
            w.AddField("user_id", m_nUserID);
        }
        w.AddField("DesignUID", sDesignID);
        w.AddField("ReceiverEmail", sEmail);
        if (viaNotification)
        {
            w.AddField("viaNotification", 1);
        }
        w.AddField("method", "ExportDesignToSTL");
        
        StartCoroutine(PerformQuery(m_sServiceUrl, w, "ExportDesignToSTL", pReceiver, 60f));
    }

    
    /// <summary>
    /// Only the country and credentials are sent, with no user_id.
    /// </summary>
    public void GetDeliveryPrice(string sCountry, GameObject pReceiver)
    {
        string token = GetToken(false);
        string password = m_sSessionToken;

        WWWForm w = new WWWForm();
        w.AddField("username", m_sUsername);
        w.AddField("password", password);
        w.AddField("token", token);


        w.AddField("country", sCountry);
		
        w.AddField("method", "GetDeliveryPrice");

       StartCoroutine(PerformQuery(m_sServiceUrl, w, "GetDeliveryPrice", pReceiver, 20f));
    }
    
    // Load Texture query.  Can be used to load the listview icon, the design load panel image, and the thumbnail image.
    public IEnumerator LoadTexturePerformQuery(string sLocation, string filePath = "", int retries = 2, bool useOnlyLocation = false, string cachePath = "")
    {
        // tex stays null if every attempt fails, and that null is what gets stored for the caller.
        Texture2D tex = null;
        int connectionAttempts = 0;

        bool connected = false;
        bool aborted = false;

        // The loop ends on success or after the retry budget is used. With retries = 2, attempts 1
        // to 3 each pass the check 'attempts <= retries + 1' (at most 3) and retry, and attempt 4
        // aborts, so up to retries + 2 requests are made.
        while (!connected && !aborted)
        {
            connectionAttempts++;
            
            string location = useOnlyLocation ? sLocation : filePath == "" ? sLocation : "file://" + filePath;
            
            // A relative path gets the first three hex characters of its name as a subfolder
            // (case-insensitive) and is then prefixed with m_sAssetRootUrl.
            // "img/design/abcdef12.jpg" becomes "img/design/abc/abcdef12.jpg", and thumbnails
            // become "img/design/thumbnail/abc/...". The second pattern does not match a thumbnail
            // path, because "t" follows "img/design/".
            if (!location.StartsWith("http") && !location.StartsWith("file"))
            {
                location = Regex.Replace(location, @"img/design/thumbnail/([a-f0-9][a-f0-9][a-f0-9])([a-f0-9]+)([a-f0-9].*)", @"img/design/thumbnail/$1/$1$2$3", RegexOptions.IgnoreCase);
                location = Regex.Replace(location, @"img/design/([a-f0-9][a-f0-9][a-f0-9])([a-f0-9]+)([a-f0-9].*)", @"img/design/$1/$1$2$3", RegexOptions.IgnoreCase);

                location = m_sAssetRootUrl + location;
            }
            if (connectionAttempts > 1)
            {
                Debug.Log(DateTime.Now.ToString("HH:mm:ss") + " - Retry " + (connectionAttempts - 1) + " - LoadTexturePerformQuery " + location);
            }
            // BestHTTP is used only when _useWWW is off and no local file is given; local files
            // always go through the WWW or web pipe branch.
            if (!_useWWW && filePath == "")
            {
                var request = BestHTTP.HTTPManager.SendRequest(location, BestHTTP.HTTPMethods.Get);

                yield return StartCoroutine(request);

                // Status codes 200 to 298 count as success, because the upper test is strictly
                // below 299.
                if (request.Response != null && request.Response.StatusCode >= 200 && request.Response.StatusCode < 299)
                {
                    tex = request.Response.DataAsTexture2D;
                    connected = true;
                }
                else
                {
                    if (request.Exception != null)
                    {
                        Debug.Log("Exception for LoadTexture " + location + " - " + request.Exception.Message);
                    }
                    else
                    {
                        Debug.Log("Error reply for LoadTexture " + location + " - " + (request.Response != null ? request.Response.StatusCode + " - " + 
                            request.Response.Message : request.ProxyResponse != null ? request.ProxyResponse.Message : "null response and proxyResponse"));
                    }

                    // A failed BestHTTP attempt retries on the next frame, while the WWW/web pipe
                    // branch waits a full second.
                    if (connectionAttempts <= retries + 1)
                    {
                        yield return null;
                    }
                    else
                    {
                        aborted = true;
                    }
                }
            }
            else
            {
                NativeWebRequest requestNative = null;
                WWW requestWWW = null;
                object request;
                if (usingWebPipe)
                {
                    // The web pipe request is started here and polled by the loop below, while a
                    // WWW request is yielded directly and is normally done before that loop runs.
                    requestNative = webPipe.SendHttpWebRequest(location, null, null, 20, "POST");
                    request = requestNative;
                }
                else
                {
                    requestWWW = new WWW(location);
                    request = requestWWW;
                    yield return requestWWW;
                }
                
                // 20 seconds timeout!
                float timer = 0.0f;
                bool timedOut = false;
                
                // Polls each frame, adding Time.deltaTime, until the request is done,
                // m_bAbortConnectionTest is set, or more than 20 seconds have passed.
                while (!RequestIsDone(request) && !m_bAbortConnectionTest)
                {
                    if (timer > 20f)
                    {
                        timedOut = true;
                        break;
                    }
                    timer += Time.deltaTime;
                    yield return null;
                }

                // Random.Range(0, 101) with ints yields 0 to 100, so a fail chance of 30 forces a
                // timeout for 30 of the 101 values.
                if (simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails || simulatedOfflineType == SimluatedOfflineType.BothFail)
                {
                    if (UnityEngine.Random.Range(0, 101) < simulatedOfflineFailChance)
                    {
                        timedOut = true;
                    }
                }

                // A timeout and a reported failure are handled the same way: log the error, then
                // wait and retry, or give up once the budget is spent.
                if (timedOut || GetRequestFailed(request))
                {
                    string error = GetRequestError(request);
                    Debug.Log("Error reply for LoadTexture " + location + " - " + error);
                    if (connectionAttempts <= retries + 1)
                    {
                        yield return new WaitForSeconds(1.0f);
                    }
                    else
                    {

                        // Only on the final failed attempt do name-resolution or connect errors
                        // switch the manager into the offline state.
                        if (request != null)
                        {
                            if (error != null)
                            {
                                if (error.Contains("remote_name_could_not_be_resolved") || error.Contains("connect_to_the_remote_server"))
                                {
                                    // signal that we can't connect to the network
                                    SetOfflineState();
                                }
                            }
                        }
                        aborted = true;
                    }
                }
                else
                {
                    // The PVR path is chosen from the original sLocation, not the rewritten URL.
                    // Locations containing "thumb" are 256 square and others 512, loaded as raw
                    // PVRTC 4-bit RGB data after the first 67 bytes are dropped.
                    if (sLocation.Contains(".pvr"))
                    {
                        int res = sLocation.Contains("thumb") ? 256 : 512;
                        tex = new Texture2D(res, res, TextureFormat.PVRTC_RGB4, false, true);
                        tex.name = "pvr " + sLocation;

                        int pvrOffset = 67;
                        // The payload is read from whichever request type was used, WWW or web
                        // pipe.
                        byte[] rawBytes = GetRequestBytes(request);
                        byte[] texbytes = new byte[rawBytes.Length - pvrOffset];
                        System.Buffer.BlockCopy(rawBytes, pvrOffset, texbytes, 0, rawBytes.Length - pvrOffset);

                        tex.LoadRawTextureData(texbytes);
                        tex.Apply();

                        // The cache file holds the stripped payload, not the full download.
                        if (cachePath != "")
                        {
                            System.IO.File.WriteAllBytes(cachePath, texbytes);
                            Debug.Log("Wrote cache " + cachePath);
                        }
                    }
                    else
                    {
                        // Any other image starts as a 0 by 0 texture and takes its size from
                        // LoadImage.
                        tex = new Texture2D(0, 0, TextureFormat.ARGB32, false);
                        tex.LoadImage(GetRequestBytes(request));
                        if (tex != null)
                        {
                            Debug.Log("texture loaded from url " + location + " size " + tex.width + "x" + tex.height);
                            tex.name = "image " + sLocation;
                        }
                        else
                        {
                            Debug.Log("LoadTexturePerformQuery tex null - location " + location);
                        }
                    }

                    connected = true;
                }
                // The native request is closed after every attempt, successful or not, before the
                // next one starts.
                if (requestNative != null)
                {
                    CloseHttpWebRequest(requestNative);
                }
                requestNative = null;
                requestWWW = null;
            }
        }
        // The result is keyed by the caller's sLocation, not the rewritten URL, and overwrites any
        // earlier entry. The caller is expected to read and remove it.
        if (m_dRequestedTextures.ContainsKey(sLocation))
        {
            m_dRequestedTextures[sLocation] = tex;
        }
        else
        {
            m_dRequestedTextures.Add(sLocation, tex);
        }
    }

    /// <summary>
    /// Lets code that is not a coroutine start a texture load on this MonoBehaviour.
    /// </summary>
    public void ResumeLoadTextureWWW(string sLocation, string sTextureId, string sDesignId, bool bIsLoadPanelTexture,
       bool bIsThumbnailTexture, bool bIsPhoto, GameObject pReceiver, string filePath)
    {
        StartCoroutine(LoadTextureWWW(sLocation, sTextureId, sDesignId, bIsLoadPanelTexture, bIsThumbnailTexture, bIsPhoto, pReceiver, filePath));
    }
   
    public IEnumerator LoadTextureWWW(string sLocation, string sTextureId, string sDesignId, bool bIsLoadPanelTexture,
        bool bIsThumbnailTexture, bool bIsPhoto, GameObject pReceiver = null, string filePath = "")
    {
        // The coroutine always writes the dictionary entry before finishing, so the lookup below
        // finds the key, whose value may be null.
        yield return StartCoroutine(LoadTexturePerformQuery(sLocation, filePath));
        
        Texture2D resp = m_dRequestedTextures[sLocation];
        m_dRequestedTextures.Remove(sLocation);

        if (resp != null)
        {
            resp.name = "LoadTextureWWW designid: " + sDesignId + (bIsPhoto ? " photoId: " : " textureId: ") + sTextureId + " - " + sLocation + " size: " + resp.width + "x" + resp.height;

            if (bIsPhoto)
            {
                DesignInfo selectedDesignInfo = DesignManager.Instance.selectedDesign;
                if(selectedDesignInfo != null && selectedDesignInfo.globalUID == sDesignId)
                {
                    // Only photos for the design currently selected refresh its gallery, and
                    // sTextureId must parse as an int here.
                    selectedDesignInfo.RefreshGalleryItem(int.Parse(sTextureId), resp, bIsThumbnailTexture);
                }
            }

            // A temporary local file is deleted after a successful load when _useWWW is off, and
            // is kept when the load failed.
            if (!_useWWW && filePath != "")
            {
                File.Delete(filePath);
            }
        }

        yield return null;
    }

    public IEnumerator LoadMeshTextureWWW(string sLocation, string sMeshUID, UITexture uiTexture = null, bool shapeExplorer = false, Hero hero = null, WrapObject wrapObject = null)
    {
        // Uses the default of two retries and always loads from the remote location.
        yield return StartCoroutine(LoadTexturePerformQuery(sLocation));
        
        Texture2D tex2D = m_dRequestedTextures[sLocation];
        m_dRequestedTextures.Remove(sLocation);

        if (tex2D != null)
        {
            tex2D.name = sMeshUID;

            DataModelMesh m = MeshManager.Instance.GetMeshData(sMeshUID);

            if (uiTexture)
            {
                // The UI texture is skipped only when the mesh is known, the shape explorer is in
                // use, and this mesh is not the one selected there.
                if ((m == null) || !shapeExplorer || (sMeshUID == ShapeExplorer.Instance.SelectedMeshId))
                {
                    uiTexture.mainTexture = tex2D;
                }
            }
            else
            {
                if(wrapObject != null)
                {
                    wrapObject.ImageReceived(sMeshUID, tex2D);
                }
            }

            if (m != null)
            {
                // The two flags tell SetTexture whether this image is the mesh's main picture or
                // its extra texture.
                m.SetTexture(tex2D, sLocation == m.pictureUrl, sLocation == m.extraTextureUrl, false);
            }

            if (m != null)
            {
                // The running flag is cleared only for the main picture, so extra-texture loads
                // leave it as is.
                if (sLocation == m.pictureUrl)
                {
                    m.isTextureRequestRunning = false;
                }
            }

            // If they are in the hero editor, swap in the new texture
            if (hero != null && m != null)
            {
                // The texture is swapped in only if the hero's costume part still shows this mesh;
                // another mesh chosen during the download is left alone.
                HeroPart heroPart = HeroEditor.Instance.GetPartParentTransform(MeshType.Costume, hero).GetComponent<HeroPart>();
                if (heroPart != null)
                {
                    if(heroPart.meshUid == m.uniqueID)
                    {
                        hero.RemoveLoadingIndicator(MeshType.Costume);

                        // The loading key is "hand" for CostumeHand; otherwise it drops the first
                        // four characters of the enum name and lowercases the rest. In both cases
                        // uniqueID is then appended.
                        string partName = m.meshType == MeshType.CostumeHand ? "hand" : m.meshType.ToString().Substring(4).ToLower();
                        HeroEditor.Instance.loadingParts.Remove(partName + m.uniqueID);

                        hero.gameObject.GetComponentInChildren<Renderer>().material.mainTexture = tex2D;

                        hero.PartLoaded(m.uniqueID);

                        // The costume-loaded callback fires only for a full costume on the
                        // editor's hero.
                        if (m.meshType == MeshType.Costume && hero == ReferenceManagerSplash.Instance.editorHero)
                        {
                            HeroEditor.Instance.OnCostumeLoaded(true);
                        }
                    }
                }
            }
        }
        else if (hero != null)
        {
            // Even when the download failed, the hero is told the part finished, so it does not
            // keep waiting for it.
            hero.PartLoaded(sMeshUID);
        }
    }
    
    /*
     * GetTextureHttpWebRequestResponse()
     *      Callback for the async http request for an image.
     */
    public void GetTextureHttpWebRequestResponse(IAsyncResult result)
    {
        // The async state must be the RequestWithImage that started the request. EndGetResponse
        // throws for failed requests, and nothing here catches that.
        RequestWithImage requestInfo = (RequestWithImage) result.AsyncState;
        HttpWebResponse response = requestInfo.request.EndGetResponse(result) as HttpWebResponse;
        // Only JPEG responses are handled; any other content type closes the response and the
        // request never reaches tempImages.
        if (response.ContentType == "image/jpeg")
        {
            byte[] imageBytes;
            Stream streamResponse = response.GetResponseStream();
            using (BinaryReader binaryReader = new BinaryReader(streamResponse))
            {
                // At most 500 * 1000 = 500000 bytes are read; ReadBytes returns fewer when the
                // stream ends first, and anything longer is cut off.
                imageBytes = binaryReader.ReadBytes(500*1000);
                binaryReader.Close();
            }
            streamResponse.Close();
            response.Close();
            
            if (requestInfo.purpose == "GetCoverPicture" || requestInfo.purpose == "LoadTextureWWW" || requestInfo.purpose == "GetUserPicture")
            {
                // The file name is the temp folder plus the design's globalUID plus a purpose
                // suffix: GetUserPicture for "u1" gives "u1_up.jpg", and FileMode.Create
                // overwrites an existing file.
                string fileName = MakerAssets.PATH_TEMP_IMAGES + requestInfo.canvasInfo.globalUID + (requestInfo.purpose == "GetCoverPicture" ? "_cp" : requestInfo.purpose == "GetUserPicture" ? "_up" : "_lt") + ".jpg";
                requestInfo.completePath = fileName;
                using (FileStream fs = new FileStream(fileName, FileMode.Create))
                {
                    using (BinaryWriter writer = new BinaryWriter(fs))
                    {
                        writer.Write(imageBytes);
                    }
                }
                // The request is queued with completePath set, so later processing can load the
                // saved file.
                tempImages.Add(requestInfo);
            }
            else if (requestInfo.purpose == "GetGridIcon")
            {
                // Grid icons keep their bytes in memory instead of a file. Any other purpose reads
                // the bytes and queues nothing.
                requestInfo.data = imageBytes;
                tempImages.Add(requestInfo);
            }
        }
        else
        {
            response.Close();
        }
    }
    #endregion
}
