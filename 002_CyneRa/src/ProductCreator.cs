/*
 * Runs a generator loop that takes design requests from a message queue, turns each into an image,
 * mesh, STL, OBJ, gcode or Babylon file, and uploads the result. GenerateLoop takes one
 * ProductObject at a time from productsToCreate and runs GenerateNow, which starts the work for
 * the configured product type. GenerateNow then waits on the isProcessing flag, which the
 * finishing paths clear: FinishLoading, GetSnapshot, CreateSTLData, the Babylon creators,
 * ProcessSTL's gcode branch, SkipCurrentDesign and HandleReplies. If none of them clears it within
 * TIMEOUT_DELAY seconds, GenerateNow gives up. Queue messages are deleted only for outcomes
 * treated as final, so other failures become visible again and are retried until their dequeue
 * count passes five. After maxUpTime seconds the process relaunches itself.
 */
using UnityEngine;
using System.Collections;
using System;
using Pathfinding.Serialization.JsonFx;
using System.Text;
using System.Collections.Generic;
using DataModel;
using System.Linq;
using System.Diagnostics;
using Vectrosity;
using System.Xml;
using System.IO;
using UnityEngine.Networking;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.GZip;
using BestHTTP;
using UnityStandardAssets.ImageEffects;
using System.Xml.Linq;
using System.Security.Cryptography;
using Debug = UnityEngine.Debug;

/// <summary>
/// Unity component reached through the static Instance set in Awake. GenerateLoop waits for each
/// GenerateNow to finish, so the per-request fields below always describe a single product in
/// flight.
/// </summary>
public class ProductCreator : MonoBehaviour
{
	public static ProductCreator Instance;
    /// <summary>
    /// Camera whose rect, orbit and field of view GetSnapshot adjusts for mesh renders;
    /// FinishLoading resets its orbit for avatar images when it sits within one unit of the origin.
    /// </summary>
    public Camera playbackCamera;

    /// <summary>
    /// Request text of the product being generated; Clear resets it to empty, and SkipCurrentDesign
    /// calls Clear only while it is non-empty.
    /// </summary>
    private string currentRequest = "";
    public DesignInfo currentDesign;
    /// <summary>
    /// Limit in seconds of Time.time after which GenerateLoop restarts the process between jobs;
    /// Awake lowers it to 1800 for image generators.
    /// </summary>
    public int maxUpTime = 7200;
    private string requestSubType = "";
    private float lastProcessStartTime;
	private float lastRequestTime;
	/// <summary>
	/// Seconds GenerateNow waits for isProcessing to clear before abandoning the current request;
	/// ignored while attemptFailures is set.
	/// </summary>
	private int TIMEOUT_DELAY = 480;
	/// <summary>
	/// Seconds GenerateLoop pauses before polling the queue again when productsToCreate is empty.
	/// </summary>
	private float TIMEOUT_SECONDS = 0.5f;

	/// <summary>
	/// First-in, first-out list of pending work: GetFromAzureQueue, ExtractStoredRequests and
	/// HandleReplies append to it, and GenerateLoop removes index 0 before each run.
	/// </summary>
	private List<ProductObject> productsToCreate = new List<ProductObject>();
	public List<string>
		meshesGenerated = new List<string>();
	/// <summary>
	/// When set, GetSnapshot also converts the exported PNGs through GeneratePVR and uploads the
	/// .pvr bytes along with them.
	/// </summary>
	public static bool generatePVR = false;

	/// <summary>
	/// Counter that the interactive mesh review in GetSnapshot decrements when R is pressed.
	/// </summary>
	public static int testCount = 0;
	public static string testSinceDate = "2018-01-01";
	public static bool testGenerateSTL = false;
	/// <summary>
	/// Makes CreateSTLData run Blender's mesh_test.py instead of a merge script and suppresses its
	/// upload; Start also switches the product type to NoProduct while it is set.
	/// </summary>
	public static bool meshTester = false;
	/// <summary>
	/// Mesh thumbnail mode: Start switches to NoProduct, GetFromAzureQueue fetches test meshes by
	/// offset instead of queue messages, and GetSnapshot renders 256 and 64 pixel mesh pictures.
	/// </summary>
	public static bool meshRendering = true;
	/// <summary>
	/// With meshRendering, GetSnapshot holds each render until G, R or S is pressed, so the scale
	/// can be tuned with the arrow keys first.
	/// </summary>
	public static bool waitForGKey = true;
	public static int meshTypeForTest = 1; // 1 = prelaunch, 2 = published, 3 = arena
	public static bool saveDefaultMeshData = false;
	/// <summary>
	/// When false, GetFromAzureQueue returns at once and nothing new is queued.
	/// </summary>
	public static bool fetchFromQueue = true;
	/// <summary>
	/// When set, the per-mesh files CreateSTLData exports get a prefix taken from the mesh name, at
	/// most ten characters plus an underscore.
	/// </summary>
	public static bool keepFiles = false;
	/// <summary>
	/// Retry mode, set from SocialManager or the request_sub_type file: requests come from the
	/// service, any dequeue count is accepted, the GenerateNow timeout is lifted, rejected uploads
	/// aren't deleted and Blender merges get three hours.
	/// </summary>
	public static bool attemptFailures = false;
	/// <summary>
	/// When false, results are written locally but SetDesignImage, SetDesignSTL, SetDesignBabylon
	/// and SetDesignGlb are not called.
	/// </summary>
	public static bool sendResult = true;
	/// <summary>
	/// GetSnapshot waits for this to fall before uploading mesh icons.
	/// </summary>
	public static bool waitingOnAddMesh = false;
	/// <summary>
	/// Offset handed to GetTestMeshId; post-incremented, so the first fetch asks for offset 0, the
	/// next for 1.
	/// </summary>
	private static int meshOffset = 0;
	/// <summary>
	/// Set by DeleteMeshes before each DeleteMeshIfNotUsed call and cleared by that reply in
	/// HandleReplies, so deletions go one at a time.
	/// </summary>
	public static bool waiting = false;
	/// <summary>
	/// Raised for the length of GetSnapshot.
	/// </summary>
	private bool snapshotInProgress = false;
	/// <summary>
	/// Id of the PBR material CreateBabylonSceneData builds for voxel scenes; a new GUID each
	/// export.
	/// </summary>
	public string babylonMaterialId = "";
	/// <summary>
	/// Filled in Awake from environment variables, or from defaults relative to the data folder.
	/// </summary>
	public string blenderPath = "";
    public string blenderScriptsPath = "";
	public string curaPath = "";
	/// <summary>
	/// Handshake flag: GenerateNow sets it and waits; a completion path or the timeout clears it.
	/// </summary>
	private bool isProcessing = false;
	/// <summary>
	/// Set by GetQueueToUse from the service reply; picks the queue GetFromAzureQueue reads and the
	/// one DeleteMessageFromAzure tries first.
	/// </summary>
	private bool isUsingLowPriorityQueue = false;
	/// <summary>
	/// Time.time after which a finished job triggers GetQueueToUse; it starts at zero, so the first
	/// finished job always checks.
	/// </summary>
	private float nextQueueCheck;
	/// <summary>
	/// Product being generated; its messageID and additionalID (the pop receipt) identify the queue
	/// message for deletes and result uploads.
	/// </summary>
	public ProductObject currentProduct;
	public AssetBundleLoader assetBundleLoader;
	/// <summary>
	/// Set by CsgProgressHandler whenever a progress report flags an error.
	/// </summary>
	private bool _errorInCSG;

	// For meshes imported and not used - clear them periodically
	private struct RemovedGobj
	{
		/// <summary>
		/// Object that was detached from the hierarchy.
		/// </summary>
		public GameObject obj;
		/// <summary>
		/// Parent the object is returned to by replaceAllGobjs.
		/// </summary>
		public Transform path;

		/// <summary>
		/// Pairs a detached object with its former parent.
		/// </summary>
		public RemovedGobj(GameObject obj, Transform path)
		{
			this.obj = obj;
			this.path = path;
		}
	}
	/// <summary>
	/// Inactive objects detached by removeAllDisabledGobjs, kept so replaceAllGobjs can reattach
	/// each one.
	/// </summary>
	private List<RemovedGobj> removedGameObjects = new List<RemovedGobj>();

    void Awake()
    {
        Instance = this;

        // ProductCreator can be used from the editor, so blender path and scripts path need to be
        // able to be configured from the editor
        blenderPath = System.Environment.GetEnvironmentVariable("BlenderExe");
        // Without the BlenderExe variable the executable is expected at
        // <dataPath>/../Blender/blender.exe.
        if (string.IsNullOrEmpty(blenderPath))
        {
            blenderPath = Application.dataPath + Path.DirectorySeparatorChar
            + ".." + Path.DirectorySeparatorChar
            + "Blender" + Path.DirectorySeparatorChar
            + "blender.exe";
        }
        // The BlenderScripts variable overrides the default <dataPath>/../BlenderScripting.
        blenderScriptsPath = System.Environment.GetEnvironmentVariable("BlenderScripts");
        if (string.IsNullOrEmpty(blenderScriptsPath))
        {
            blenderScriptsPath = Application.dataPath + Path.DirectorySeparatorChar
            + ".." + Path.DirectorySeparatorChar
            + "BlenderScripting";
        }
        // CuraEngine is looked for in a sibling folder: C:\Gen\BlenderScripting becomes
        // C:\Gen\Cura\CuraEngine.exe. A scripts path without the word BlenderScripting leaves
        // CuraEngine.exe inside the scripts folder itself.
        curaPath = blenderScriptsPath.Replace("BlenderScripting", "Cura") + Path.DirectorySeparatorChar + "CuraEngine.exe";

        // Image generators restart every 30 minutes instead of every two hours.
        if (SocialManager.Instance.productCreatorType == EnuProductType.Image)
        {
            maxUpTime = 1800;
        }
    }

    void Start()
    {
		// Only the image-maker build runs the generator loop; otherwise the component does nothing
		// after Awake.
		if (!SocialManager.Instance.isImageMaker) {
			return;
		}

		string storedRequests = "";
		if (!string.IsNullOrEmpty(storedRequests))
		{
			keepFiles = true;
			sendResult = false;
			fetchFromQueue = false;
		}

        if (storedRequests != "")
		{
			ExtractStoredRequests(storedRequests);
		}

		// Test render modes bypass the product pipelines by switching the product type to
		// NoProduct, which GetQueueName maps to no queue.
		if (meshTester || meshRendering) {
			SocialManager.Instance.productCreatorType = EnuProductType.NoProduct;
		}

		// OBJ generation always keeps its intermediate files.
		if (SocialManager.Instance.productCreatorType == EnuProductType.Obj)
		{
			keepFiles = true;
		}

        string requestSubPath = Application.dataPath + Path.DirectorySeparatorChar
            + ".." + Path.DirectorySeparatorChar
            + "request_sub_type.txt";
        // A request_sub_type.txt next to the data folder puts an STL generator into retry mode;
        // its text is stored in requestSubType.
        if (SocialManager.Instance.attemptFailedGenerateRequests)
        {
            attemptFailures = true;
            keepFiles = true;
        } else if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile && File.Exists(requestSubPath)) {
            requestSubType = File.ReadAllText(requestSubPath);
            attemptFailures = true;
        }

        if (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
			// Real camera isn't automatic or in main camera in prelaunch mode
			if (meshTypeForTest < 100)
			{
				// The Blur is added only here; GetSnapshot later sets blurSpread and iterations on
				// it, so those paths depend on this branch having run.
				ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.AddComponent<Blur>();
				ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<Blur>().blurShader = Shader.Find("Hidden/BlurEffectConeTap");
			}

			ReferenceManagerSplash.Instance.designBoundsCamera.clearFlags = CameraClearFlags.Depth;
			VectorLine.SetCamera(ReferenceManagerSplash.Instance.editorShapesCamera);
			// Draws a white square 2 pixels outside the centered 256x256 area GetSnapshot captures
			// for meshes. On a 1024x768 screen the corners are (382,254) and (642,514); the fifth
			// point repeats the first to close the outline.
			List<Vector2> positions = new List<Vector2>();
			positions.Add(new Vector2((Screen.width - 256)/2 - 2, (Screen.height - 256) / 2 - 2));
			positions.Add(new Vector2((Screen.width - 256)/2 + 256 + 2, (Screen.height - 256) / 2 - 2));
			positions.Add(new Vector2((Screen.width - 256)/2 + 256 + 2, (Screen.height - 256) / 2 + 256 + 2));
			positions.Add(new Vector2((Screen.width - 256)/2 - 2, (Screen.height - 256) / 2 + 256 + 2));
			positions.Add(new Vector2((Screen.width - 256)/2 - 2, (Screen.height - 256) / 2 - 2));

			VectorLine.SetLine(Color.white, positions.ToArray());
		}

        // The loop coroutine runs for the component's lifetime; Start does not wait for it.
        StartCoroutine(GenerateLoop());
    }

	/// <summary>
	/// Maps the product type to its queue name. Image and STL files have separate low-priority
	/// queues, the other listed types ignore the flag, and any other type (such as NoProduct) gets
	/// an empty name.
	/// </summary>
	private string GetQueueName(bool useLowPriorityQueue) {
		string queueName = "";
        if (SocialManager.Instance.productCreatorType == EnuProductType.Image)
        {
            queueName = useLowPriorityQueue ? "image-low-priority-queue" : "image-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile)
        {
            queueName = useLowPriorityQueue ? "stl-low-priority-queue" : "stl-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.STLTest)
        {
            queueName = "stl-test-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
        {
            queueName = "mesh-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonScene)
        {
            queueName = "babylon-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.Gcode)
        {
            queueName = "gcode-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.Glb)
        {
            queueName = "glb-queue";
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.Obj)
        {
            queueName = "obj-queue";
        }
        return queueName;
    }

	/// <summary>
	/// Fetches at most one work item and appends it to productsToCreate, in one of three modes: a
	/// failed request from the service in retry mode, a test mesh in meshRendering mode, or an HTTP
	/// GET on the queue's messages endpoint. It polls once per frame until an internet connection
	/// is reported.
	/// </summary>
	public IEnumerator GetFromAzureQueue(bool useLowPriorityQueue = false)
    {
		if (!fetchFromQueue) {
			yield break;
		}
        while (!SocialManager.IsConnectedToInternet)
        {
            yield return null;
        }

        string queueName = GetQueueName (useLowPriorityQueue);
			
		// since we don't log in the image generator, we can't use the standard log file - use another file for people to review
		string logPath = Environment.GetFolderPath (System.Environment.SpecialFolder.Desktop) + "\\" + queueName + ".log";
		// Overwrites the desktop log with the current timestamp, so its content shows when this
		// queue was last polled.
		File.WriteAllText (logPath, DateTime.Now.ToString ("yyyyMMdd-HHmmss"));

        // A low-priority poll also stamps the high-priority log, keeping both files current.
        if (useLowPriorityQueue) {
			string queueNameHigh = GetQueueName (false);
			File.WriteAllText (Environment.GetFolderPath (System.Environment.SpecialFolder.Desktop) + "\\" + queueNameHigh + ".log", DateTime.Now.ToString ("yyyyMMdd-HHmmss"));
        }

		// Visibility timeout in seconds: a fetched message stays hidden from other readers this
		// long and reappears if it isn't deleted. The default is 600; STL uses 360, imported
		// meshes 120 and gcode 10.
		string visibilityTimeout = "visibilityTimeout=600&";
		if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile)
		{
			visibilityTimeout = "visibilityTimeout=360&";
		} else if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
			visibilityTimeout = "visibilityTimeout=120&";
		} else if (SocialManager.Instance.productCreatorType == EnuProductType.Gcode) {
			visibilityTimeout = "visibilityTimeout=10&";
		}

        string url = "";
        // In retry mode, the GetFailedGenerateRequest branch of HandleReplies builds the product
        // and clears isProcessing, so this coroutine adds nothing itself.
        if (attemptFailures) {
            yield return StartCoroutine(SocialManager.Instance.GetFailedGenerateRequest(gameObject));
            yield return null;
            yield break;
		} else if (meshRendering) {
			// meshOffset is post-incremented, so successive test fetches walk forward through the
			// test meshes.
			yield return StartCoroutine(SocialManager.Instance.GetTestMeshId (meshOffset++, 1, HandleSocialEvents.Instance.gameObject, 47));
			yield return null;
			// Dummy entry that makes us continue the loop, and isn't used
			productsToCreate.Add (new ProductObject ());
			yield break;
		} else if (SocialManager.Instance.useDev) {
			url = "https://queue-dev.example/"+queueName+"/messages?"+visibilityTimeout+"sv=2018-03-28&ss=q&srt=sco&sp=rwdlacup&se=2029-01-30T12:05:01Z&st=2019-01-30T04:05:01Z&spr=https&sig=YOUR_DEV_QUEUE_SAS_SIGNATURE";
		} else {
            if (SocialManager.Instance.activeRegion == EnuRegion.Staging)
                url = "https://queue-staging.example/" + queueName + "/messages?" + visibilityTimeout + "sv=2019-10-10&ss=qt&srt=sco&sp=rwdlacup&se=2029-06-12T10:14:16Z&st=2020-06-12T02:14:16Z&spr=https&sig=YOUR_STAGING_QUEUE_SAS_SIGNATURE";
			else
				url = SocialManager.Instance.queueUrl+queueName+"/messages?"+visibilityTimeout+SocialManager.Instance.queueSas;
		}

		Debug.Log("Writing to " + logPath + " reading from " + url);
		WWW www = new WWW(url);
		yield return www;

		ProductObject po;
		po = new ProductObject();	
		if (www.error == null)
		{
			bool getRequest = false;
			// The reply is parsed as XML. The first character is skipped as a byte order mark, no
			// resolver is used for external resources, and the first child of the document's last
			// node is taken as the message.
			using (TextReader reader = new StringReader(www.text)) {
				//Skip the BOM.
				reader.Read();
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(reader.ReadToEnd());
				XmlNode message = doc.LastChild.FirstChild;
				string dequeueCountString = "";

				// Starts at 1; the TryParse below overwrites it and leaves 0 when the text is not
				// a number.
				po.dequeueCount = 1;
				if (message != null && message.ChildNodes != null)
				{
					// Copies MessageId, DequeueCount, MessageText (the request) and PopReceipt,
					// which every delete of this message must supply.
					foreach (XmlNode node in message.ChildNodes)
					{
						if (node.Name == "MessageId")
						{
							po.messageID = node.InnerText;										
						}
						else if (node.Name == "DequeueCount")
						{
							dequeueCountString = node.InnerText;
						}
						else if (node.Name == "MessageText")
						{
							po.request = node.InnerText;
						}
						else if (node.Name == "PopReceipt")
						{
							po.additionalID = node.InnerText;
						}
					}

                    // A first delivery is taken directly. A redelivery with count 5 or less, or
                    // any count in retry mode, is taken and logged. Past 5 it is deleted and
                    // logged as failed. An empty or non-numeric count takes nothing.
                    if (dequeueCountString == "1")
                    {
                        getRequest = true;
                    }
                    else
                    {
                        Debug.Log("Message DequeueCount " + dequeueCountString);
                        if (int.TryParse(dequeueCountString, out po.dequeueCount))
                        {
                            if (attemptFailures || po.dequeueCount <= 5)
                            {
                                SocialManager.Instance.LogHighGenerateCount(queueName, po.messageID, po.request, po.dequeueCount);
                                getRequest = true;
                            }
                            else
                            {
                                if (po.messageID != "")
                                {
                                    StartCoroutine(DeleteMessageFromAzure(po.messageID, po.additionalID));
                                    SocialManager.Instance.LogGenerateFail("Exceeded attempt count threshold. Dequeue count is " + po.dequeueCount, queueName, 
                                        po.messageID, po.request);
                                }
                            }
                        }
                    }
                }//ChildNodes
            }//using

			// Saves the raw request to <queue>-request.log on the desktop before queueing the
			// product.
			if (getRequest) {
				Debug.Log ("Adding message " + po.messageID + " with request " + po.request);
				logPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop) + "\\"+queueName+"-request.log";
				File.WriteAllText(logPath, po.request);
				productsToCreate.Add(po);
			} else {
                // An empty high-priority Image or STL queue falls through to its low-priority
                // twin. The call passes true, and low-priority names never match this test, so it
                // recurses only once.
                if (queueName == "stl-queue" || queueName == "image-queue")
                {
                    Debug.Log("nothing found in high priority queue - try low priority");
                    yield return StartCoroutine(GetFromAzureQueue(true));
                }
            }
		}
		else
		{
			Debug.Log(www.error);
		}
	}

	private void ExtractStoredRequests(string sStoredRequests) {
		string[] requestArray = sStoredRequests.Split (new string[]{ "@@@" }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < requestArray.Length; i++) {
			string[] messageArray = requestArray[i].Split('&');
			ProductObject po;
			po = new ProductObject();
			po.messageID = messageArray [0];
			po.request = messageArray [1];
			po.additionalID = messageArray [2];
			productsToCreate.Add (po);
		}
	}

	/// <summary>
	/// Persists the pending list to PlayerPrefs under "&lt;productCreatorType&gt;Requests", such as
	/// ImageRequests, as "id&amp;request" entries joined by "@@@", or as an empty string when
	/// nothing is pending.
	/// </summary>
	private void UpdateStoredRequests() {
		string sStoredRequests = "";
		if (productsToCreate.Count > 0) {
			string[] messages = new string[productsToCreate.Count];
			int listIndex = 0;
			foreach (ProductObject requestMessage in productsToCreate) {
				messages[listIndex] = requestMessage.messageID+"&"+requestMessage.request;
				listIndex++;
			}
			sStoredRequests = String.Join("@@@", messages);
		}
		PlayerPrefs.SetString (SocialManager.Instance.productCreatorType.ToString () + "Requests", sStoredRequests);
		PlayerPrefs.Save ();
    }

    /// <summary>
    /// Handles service replies by aData["request_type"]; other request types are ignored.
    /// </summary>
    private void HandleReplies(Dictionary<string, object> aData)
    {
        string sRequestType = (string)aData["request_type"];
        // A rejected result upload is treated as final: the message is deleted so it won't be
        // delivered again, unless retry mode is on.
        if ((sRequestType == "SetDesignBabylon" || sRequestType == "SetDesignImage" || sRequestType == "SetDesignSTL" || sRequestType == "SetMeshProcessed" || sRequestType == "SetDesignGcode" || sRequestType == "SetDesignGlb"))
        {
            int result = (int)aData["result"];
            if (result != (int)EnuLoginResults.SUCCESS && !attemptFailures) {
                string messageId = (string)aData["MessageID"];
                string popReceipt = (string)aData["PopReceipt"];
                StartCoroutine(DeleteMessageFromAzure(messageId, popReceipt));
            }
        } else if (sRequestType == "DeleteMeshIfNotUsed") {
			waiting = false;
		} else if (sRequestType == "GetFailedGenerateRequest") {
            int result = (int)aData["result"];
            if (result == (int)EnuLoginResults.SUCCESS) {
                ProductObject po;
                po = new ProductObject();
                Dictionary<string, object> request = (Dictionary<string, object>)aData["request"];
                if (request != null) {
                    po.messageID = (string)request["message_id"];
                    po.additionalID = "dummy-popreceipt";
                    po.request = (string)request["design_uid"];
                    po.dequeueCount = int.Parse((string)request["attempts"]);
                    productsToCreate.Add(po);
                }
            }
            Debug.Log("isProcessing false - GetFailedGenerateRequest");
            isProcessing = false;
        }
    }

	/// <summary>
	/// Deletes a message by id and pop receipt from the queue chosen by isUsingLowPriorityQueue. On
	/// a non-2xx result for the Image or STL high-priority queue, it repeats the delete against the
	/// low-priority queue.
	/// </summary>
	public IEnumerator DeleteMessageFromAzure(string messageID, string popReceipt)
	{
        string queueName = GetQueueName(isUsingLowPriorityQueue);
        Debug.Log("Deleting message " + messageID + "popReceipt " + popReceipt + " from " + queueName);
        Dictionary<string, string> headers = new Dictionary<string, string>();
        headers.Add("X-HTTP-Method-Override", "POST");
        string url = "";
        if (SocialManager.Instance.useDev)
        {
            // The pop receipt is URL-escaped because it is sent as a query value.
            url = "https://queue-dev.example/" + queueName + "/messages/" + messageID + "?popreceipt=" + UnityWebRequest.EscapeURL(popReceipt) + "&sv=2018-03-28&ss=q&srt=sco&sp=rwdlacup&se=2029-01-30T12:05:01Z&st=2019-01-30T04:05:01Z&spr=https&sig=YOUR_DEV_QUEUE_SAS_SIGNATURE";

        }
        else {
            if (SocialManager.Instance.activeRegion == EnuRegion.Staging)
                url = "https://queue-staging.example/" + queueName + "/messages/" + messageID + "?popreceipt=" + UnityWebRequest.EscapeURL(popReceipt) + "&sv=2019-10-10&ss=qt&srt=sco&sp=rwdlacup&se=2029-06-12T10:14:16Z&st=2020-06-12T02:14:16Z&spr=https&sig=YOUR_STAGING_QUEUE_SAS_SIGNATURE";
            else
                url = SocialManager.Instance.queueUrl + queueName + "/messages/" + messageID + "?popreceipt=" + UnityWebRequest.EscapeURL(popReceipt) + "&" + SocialManager.Instance.queueSas;
        }
        Debug.Log("url : " + url);
        // The coroutine waits for the BestHTTP request to complete before reading its response.
        HTTPRequest request = new HTTPRequest(new Uri(url), HTTPMethods.Delete);
        request.Send();
        yield return StartCoroutine(request);

        // The status falls back to the proxy response and then to 0, so a request with no response
        // counts as a failure.
        int statusCode = request.Response != null ? request.Response.StatusCode : request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0;
        if (statusCode >= 200 && statusCode < 299)
        {
            Debug.Log("Deleted message " + messageID + " - code " + request.Response.StatusCode + " response " + request.Response.DataAsText + "\n" + url);
        }
        else
        {
            if (request.Exception != null) {
                Debug.Log("Exception for delete message - " + request.Exception.Message);
            } else {
                Debug.Log("Delete message fail " + messageID + " - code " + ((request.Response == null) ? "NULL" : (request.Response.StatusCode + " response " + request.Response.DataAsText)) + "\n" + url);
            }

            // GetFromAzureQueue's fallback reads the low-priority queue without changing
            // isUsingLowPriorityQueue, so a message may live there. Rewriting "-queue" to
            // "-low-priority-queue" in the URL retargets the delete.
            if (queueName == "stl-queue" || queueName == "image-queue")
            {
                queueName = GetQueueName(true);
                Debug.Log("Deleting message " + messageID + "popReceipt " + popReceipt + " from " + queueName);
                url = url.Replace("-queue", "-low-priority-queue");

                request = new HTTPRequest(new Uri(url), HTTPMethods.Delete);
                request.Send();
                yield return StartCoroutine(request);

                statusCode = request.Response != null ? request.Response.StatusCode : request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0;
                if (statusCode >= 200 && statusCode < 299)
                {
                    Debug.Log("Deleted message " + messageID + " - code " + ((request.Response == null) ? "NULL" : (request.Response.StatusCode + " response " + request.Response.DataAsText)) + "\n" + url);
                }
                else {
                    Debug.Log("Delete message fail " + messageID + " - code " + ((request.Response == null) ? "NULL" : (request.Response.StatusCode + " response " + request.Response.DataAsText)) + "\n" + url);
                }
            }
        }
    }

    /// <summary>
    /// Downloads the current product's file into PATH_IMPORT/&lt;messageID&gt;/ and passes it to
    /// ProcessSTL. A download that fails, or isn't done after 120 seconds of summed frame time,
    /// skips the design.
    /// </summary>
    IEnumerator GetStlFile(string url)
    {
        WWW www = new WWW(url);
        float timer = 0;
        while (!www.isDone) {
            if (timer > 120) {
                break;
            }
            timer += Time.deltaTime;
            yield return null;
        }
        if (www.error == null && www.isDone)
        { // downloaded file
            // The per-message folder is created on demand and reused if it already exists.
            DirectoryInfo dir = new DirectoryInfo(MakerAssets.PATH_IMPORT+currentProduct.messageID);
            if (dir.Exists == false)
            {
                dir.Create();
            }
                
            try
            {
                // Resolves the file name against its folder. A name that escapes the folder after
                // resolution, such as "..\x.stl", or an empty name that resolves to the folder
                // itself fails the prefix and length test, and the design is skipped.
                string importDir = Path.GetFullPath(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar);
                string importFile = Path.GetFullPath(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename);
                if (!importFile.StartsWith(importDir, StringComparison.OrdinalIgnoreCase) || importFile.Length == importDir.Length)
                {
                    Debug.Log("invalid stl file name " + currentProduct.filename);
                    SkipCurrentDesign("GetStlFile", "invalid stl file name " + currentProduct.filename);
                }
                else
                {
                    // FileMode.Create replaces any earlier copy; ProcessSTL then runs
                    // synchronously within this coroutine step.
                    FileStream writer = new FileStream(importFile, FileMode.Create, FileAccess.Write);
                    writer.Write(www.bytes, 0, www.bytes.Length);
                    writer.Close();

                    ProcessSTL();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Exception caught in process: " + e.ToString());
                Debug.Log("error getting stl at " + www.url);
                SkipCurrentDesign("GetStlFile", "failed to download stl file from " + url);
            }
        }
        else {
            Debug.Log("error getting stl at " + www.url + " with error " + www.error);
            SkipCurrentDesign("GetStlFile", "failed to download stl file from " + url);
        }
    }

    /// <summary>
    /// Reads mesh ids, one per line, from non-manifold-mesh.txt in StreamingAssets and asks for
    /// each to be deleted, waiting for the reply before the next. The length eol - fileIndex - 1
    /// drops the character before each newline, such as the carriage return of a CRLF line.
    /// </summary>
    IEnumerator DeleteMeshes() {
		int fileIndex = 0;
		string meshes = File.ReadAllText (Application.streamingAssetsPath+"/non-manifold-mesh.txt");
		int eol;
		do {
			eol = meshes.IndexOf ("\n", fileIndex);
			string meshId = meshes.Substring (fileIndex, eol - fileIndex - 1);
			fileIndex = eol + 1;
			waiting = true;
			SocialManager.Instance.DeleteMeshIfNotUsed (meshId, gameObject);

            while (waiting)
            {
                yield return null;
            }
		} while (eol != -1);
	}

	/// <summary>
	/// Starts cmd to wait about six seconds and launch this executable again, then quits two
	/// seconds later, so the relaunch follows the quit.
	/// </summary>
	IEnumerator RestartGenerator() {
		Debug.Log ("Restarting generator due to time > maxUpTime: " + Time.time + " > " + maxUpTime);

		string cmdArgs = "/c \"@ECHO OFF & timeout /t 6 > nul & start \"\" \"$[APPPATH]$\" & exit\"";
		cmdArgs = cmdArgs.Replace ("$[APPPATH]$", Process.GetCurrentProcess ().MainModule.FileName);
		Process.Start ("cmd", cmdArgs);
		yield return new WaitForSeconds (2);
		Debug.Log ("Quitting");
		Application.Quit ();
	}

    /// <summary>
    /// Main loop, one product per pass: take the head of productsToCreate, persist the rest, run
    /// GenerateNow to completion, then refill. It ends only through RestartGenerator.
    /// </summary>
    public IEnumerator GenerateLoop()
    {
        UnityEngine.Debug.Log("GenerateLoop start");
        while (true)
        {
            if (productsToCreate.Count > 0)
            {
                UnityEngine.Debug.Log(Time.time + " - Generate request " + productsToCreate[0].request);
                lastProcessStartTime = Time.time;
                currentProduct = productsToCreate[0];
                productsToCreate.RemoveAt(0);
                currentRequest = currentProduct.request;
                // The persisted list excludes the product now being generated.
                UpdateStoredRequests();

                yield return StartCoroutine(GenerateNow());

				Debug.Log (Time.time + " - Generated");

				// The uptime check runs only between jobs, after a five second pause, never during
				// one.
				if (Time.time > maxUpTime) {
					yield return new WaitForSeconds (5);
					yield return StartCoroutine (RestartGenerator());
					yield break;
				}

				// Every five minutes a finished job triggers a queue-priority check instead of a
				// fetch. If the list is empty, the next pass fetches after TIMEOUT_SECONDS.
				if (Time.time > nextQueueCheck) {
					yield return StartCoroutine(GetQueueToUse());
					nextQueueCheck = Time.time + 5 * 60;
				} else {
					yield return StartCoroutine(GetFromAzureQueue(isUsingLowPriorityQueue));
					Debug.Log(Time.time + " - Got from queue - count is " + productsToCreate.Count + (productsToCreate.Count > 0 ? " next request: " + productsToCreate[0].request : ""));
				}
			} else {
                UnityEngine.Debug.Log(Time.time + " - Wait before GetFromAzureQueue");
                yield return new WaitForSeconds(TIMEOUT_SECONDS);
                UnityEngine.Debug.Log(Time.time + " - GetFromAzureQueue");
                yield return StartCoroutine(GetFromAzureQueue(isUsingLowPriorityQueue));
			}
		}
	}

	/// <summary>
	/// Asks the service which queue this device should read by posting GetQueuePriority with the
	/// device name and the high-priority queue name. A "queue" value containing "low-priority"
	/// switches to low priority; an HTTP error or a missing key falls back to high priority.
	/// </summary>
	public IEnumerator GetQueueToUse()
    {
        while (!SocialManager.IsConnectedToInternet)
        {
            yield return null;
        }
        string serviceUrl = SocialManager.Instance.m_sServiceUrl + "?method=GetQueuePriority";
        string checkQueueName = GetQueueName(false);

        WWWForm form = new WWWForm();
        form.AddField("method", "GetQueuePriority");
        form.AddField("device", SystemInfo.deviceName);
        form.AddField("type_of", checkQueueName);

        Debug.Log("checking queue for "+SystemInfo.deviceName+" from "+ serviceUrl + " queue "+ checkQueueName);
		WWW request = new WWW(serviceUrl, form);

		yield return request;
		
		if (request.error == null)
		{
			Dictionary<string, object> dData = new Dictionary<string, object>();

			//deserialize
			dData = JsonReader.Deserialize(request.text) as Dictionary<string, object>;

			isUsingLowPriorityQueue = false;
			if (dData.ContainsKey("queue")) {
				string queueName = (string)dData["queue"];
                isUsingLowPriorityQueue = queueName.Contains("low-priority");

                Debug.Log("Queue to use is : "+queueName+" - isUsingLowPriorityQueue: "+ isUsingLowPriorityQueue.ToString());
			}
		}
		else
		{
			Debug.Log(request.error);
			isUsingLowPriorityQueue = false;
		}
	}

	/// <summary>
	/// Starts work for currentProduct and then waits on isProcessing. Designs are requested through
	/// PreviewDesign. Imported meshes and gcode parse the request and download a file.
	/// meshRendering starts nothing here and only waits.
	/// </summary>
	public IEnumerator GenerateNow()
	{
        isProcessing = true;
        lastRequestTime = Time.time;
        // Cleared each run because CreateSTLData waits for loadingIds to drain when exporting hero
        // designs.
        DesignDisplay.loadingIds.Clear();

        if (meshRendering)
        {
        }
        else if ((SocialManager.Instance.productCreatorType != EnuProductType.ImportedMesh && SocialManager.Instance.productCreatorType != EnuProductType.Gcode))
        {
            yield return StartCoroutine(SocialManager.Instance.PreviewDesign(currentProduct.request, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject, false, false, null));
        }
        else if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh || SocialManager.Instance.productCreatorType == EnuProductType.Gcode)
        {
            if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
                // An imported-mesh request is "<base64 of the UTF-8 file name>,<user id>";
                // anything with fewer than two fields leaves filename and userID unset.
                string[] parts = currentRequest.Split(',');
                if (parts.Length >= 2)
                {
                    currentProduct.filename = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                    currentProduct.userID = int.Parse(parts[1]);
                }
            } else {
                // A gcode request is "<name>,<speed/quality>,<strength>,<t for supports>,<printer
                // version>". For example, "ab12,0.5,0.6,t,1" gives file ab12.stl, speedQuality
                // 0.5, strength 0.6, supports on and printer version 1; an empty fifth field gives
                // version 0.
                string[] parts = currentRequest.Split(',');
                if (parts.Length >= 2)
                {
                    currentProduct.filename = parts[0] + ".stl";
                    currentProduct.speedQuality = float.Parse(parts[1]);
                    currentProduct.strength = float.Parse(parts[2]);
                    currentProduct.useSupports = parts[3] == "t";
                    currentProduct.printerVersion = parts[4] != "" ? int.Parse(parts[4]) : 0;
                }
            }

            string url = "";
            // Gcode sources are fetched from stl/<first two request chars>/ (request ab12 gives
            // <root>stl/ab/ab12.stl). Imports are fetched from stl/import/<first two message-id
            // chars>/<messageID>/.
            if (SocialManager.Instance.productCreatorType == EnuProductType.Gcode)
            {
                url = SocialManager.Instance.m_sAssetRootUrl + "stl/"+ currentProduct.request.Substring(0,2) + "/" + currentProduct.filename;
            }
            else
            {
                url = SocialManager.Instance.m_sAssetRootUrl  + "stl/import/" + currentProduct.messageID.Substring(0, 2) + "/" + currentProduct.messageID + "/" + currentProduct.filename;
            }
            yield return StartCoroutine(GetStlFile(url));
        }

        // wait for max timeout delay or until processing complete
        while (isProcessing && (attemptFailures || (Time.time - lastRequestTime < TIMEOUT_DELAY)))
        {
            // Polls each frame until a completion path clears isProcessing or the timeout passes.
            yield return null;
        }
		// Arriving here with isProcessing still set means the 480 second limit passed; it is
		// forced off so GenerateLoop moves on.
		if (isProcessing) {
			Debug.Log ("isProcessing false - GenerateNow exceeded timeout");
		}
		isProcessing = false;
	}

	/// <summary>
	/// Wraps a value in double quotes for a command line after removing any quotes inside it; null
	/// becomes a pair of empty quotes.
	/// </summary>
	private static string QuoteArgument(string value)
	{
		return "\"" + (value ?? "").Replace("\"", "") + "\"";
	}

	/// <summary>
	/// Runs an external tool on the downloaded file and reports the result. Imported meshes go
	/// through Blender's mesh_import.py, with output expected in a "modified" subfolder. Gcode
	/// requests go through CuraEngine, with &lt;name&gt;.gcode expected next to the STL.
	/// </summary>
	public void ProcessSTL()
	{
        // Without the downloaded file there is nothing to convert, so the design is skipped.
        if (!new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename).Exists)
        {
            Debug.Log("stl file " + currentProduct.filename + " does not exist at "+ MakerAssets.PATH_IMPORT + currentProduct.messageID);
            SkipCurrentDesign("ProcessMeshInBlender", "Missing .stl file");
            return;
        }

        // Created up front so Blender's outputs, scaled.txt and failure.txt, have a folder to land
        // in.
        DirectoryInfo modifiedDir = new DirectoryInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar);
        if (modifiedDir.Exists == false)
        {
            modifiedDir.Create();
        }

        string absFilePath = "\"" + MakerAssets.PATH_IMPORT + currentProduct.messageID + "\"";

        try
        {
            System.Diagnostics.Process myProcess = new System.Diagnostics.Process();
            myProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            myProcess.StartInfo.UseShellExecute = false;
            // Blender runs headless from the scripts folder; the arguments after "--" (import
            // folder and quoted file name) are passed on to the Python script.
            if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
                myProcess.StartInfo.FileName = "\"" + blenderPath + "\"";
                myProcess.StartInfo.Arguments = "--background --python mesh_import.py -- " + absFilePath + " " + QuoteArgument(currentProduct.filename);
                myProcess.StartInfo.WorkingDirectory = blenderScriptsPath;
            } else {
				// Layer thickness grows as speedQuality drops: 1 gives 50, 0.5 gives 50 + 125 =
				// 175, and 0 gives 300.
				float layerThickness = 50 + (int)((1 - currentProduct.speedQuality) * 5 * 50f);
				// Inset count: strength 1 gives 4, 0.6 gives 1 + floor(1.5) = 2, and 0.2 gives 1 +
				// floor(0.5) = 1.
				int insetCount = currentProduct.strength == 1f ? 4 : (int)(1+Mathf.Floor(currentProduct.strength * 2.5f));
				// Infill line spacing tightens as strength rises, from 4000 at 0.2 to 800 at 1;
				// strengths not listed keep 8000.
				int sparseInfillLineDistance = 8000;
				if (currentProduct.strength == 0.2f)
				{
					sparseInfillLineDistance = 4000;
				} else if (currentProduct.strength == 0.4f)
				{
					sparseInfillLineDistance = 2666;
				} else if (currentProduct.strength == 0.6f)
				{
					sparseInfillLineDistance = 2000;
				} else if (currentProduct.strength == 0.8f)
				{
					sparseInfillLineDistance = 1600;
				} else if (currentProduct.strength == 1)
				{
					sparseInfillLineDistance = 800;
				}
					
				// Printer version 0 gets a filament diameter of 1750 and a retraction of 2500;
				// other versions get 2500 and 1000.
				int filamentDiameter = 2500;
				int retractionAmount = 1000;
				if (currentProduct.printerVersion == 0) {
					filamentDiameter = 1750;
					retractionAmount = 2500;
				}

                // Support angle 60 when supports are requested, otherwise -1.
                int supportAngle = currentProduct.useSupports ? 60 : -1;

                Debug.Log("speed/quality " + currentProduct.speedQuality + " strength " + currentProduct.strength + " useSupports " + currentProduct.useSupports);

                // Fixed slicer settings plus the computed ones; -l names the input STL and -o the
                // .gcode output beside it.
                myProcess.StartInfo.FileName = Instance.curaPath;
                myProcess.StartInfo.Arguments = "-v -p -s startCode=\"\" -s endCode=\"\" -s initialSpeedupLayers=4 -s minimalFeedrate=10 -s supportXYDistance=500 -s insetXSpeed=25 -s retractionZHop=75 -s extruderOffset[3].X=0 -s extruderOffset[3].Y=0 -s retractionSpeed=25 -s filamentFlow=100 -s max_acceleration[1]=9000000 -s infillOverlap=15 -s skinSpeed=30 -s inset0Speed=25 -s coolHeadLift=0 -s extrusionWidth=400 -s upSkinCount=6 -s initialLayerSpeed=20 -s max_xy_jerk=20000 -s minimalLayerTime=5 -s infillSpeed=40 -s supportExtruder=-1 -s fanSpeedMax=100 -s supportType=1 -s enableCombing=1 -s fanSpeedMin=100 -s supportZDistance=100 -s max_acceleration[3]=10000000 -s supportEverywhere=0 -s filamentDiameter="+filamentDiameter+" -s initialLayerThickness=300 -s supportAngle="+supportAngle+" -s fanFullOnLayerNr=2 -s acceleration=3000000 -s extruderOffset[1].X=0 -s extruderOffset[1].Y=21600 -s layerThickness="+layerThickness+" -s minimalExtrusionBeforeRetraction=10 -s retractionMinimalDistance=1500 -s skirtMinLength=150000 -s objectSink=0 -s retractionAmount="+retractionAmount+" -s nozzleSize=400 -s skirtLineCount=2 -s max_acceleration[0]=9000000 -s skirtDistance=3000 -s max_acceleration[2]=100000 -s extruderOffset[2].Y=0 -s extruderOffset[2].X=0 -s perimeterBeforeInfill=1 -s printSpeed=40 -s fixHorrible=1 -s layer0extrusionWidth=400 -s moveSpeed=70 -s max_z_jerk=400 -s supportLineDistance=2666 -s retractionAmountExtruderSwitch=16500 -s max_e_jerk=5000 -s sparseInfillLineDistance="+sparseInfillLineDistance+" -s insetCount="+insetCount+" -s downSkinCount=6 -s multiVolumeOverlap=150 -g 49674 -s posx=75000 -s posy=62500 -l \"" + MakerAssets.PATH_IMPORT + currentProduct.messageID+Path.DirectorySeparatorChar+currentProduct.filename + "\" -o \"" + MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename.Replace(".stl",".gcode")+"\"";
            }
            Debug.Log("Working directory " + myProcess.StartInfo.WorkingDirectory);
            Debug.Log("Start process: " + myProcess.StartInfo.FileName + " " + myProcess.StartInfo.Arguments);
            myProcess.EnableRaisingEvents = true;
            myProcess.Start();

            // Waits up to an hour synchronously, so Unity's frame stalls until the tool ends.
            // Close only releases this object's handle and does not stop the tool.
            if (!myProcess.WaitForExit(1/*hour*/ * 60/*minutes*/ * 60/*seconds*/ * 1000/*milliseconds*/))
            {
                myProcess.Close();
            }
            int exitCode = myProcess.ExitCode;
            Debug.Log("Process exit code " + exitCode);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.Log(e);
        }

        // Tool errors are only logged, so the output check below still runs; a missing output is
        // reported through SkipCurrentDesign.
        string creatorFilePath = "";
        if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
        {
            // An .obj input is looked for under the same name with an .fbx extension in the
            // modified folder.
            if (currentProduct.filename.EndsWith(".obj")) {
                UnityEngine.Debug.Log("Replacing extension - obj to fbx");
                currentProduct.filename = currentProduct.filename.Replace(".obj",".fbx");
            }
            creatorFilePath = MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + currentProduct.filename;
        }
        else
        {
            creatorFilePath = MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + currentProduct.filename.Replace(".stl",".gcode");
        }
        FileInfo generatedFile = new FileInfo(creatorFilePath);
        if (generatedFile.Exists) {
            UnityEngine.Debug.Log("file exported to : " + generatedFile.FullName);
            FileStream fileStream = generatedFile.OpenRead();
            byte[] contents = new byte[fileStream.Length];
            fileStream.Read(contents, 0, contents.Length);
            fileStream.Close();

            if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
            {
                bool scaled = false;
                // The presence of scaled.txt in the modified folder is passed to StlToMesh as its
                // scaled flag.
                if (new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "scaled.txt").Exists) {
                    scaled = true;
                }
                // Only files ending in STL become meshes; any other extension is logged as an
                // error, and this branch leaves isProcessing set.
                if (currentProduct.filename.ToUpper().EndsWith("STL"))
                {
                    MakerAssets.Instance.StlToMesh(currentProduct.messageID, generatedFile.FullName, ref contents, false, new string[] { "imported", "_imported" }, false, false, currentProduct.userID, scaled);
                }
                else
                {
                    UnityEngine.Debug.LogError("Invalid file type");
                }
            }
            else
            {
                // Gcode is gzipped in memory before upload. Disposing the GZip stream writes its
                // trailer, and ToArray still works on the MemoryStream after that.
                using (MemoryStream outStream = new MemoryStream())
                {
                    using (GZipOutputStream zipStream = new GZipOutputStream(outStream))
                    {
                        zipStream.Write(contents, 0, contents.Length);
                    }
                    contents = outStream.ToArray();
                }
                
                SocialManager.Instance.SetDesignGcode(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, contents, gameObject);
                UnityEngine.Debug.Log("isProcessing false - SetDesignGcode");
                isProcessing = false;
            }
        }
        else {
            // If the tool left failure.txt, its first line and optional second line go into a user
            // notification; the design is skipped either way.
            FileInfo failureFile = new FileInfo(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "failure.txt");
            if (failureFile.Exists) {
                string[] failureMessages = File.ReadAllLines(MakerAssets.PATH_IMPORT + currentProduct.messageID + Path.DirectorySeparatorChar + "modified" + Path.DirectorySeparatorChar + "failure.txt");
                UnityEngine.Debug.Log("blender failed with the failure message : " + failureMessages);
				SocialManager.Instance.AddNotificationForUser("message", currentProduct.userID, "NotificationFailedToImport", currentProduct.filename, "", "", failureMessages[0], failureMessages.Length > 1 ? failureMessages[1] : "", true, null);
			}
			SkipCurrentDesign("ProcessSTL", "Couldn't find file at "+ creatorFilePath);
        }
    }

	/// <summary>
	/// Abandons the current product and clears isProcessing. A designUID that differs from the
	/// current request marks a callback for another design, and the call is ignored.
	/// </summary>
	public void SkipCurrentDesign(string sFunction, string sMessage, string designUID = null)
	{
        Debug.Log("SkipCurrentDesign " + sFunction + " - " + sMessage + " designUID " + designUID);
        if (designUID != null && currentProduct.request != designUID) {
			Debug.Log("Ignoring SkipCurrentDesign - designUID doesn't match");
			return;
		} else if (!SocialManager.Instance.isImageMaker) {
            Debug.LogWarning("SkipCurrentDesign was called but we are NOT an imagemaker!");
        }

		// && binds tighter than ||. PreviewDesign failures are final only with one of the two
		// messages, while LoadDesign and StlToMesh failures are final regardless. Final ones are
		// deleted (outside retry mode) and logged; others keep the message so the queue delivers
		// it again.
		if (sFunction == "PreviewDesign" && (sMessage.Contains("Design was not found.") || sMessage.Contains("attempts for this design exceed threshold"))
			|| sFunction == "LoadDesign" || sFunction == "StlToMesh")
		{
			if (!SocialManager.Instance.attemptFailedGenerateRequests) {
				StartCoroutine(DeleteMessageFromAzure(currentProduct.messageID, currentProduct.additionalID));
			}
			SocialManager.Instance.LogGenerateFail(sMessage, GetQueueName(false),
				currentProduct.messageID, currentProduct.request);
		}
        // Clear runs only while a request is active, so a second skip for the same product doesn't
        // clear state twice.
        if (currentRequest != "") {
            Clear();
        }
		Debug.Log("isProcessing false - SkipCurrentDesign");
		isProcessing = false;
	}

	/// <summary>
	/// Entry point when a design's data arrives. Designs with an empty shape list are skipped
	/// unless their type is one of the six exempt types.
	/// </summary>
	public void LoadDesign (float fTotalTime, DesignInfo design) {
        if (SocialManager.Instance.isImageMaker) {
            Debug.Log(Time.time + " - LoadDesign " + design.globalUID + " type " + design.designType + " from user " + design.authorID);
        }
        if (design.designType != EnuDesignType.Avatar
                && design.designType != EnuDesignType.Doodler
                && design.designType != EnuDesignType.Voxel
                && design.designType != EnuDesignType.Hero
                && design.designType != EnuDesignType.HeroCostume
                && design.designType != EnuDesignType.HeroLook
                && design.shapeList.Count == 0)
        {
            SkipCurrentDesign("LoadDesign", "Design is empty", design.globalUID);
            return;
		}

		// Wipes the canvas, any active game and, for Hero and part types (100 and up), the hero
		// before ShapeManager loads the design with this object passed as both target arguments.
		ShapeManager.Instance.ClearCanvas(true, true);

		if (GameMaker.Instance.activeGame != null) {
			GameMaker.Instance.activeGame.ClearItemObjects ();
			GameMaker.Instance.activeGame = null;
		}
		if (design.designType == EnuDesignType.Hero || (int)design.designType >= 100)
		{
			HeroEditor.Instance.ResetHero();
		}

		currentDesign = design;
		ShapeManager.Instance.LoadDesign(currentDesign, gameObject, gameObject, EnuDesignType.Shaper);
	}

	public void FinishLoadingDesign() {
		Debug.Log (Time.time + " - FinishLoadingDesign " + (currentDesign == null ? "NULL" : (currentDesign.globalUID + " type " + currentDesign.designType + " from user " + currentDesign.authorID)));
        // Continues in FinishLoading as a coroutine so it can wait across frames.
        StartCoroutine(FinishLoading(gameObject));
    }

	/// <summary>
	/// Fills the canvas, waits for login, prepares the hero for hero and part designs, then runs
	/// the output step for the product type and clears isProcessing. debugID is a random tag that
	/// ties its log lines to GetSnapshot's.
	/// </summary>
	public IEnumerator FinishLoading(GameObject canvasParent) {
		int debugID = UnityEngine.Random.Range (0, 100000);
		Debug.Log("FinishLoading " + (currentDesign != null ? (currentDesign.globalUID + " type " + currentDesign.designType) : "null") + " id " + debugID);

		yield return StartCoroutine(ShapeManager.Instance.FillCanvas(canvasParent, true));

		while (!LoginManager.Instance.hasLoggedInThisSession) {
			yield return new WaitForSeconds (0.1f);
		}

		int prevCameraCullingMask = ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask;
		// Removes the Hero layer from the home scene camera's culling mask for the capture.
		ReferenceManagerSplash.Instance.home3DSceneCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("Hero"));

		EnuDesignType designType = currentDesign.designType;
		// Hero designs wait in four stages of up to 30 seconds each: design data, part fetching,
		// part loading and design displays. Each log reports 30 minus the time left, so 12 seconds
		// left logs 18 seconds taken.
		if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroCostume || designType == EnuDesignType.HeroLook) {
			float endTime = Time.time + 30f;
			while (!currentDesign.isDataLoaded && Time.time < endTime) {
				yield return new WaitForSeconds (0.1f);
			}
			Debug.Log ("Waiting for design to be fully loaded took " + (30f - (endTime - Time.time)) + " seconds" + (Time.time >= endTime ? " - TIMED OUT" : ""));

            endTime = Time.time + 30f;
            while (HeroEditor.Instance.IsFetchingParts() && Time.time < endTime) {
                yield return new WaitForSeconds(0.1f);
            }
            Debug.Log("Waiting for parts to fetch took " + (30f - (endTime - Time.time)) + " seconds" + (Time.time >= endTime ? " - TIMED OUT" : ""));

            endTime = Time.time + 30f;
            while (HeroEditor.Instance.ArePartsLoading() && Time.time < endTime) {
				yield return new WaitForSeconds(0.1f);
			}
            Debug.Log("Waiting for parts to load took " + (30f - (endTime - Time.time)) + " seconds" + (Time.time >= endTime ? " - TIMED OUT" : ""));

            endTime = Time.time + 30f;
			while (HeroEditor.Instance.AreDesignDisplaysLoading() && Time.time < endTime) {
				yield return new WaitForSeconds(0.1f);
			}
            Debug.Log("Waiting for design displays to load took " + (30f - (endTime - Time.time)) + " seconds" + (Time.time >= endTime ? " - TIMED OUT" : ""));

            Debug.Log("Ready.");
			if (designType == EnuDesignType.Hero) {
				ReferenceManagerSplash.Instance.editorHero.transform.rotation = Quaternion.Euler (90, 180, 0);
			}
			// A two second pause and a stable frame rate come before hero designs are captured.
			yield return new WaitForSeconds (2);
			yield return StartCoroutine(PerfManager.Instance.WaitForStableFrameRate(10f));
			// Hero types move the hero onto the Shapes layer; all others put it on the Hero layer,
			// which the mask change above hides from the home camera.
			NGUITools.SetLayer (ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Shapes"));
		} else {
			NGUITools.SetLayer (ReferenceManagerSplash.Instance.editorHero.gameObject, LayerMask.NameToLayer("Hero"));
		}

		// Part types 100 to 114 scale the hero so the part's world scale reaches 60 per axis:
		// local 1 over part scale 0.5 gives 120. Rotating by its own inverse resets the hero to
		// identity before the -90 degree X tilt. The part is then moved to the origin and 40 units
		// back on Z.
		if ((int)designType >= 100 && (int)designType < 115)
		{
			Transform partType = HeroEditor.Instance.GetPartParentTransform ((DataModel.MeshType)designType, ReferenceManagerSplash.Instance.editorHero);
			Transform td = ReferenceManagerSplash.Instance.editorHero.transform;
			td.localScale = new Vector3 (Mathf.Abs (60 * td.localScale.x / partType.lossyScale.x), Mathf.Abs (60 * td.localScale.y / partType.lossyScale.y), Mathf.Abs (60 * td.lossyScale.z / partType.lossyScale.z));
			td.rotation *= Quaternion.Inverse (ReferenceManagerSplash.Instance.editorHero.transform.rotation);
			td.rotation *= Quaternion.Euler (-90, 0, 0);
			td.position -= partType.position;
			td.position += new Vector3 (0, 0, -40);
		} else if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook) {
			Transform heroTransform = ReferenceManagerSplash.Instance.editorHero.transform;
			heroTransform.localScale = new Vector3 (60, 60, 60);
			heroTransform.rotation = Quaternion.Euler (90, 180, 0);
			heroTransform.position = new Vector3 (0, 0, 26.5f);
		}

		// Avatar images reset the playback camera's orbit when the camera sits within one unit of
		// the origin.
		if (SocialManager.Instance.productCreatorType == EnuProductType.Image && designType == EnuDesignType.Avatar)
		{
			if (playbackCamera.transform.position.sqrMagnitude < 1)
			{
				playbackCamera.GetComponent<CameraOrbit>().ResetView();
			}
		}

		// Picks the output step by product type; each step writes and uploads its own result.
		if (SocialManager.Instance.productCreatorType == EnuProductType.Image || meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
		{
			yield return StartCoroutine(GetSnapshot (debugID));
		}
		else if (SocialManager.Instance.productCreatorType == EnuProductType.STLFile || SocialManager.Instance.productCreatorType == EnuProductType.Obj || meshTester || SocialManager.Instance.productCreatorType == EnuProductType.STLTest)
		{
			yield return StartCoroutine (CreateSTLData());
		} else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonMesh || SocialManager.Instance.productCreatorType == EnuProductType.BabylonMeshFromDesign ) {
			yield return StartCoroutine (CreateBabylonMeshData());
		} else if (SocialManager.Instance.productCreatorType == EnuProductType.BabylonScene) {
			yield return StartCoroutine (CreateBabylonSceneData());
		} else if (SocialManager.Instance.productCreatorType == EnuProductType.Glb)
        {
            yield return StartCoroutine(CreateGLBScene());
        }

        // Cleared here as well as inside the output steps, so the flag falls even if a step
        // returns without clearing it.
        Debug.Log("isProcessing false - FinishLoading done - " + (currentDesign != null ? currentDesign.globalUID : "null") + " id " + debugID);
        isProcessing = false;
    }

	/// <summary>
	/// Converts a PNG to PVRTC 4bpp RGB, flipped vertically, with PVRTexToolCLI from the
	/// GeneratorBuilds folder, waiting up to an hour. GetSnapshot then reads &lt;name&gt;.pvr from
	/// the same folder.
	/// </summary>
	private IEnumerator GeneratePVR(string path)
    {

		Process myProcess = new Process();
		myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
		myProcess.StartInfo.UseShellExecute = false;
		myProcess.StartInfo.FileName = "\""+System.Environment.GetEnvironmentVariable ("GeneratorBuilds")+Path.DirectorySeparatorChar+"PVRTexToolCLI.exe\"";
		myProcess.StartInfo.Arguments = "-i \"" + path + "\" -f PVRTC1_4_RGB -flip y";
		myProcess.StartInfo.WorkingDirectory = System.Environment.GetEnvironmentVariable ("GeneratorFolder");

		Debug.Log ("Start process: " + myProcess.StartInfo.FileName);
		myProcess.EnableRaisingEvents = true;

		myProcess.Start();

		// Yields one frame before the blocking wait.
		yield return null;

		if (!myProcess.WaitForExit(1/*hour*/ * 60/*minutes*/ * 60/*seconds*/ * 1000/*milliseconds*/))
		{
			myProcess.Close();
		}

		int exitCode = myProcess.ExitCode;
	}

    /// <summary>
    /// Captures the rendered design as PNGs and uploads them. Mesh renders save a 256 px picture
    /// and a 64 px icon under PATH_MESHES as mesh icons. Other designs export a 512 px picture and
    /// a thumbnail (64 px for Hero, otherwise 256 px) through SetDesignImage, plus part images when
    /// the design has a meshUid.
    /// </summary>
    private IEnumerator GetSnapshot(int debugID)
    {
        if (SocialManager.Instance.isImageMaker) {
            Debug.Log(Time.time + " - GetSnapshot " + debugID);
        }

        // Hides the hero's slot loading indicators so they don't show in the picture.
        foreach (Transform slotLoadingTransform in ReferenceManagerSplash.Instance.editorHero.GetComponent<Hero>().slotLoadingIndicatorParents) {
			if (slotLoadingTransform != null && slotLoadingTransform.gameObject != null) {
				slotLoadingTransform.gameObject.SetActive(false);
			}
		}
        ReferenceManagerStart.Instance.homePageCamera.gameObject.SetActive (false);
		if (currentDesign.designType == EnuDesignType.Hero || currentDesign.designType == EnuDesignType.HeroCostume || currentDesign.designType == EnuDesignType.HeroLook) {
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
		}

		// Part types other than HeroLook put the hero in T-pose and aim the camera at the part,
		// with empty frames between steps so the pose is applied first.
		if ((int)currentDesign.designType >= 100 && currentDesign.designType != EnuDesignType.HeroLook)
		{
			Debug.Log ("GetSnapshot for hero part design type " + currentDesign.designType);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
			yield return null;
			yield return HeroEditor.Instance.AssumeTPose ();
			yield return null;
			Debug.Log ("GetSnapshot for hero part - is design type still the same? " + currentDesign.designType);
			HeroEditor.Instance.PartCreateSetCamera ((DataModel.MeshType)currentDesign.designType);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive (true);
		}
		// Two empty frames let the activations above render before any capture.
		yield return null;
		yield return null;

		// Main picture size; mesh renders lower it to 256.
		int textureWidth = 512;
		int textureHeight = textureWidth;
		snapshotInProgress = true;
		float originalHeroCamFOV = 0;
		GameObject tmpRosette = null;
		GameObject tmpRosetteOutline = null;
		float heroScale = 20;

		ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = true; // causes shapes to be correctly placed and sized
        ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.Skybox;
		ReferenceManagerEditor.Instance.platformObject.SetActive(true);
		ReferenceManagerStart.Instance.homePageCamera.enabled = true;

		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<UIViewport> ().bottomRight = ReferenceManagerSplash.Instance.fullScreenBottomRight;

		// Voxel game challenges hide the platform and show the first game's items.
		if (currentDesign.designType == EnuDesignType.Voxel && currentDesign.challengeType == (int)EnuChallengeType.Game) {
			ReferenceManagerEditor.Instance.platformObject.SetActive(false);
            GameMaker.Instance.activeGame = GameMaker.Instance.games[0];
			GameMaker.Instance.activeGame.UpdateItems();
		}

		// Mesh renders get a transparent background and a full-screen playback camera, with the
		// platform and home cameras off. The orbit is reset and then turned 30 units.
		if (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
			DataModelMesh mesh = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			textureWidth = 256;
			textureHeight = 256;

			playbackCamera.rect = new Rect(0, 0, 1, 1);
			playbackCamera.GetComponent<UIViewport>().enabled = false;
			ReferenceManagerEditor.Instance.platformObject.SetActive(false);
			ReferenceManagerStart.Instance.homePageCamera.enabled = false;
			ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
			ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.SolidColor;
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color (0, 0, 0, 0);
			//
			// Same for both, a fake camera just to update FOV and zoom
			//
			playbackCamera.GetComponent<CameraOrbit>().ResetView();
			playbackCamera.GetComponent<CameraOrbit>().DoOrbit(new Vector2(30, 0));
			if (meshTypeForTest == 1 || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)
			{
				// Fits the FOV to the mesh. The 8 corners of its local bounds, scaled about the
				// center by initialScale (1 for imports), are mapped to world space. Their largest
				// extent times 0.7 × Screen.height / textureHeight is the height to span. Extent
				// 10 at height 768 and texture 256 gives 21; at distance 50 the FOV is
				// 2·atan(0.21) ≈ 23.7°.
				ViewShape viewShape = ShapeManager.Instance.shapeCanvas.shapes[0].GetComponent<ViewShape>();
				Bounds bounds = viewShape.meshForDisplay.bounds;
				float initialScale = SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh ? 1f : mesh.initialScale;
				Vector3 p2 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(bounds.extents.x, bounds.extents.y, bounds.extents.z));
				Vector3 p3 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(-bounds.extents.x, bounds.extents.y, bounds.extents.z));
				Vector3 p4 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(bounds.extents.x, -bounds.extents.y, bounds.extents.z));
				Vector3 p5 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(-bounds.extents.x, -bounds.extents.y, bounds.extents.z));
				Vector3 p6 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(bounds.extents.x, bounds.extents.y, -bounds.extents.z));
				Vector3 p7 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(-bounds.extents.x, bounds.extents.y, -bounds.extents.z));
				Vector3 p8 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(bounds.extents.x,  -bounds.extents.y, -bounds.extents.z));
				Vector3 p9 = viewShape.transform.localToWorldMatrix.MultiplyPoint (bounds.center + initialScale * new Vector3(-bounds.extents.x, -bounds.extents.y, -bounds.extents.z));

				Vector3 max = Vector3.Max (Vector3.Max (Vector3.Max (p8, p9), Vector3.Max (p6, p7)), Vector3.Max (Vector3.Max (p4, p5), Vector3.Max (p2, p3)));
				Vector3 min = Vector3.Min (Vector3.Min (Vector3.Min (p8, p9), Vector3.Min (p6, p7)), Vector3.Min (Vector3.Min (p4, p5), Vector3.Min (p2, p3)));
				Vector3 diff = new Vector3 (max.x - min.x, max.y - min.y, max.z - min.z);

				float worldHeight = Mathf.Max (Mathf.Max (diff.x, diff.y), diff.z);
				worldHeight *= 0.7f * Screen.height / (float)textureHeight;
				Vector3 p = playbackCamera.transform.position;
				float cameraDistance = p.magnitude;
				currentDesign.cameraFOV = 2f * Mathf.Atan (worldHeight * 0.5f / cameraDistance) * Mathf.Rad2Deg;
				Debug.Log ("Setting cameraFOV to " + currentDesign.cameraFOV);
			} else if (meshTypeForTest == 3) {
				// Arena mode sizes the FOV from the voxel model the same way, then builds two
				// copies of every chunk: a shadow copy on Shapes and an outline copy on Water,
				// both scaled by 1.05. The originals move to ManipulationControls.
				ReferenceManagerEditor.Instance.directionalLighting.transform.GetChild(0).GetComponent<Light>().intensity = 1.5f;
				Vector3 size = World.Instance.SetDimensionsFromData ();
				int xSize = World.Instance.modifyTerrain.voxelObject.XSize;
				int ySize = World.Instance.modifyTerrain.voxelObject.YSize;
				int zSize = World.Instance.modifyTerrain.voxelObject.ZSize;
				int xData = (int)(size.x / World.Instance.modifyTerrain.voxelObject.VoxelSize);
				int yData = (int)(size.y / World.Instance.modifyTerrain.voxelObject.VoxelSize);
				int zData = (int)(size.z / World.Instance.modifyTerrain.voxelObject.VoxelSize);
				Debug.Log ("Model size is "+xData+","+yData+","+zData);
				float worldHeight = Mathf.Max (Mathf.Max (size.x, size.y), size.z);
				worldHeight *= 0.7f * Screen.height / (float)textureHeight;
				Vector3 p = playbackCamera.transform.position;
				float cameraDistance = p.magnitude;
				currentDesign.cameraFOV = 2f * Mathf.Atan (worldHeight * 0.5f / cameraDistance) * Mathf.Rad2Deg;
				Debug.Log ("Setting cameraFOV to " + currentDesign.cameraFOV);
				PicaVoxel.Frame frame = World.Instance.modifyTerrain.voxelObject.GetCurrentFrame ();
				tmpRosette = NGUITools.AddChild (frame.transform.parent.gameObject);
				tmpRosetteOutline = NGUITools.AddChild (frame.transform.parent.gameObject);
				// A border of 1.05 gives a margin of 0.025. The offsets keep each enlarged copy
				// aligned with the voxel grid, and the shadow copy is pushed further by 5% of the
				// X size and 10% of the Z size.
				float border = 1.05f;
				float borderMargin = (border - 1f) * 0.5f;
				tmpRosette.transform.localScale = Vector3.one * border;
				tmpRosette.transform.localPosition = frame.transform.localPosition - new Vector3(borderMargin * xSize + borderMargin, borderMargin * ySize + borderMargin, 2f*borderMargin*(zSize-zData/2)) + new Vector3(0.05f*xData, 0, 0.1f*zData);
				tmpRosetteOutline.transform.localScale = Vector3.one * border;
				tmpRosetteOutline.transform.localPosition = frame.transform.localPosition - new Vector3(borderMargin * xSize + borderMargin, borderMargin * ySize + borderMargin, 2f*borderMargin*(zSize-zData/2));
				// This controls the other visibility
				if (frame.transform.childCount > 0) {
					// The first child of the frame holds the chunk objects whose meshes are
					// copied.
					Transform chunks = frame.transform.GetChild (0);
					for (int i = 0; i < chunks.childCount; i++) {
						Transform chunk = chunks.GetChild (i);
						GameObject rosetteChunk = NGUITools.AddChild (tmpRosette);
						GameObject rosetteOutlineChunk = NGUITools.AddChild (tmpRosetteOutline);
						rosetteChunk.AddComponent<MeshFilter> ();
						rosetteOutlineChunk.AddComponent<MeshFilter> ();
						rosetteChunk.transform.localPosition = chunk.localPosition;
						rosetteOutlineChunk.transform.localPosition = chunk.localPosition;
						rosetteChunk.GetComponent<MeshFilter> ().mesh = chunk.GetComponent<MeshFilter> ().mesh;
						rosetteOutlineChunk.GetComponent<MeshFilter> ().mesh = chunk.GetComponent<MeshFilter> ().mesh;
						rosetteChunk.AddComponent<MeshRenderer> ();
						rosetteOutlineChunk.AddComponent<MeshRenderer> ();
						rosetteChunk.GetComponent<MeshRenderer> ().material = ShapeCapture.Instance.materialMeshShadow;
						rosetteOutlineChunk.GetComponent<MeshRenderer> ().material = ShapeCapture.Instance.materialMeshOutline;
						chunk.gameObject.layer = LayerMask.NameToLayer ("ManipulationControls");
						rosetteChunk.layer = LayerMask.NameToLayer ("Shapes");
						rosetteOutlineChunk.layer = LayerMask.NameToLayer ("Water");
					}
				}
			} else
			{
				// Other mesh test types only narrow the design's FOV to 30 percent.
				currentDesign.cameraFOV *= 0.3f;
			}
		}
		else if (currentDesign.designType == EnuDesignType.Hero || currentDesign.designType == EnuDesignType.HeroLook)
		{
			// Hero pictures use a fixed FOV. Hero puts the camera 120 units along the head's
			// forward (times the tweak) looking at the head; HeroLook uses 180 units looking at
			// the back.
			currentDesign.cameraFOV = DesignInfo.heroPictureCameraFOV;

            if (ReferenceManagerSplash.Instance.editorHero != null)
            {
                //If it's a costume design, we want to look towards the back of the head
                if (currentDesign.designType == EnuDesignType.Hero)
                {
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = ReferenceManagerSplash.Instance.editorHero.headTransform.position + DesignInfo.heroPictureAngleTweak * ReferenceManagerSplash.Instance.editorHero.headTransform.forward * 120;
                    Vector3 temp = ReferenceManagerSplash.Instance.editorHero.headTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(temp), Vector3.back);// "back" of look rotation is up
                }
                else
                {
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = ReferenceManagerSplash.Instance.editorHero.headTransform.position + DesignInfo.heroPictureAngleTweak * ReferenceManagerSplash.Instance.editorHero.headTransform.forward * 180;
                    Vector3 temp = ReferenceManagerSplash.Instance.editorHero.backTransform.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
                    ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(temp), Vector3.back);// "back" of look rotation is up
                }
            }
			// The home scene camera and platform are turned off so only the hero is drawn.
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = DesignInfo.heroPictureCameraFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.enabled = false;
			ReferenceManagerSplash.Instance.editorShapesCamera.clearFlags = CameraClearFlags.SolidColor;
			if (currentDesign.designType == EnuDesignType.Hero) {
				ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color (0, 0, 0, 0); // transparent background (alpha channel)
			} else { // use RGB = 244, 203, 116; i.e. gold
				ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color (244f / 255.0f, 203f / 255.0f, 116f / 255.0f, 1); // r, g, b, a
			}
			ReferenceManagerEditor.Instance.platformObject.SetActive(false);
			ReferenceManagerStart.Instance.homePageCamera.enabled = false;
		}

		// Part designs put the base model on Shapes, give it the white snapshot material unless
		// the type is HeroCostume, frame the part, wait two seconds and hide the platform.
		if ((int)currentDesign.designType >= 100 && currentDesign.designType != EnuDesignType.HeroLook)
		{
			//This hero is for hero part design
			ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject.layer = LayerMask.NameToLayer("Shapes");
			if (currentDesign.designType != EnuDesignType.HeroCostume && currentDesign.designType != EnuDesignType.HeroLook)
			{
				ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject.GetComponent<SkinnedMeshRenderer>().material = HeroEditor.Instance.WhiteMaterialForSnapshot;
			}
			HeroEditor.Instance.SetCameraForPart ((DataModel.MeshType)currentDesign.designType);
			yield return new WaitForSeconds (2);
			(ReferenceManagerSplash.Instance.editorShapesCamera).GetComponent<CameraOrbit>().SetPlatformVisibility (false);
		} else if (ReferenceManagerSplash.Instance.editorHero == null) {
			Debug.LogError ("Hero is null when loading design "+currentDesign.globalUID+" of type "+currentDesign.designType);
		} else if (ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject == null) {
			Debug.LogError ("Hero base is null when loading design " + currentDesign.globalUID + " of type " + currentDesign.designType);
		} else if(currentDesign.designType == EnuDesignType.Hero || currentDesign.designType == EnuDesignType.HeroLook) {
			ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject.layer = LayerMask.NameToLayer("Shapes");
		} else {
			ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject.layer = LayerMask.NameToLayer("Hero");
		}

		// Saved so the home camera's FOV can be restored after capture.
		originalHeroCamFOV = ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView;
		// 114.59156 is 2 × 180/π, so this is 2·atan(Screen.height·tan(fov/2) /
		// (0.75·textureHeight)) in degrees. It widens the view so that what fov shows across the
		// whole screen height fills 75% of the captured square. Height 768, texture 512 and 60°
		// give about 98.2°.
		float desiredFOV = 114.59156f * Mathf.Atan (Screen.height * Mathf.Tan (Mathf.Deg2Rad * currentDesign.cameraFOV * 0.5f) / (0.75f * textureHeight));
		float homeFOV = 114.59156f * Mathf.Atan (Screen.height * Mathf.Tan (Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * textureHeight));
		playbackCamera.fieldOfView = desiredFOV;
		ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;

		// Test type 1 refreshes the mesh bounds and sets blur spread 0.2 on the Blur added in
		// Start.
		if (meshTypeForTest == 1)
		{
			ShapeManager.Instance.shapeCanvas.shapes[0].GetComponent<ViewShape>().meshForDisplay.RecalculateBounds();
			ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<Blur>().blurSpread = 0.2f;
		}

		// Set by the S key; it skips the mesh-icon branch, so the general image branch below
		// handles the capture instead.
		bool doEarlyExit = false;
		if (meshRendering && waitForGKey)
		{
			if (meshTypeForTest == 3)
			{
				World.Instance.modifyTerrain.ClearSelection();
			}

			// heroScale starts from the mesh's stored initialScale, and the arrow keys adjust it
			// from there.
			DataModelMesh dataMeshIn = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			heroScale = dataMeshIn.initialScale;
			// Get smaller sized image for testing
			MeshRenderer realMesh = ReferenceManagerSplash.Instance.editorShapesCamera.transform.GetChild(0).GetComponent<MeshRenderer>();
			if (realMesh) {
				realMesh.gameObject.SetActive(true);
				yield return StartCoroutine(SocialManager.Instance.LoadMeshTextureWWW(dataMeshIn.largePictureUrl, currentDesign.globalUID));
				realMesh.material.mainTexture = dataMeshIn.largeTexture;
			}
			// Interactive review loop, checked once per frame: G accepts, R accepts and decrements
			// testCount, S accepts with doEarlyExit.
			while(true) {
				if (Input.GetKeyDown(KeyCode.G) || Input.GetKeyDown(KeyCode.R) || Input.GetKeyDown(KeyCode.S))
				{
					if (Input.GetKeyDown(KeyCode.S)) {
						doEarlyExit = true;
					} else if (Input.GetKeyDown(KeyCode.R)) {
						--testCount;
                    }
					dataMeshIn = null;
					realMesh = null;
					break;
				}

				// Scale steps are ±2 above 2, otherwise ×1.2 or ×0.8: 10 with Up gives factor 1.2
				// and scale 12; 1.5 with Down gives 1.2.
				if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow))
				{
					float factor = 1;
					if (heroScale > 2)
					{
						float delta = Input.GetKeyDown(KeyCode.UpArrow) ? 2 : -2;
						factor = (heroScale + delta) / heroScale;
						heroScale += delta;
					} else
					{
						factor = Input.GetKeyDown(KeyCode.UpArrow) ? 1.2f : 0.8f;
						heroScale *= factor;
					}
					Debug.Log ("Scaling by " + factor + " current scale " + heroScale);

					// child object test
					foreach(GameObject go in ShapeManager.Instance.shapeCanvas.shapes) {
						// Positions scale about the world origin along with the local scale, so
						// the shapes keep their relative layout.
						go.transform.position = go.transform.position * factor;
						go.transform.localScale *= factor;
					}
				}

				yield return null;
			}
		}

		if (currentDesign.designType == EnuDesignType.Hero)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.backgroundColor = new Color (0, 0, 0, 0); // transparent background (alpha channel)
		}
		yield return null;

		// The capture is centered: on 1024x768 with 512, x is 256 and y is 128.
		int x = (int)(0.5f * (Screen.width - textureWidth));
		int y = (int)(0.5f * (Screen.height - textureHeight));
		yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(x, y, textureWidth, textureHeight, currentDesign.designType == EnuDesignType.Hero || meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh));
		Texture2D snapShotTexture = GetSnapShot.Instance.snapShotTexture;
		byte[] mainPictureBytes = snapShotTexture.EncodeToPNG();
		// A main PNG of exactly 3512 bytes restarts the process instead of uploading; the same
		// length is also in the quit check below.
		if (mainPictureBytes.Length == 3512)
		{
			yield return StartCoroutine(RestartGenerator());
			yield break;
		}

		byte[] snapShotBytes = null;
		if (!doEarlyExit && (meshRendering || SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh)) {
			// Turn down blur for thumbnail (blur is still used by preview as marketing team doesn't want a harsh blocky look)
			if (meshTypeForTest < 100)
			{
				// Less blur and one iteration for the small icon; the existing comment above
				// covers why the preview keeps blur.
				ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<Blur>().blurSpread = 0.15f;
				ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.GetComponent<Blur>().iterations = 1;
			}

			// The playback camera draws into the central quarter of the screen (0.375 to 0.625),
			// and the 64 px icon is captured from the center.
			playbackCamera.rect = new Rect(0.375f, 0.375f, 0.25f, 0.25f);

			yield return null;

			textureWidth = 64;
			textureHeight = textureWidth;
			x = (int)(0.5f * (Screen.width - textureWidth));
			y = (int)(0.5f * (Screen.height - textureHeight));
			yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(x, y, textureWidth, textureHeight, true));
			snapShotTexture = GetSnapShot.Instance.snapShotTexture;
			snapShotBytes = snapShotTexture.EncodeToPNG();
			File.WriteAllBytes(MakerAssets.PATH_MESHES + currentDesign.globalUID + ".png", snapShotBytes);
			File.WriteAllBytes(MakerAssets.PATH_MESHES + currentDesign.globalUID + "_lrg.png", mainPictureBytes);

			// Icons upload only after waitingOnAddMesh falls.
			while (waitingOnAddMesh) {
				yield return null;
			}
			Debug.Log ("Uploading mesh icons for " + currentDesign.globalUID);
			DataModelMesh meshData = MeshManager.Instance.GetMeshData(currentDesign.globalUID);
			// An unchanged scale uploads only the icons; a changed one stores the new initialScale
			// and also sends the serialized mesh data.
			if (heroScale == meshData.initialScale) {
				yield return StartCoroutine (SocialManager.Instance.EditMeshIcons (currentDesign.globalUID, snapShotBytes, mainPictureBytes, null, null, HandleSocialEvents.Instance.gameObject));
			} else {
				meshData.initialScale = heroScale;
				yield return StartCoroutine (SocialManager.Instance.EditMeshIcons (currentDesign.globalUID, snapShotBytes, mainPictureBytes, null, meshData.DoSerializeBase (), HandleSocialEvents.Instance.gameObject));
			}
			// Imported meshes report SetMeshProcessed with the message id and pop receipt.
			if (SocialManager.Instance.productCreatorType == EnuProductType.ImportedMesh) {
				SocialManager.Instance.SetMeshProcessed(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, true, gameObject);
			}
			snapShotBytes = null;
		}
		else
		{
			// The thumbnail FOV is recomputed because the formula depends on textureHeight.
			textureWidth = currentDesign.designType == EnuDesignType.Hero ? 64 : 256;
			textureHeight = textureWidth;
			x = (int)(0.5f * (Screen.width - textureWidth));
			y = (int)(0.5f * (Screen.height - textureHeight));
			desiredFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * currentDesign.cameraFOV * 0.5f) / (0.75f * textureHeight));
			homeFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * textureHeight));
			ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = desiredFOV;
			ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;
			yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(x, y, textureWidth, textureHeight, currentDesign.designType == EnuDesignType.Hero));
			snapShotBytes = GetSnapShot.Instance.snapShotTexture.EncodeToPNG();

			if (currentDesign == null) {
				Debug.Log("Quitting because current design is now null... ");
				Application.Quit();
			} else if (mainPictureBytes == null) {
				Debug.Log("Quitting because bytes are now null... ");
				Application.Quit();
			} else {
				// Both PNGs go to PATH_EXPORT as <uid>.png and <uid>thumb.png, and GeneratePVR
				// reads them from there.
				File.WriteAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".png", mainPictureBytes);
				File.WriteAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.png", snapShotBytes);

				byte[] pvrBytes = null;
				byte[] pvrThumbBytes = null;
				if (generatePVR) {
					yield return StartCoroutine(GeneratePVR(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".png"));
					yield return StartCoroutine(GeneratePVR(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.png"));
					pvrBytes = File.ReadAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + ".pvr");
					pvrThumbBytes = File.ReadAllBytes(MakerAssets.PATH_EXPORT + currentDesign.globalUID + "thumb.pvr");
				}

				// These three main-picture lengths, which the log calls grey images, quit without
				// uploading.
				if (mainPictureBytes.Length == 1185 || mainPictureBytes.Length == 1672 || mainPictureBytes.Length == 3512) {
					Debug.Log("Quitting due to grey image generation");
					Application.Quit();
				} else if (sendResult) {
					SocialManager.Instance.SetDesignImage(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentRequest, currentDesign.modificationDate, mainPictureBytes, snapShotBytes, pvrBytes, pvrThumbBytes, gameObject);
				}

				// Designs with a meshUid also get a 256 px picture and a 64 px icon taken with the
				// part FOV. The camera aims at the spine for costumes and at the head otherwise,
				// and the images are uploaded under that meshUid.
				if (!string.IsNullOrEmpty(currentDesign.meshUid)) {
					Transform partTarget = currentDesign.designType == EnuDesignType.HeroCostume ? ReferenceManagerSplash.Instance.editorHero.spineTransform : ReferenceManagerSplash.Instance.editorHero.headTransform;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = partTarget.position + DesignInfo.heroPictureAngleTweak * partTarget.forward * 120;
					Vector3 lookDirection = partTarget.position - ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(lookDirection), Vector3.back);

					textureWidth = 256;
					textureHeight = textureWidth;
					float partFOV = DesignInfo.heroPartCameraFOV;
					desiredFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * partFOV * 0.5f) / (0.75f * textureHeight));
					homeFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * textureHeight));
					ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = desiredFOV;
					ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;
					x = (int)(0.5f * (Screen.width - textureWidth));
					y = (int)(0.5f * (Screen.height - textureHeight));
					yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(x, y, textureWidth, textureHeight, true));
					Texture2D partTexture = GetSnapShot.Instance.snapShotTexture;

					textureWidth = 64;
					textureHeight = textureWidth;
					x = (int)(0.5f * (Screen.width - textureWidth));
					y = (int)(0.5f * (Screen.height - textureHeight));
					desiredFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * partFOV * 0.5f) / (0.75f * textureHeight));
					homeFOV = 114.59156f * Mathf.Atan(Screen.height * Mathf.Tan(Mathf.Deg2Rad * ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView * 0.5f) / (0.75f * textureHeight));
					ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = desiredFOV;
					ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = homeFOV;
					yield return StartCoroutine(GetSnapShot.Instance.TakeScreenshotSection(x, y, textureWidth, textureHeight, true));
					Texture2D partIconTexture = GetSnapShot.Instance.snapShotTexture;
					yield return StartCoroutine(SocialManager.Instance.EditMeshIcons(currentDesign.meshUid, partIconTexture.EncodeToPNG(), partTexture.EncodeToPNG(), null, null, HandleSocialEvents.Instance.gameObject));
					Destroy(partTexture);
					Destroy(partIconTexture);
				}
			}
			snapShotBytes = null;
		}
        // Restores the home camera FOV saved before the FOV changes.
        ReferenceManagerSplash.Instance.home3DSceneCamera.fieldOfView = originalHeroCamFOV;

		// Get rid of parent part bounding box
		ReferenceManagerSplash.Instance.editorHero.baseModelTransform.gameObject.layer = LayerMask.NameToLayer("Hero");

		// Clear resets the design and hero before the next job.
		Clear ();

		Destroy(snapShotTexture);

		// The rosette copies are destroyed immediately rather than at frame end, so none remain
		// for the next capture.
		if (tmpRosetteOutline) {
			DestroyImmediate (tmpRosetteOutline);
		}
		if (tmpRosette) {
			DestroyImmediate (tmpRosette);
		}

		snapshotInProgress = false;
        Debug.Log("isProcessing false - GetSnapshot");
        isProcessing = false;
    }

	/// <summary>
	/// CSG progress callback: records any reported error in _errorInCSG and always returns true.
	/// </summary>
	private bool CsgProgressHandler(float progress, bool error) {
		if (error) {
			_errorInCSG = true;
		}
		return true;
	}

	/// <summary>
	/// Exports the loaded design to STL or OBJ and uploads it. Meshes are gathered per design type,
	/// written as part files and usually merged by a Blender script into one file; gears produce
	/// one file per part, zipped together. Any failure ends in SkipCurrentDesign, which doesn't
	/// delete the message for this function name.
	/// </summary>
	private IEnumerator CreateSTLData() {
		yield return null;

        if (currentDesign.designType == EnuDesignType.Avatar)
		{
			// Avatars wait for the UMA controller to finish loading, and voxels for the voxel
			// object to become active.
			while (Controller.Instance.loading)
			{
                yield return null;
			}
		}
		else if (currentDesign.designType == EnuDesignType.Voxel)
		{
			while (!ReferenceManagerEditor.Instance.voxelObject.activeSelf) 
			{
               yield return null;
			}
		}

		bool success = true;
		string message = "";
		if (currentDesign.designType == EnuDesignType.Gears)
		{
			// Gears lay out their parts for export and wait for CSG processing. The zip folder is
			// created, or its files are emptied.
			GearsManager.Instance.LayoutDesignPartsForExport ();
			while (GearsManager.Instance.positioningParts)
			{
				yield return null;
			}
			while (ShapeManager.Instance.ProcessingCSGs())
			{
				yield return null;
			}
			DirectoryInfo zipDir = new DirectoryInfo (MakerAssets.PATH_EXPORT + currentProduct.request + Path.DirectorySeparatorChar + "zip");
			if (zipDir.Exists == false) {
				zipDir.Create();
			} else {
				FileInfo[] files = zipDir.GetFiles ();
				for (int i = 0; i < files.Length; i++) {
					files [i].Delete ();
				}
			}
		}
		if (currentDesign.designType == EnuDesignType.Hero || currentDesign.designType == EnuDesignType.HeroLook)
		{
			// Hero designs wait 10 seconds, then poll once a second for design displays. On the
			// 62nd check the export is marked failed; export still proceeds, but the product is
			// skipped at the end.
			yield return new WaitForSeconds(10);
			Debug.Log ("Currently waiting on " + DesignDisplay.loadingIds.Count + " design loads");
			int timeout = 0;
			while (DesignDisplay.loadingIds.Count > 0)
			{
				Debug.Log ("Currently waiting on " + DesignDisplay.loadingIds.Count + " design loads");
				yield return new WaitForSeconds(1);
				if (timeout++ > 60) {
					message = "We've been sitting here for a minute and the designs aren't loaded yet. Probably ain't gonna happen.";
					success = false;
					break;
				}
			}
			Debug.Log ("Ready.");
		}

		string pathToReturn = "";
		// STLTest produces files only when testGenerateSTL is set.
		if (SocialManager.Instance.productCreatorType != EnuProductType.STLTest || testGenerateSTL)
		{

			string designId = currentDesign.globalUID;
			EnuDesignType designType = currentDesign.designType;

            string PATH_EXPORT_REQUEST = MakerAssets.PATH_EXPORT + designId;

			// The export folder is reused; its files are deleted first, but subfolders are left in
			// place.
			DirectoryInfo exportPath = new DirectoryInfo(PATH_EXPORT_REQUEST);
			if (exportPath.Exists == false)
			{
				exportPath.Create();
			} else {
				FileInfo[] files = exportPath.GetFiles ();
				for (int i = 0; i < files.Length; i++) {
					files [i].Delete ();
				}
			}

			// Gears export pins, then base parts, gears and joining rods in order. With 2 bases, 3
			// gears and 1 rod, loopCount is 7: k=0 is pins1, k=1–2 are base1–2, k=3–5 are gears1–3
			// and k=6 is joiningRods1.
			int loopCount = 1;
			if (designType == EnuDesignType.Gears) {
				loopCount = 1 + GearsManager.Instance.gears_export.Count + GearsManager.Instance.baseRodParts_export.Count + GearsManager.Instance.joiningRods_export.Count;
			}
			for (int k = 0; k < loopCount; k++) {

				string gearPartName = "";
				int gearId = 0;
				if (designType == EnuDesignType.Gears) {
					int a = GearsManager.Instance.gears_export.Count;
					int b = GearsManager.Instance.baseRodParts_export.Count;
					if (k == 0) {
						gearPartName = "pins";
					} else if (k < b + 1) {
						gearId = k - 1;
						gearPartName = "base";
					} else if (k < a + b + 1) {
						gearId = k - b - 1;
						gearPartName = "gears";
					} else {
						gearId = k - b - a - 1;
						gearPartName = "joiningRods";
					}
				}
				string path = PATH_EXPORT_REQUEST;
				if (gearPartName != "") {
					path = PATH_EXPORT_REQUEST + Path.DirectorySeparatorChar + gearPartName + (gearId + 1);
					DirectoryInfo exportPath2 = new DirectoryInfo(path);
					if (exportPath2.Exists == false)
					{
						exportPath2.Create();
					} else {
						FileInfo[] files = exportPath2.GetFiles ();
						for (int i = 0; i < files.Length; i++) {
							files [i].Delete ();
						}
					}
				}
				List<MeshFilter> mfl = new List<MeshFilter>();
				List<MeshFilter> mflsub = new List<MeshFilter>();
				bool generateSTLinEditor = false;
				GameObject tmpBounds = null;
				// Single designs get a timestamped name. Gear parts get "../zip/<part><n>.stl", so
				// each result lands in the shared zip folder beside the part folders.
				string fileName = designType != EnuDesignType.Gears ? DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".stl" : 
					".." + Path.DirectorySeparatorChar + "zip" + Path.DirectorySeparatorChar + gearPartName + (gearId + 1) + ".stl";
				string resultPath = path + Path.DirectorySeparatorChar + fileName;
				if (SocialManager.Instance.productCreatorType == EnuProductType.Obj) {
					fileName = fileName.Replace (".stl", ".obj");
				}
				if (designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook)
				{
					// The skinned hero mesh is baked into a temporary object that takes the
					// renderer's world pose by briefly becoming its child; part meshes are later
					// parented to it.
					SkinnedMeshRenderer anim = ReferenceManagerSplash.Instance.editorHero.GetComponentInChildren<Animator>().gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
					Mesh mesh = new Mesh();
					anim.BakeMesh(mesh);

					tmpBounds = new GameObject();
					tmpBounds.transform.parent = anim.transform;
					tmpBounds.transform.localPosition = Vector3.zero;
					tmpBounds.transform.localRotation = Quaternion.identity;
					tmpBounds.AddComponent<MeshFilter>();
					tmpBounds.GetComponent<MeshFilter>().mesh = mesh;
					tmpBounds.transform.parent = null;
					mfl.Add(tmpBounds.GetComponent<MeshFilter>());

					MeshRenderer boundsRenderer = tmpBounds.AddComponent<MeshRenderer>();
					boundsRenderer.material = anim.material;

					// partIndex counts non-null displayed parts from 1 and goes into file names,
					// so shape ids from different parts don't collide.
					int partIndex = 0;
					GameObject[] displayedPartsArray = HeroEditor.Instance.displayedParts;
					for (int i = 0; i < displayedPartsArray.Length; i++)
					{
						GameObject partGameObject = displayedPartsArray[i];
						if (partGameObject == null)
							continue;
						partIndex++;
						DesignDisplay designDisplay = partGameObject.GetComponent<DesignDisplay>();
						if (designDisplay != null)
						{
							foreach (GameObject childShape in designDisplay.canv.shapes)
							{
								ViewShape tmpViewShape = childShape.GetComponent<ViewShape>();
								Debug.Log("Adding shape " + childShape.name);
								// File names encode CSG role: add-, subtract- or intersect-;
								// merged- or ok-; then create-<part>.<shape>-with-<creators>.nul
								// holding a matrix, or load-<part>.<shape>-.stl holding the mesh.
								string path2 = path + Path.DirectorySeparatorChar;
								if (tmpViewShape.dataModelShape.GetCSGType() == DataModel.ModifierType.Additive) {
									path2 += "add-";
								} else if (tmpViewShape.dataModelShape.GetCSGType() == DataModel.ModifierType.Negative) {
									path2 += "subtract-";
								} else {
									path2 += "intersect-";
								}
								path2 += (tmpViewShape.dataModelShape.modelBase.wasMergedByBoolean ? "merged" : "ok") + "-";
								if (tmpViewShape.dataModelShape.modelBase.createdByShapes != null && tmpViewShape.dataModelShape.modelBase.createdByShapes.Count > 0) {
									// create-X-with-Y means we should export a NUL file with the text of the matrix Y
									//        (the subtracting volume) undergoing transform X.
									// Note that for nested volumes we need to adjust X to be what it would have been initially
									string withList = "";
									// Follows a chain of single creators down until a creator has
									// several, none, or can't be found. Shape 7 made by [5], with
									// 5 made by [2,3], gives "create-1.7-with-1.2-1.3-.nul" for
									// part 1.
									List<int> creators = tmpViewShape.dataModelShape.modelBase.createdByShapes;
									while (creators.Count == 1) {
										GameObject cgObject = ShapeManager.Instance.GetShapeById(creators[0]);
										if (cgObject != null && cgObject.GetComponent<ViewShape> () != null
												&& cgObject.GetComponent<ViewShape> ().dataModelShape.modelBase.createdByShapes != null) {
											creators = cgObject.GetComponent<ViewShape> ().dataModelShape.modelBase.createdByShapes;
										} else {
											break;
										}
									}
									foreach (int creatorId in creators) {
										withList += (partIndex) + "." + creatorId + "-";
									}
									path2 += "create-" + partIndex + "." + tmpViewShape.dataModelShape.modelBase.shapeID + "-with-" + withList + ".nul";
									// The Z mirror on both sides expresses the combined transform
									// in a Z-flipped frame; F6 prints six decimals per entry.
									Matrix4x4 trans = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
									string txt = "";
									if (tmpViewShape.dataModelShape.modelBase.wasMergedByBoolean) {
										// Since this was merged by a boolean, we want to renormalize its bounds.
										// Otherwise, we end up with an inaccurate "CreateThruHoleGear"
										txt = (trans * designDisplay.transform.worldToLocalMatrix* childShape.transform.localToWorldMatrix * tmpViewShape.lastFinalMatrix * tmpViewShape.dataModelShape.booleanTransformMatrix * trans).ToString("F6");
									} else {
										// Positions are taken relative to the hero so exported
										// coordinates don't depend on where the hero stands.
										childShape.transform.position -= ReferenceManagerSplash.Instance.editorHero.transform.position;
										txt = (trans * childShape.transform.localToWorldMatrix * tmpViewShape.lastFinalMatrix * tmpViewShape.dataModelShape.booleanTransformMatrix * trans).ToString("F6");
									}
									Debug.Log("Writing to " + path2);
									System.IO.File.WriteAllText(path2, txt);
								} else {
									if (tmpViewShape.dataModelShape.modelBase.wasMergedByBoolean) {
										// renormalize bounds -- necessary for accuracy of CreateThruHole gears
										Quaternion rot = childShape.transform.localRotation;
										Vector3 pos = childShape.transform.localPosition;
										Vector3 scale = childShape.transform.localScale;
										childShape.transform.parent = null;
										childShape.transform.localPosition = pos;
										childShape.transform.localRotation = rot;
										childShape.transform.localScale = scale;
									} else {
										childShape.transform.position -= ReferenceManagerSplash.Instance.editorHero.transform.position;
									}
									path2 += "load-" + partIndex + "." + tmpViewShape.dataModelShape.modelBase.shapeID + "-.stl";
									Debug.Log("Writing to " + path2);
									STL.ExportBinary(new[] { childShape.GetComponent<MeshFilter>() }, path2);
								}
							}
						}
					}

					// Hero parts without mesh data, or whose mesh belongs to a design, are
					// skipped; the remaining parts and their direct children contribute enabled
					// meshes.
					HeroPart[] parts = ReferenceManagerSplash.Instance.editorHero.GetComponentsInChildren<HeroPart>();
					for(int i=0; i<parts.Length; i++) {
						HeroPart part = parts[i];
						DataModelMesh partMesh = MeshManager.Instance.GetMeshData(part.meshUid);
						if (partMesh == null || !string.IsNullOrEmpty(partMesh.designUid)) {
							Debug.Log("Skipping " + part.name);
							continue;
						}
						List<GameObject> meshes = new List<GameObject>();
						meshes.Add(part.gameObject);
						// look for boltons
						foreach (Transform bt in part.transform) {
							meshes.Add(bt.gameObject);
						}
						// Each enabled mesh is copied under tmpBounds, so the final shift of
						// tmpBounds moves them all together.
						foreach (GameObject pgo in meshes) {
							MeshFilter mf = pgo.GetComponent<MeshFilter>();
							MeshRenderer mr = pgo.GetComponent<MeshRenderer>();
							if (mf && mr && mr.enabled) {
								GameObject tmpMesh = new GameObject();
								tmpMesh.transform.parent = mf.transform;
								tmpMesh.transform.localPosition = Vector3.zero;
								tmpMesh.transform.localRotation = Quaternion.identity;
								tmpMesh.transform.localScale = Vector3.one;
								MeshFilter tmpMF = tmpMesh.AddComponent<MeshFilter>();
								tmpMF.mesh = mf.mesh;
								tmpMesh.transform.parent = tmpBounds.transform;

								MeshRenderer tmpRenderer = tmpMesh.AddComponent<MeshRenderer>();
								tmpRenderer.material = mr.material;
								mfl.Add(tmpMF);
							}
						}
					}
					// Shifts the whole set so the animator's position becomes the origin.
					tmpBounds.transform.position -= anim.transform.position;
				}
				else if (designType == EnuDesignType.Avatar)
				{
					// The avatar is baked into a temporary object with a fixed offset and a 180
					// degree X flip. Destroy waits until the end of the frame, and no yield comes
					// before the export below, so the MeshFilter is still usable.
					SkinnedMeshRenderer anim = GameObject.Find("Global").FirstAncestorOfType<Animator>().gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
					Mesh mesh = new Mesh();
					anim.BakeMesh(mesh);

					GameObject avatarBounds = new GameObject();
					avatarBounds.transform.position = new Vector3(1.67f, 1.56f, 0f);
					avatarBounds.AddComponent<MeshFilter>();
					avatarBounds.GetComponent<MeshFilter>().mesh = mesh;
					avatarBounds.transform.localScale = new Vector3(1, 1, 1);
					avatarBounds.transform.localRotation = Quaternion.AngleAxis(180, Vector3.right);
					mfl.Add(avatarBounds.GetComponent<MeshFilter>());
					GameObject.Destroy(avatarBounds);
				}
				else if (designType == EnuDesignType.Voxel)
				{
					// Voxel designs export every chunk MeshFilter under the first frame.
					GameObject voxelGo = GameObject.Find("PicaVoxel Volume").transform.Find("Frame 1").Find("Chunks").gameObject;
					if (voxelGo != null) {
						Transform[] transforms = voxelGo.GetComponentsInChildren<Transform>();
						for (int i = 0; i < transforms.Length; i++) {
							Transform go = transforms [i];
							if (go.GetComponent<MeshFilter> ()) {
								mfl.Add (go.GetComponent<MeshFilter> ());
							}
						}
					}
				}
				else if (designType == EnuDesignType.Doodler)
				{
					// Doodler designs export mesh filters under both Curves and MainObject.
					GameObject doodlerGo = GameObject.Find("Curves");
					if (doodlerGo != null) {
						Transform[] transforms = doodlerGo.GetComponentsInChildren<Transform>();
						for (int i = 0; i < transforms.Length; i++) {
							Transform go = transforms [i];
							if (go.GetComponent<MeshFilter> ()) {
								mfl.Add (go.GetComponent<MeshFilter> ());
							}
						}
					}
					doodlerGo = GameObject.Find("MainObject");
					if (doodlerGo != null) {
						Transform[] transforms = doodlerGo.GetComponentsInChildren<Transform>();
						for (int i = 0; i < transforms.Length; i++) {
							Transform go = transforms [i];
							if (go.GetComponent<MeshFilter> ()) {
								mfl.Add (go.GetComponent<MeshFilter> ());
							}
						}
					}
				}
				else if (designType == EnuDesignType.Gears)
				{
					// Each gear pass exports only its own part list; base parts also collect
					// subtractor pins into mflsub.
					if (gearPartName == "pins") {
						mfl.AddRange (GearsManager.Instance.pins_export);
					} else if (gearPartName == "base") {
						mfl.AddRange (GearsManager.Instance.baseRodParts_export [gearId]);
						mflsub.AddRange (GearsManager.Instance.baseSubtractorPins_export [gearId]);
					} else if (gearPartName == "gears") {
						mfl.AddRange (GearsManager.Instance.gears_export [gearId]);
					} else if (gearPartName == "joiningRods") {
						mfl.AddRange (GearsManager.Instance.joiningRods_export [gearId]);
					}
				}
				else
				{
					// Other designs write every canvas shape straight to its own file, using the
					// naming scheme of the hero branch without the part index; generateSTLinEditor
					// then skips the per-mesh export below.
					string path2 = path + Path.DirectorySeparatorChar;

					foreach (GameObject childShape in ShapeManager.Instance.shapeCanvas.shapes) {
						ViewShape tmpViewShape = childShape.GetComponent<ViewShape> ();
						Debug.Log("Adding shape " + childShape.name);
						path2 = path + Path.DirectorySeparatorChar;
						if (tmpViewShape.dataModelShape.GetCSGType() == DataModel.ModifierType.Additive) {
							path2 += "add-";
						} else if (tmpViewShape.dataModelShape.GetCSGType() == DataModel.ModifierType.Negative) {
							path2 += "subtract-";
						} else {
							path2 += "intersect-";
						}
						path2 += (tmpViewShape.dataModelShape.modelBase.wasMergedByBoolean ? "merged" : "ok") + "-";
						if (tmpViewShape.dataModelShape.modelBase.createdByShapes != null && tmpViewShape.dataModelShape.modelBase.createdByShapes.Count > 0) {
							string withList = "";
							List<int> creators = tmpViewShape.dataModelShape.modelBase.createdByShapes;
							while (creators.Count == 1) {
								GameObject cgObject = ShapeManager.Instance.GetShapeById(creators[0]);
								if (cgObject != null && cgObject.GetComponent<ViewShape> () != null
										&& cgObject.GetComponent<ViewShape> ().dataModelShape.modelBase.createdByShapes != null) {
									creators = cgObject.GetComponent<ViewShape> ().dataModelShape.modelBase.createdByShapes;
								} else {
									break;
								}
							}
							foreach (int i in creators) {
								withList += i + "-";
							}
							path2 += "create-" + tmpViewShape.dataModelShape.modelBase.shapeID + "-with-" + withList + ".nul";
							Matrix4x4 trans = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
							string txt = (trans * childShape.transform.localToWorldMatrix * tmpViewShape.lastFinalMatrix * tmpViewShape.dataModelShape.booleanTransformMatrix * trans).ToString ("F6");
							Debug.Log ("Writing to " + path2);

							System.IO.File.WriteAllText (path2, txt);
						} else {
							path2 += "load-" + tmpViewShape.dataModelShape.modelBase.shapeID + "-.stl";
							Debug.Log ("Writing to " + path2);
							STL.ExportBinary (new[]{ childShape.GetComponent<MeshFilter> () }, path2);
						}
					}
					generateSTLinEditor = true;
				}

					// Merging is on for shaper-editor types except gear parts named gears; for
					// those and for other types it is on only for Normal, Hero and HeroLook.
					bool mergeInBlender = true;
					if (!DesignInfo.IsShaperEditor(designType) || (designType == EnuDesignType.Gears && gearPartName == "gears")) {
						mergeInBlender = designType == EnuDesignType.Normal || designType == EnuDesignType.Hero || designType == EnuDesignType.HeroLook;
					}
					if (mergeInBlender) {
						// Each collected mesh becomes add-ok-load-<i>-.stl (or .obj), the same
						// prefix plain additive shapes use, so the merge script treats them alike.
						if (!generateSTLinEditor) {
							for (int i = 0; i < mfl.Count; i++) {
								MeshFilter [] meshArray = new MeshFilter[1];
								meshArray [0] = mfl [i];
								string extraName = "";
								if (keepFiles) {
									extraName = StringExtension.RemoveSpecialCharacters (meshArray [0].name).Replace (" ", "");
									if (extraName.Length > 10) {
										extraName = extraName.Substring (0, 10);
									}
									extraName = extraName + "_";
								}
								Debug.Log ("Exporting " + extraName + " mf " + meshArray [0].transform.parent);
								if (SocialManager.Instance.productCreatorType == EnuProductType.Obj) {
									string objName = path + Path.DirectorySeparatorChar + "add-ok-load-" + i + "-.obj";
									OBJExporterAaro.Export (objName, meshArray);
								} else {
									string stlName = path + Path.DirectorySeparatorChar + "add-ok-load-" + i + "-.stl";
									STL.ExportBinary (meshArray, stlName);
								}
							}
						}

						// Blender runs the merge or test script headless on the export folder with
						// the target file name; the result is expected at resultPath.
						string meshFile = "\"" + path + "\"";
						try {
							Process myProcess = new Process ();
							myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
							myProcess.StartInfo.UseShellExecute = false;
							myProcess.StartInfo.FileName = "\"" + Instance.blenderPath + "\"";
							if (meshTester) {
								myProcess.StartInfo.Arguments = "--background --python mesh_test.py -- " + meshFile + " " + fileName;
							} else {
								if (SocialManager.Instance.productCreatorType == EnuProductType.STLTest) {
									myProcess.StartInfo.Arguments = "--background --python merge_stls_and_test.py -- " + meshFile + " " + fileName;
								} else {
									myProcess.StartInfo.Arguments = "--background --python merge_stls.py -- " + meshFile + " " + fileName;
								}
							}
							myProcess.StartInfo.WorkingDirectory = Instance.blenderScriptsPath;

							Debug.Log ("Start process: " + myProcess.StartInfo.FileName + " " + myProcess.StartInfo.Arguments + " with working directory " + myProcess.StartInfo.WorkingDirectory);
							myProcess.EnableRaisingEvents = true;

							myProcess.Start ();

							// Retry mode allows three hours and normal mode one; the wait blocks
							// the frame.
							if (!myProcess.WaitForExit ((attemptFailures ? 3 : 1)/*hours*/ * 60/*minutes*/ * 60/*seconds*/ * 1000/*milliseconds*/)) {
								myProcess.Close ();
							}

							int exitCode = myProcess.ExitCode;
							Debug.Log ("Process exit code " + exitCode);
						} catch (Exception e) {
							UnityEngine.Debug.Log (e);
						}
					} else {
						// Without merging, all collected meshes are written straight to resultPath
						// in one file.
						if (SocialManager.Instance.productCreatorType == EnuProductType.Obj) {
							OBJExporterAaro.Export (resultPath, mfl.ToArray ());
						} else {
							STL.ExportBinary (mfl.ToArray (), resultPath);
						}
					}

					// Outside the generator, such as in the editor, a popup shows where the file
					// was written.
					if (!SocialManager.Instance.isImageMaker && resultPath != "") {
						SmartLocalization.LanguageManager languageManager = SmartLocalization.LanguageManager.Instance;
						PopupManager.Instance.ShowInfoPopup(languageManager.GetTextValue("PopupTitle2", true), string.Format("{0} {1}", languageManager.GetTextValue("PopupContent81", true), resultPath), languageManager.GetTextValue("ButtonOk", true), null, "", PopupType.message, "", "", false);
					}
					// Gears return their export folder, which the zip step below turns into
					// design.zip.
					pathToReturn = designType == EnuDesignType.Gears ? PATH_EXPORT_REQUEST : resultPath;
				if (tmpBounds) {
					GameObject.Destroy (tmpBounds);
				}
				if (!!tmpBounds) {
					GameObject.Destroy (tmpBounds);
				}
			}
		}

		// STLTest holds until G is pressed, so the output can be inspected.
		if (SocialManager.Instance.productCreatorType == EnuProductType.STLTest) {
			while (!Input.GetKeyDown(KeyCode.G)) {
				yield return null;
			}
		}

		// zip_dir.bat from the scripts folder packs the zip folder into design.zip, which becomes
		// the file to upload.
		if (currentDesign.designType == EnuDesignType.Gears)
		{
			string folder = pathToReturn + Path.DirectorySeparatorChar + "zip";
			string zipFile = pathToReturn + Path.DirectorySeparatorChar + "design.zip";
			Process myProcess = new Process ();
			myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
			myProcess.StartInfo.UseShellExecute = false;
			myProcess.StartInfo.FileName = "\"" + blenderScriptsPath + "\\zip_dir.bat\"";
			myProcess.StartInfo.Arguments = "\"" + folder + "\" \"" + zipFile + "\"";
			myProcess.StartInfo.WorkingDirectory = blenderScriptsPath;

			Debug.Log ("Start process: " + myProcess.StartInfo.FileName + " " + myProcess.StartInfo.Arguments);
			myProcess.EnableRaisingEvents = true;

			myProcess.Start ();

			if (!myProcess.WaitForExit (1/*hour*/ * 60/*minutes*/ * 60/*seconds*/ * 1000/*milliseconds*/)) {
				myProcess.Close ();
			}

			int exitCode = myProcess.ExitCode;
			pathToReturn = zipFile;
		}
		
		// Only a non-empty file is uploaded, with a flag marking gear zips; a missing or empty
		// file marks failure.
		if (sendResult && !meshTester)
		{
			if (pathToReturn != "")
			{
				FileInfo generatedFile = new FileInfo(pathToReturn);
				if (generatedFile.Exists == true && generatedFile.Length > 0)
				{
					FileStream fileStream = generatedFile.OpenRead();
					byte[] contents = new byte[generatedFile.Length];
					fileStream.Read(contents, 0, contents.Length);
					fileStream.Close();
					yield return SocialManager.Instance.SetDesignSTL(currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentDesign.modificationDate, contents, currentDesign.designType == EnuDesignType.Gears, gameObject);
					message = "";
				}
				else {
					message = "STL file " + pathToReturn + " does not exist or is empty.";
					success = false;
				}
			}
			else {
				message = "STL file was not created.";
				success = false;
			}
		}
		// Success clears the design and releases GenerateNow; failure goes through
		// SkipCurrentDesign, which keeps the queue message for another try.
		if (success) {
            Clear();
            Debug.Log("isProcessing false - CreateSTLData");
            isProcessing = false;
		}
		else {
			SkipCurrentDesign("CreateSTLData", message);
		}
	}

    /// <summary>
    /// Detaches an object and records its parent so replaceAllGobjs can restore it.
    /// </summary>
    private void removeGobj(Transform gobj)
    {
        RemovedGobj removed = new RemovedGobj(gobj.gameObject, gobj.parent);
        removedGameObjects.Add(removed);
        gobj.SetParent(null);
    }

    /// <summary>
    /// Walks the hierarchy depth first, detaching inactive children and descending only into active
    /// ones. The walk runs backwards because SetParent(null) removes the child and shifts later
    /// indices.
    /// </summary>
    private void removeAllDisabledGobjs(Transform gobj)
    {
        // iterate backwards as we're editing list 
        for (int i = gobj.childCount - 1; i >= 0; i--)
        {
            Transform child = gobj.GetChild(i);
            if (child.gameObject.activeSelf)
            {
                removeAllDisabledGobjs(child);
            }
            else
            {
                removeGobj(child);
            }
        }
    }

    /// <summary>
    /// Reattaches every detached object to its recorded parent, then forgets them.
    /// </summary>
    private void replaceAllGobjs()
    {
        foreach (RemovedGobj removed in removedGameObjects)
        {
            removed.obj.transform.SetParent(removed.path);
        }
        removedGameObjects.Clear();
    }

    /// <summary>
    /// Gives every MeshRenderer in the hierarchy the Standard shader, recursing through all
    /// children.
    /// </summary>
    private void setShadersForExport(Transform obj)
    {
        MeshRenderer mr = obj.gameObject.GetComponent<MeshRenderer>();
        if (mr != null)
        {
            mr.material.shader = Shader.Find("Standard");
        }
        foreach (Transform child in obj)
        {
            setShadersForExport(child);
        }
    }

    private IEnumerator CreateGLBScene()
    {
        yield return null;
    }

    /// <summary>
    /// Exports the first enabled canvas shape as a Babylon mesh into PATH_EXPORT/&lt;first two
    /// chars of its mesh UID&gt;, for example folder "ab" for UID ab12; nothing is uploaded, and
    /// the design is cleared.
    /// </summary>
    private IEnumerator CreateBabylonMeshData()
	{
		yield return null;
		yield return null;

		// The mesh UID is read from the first canvas shape, even if a later one is the first
		// enabled shape exported below.
		string meshUid = ShapeManager.Instance.shapeCanvas.shapes[0].GetComponent<ViewShape> ().dataModelShape.modelBase.meshUID;
		string PATH_EXPORT_ASSET = MakerAssets.PATH_EXPORT + meshUid.Substring(0, 2);
		DirectoryInfo exportPath = new DirectoryInfo(PATH_EXPORT_ASSET);
		if (exportPath.Exists == false)
		{
			exportPath.Create();
		}
		Unity3D2Babylon.SceneBuilder babylonExport = new Unity3D2Babylon.SceneBuilder (PATH_EXPORT_ASSET, meshUid, new Unity3D2Babylon.ExportationOptions ());

		List<MeshFilter> mfl = new List<MeshFilter>();
		foreach (GameObject childShape in ShapeManager.Instance.shapeCanvas.shapes) {
			if (childShape.GetComponent<ViewShape> ().GetComponent<Renderer>().enabled) {
				mfl.Add (childShape.GetComponent<MeshFilter> ());
			}
		}

		float nextX = 0;

		babylonExport.ConvertUnityMeshToBabylon (mfl [0].sharedMesh, mfl [0].transform, mfl [0].gameObject, nextX);
		babylonExport.WriteToBabylonFile ();

		Clear ();
		Debug.Log("isProcessing false - CreateBabylonMeshData");
		isProcessing = false;
	}

	/// <summary>
	/// Builds a Babylon scene for the current design and uploads it through SendBabylonDesign.
	/// Voxel scenes also write albedo and reflectivity PNGs and a PBR material that refers to them.
	/// </summary>
	private IEnumerator CreateBabylonSceneData()
	{
		yield return null;

		Unity3D2Babylon.SceneBuilder babylonExport = new Unity3D2Babylon.SceneBuilder (MakerAssets.PATH_EXPORT, currentDesign.globalUID, new Unity3D2Babylon.ExportationOptions ());

		List<MeshFilter> mfl = new List<MeshFilter>();
		if (currentDesign.designType == EnuDesignType.Avatar)
		{
			while (Controller.Instance.loading)
			{
				yield return null;
			}

			SkinnedMeshRenderer anim = GameObject.Find("Global").FirstAncestorOfType<Animator>().gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
			Mesh mesh = new Mesh();
			anim.BakeMesh(mesh);

			GameObject tmpBounds = new GameObject();
			tmpBounds.transform.position = new Vector3(1.67f, 1.56f, 0f);
			tmpBounds.AddComponent<MeshFilter>();
			tmpBounds.GetComponent<MeshFilter>().mesh = mesh;
			tmpBounds.transform.localScale = new Vector3(1, 1, 1);
			tmpBounds.transform.localRotation = Quaternion.AngleAxis(180, Vector3.right);
			mfl.Add(tmpBounds.GetComponent<MeshFilter>());
			GameObject.Destroy(tmpBounds);
		}
		else if (currentDesign.designType == EnuDesignType.Voxel)
		{
			GameObject voxelGo = GameObject.Find("PicaVoxel Volume").transform.Find("Frame 1").Find("Chunks").gameObject;
			if (voxelGo != null) {
				Transform[] transforms = voxelGo.GetComponentsInChildren<Transform>();
				for (int i = 0; i < transforms.Length; i++) {
					Transform go = transforms [i];
					if (go.GetComponent<MeshFilter> ()) {
						mfl.Add (go.GetComponent<MeshFilter> ());
					}
				}
			}

			string albedoFilename = currentDesign.globalUID + "_a.png";
			string reflectivityFilename = currentDesign.globalUID + "_r.png";
			string absolutePathAlbedo = MakerAssets.PATH_EXPORT + Path.DirectorySeparatorChar + albedoFilename;
			string absolutePathReflectivity = MakerAssets.PATH_EXPORT + Path.DirectorySeparatorChar + reflectivityFilename;
			// OpenWrite doesn't truncate, so SetLength(0) clears old bytes that a shorter PNG
			// would otherwise leave at the end.
			FileStream coloursWriteFileStream = new FileInfo(absolutePathAlbedo).OpenWrite();
			byte[] coloursTextureBytes = Singleton<World>.Instance.coloursTexture.EncodeToPNG();
			coloursWriteFileStream.SetLength(0);
			coloursWriteFileStream.Flush();
			coloursWriteFileStream.Write(coloursTextureBytes, 0, coloursTextureBytes.Length);
			coloursWriteFileStream.Close();

			FileStream propertiesWriteFileStream = new FileInfo(absolutePathReflectivity).OpenWrite();
			byte[] propertiesTextureBytes = Singleton<World>.Instance.propertiesTexture.EncodeToPNG();
			propertiesWriteFileStream.SetLength(0);
			propertiesWriteFileStream.Flush();
			propertiesWriteFileStream.Write(propertiesTextureBytes, 0, propertiesTextureBytes.Length);
			propertiesWriteFileStream.Close();

			yield return null;

			yield return null;

			// The textures refer to the PNGs by file name only.
			BabylonExport.Entities.BabylonTexture babylonAlbedo = new BabylonExport.Entities.BabylonTexture();
			babylonAlbedo.name = albedoFilename;

			BabylonExport.Entities.BabylonTexture babylonReflectivity = new BabylonExport.Entities.BabylonTexture();
			babylonReflectivity.name = reflectivityFilename;

			BabylonExport.Entities.BabylonPBRMaterial babylonMaterial = new BabylonExport.Entities.BabylonPBRMaterial();
			babylonMaterial.name = "blocker";
			babylonMaterial.id = System.Guid.NewGuid().ToString();
			babylonMaterialId = babylonMaterial.id;
			babylonMaterial.useEmissiveAsIllumination = true;
			babylonMaterial.useSpecularOverAlpha = true;
			babylonMaterial.useRadianceOverAlpha = true;
			babylonMaterial.environmentIntensity = RenderSettings.ambientIntensity;
			babylonMaterial.albedoTexture = babylonAlbedo;
			babylonMaterial.reflectivityTexture = babylonReflectivity;

			babylonExport.AddMaterial(babylonMaterial);
			babylonExport.StoreMaterials();
		}
		else if (currentDesign.designType == EnuDesignType.Doodler)
		{
			GameObject doodlerGo = GameObject.Find("Curves");
			if (doodlerGo != null) {
				Transform[] transforms = doodlerGo.GetComponentsInChildren<Transform>();
				for (int i = 0; i < transforms.Length; i++) {
					Transform go = transforms [i];
					if (go.GetComponent<MeshFilter> ()) {
						mfl.Add (go.GetComponent<MeshFilter> ());
					}
				}
			}
			doodlerGo = GameObject.Find("MainObject");
			if (doodlerGo != null) {
				Transform[] transforms = doodlerGo.GetComponentsInChildren<Transform>();
				for (int i = 0; i < transforms.Length; i++) {
					Transform go = transforms [i];
					if (go.GetComponent<MeshFilter> ()) {
						mfl.Add (go.GetComponent<MeshFilter> ());
					}
				}
			}
		} else {
            foreach (GameObject childShape in ShapeManager.Instance.shapeCanvas.shapes)
            {
                if (childShape.GetComponent<ViewShape>().GetComponent<Renderer>().enabled)
                {
                    mfl.Add(childShape.GetComponent<MeshFilter>());
                }
            }
		}

		float nextX = 0;

		// nextX stays 0, so every mesh is converted with the same offset.
		for (int i = 0; i < mfl.Count; i++) {
			babylonExport.ConvertUnityMeshToBabylon (mfl [i].sharedMesh, mfl [i].transform, mfl [i].gameObject, nextX);
		}
		babylonExport.StoreMaterials ();
		babylonExport.WriteToBabylonFile ();
        string message;
		// Success clears the design; failure skips it without deleting the queue message.
		if (SendBabylonDesign(MakerAssets.PATH_EXPORT, out message))
        {
            Clear();
            isProcessing = false;
            Debug.Log("isProcessing false - CreateBabylonSceneData");
        }
        else
        {
            SkipCurrentDesign("CreateBabylonMeshData", message);
        }
    }

	/// <summary>
	/// Uploads the .babylon file, plus the two gzipped voxel PNGs for voxel designs. Returns true
	/// without uploading when sendResult is false; returns false with a message when a file is
	/// missing or empty.
	/// </summary>
	private bool SendBabylonDesign(string path, out string message)
	{
		if (!sendResult)
		{
			message = "Not sending because 'sendResult' is false.";
			return true;
		}
		if (path != "")
		{
			FileInfo generatedFile = new FileInfo(path + currentDesign.globalUID + ".babylon");
			FileInfo generatedProxyFileA = new FileInfo(path + currentDesign.globalUID + "_a.png");
			FileInfo generatedProxyFileR = new FileInfo(path + currentDesign.globalUID + "_r.png");
			if (generatedFile.Exists == true && generatedFile.Length > 0)
			{
				// Non-voxel designs need only the .babylon file; voxel designs also need both PNGs
				// to exist and be non-empty.
				if (currentDesign.designType != EnuDesignType.Voxel || 
                    (generatedProxyFileA.Exists == true && generatedProxyFileA.Length > 0 && generatedProxyFileR.Exists == true && generatedProxyFileR.Length > 0))
				{
					FileStream fileStream = generatedFile.OpenRead();
					byte[] contents = new byte[generatedFile.Length];
					fileStream.Read(contents, 0, contents.Length);
					fileStream.Close();

					byte[] contentsA = null;
					byte[] contentsR = null;
					if (currentDesign.designType == EnuDesignType.Voxel)
					{
						FileStream fileStreamA = generatedProxyFileA.OpenRead();
						contentsA = new byte[generatedProxyFileA.Length];
						fileStreamA.Read(contentsA, 0, contentsA.Length);
						fileStreamA.Close();

						FileStream fileStreamR = generatedProxyFileR.OpenRead();
						contentsR = new byte[generatedProxyFileR.Length];
						fileStreamR.Read(contentsR, 0, contentsR.Length);
						fileStreamR.Close();

						using (MemoryStream outStream = new MemoryStream())
						{
							using (GZipOutputStream zipStream = new GZipOutputStream(outStream))
							{
								zipStream.Write(contentsA, 0, contentsA.Length);
							}
							contentsA = outStream.ToArray();
						}
						using (MemoryStream outStream = new MemoryStream())
						{
							using (GZipOutputStream zipStream = new GZipOutputStream(outStream))
							{
								zipStream.Write(contentsR, 0, contentsR.Length);
							}
							contentsR = outStream.ToArray();
						}
					}
					Debug.Log("uploading design " + currentProduct.request);
					SocialManager.Instance.SetDesignBabylon(currentProduct.request, contents, contentsA, contentsR, currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentDesign.modificationDate, gameObject);

					message = "";
					return true;
				}
			}
			message = "files at " + path + " do not exist or are empty.";
		}
		else {
			message = "Babylon file was not created.";
		}
		return false;
	}

	/// <summary>
	/// Uploads &lt;uid&gt;.glb from PATH_EXPORT after gzipping it. Finish writes the GZip trailer
	/// without closing the MemoryStream, so ToArray returns the complete data. A missing or empty
	/// file returns false with a message.
	/// </summary>
	private bool SendGlbDesign(out string message)
	{
        if (!sendResult)
        {
            message = "Not sending because 'sendResult' is false.";
            return true;
        }
        string path = Path.Combine(MakerAssets.PATH_EXPORT, currentDesign.globalUID + ".glb");
		FileInfo generatedFile = new FileInfo(path);
		if (generatedFile.Exists == true && generatedFile.Length > 0)
		{
			FileStream fileStream = generatedFile.OpenRead();
			byte[] contents = new byte[generatedFile.Length];
			fileStream.Read(contents, 0, contents.Length);
			fileStream.Close();
            Debug.Log("GLB SIZE before zip: " + contents.Length);

            MemoryStream memoryStream = new MemoryStream();
            GZipOutputStream gzipStream = new GZipOutputStream(memoryStream);
            gzipStream.Write(contents, 0, contents.Length);
            gzipStream.Finish();
            contents = memoryStream.ToArray();
            Debug.Log("GLB SIZE after zip: " + contents.Length);

            Debug.Log("uploading design " + currentProduct.request);
            SocialManager.Instance.SetDesignGlb(currentProduct.request, contents, currentProduct.messageID, currentProduct.additionalID, currentProduct.dequeueCount, currentDesign.modificationDate, gameObject);

            message = "";
			return true;
		}
		message = "files at " + path + " do not exist or are empty.";
		return false;
	}

	/// <summary>
	/// Resets per-design state: hero reset for Hero designs, design and request emptied,
	/// non-default meshes removed, UMA assets unloaded when a Controller exists, and the editor
	/// hero cleared.
	/// </summary>
	public void Clear() {
		Debug.Log("Clear current design");
		if (currentDesign != null && currentDesign.designType == EnuDesignType.Hero) {
			HeroEditor.Instance.ResetHero();
		}
		currentDesign = null;
		currentRequest = "";

		MeshManager.Instance.RemoveNonDefaultMeshes();
		if (Controller.Instance != null)
		{
			Controller.Instance.UnloadUMAAssets();
		}
		HeroEditor.Instance.ClearEditorHero();
	}
}
