/*
 * Uploads design images to blob storage, sends render and export results to the backend, and posts
 * per-user sync and analytics calls. UploadDesignImages waits for a storage token and starts two
 * UploadToAzure coroutines. All three share the imageUploads dictionary: each blob path key moves
 * from "init" to "success", "fail" or "error", and the parent polls it every frame before it posts
 * the URLs. Most other methods build a WWWForm with a "method" field and hand it to PerformQuery
 * on m_sServiceUrl, which reports to the given receiver when one is passed. The generator, render
 * and export calls return at once unless isImageMaker is set, and the signed-in calls attach
 * username, token and session fields taken from shared state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public partial class SocialManager : MonoBehaviour {

    /// <summary>
    /// Uploads a design's preview and thumbnail JPEGs, registers both paths with the service, then
    /// stores them on designInfo. Problems are never thrown; each failure path instead sets
    /// timeToResumeGeneratingImages and ends the coroutine.
    /// </summary>
    public IEnumerator UploadDesignImages (DesignInfo designInfo) {
        GenerateStorageToken ();
        // GenerateStorageToken is called first so a new token can arrive meanwhile. The loop then
        // polls once per frame for up to 10 seconds until storageToken is non-null and its expiry
        // time has not yet passed.
        float timeout = Time.time + 10.0f;
        while (Time.time < timeout && (storageToken == null || storageTokenExpiryTime < Time.time))
            yield return null;

        // This repeats the loop's test, so it fires only when the 10 seconds ran out without a
        // usable token. The resume time is then pushed 600 seconds (10 minutes) past now.
        if (storageToken == null || storageTokenExpiryTime < Time.time) {
            Debug.Log ("Storage token retrieval failed... give up for 10 mins");
            timeToResumeGeneratingImages = Time.time + 600;
            yield break;
        }

        // ensure preview jpg uploaded
        string pictureUrl = "img/design/" + designInfo.globalUID.Substring (0, 3) + "/" + designInfo.globalUID + ".jpg";
        // The key is the path built above, with the first three characters of globalUID as a
        // folder. For example, UID "ab12cd" gives "img/design/ab1/ab12cd.jpg", and a UID shorter
        // than three characters makes Substring throw. An existing key is reset to "init" so that
        // a leftover "success" or "fail" from an earlier run cannot end the wait below early.
        if (imageUploads.ContainsKey (pictureUrl))
            imageUploads [pictureUrl] = "init";
        else
            imageUploads.Add (pictureUrl, "init");
        // The thumbnail path uses the same three-character folder under img/design/thumbnail/ and
        // gets the same reset to "init".
        string thumbnailUrl = "img/design/thumbnail/" + designInfo.globalUID.Substring (0, 3) + "/" + designInfo.globalUID + ".jpg";
        if (imageUploads.ContainsKey (thumbnailUrl))
            imageUploads [thumbnailUrl] = "init";
        else
            imageUploads.Add (thumbnailUrl, "init");

        // The snapshot texture is encoded as JPEG at quality 95.
        byte[] previewBytes = designInfo.snapshotTexture.EncodeToJPG (95);
        // A null result, or one of 6000 bytes or fewer, counts as an error image. Both keys become
        // "error" with no network call, which later leads to the branch that sets the resume time
        // to 0. The thumbnail is only encoded once the preview passes this check.
        if (previewBytes != null && previewBytes.Length > 6000) {
            byte[] thumbnailBytes = designInfo.snapshotThumbnail.EncodeToJPG (95);
            // The two uploads run as separate coroutines side by side. Each one writes only its
            // own key's final state into imageUploads.
            StartCoroutine (UploadToAzure (pictureUrl, previewBytes));
            StartCoroutine (UploadToAzure (thumbnailUrl, thumbnailBytes));
        } else {
            imageUploads [pictureUrl] = "error";
            imageUploads [thumbnailUrl] = "error";
        }

        // Waits frame by frame until both keys reach "success", "fail" or "error". A key that has
        // been removed from the dictionary counts as finished for this test.
        while ((imageUploads.ContainsKey (pictureUrl) && imageUploads [pictureUrl] != "success" && imageUploads [pictureUrl] != "fail" && imageUploads [pictureUrl] != "error")
        || (imageUploads.ContainsKey (thumbnailUrl) && imageUploads [thumbnailUrl] != "success" && imageUploads [thumbnailUrl] != "fail" && imageUploads [thumbnailUrl] != "error"))
            yield return null;

        // and set the ref in the designInfo
        if (imageUploads [pictureUrl] == "success" && imageUploads [thumbnailUrl] == "success") {
            // This branch is reached only when both uploads succeeded. GetToken(false) supplies
            // the token field, and the raw session token goes in the password field, the same
            // pattern the signed-in calls below use.
            string sToken = GetToken (false);
            string sHashedToken = m_sSessionToken; // physically easier to store unhashed session on device

            WWWForm form = new WWWForm ();
            form.AddField ("username", m_sUsername);
            // user_id is added only when the user is logged in.
            if (m_bIsLoggedIn)
            form.AddField ("user_id", m_nUserID);
            form.AddField ("password", sHashedToken);
            form.AddField ("token", sToken);
            form.AddField ("DesignUID", designInfo.globalUID);
            form.AddField ("PictureUrl", pictureUrl);
            form.AddField ("ThumbnailUrl", thumbnailUrl);
            form.AddField ("method", "SetDesignImageUrls");

            // Yields until the SetDesignImageUrls query coroutine has finished, and only then
            // copies both paths onto designInfo.
            yield return StartCoroutine (PerformQuery (m_sServiceUrl, form, "SetDesignImageUrls", HandleSocialEvents.Instance.gameObject));

            Debug.Log ("Images uploaded and urls set for " + designInfo.globalUID);
            designInfo.thumbnailUrl = thumbnailUrl;
            designInfo.snapshotUrl = pictureUrl;
        } else if (imageUploads [pictureUrl] == "error" && imageUploads [thumbnailUrl] == "error") {
            // Both keys can hold "error" only through the size check above, because UploadToAzure
            // writes nothing but "success" or "fail".
            Debug.Log ("Error image... give up forever");
            // The log line calls this giving up forever; the resume time is set to 0.
            timeToResumeGeneratingImages = 0;
        } else {
            // Any other mix, such as one "success" and one "fail", waits 600 seconds before
            // retrying, the same as a token timeout.
            Debug.Log ("Uploads failed... give up for 10 mins");
            timeToResumeGeneratingImages = Time.time + 600;
        }

        // Both keys are removed, so no finished entries linger and a later run for the same UID
        // starts again from "init".
        if (imageUploads.ContainsKey (pictureUrl))
            imageUploads.Remove (pictureUrl);
        if (imageUploads.ContainsKey (thumbnailUrl))
            imageUploads.Remove (thumbnailUrl);
    }

    /// <summary>
    /// Puts one blob to the storage account's blob endpoint with an HTTP PUT. It records "success"
    /// or "fail" under blobName in imageUploads, which is the value UploadDesignImages polls.
    /// </summary>
    IEnumerator UploadToAzure (string blobName, byte[] data) {
        // Note: Azure docs specify "application/octet-stream" for put blob content but the charset was coming
        //  out wrong (so that special characters in xml content got corrupted). So using "text/plain" here.
        string url = "https://" + storageAccount + ".blob.core.windows.net/" + storageContainer + "/" + blobName + "?" + storageToken;
        // The URL is the account host, then the container, then the blob path, with storageToken
        // as the whole query string. For the China and China staging regions the host suffix is
        // swapped to blob.core.chinacloudapi.cn.
        if (activeRegion == EnuRegion.China || activeRegion == EnuRegion.ChinaStaging) {
            url = url.Replace("blob.core.windows.net", "blob.core.chinacloudapi.cn");
        }

        // The "R" format gives the RFC 1123 date form that goes in the x-ms-date header.
        string now = DateTime.UtcNow.ToString ("R");
        // This dictionary is passed only to the web pipe. The UnityWebRequest branch sets its
        // three x-ms headers itself and does not add the Content-Type entry.
        var headers = new Dictionary<string, string> ();
        headers.Add ("x-ms-version", "2017-04-17");
        headers.Add ("x-ms-date", now);
        headers.Add ("x-ms-blob-type", "BlockBlob");
        headers.Add ("Content-Type", "text/plain; charset=UTF-8");

        // Each pass sets either connected or aborted before it ends, so the loop body runs exactly
        // once per call.
        bool connected = false, aborted = false;
        while (!connected && !aborted) {
            NativeWebRequest requestNative = null;
            UnityWebRequest requestWWW = null;
            object request;
            // usingWebPipe chooses between the native sender, which gets a 20 argument and the
            // "PUT" verb, and Unity's own web request.
            if (usingWebPipe) {
                requestNative = webPipe.SendHttpWebRequest(url, headers, data, 20, "PUT");
                request = requestNative;
            } else {
                requestWWW = UnityWebRequest.Put (url, data);
                requestWWW.SetRequestHeader ("x-ms-version", "2017-04-17");
                requestWWW.SetRequestHeader ("x-ms-date", now);
                requestWWW.SetRequestHeader ("x-ms-blob-type", "BlockBlob");
                // Yielding SendWebRequest suspends the coroutine until Unity finishes the request.
                // Network and HTTP errors are only logged at this point; the shared error check
                // below decides the outcome.
                yield return requestWWW.SendWebRequest ();
                if (requestWWW.isNetworkError || requestWWW.isHttpError)
                    Debug.Log (requestWWW.error);
                request = requestWWW;
            }
            // Polls each frame and adds Time.deltaTime to the timer until the request reports done
            // or m_bAbortConnectionTest is set. Once more than 20 seconds have built up, the
            // request is marked as timed out.
            float timer = 0;
            bool timedOut = false;
            while (!RequestIsDone (request) && !m_bAbortConnectionTest) {
                if (timer > 20.0f) {
                    timedOut = true;
                    break;
                }
                timer += Time.deltaTime;
                yield return null;
            }

            // if set to simulate offline conditions on the server side
            if (simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails || simulatedOfflineType == SimluatedOfflineType.BothFail)
                if (UnityEngine.Random.Range (0, 101) < simulatedOfflineFailChance) {
                    // Random.Range with int arguments excludes the upper bound, so it yields 0 to
                    // 100. With simulatedOfflineFailChance at 30, the values 0 to 29 force a
                    // timeout, which is 30 of the 101 outcomes.
                    timedOut = true;
                }

            // A timeout, a null request or any error string marks the blob "fail" and stops the
            // loop. The log prints the URL only up to '?', so the storage token does not appear in
            // it.
            if (timedOut || request == null || GetRequestError (request) != null) {
                Debug.Log ("Error reply for UploadToAzure " + url.Split ('?') [0] + " - " + GetRequestError (request));
                aborted = true;
                imageUploads [blobName] = "fail";
            } else {
                // This is the only place that writes "success" for a blob.
                imageUploads [blobName] = "success";
                connected = true;
            }
            // The native request is closed and the web request disposed here. Both references are
            // cleared afterwards.
            if (requestNative != null)
                CloseHttpWebRequest(requestNative);
            // Cleanup runs after the state has been written, so a waiting UploadDesignImages may
            // already be moving on while the request is being released.
            if (requestWWW != null)
                requestWWW.Dispose ();
            requestNative = null;
            requestWWW = null;
        }
    }

    /// <summary>
    /// Asks the service for generator data, tagged with this device's name. The reply goes to
    /// pReceiver through PerformQuery.
    /// </summary>
    public void GetGeneratorData (GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();
        form.AddField ("method", "GetGeneratorData");
        form.AddField ("device", SystemInfo.deviceName);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetGeneratorData", pReceiver));
    }

    /// <summary>
    /// Written as a coroutine so callers can yield until the query finishes. shapePackID is sent
    /// only when it is non-zero, so the default of 0 leaves the field out.
    /// </summary>
    public IEnumerator GetTestMeshId (int offset, int type, GameObject pReceiver, int shapePackID = 0) {
        if (!isImageMaker)
            yield break;

        WWWForm form = new WWWForm ();
        form.AddField ("offset", offset);
        form.AddField ("method", "GetTestMeshId");
        form.AddField ("type", type);
        if (shapePackID != 0)
            form.AddField("shapePackID", shapePackID);
        yield return StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetTestMeshId", pReceiver));
        Debug.Log ("GetTestMeshId completed");
    }

    /// <summary>
    /// Requests the next designs to render, tagged with the device name and appVersion so the
    /// server can tell which machine and build is asking.
    /// </summary>
    public void GetDesignsToRender (GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();
        form.AddField ("method", "GetDesignsToRender");
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);

        // Added for testing, but could be used in production to handle bugs in image maker that cause a crash or
        //  freeze without dequeing from the queue or without actually setting the image for given design.
        if (ProductCreator.attemptFailures)
        form.AddField("MaxAttempts", 4);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetDesignsToRender", pReceiver));
    }

    /// <summary>
    /// requestType is sent even when it is left at its default empty string.
    /// </summary>
    public void GetDesignsToExport(GameObject pReceiver, string requestType = "") {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        // Added for testing, but could be used in production to handle bugs in image maker that cause a crash or
        //  freeze without dequeing from the queue or without actually setting the STL for given design.
        if (ProductCreator.attemptFailures)
            form.AddField("MaxAttempts", 4);

        form.AddField("method", "GetDesignsToExport");
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("RequestType", requestType);

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetDesignsToExport", pReceiver));
    }

    /// <summary>
    /// offset and sinceDate are passed through exactly as given to page through the test list.
    /// </summary>
    public void GetDesignsToTest (GameObject pReceiver, int offset, string sinceDate) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();
        form.AddField ("method", "GetDesignsToTest");
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);
        form.AddField ("offset", offset);
        form.AddField ("sinceDate", sinceDate);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetDesignsToTest", pReceiver));
    }

    /// <summary>
    /// Built the same way as GetDesignsToExport, but without a RequestType field.
    /// </summary>
    public void GetDesignsToBabylonify (GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();

        // Added for testing, but could be used in production to handle bugs in image maker that cause a crash or
        //  freeze without dequeing from the queue or without actually setting the STL for given design.
        if (ProductCreator.attemptFailures)
            form.AddField ("MaxAttempts", 4);

        form.AddField ("method", "GetDesignsToBabylonify");
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetDesignsToBabylonify", pReceiver));
    }

    /// <summary>
    /// "limit" is fixed at 1, so each call asks for a single mesh.
    /// </summary>
    public void GetMeshesToImport (GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();
        form.AddField ("limit", 1);
        form.AddField ("method", "GetMeshesToImport");
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetMeshesToImport", pReceiver));
    }

    /// <summary>
    /// Also limited to one design per call. MaxAttempts is added under the same flag as the other
    /// queue fetches.
    /// </summary>
    public void GetDesignsToSlice (GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm ();
        form.AddField ("limit", 1 );
      
        // Added for testing, but could be used in production to handle bugs in image maker that cause a crash or
        //  freeze without dequeing from the queue or without actually setting the STL for given design.
        if (ProductCreator.attemptFailures)
       form.AddField ("MaxAttempts", 4);
        form.AddField ("method", "GetDesignsToSlice");
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetDesignsToSlice", pReceiver));
    }

    /// <summary>
    /// Reports the outcome of a mesh work item by sending back the MessageID, PopReceipt and
    /// DequeueCount the caller holds. success goes as bool.ToString(), which is "True" or "False".
    /// </summary>
    public void SetMeshProcessed (string sMessageID, string sPopReceipt, int dequeueCount, bool success, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField ("device", SystemInfo.deviceName);
        form.AddField ("version", appVersion);
        form.AddField ("MessageID", sMessageID);
        form.AddField ("PopReceipt", sPopReceipt);
        form.AddField ("DequeueCount", dequeueCount);
        form.AddField ("success", success.ToString());
        form.AddField ("method", "SetMeshProcessed");

        StartCoroutine (PerformQuery (m_sServiceUrl, form, "SetMeshProcessed", pReceiver));
    }

    /// <summary>
    /// Uploads a design's data part. The HasTextures "t" flag and the two texture parts are sent
    /// only when both albedo and reflectivity arrays are non-null, named with "_a" and "_r" after
    /// the UID. If either array is null, only the main data part goes.
    /// </summary>
    public void SetDesignBabylon (string sDesignUID, byte[] aData, byte[] albedoData, byte[] reflectivityData, string sMessageID, string sPopReceipt, int dequeueCount, System.DateTime modificationDate, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("MessageID", sMessageID);
        form.AddField("DequeueCount", dequeueCount);
        form.AddField("PopReceipt", sPopReceipt);
        // The time is converted to UTC before TIMESTAMP_FORMAT is applied, so a local and a UTC
        // DateTime for the same moment produce the same string.
        form.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
        form.AddField("device", SystemInfo.deviceName);
        if (albedoData != null && reflectivityData != null) {
            form.AddField("HasTextures", "t");
            form.AddBinaryData("albedo", albedoData, sDesignUID + "_a");
            form.AddBinaryData("reflectivity", reflectivityData, sDesignUID + "_r");
        }
        form.AddBinaryData("data", aData, sDesignUID);
        form.AddField("method", "SetDesignBabylon");

        // Passes largeUploadTimeout, as the other binary uploads in this file do.
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignBabylon", pReceiver, largeUploadTimeout));
    }

    /// <summary>
    /// Same fields as SetDesignBabylon, but it never adds texture parts; the single data part is
    /// named by the design UID.
    /// </summary>
    public void SetDesignGlb(string sDesignUID, byte[] aData, string sMessageID, string sPopReceipt, int dequeueCount, System.DateTime modificationDate, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("MessageID", sMessageID);
        form.AddField("DequeueCount", dequeueCount);
        form.AddField("PopReceipt", sPopReceipt);
        // Converted to UTC here as well, so the timestamp does not depend on the machine's time
        // zone.
        form.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
        form.AddField("device", SystemInfo.deviceName);
        form.AddBinaryData("data", aData, sDesignUID);
        form.AddField("method", "SetDesignGlb");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignGlb", pReceiver, largeUploadTimeout));
    }

    /// <summary>
    /// Logs a work item that has been dequeued many times. PerformQuery is called without a
    /// receiver, so no object gets the reply.
    /// </summary>
    public void LogHighGenerateCount(string sQueueName, string sMessageID, string sDesignID, int dequeueCount) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("QueueName", sQueueName);
        form.AddField("MessageID", sMessageID);
        form.AddField("DesignUID", sDesignID);
        form.AddField("DequeueCount", dequeueCount);
        form.AddField("method", "LogHighGenerateCount");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LogHighGenerateCount"));
    }

    /// <summary>
    /// Logs a failed generation with its error text. Like the call above, it passes no receiver.
    /// </summary>
    public void LogGenerateFail(string sErrorMessage, string sQueueName, string sMessageID, string sDesignID) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("QueueName", sQueueName);
        form.AddField("ErrorMessage", sErrorMessage);
        form.AddField("MessageID", sMessageID);
        form.AddField("DesignUID", sDesignID);
        form.AddField("method", "LogGenerateFail");

        StartCoroutine(PerformQuery(m_sServiceUrl, form, "LogGenerateFail"));
    }

    /// <summary>
    /// Written as a coroutine so the caller can yield until the failed-request query has finished.
    /// </summary>
    public IEnumerator GetFailedGenerateRequest(GameObject pReceiver) {
        if (!isImageMaker)
            yield break;

        WWWForm form = new WWWForm();
        form.AddField("method", "GetFailedGenerateRequest");

        yield return StartCoroutine(PerformQuery(m_sServiceUrl, form, "GetFailedGenerateRequest", pReceiver));
    }

    /// <summary>
    /// Sends exported bytes under STLData, with the request ID as the file name. IsZip is "True" or
    /// "False" from bool.ToString().
    /// </summary>
    public IEnumerator SendExportedDesign(string sRequestID, byte[] aData, bool bZipped, GameObject pReceiver) {
        if (!isImageMaker)
            yield break;

        WWWForm form = new WWWForm();
        form.AddField("RequestUID", sRequestID);
        form.AddField("IsZip", bZipped.ToString());
        form.AddBinaryData("STLData", aData, sRequestID);
        form.AddField("method", "SendExportedDesign");
        yield return StartCoroutine(PerformQuery(m_sServiceUrl, form, "SendExportedDesign", pReceiver, largeUploadTimeout));
    }

    /// <summary>
    /// Like SendExportedDesign, but tied to a queue message. The STL part is named by sMessageID,
    /// and the design's modification time is sent in UTC.
    /// </summary>
    public IEnumerator SetDesignSTL(string sMessageID, string sPopReceipt, int dequeueCount, System.DateTime modificationDate, byte[] aData, bool bZipped, GameObject pReceiver) {
        if (!isImageMaker)
            yield break;

        WWWForm form = new WWWForm();
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("MessageID", sMessageID);
        form.AddField("PopReceipt", sPopReceipt);
        form.AddField("DequeueCount", dequeueCount);
        form.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
        form.AddField("IsZip", bZipped.ToString());
        form.AddBinaryData("STLData", aData, sMessageID);
        form.AddField("method", "SetDesignSTL");
        yield return StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignSTL", pReceiver, largeUploadTimeout));
    }

    /// <summary>
    /// The G-code bytes go in a part named "Data", named by the message ID, with the large-upload
    /// timeout.
    /// </summary>
    public void SetDesignGcode(string sMessageID, string sPopReceipt, int dequeueCount, byte[] aData, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("MessageID", sMessageID);
        form.AddField("PopReceipt", sPopReceipt);
        form.AddField("DequeueCount", dequeueCount);
        form.AddBinaryData("Data", aData, sMessageID);
        form.AddField("method", "SetDesignGcode");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignGcode", pReceiver, largeUploadTimeout));
    }

    /// <summary>
    /// The snapshot part is always added. The thumbnail and the two PVR parts are added only when
    /// non-null, and all four are named by sDesignUID.
    /// </summary>
    public void SetDesignImage(string sMessageID, string sPopReceipt, int dequeueCount, string sDesignUID, System.DateTime modificationDate, byte[] aData, byte[] aThumbnailData, byte[] aPVRData, byte[] aPVRThumbnailData, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("version", appVersion);
        form.AddField("MessageID", sMessageID);
        form.AddField("PopReceipt", sPopReceipt);
        form.AddField("DequeueCount", dequeueCount);
        form.AddField("DesignUpdatedAt", modificationDate.ToUniversalTime().ToString(TIMESTAMP_FORMAT));
        form.AddBinaryData("SnapshotData", aData, sDesignUID, "image/png");
        // An empty or null sDesignUID is only logged as an error; the form is still built and
        // sent.
        if (string.IsNullOrEmpty(sDesignUID)) {
            Debug.LogError("SETDESIGNIMAGE: sDesignUID is null or zero len");
        }
        if (aThumbnailData != null) {
            form.AddBinaryData("ThumbnailData", aThumbnailData, sDesignUID, "image/png");
        }
        if (aPVRData != null) {
            form.AddBinaryData("PVRTexture", aPVRData, sDesignUID, "application/octet-stream");
        }
        if (aPVRThumbnailData != null) {
            form.AddBinaryData("PVRThumbnail", aPVRThumbnailData, sDesignUID, "application/octet-stream");
        }
        form.AddField("method", "SetDesignImage");
        // This call passes an explicit 300 in the slot that the other uploads fill with
        // largeUploadTimeout. It also passes 3, two nulls, and MessageID joined to the device name
        // with "-", for example "m42-Render01".
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignImage", pReceiver, 300.0f, 3, null, null, sMessageID + "-" + SystemInfo.deviceName));
    }

    /// <summary>
    /// The movie bytes are sent as video/mp4, named by the design ID and tied to the request UID.
    /// </summary>
    public void SetDesignMovie(string sRequestID, string sDesignID, byte[] aData, GameObject pReceiver) {
        if (!isImageMaker)
            return;

        WWWForm form = new WWWForm();
        form.AddField("RequestUID", sRequestID);
        form.AddField("DesignUID", sDesignID);
        form.AddBinaryData("Data", aData, sDesignID, "video/mp4");
        form.AddField("method", "SetDesignMovie");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "SetDesignMovie", pReceiver));
    }

    /// <summary>
    /// Not gated by isImageMaker. It sends the stored credentials, with user_id only when logged
    /// in. The photo part is always added, and the thumbnail part only when non-null.
    /// </summary>
    public void AddDesignPhoto (string sDesignID, byte[] aData, byte[] aThumbnailData, GameObject pReceiver) {
        string sToken = GetToken (false);
        string sHashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm();
        form.AddField ("username", m_sUsername);
        if (m_bIsLoggedIn)
        form.AddField ("user_id", m_nUserID);
        form.AddField ("password", sHashedToken);
        form.AddField ("token", sToken);
        form.AddField ("DesignUID", sDesignID);
        form.AddField ("method", "AddDesignPhoto");
        form.AddBinaryData ("PhotoData", aData, sDesignID, "image/png");
        if (aThumbnailData != null) {
            form.AddBinaryData ("ThumbnailData", aThumbnailData, sDesignID, "image/png");
        }
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "AddDesignPhoto", pReceiver));
    }

    /// <summary>
    /// Same credentials as AddDesignPhoto. The photo to remove is identified by its integer id in
    /// DesignPhotoUID.
    /// </summary>
    public void RemoveDesignPhoto (string sDesignID, int nDesignPhotoID, GameObject pReceiver) {
        string sToken = GetToken (false);
        string sHashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm();
        form.AddField ("username", m_sUsername);
        if (m_bIsLoggedIn)
        form.AddField ("user_id", m_nUserID);
        form.AddField ("password", sHashedToken);
        form.AddField ("token", sToken);
        form.AddField ("DesignUID", sDesignID);
        form.AddField ("DesignPhotoUID", nDesignPhotoID);
        form.AddField ("method", "RemoveDesignPhoto");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "RemoveDesignPhoto", pReceiver));
    }

    /// <summary>
    /// Credentials and user_id are added only for a logged-in user, so a guest request carries just
    /// the design, the limit and the skip list. sPhotosToSkip is passed as one string exactly as
    /// given.
    /// </summary>
    public void GetMoreDesignPhotos (string sDesignID, int nLimit, string sPhotosToSkip, GameObject pReceiver) {
        WWWForm form = new WWWForm();
        if (m_bIsLoggedIn) {
            string sToken = GetToken (false);
            string sHashedToken = m_sSessionToken; // physically easier to store unhashed session on device

            form.AddField ("username", m_sUsername);
            form.AddField ("password", sHashedToken);
            form.AddField ("token", sToken);
            form.AddField ("user_id", m_nUserID);
        }
        form.AddField ("DesignUID", sDesignID);
        form.AddField ("Limit", nLimit);
        form.AddField ("PhotosToSkip", sPhotosToSkip);
        form.AddField ("method", "GetMoreDesignPhotos");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetMoreDesignPhotos", pReceiver));
    }

    /// <summary>
    /// Unlike AddDesignPhoto and RemoveDesignPhoto, this sends no user_id field.
    /// </summary>
    public void AcceptDesignPhoto (string sDesignID, int nDesignPhotoID, GameObject pReceiver) {
        string sToken = GetToken (false);
        string sHashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", sHashedToken);
        form.AddField ("token", sToken);
        form.AddField ("DesignUID", sDesignID);
        form.AddField ("DesignPhotoUID", nDesignPhotoID);
        form.AddField ("method", "AcceptDesignPhoto");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "AcceptDesignPhoto", pReceiver));
    }

    /// <summary>
    /// Sends the real name and grade with the stored username, token and session fields, and no
    /// user_id.
    /// </summary>
    public void SubmitRealNameAndGrade (string realName, string grade, GameObject pReceiver) {
        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken);
        form.AddField ("token", token);
        form.AddField ("realName", realName);
        form.AddField ("grade", grade);
        form.AddField ("method", "SubmitRealNameAndGrade");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "SubmitRealNameAndGrade", pReceiver));
    }

    /// <summary>
    /// isCurrentlyGettingOwnedDesigns guards this call: a second call made while one is running
    /// returns at once without querying. The flag is cleared only after the PerformQuery coroutine
    /// completes.
    /// </summary>
    public IEnumerator GetOwnedDesigns (GameObject pReceiver) {
        // some calls to GetOwnedDesigns from other scenes may already
        // be in progress so prevent double calls for same thing to save grind
        if (isCurrentlyGettingOwnedDesigns) {
            Debug.Log("Ignored GetOwnedDesigns as already in progress");
            yield break;
        }
		
        isCurrentlyGettingOwnedDesigns = true;

        string token = GetToken (false);
        // Unlike the other signed-in calls in this file, the password field here is the MD5 hash
        // of the token followed by the session token, not the raw session token.
        string hashedToken = GetMd5Hash (token + m_sSessionToken);

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken);
        form.AddField ("token", token);
        // tData is fixed at 1 and is sent together with appVersion.
        form.AddField ("tData", 1);
        form.AddField ("version", appVersion);
        if (m_bIsLoggedIn)
            form.AddField ("user_id", m_nUserID);
        form.AddField ("method", "GetOwnedDesigns");
        yield return StartCoroutine (PerformQuery (m_sServiceUrl, form, "GetOwnedDesigns", pReceiver));
		
        isCurrentlyGettingOwnedDesigns = false;
    }

    /// <summary>
    /// Uses the username and password passed in, not the stored fields. startSync is sent as 1 or
    /// 0, and clearPassword is sent alongside it.
    /// </summary>
    public void TestOfflineCredentials(string username, string password, string clearPassword, bool startSync, GameObject pReceiver) {
        WWWForm form = new WWWForm ();
        form.AddField ("username", username);
        form.AddField ("password", password);
        form.AddField ("startSync", startSync ? 1 : 0);
        form.AddField ("clearPassword", clearPassword);
        form.AddField ("method", "TestOfflineCredentials");
        StartCoroutine(PerformQuery(m_sServiceUrl, form, "TestOfflineCredentials", pReceiver));
    }

    public void SyncUserChallenge (UserChallenge userChallenge, GameObject pReceiver) {
        // A challengeId of 0 sends nothing at all.
        if (userChallenge.challengeId == 0)
            return;

        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken );
        form.AddField ("token", token);
        // Here user_id is always sent, whether or not the user is logged in.
        form.AddField ("user_id", m_nUserID);
        form.AddField ("challengeId", userChallenge.challengeId );
        form.AddField ("designUid", userChallenge.designUID);
        form.AddField ("status", userChallenge.status );
        form.AddField ("score", userChallenge.score );
        form.AddField ("score2", userChallenge.score2 );
        form.AddField ("score3", userChallenge.score3 );
        // updatedAt goes in UTC with TIMESTAMP_FORMAT, like the design timestamps above.
        string timeStamp = userChallenge.updatedAt.ToUniversalTime().ToString(TIMESTAMP_FORMAT);
        form.AddField ("updatedAt", timeStamp);
        if (userChallenge.assessment != null) {
            // A ResultIndex of 0 gives SATISFACTORY and 1 gives ABOVE SATISFACTORY. Any other
            // value, such as 2 or -1, gives BELOW SATISFACTORY.
            string assessmentResult = (userChallenge.assessment.ResultIndex == 0) ? "SATISFACTORY" : ((userChallenge.assessment.ResultIndex == 1) ? "ABOVE SATISFACTORY" : "BELOW SATISFACTORY"); 
            form.AddField("assessmentResult", assessmentResult);
            form.AddField("assessmentComment", userChallenge.assessment.Feedback);

            // Find the curriculum that was assessed
            var challenge = MakerAssets.Instance.GetCurriculumChallenge(userChallenge.challengeId);
            // parentCurriculumId comes from the first curriculumInfo entry whose shortName equals
            // the assessment's CurriculumName. With no challenge, no list or no match, the field
            // is left out.
            if (challenge != null) {
                var curriculumInfoList = challenge.curriculumInfo;
                if (curriculumInfoList != null) {
                    foreach (var curriculumInfo in curriculumInfoList) {
                        if (curriculumInfo.shortName == userChallenge.assessment.CurriculumName) {
                            form.AddField("parentCurriculumId", curriculumInfo.parentCurriculumId);
                            break;
                        }
                    }
                }
            }
            
        }
        form.AddField ("method", "SyncUserChallenge");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "SyncUserChallenge", pReceiver));
    }

    /// <summary>
    /// done is sent as "True" or "False", and updatedAt as a UTC string. user_id is always
    /// included.
    /// </summary>
    public void SyncUserTODOTask (DataModelUserTODOTask userTask, GameObject pReceiver) {
        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken );
        form.AddField ("token", token);
        form.AddField ("user_id", m_nUserID);
        form.AddField ("taskId", userTask.taskId );
        form.AddField ("progress", userTask.progress );
        form.AddField ("done", userTask.done.ToString() );
        string timeStamp = userTask.updatedAt.ToUniversalTime().ToString(TIMESTAMP_FORMAT);
        form.AddField ("updatedAt", timeStamp);
        form.AddField ("method", "SyncUserTODOTask");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "SyncUserTODOTask", pReceiver));
    }

    /// <summary>
    /// Sends the stored credentials, with user_id added only when the user is logged in.
    /// </summary>
    public void UserHasSeenLevelUp (GameObject pReceiver) {
        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken );
        form.AddField ("token", token);
        if (m_bIsLoggedIn)
            form.AddField ("user_id", m_nUserID);
        form.AddField ("method", "UserHasSeenLevelUp");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "UserHasSeenLevelUp", pReceiver));
    }

    /// <summary>
    /// pReceiver defaults to null, so a caller can record a tally without getting the reply.
    /// user_id is always sent.
    /// </summary>
    public void AddToUserMetricTally (int eventType, int eventValue,  GameObject pReceiver = null) {
        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken );
        form.AddField ("token", token);
        form.AddField ("user_id", m_nUserID);
        form.AddField ("eventType", eventType);
        form.AddField ("eventValue", eventValue);
        form.AddField ("method", "AddToUserMetricTally");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "AddToUserMetricTally", pReceiver));
    }

    /// <summary>
    /// eventData is added only when it is not null. aggregate is sent as 1 only when it is true and
    /// is absent otherwise. No receiver is passed to PerformQuery.
    /// </summary>
    public void HitFunnelEvent (string eventName, string eventData = null, bool aggregate = false) {
        string token = GetToken (false);
        string hashedToken = m_sSessionToken; // physically easier to store unhashed session on device

        WWWForm form = new WWWForm ();
        form.AddField ("username", m_sUsername);
        form.AddField ("password", hashedToken );
        form.AddField ("token", token);
        form.AddField ("user_id", m_nUserID);
        form.AddField ("eventName", eventName);
        if (eventData != null) {
            form.AddField ("eventData", eventData);
        }
        if (aggregate) {
            form.AddField ("aggregate", 1);
        }
        form.AddField ("method", "HitFunnelEvent");
        StartCoroutine (PerformQuery (m_sServiceUrl, form, "HitFunnelEvent"));
    }
}
