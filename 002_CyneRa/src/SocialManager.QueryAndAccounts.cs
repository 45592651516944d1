/*
 * Sends form requests to the game server as coroutines, retries them, and turns each reply into a
 * dictionary; it also builds the forms for account creation and several login flows. PerformQuery
 * posts through BestHTTP or through WWW / the native web pipe. Each finished, failed or given-up
 * attempt becomes a ReplyToProcess in _repliesPending under a new GUID. PrepareReply finds that
 * entry by id, fills aData and sets complete. requestInProgress and singleRequestMode serialise
 * requests, and the user id captured at the start lets a request be dropped if the user changes
 * while it runs.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using BestHTTP;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;
using Pathfinding.Serialization.JsonFx;
using Firebase.Auth;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using SmartLocalization;


public partial class SocialManager : MonoBehaviour {
	///<summary>
	/// Networking.
	///</summary>
	private IEnumerator PerformQuery(string sUrl, WWWForm sQuery, string sMethod, GameObject pReceiver = null, float wwwTimeout = 20f, int retries = 3, string clientData = null, Dictionary<string, string> headers = null, string extraUrlDebug = null) {
		// Keeps the UTF-8 text of the form body in lastQuery before any attempt is made.
		if(sQuery != null) lastQuery = System.Text.Encoding.UTF8.GetString(sQuery.data);

		// Adds a debug query string of version, user id and method. For version 3, user 57 and
		// method AddTexture, the URL ends in "?3-57-AddTexture".
		sUrl += "?" + appVersion + "-" + m_nUserID + "-" + sMethod + (extraUrlDebug == null ? "" : "-" + extraUrlDebug);

		// A start id of 0 turns the user-change checks below off, because they only fire when
		// currentUserID is non-zero.
		int currentUserID = m_nUserID;

		int connectionAttempts = 0;
		bool connected = false;
		bool aborted = false;

		// Each pass is one attempt. connected ends the loop on success and aborted ends it on
		// giving up.
		while(!connected && !aborted) {
			// While logged out, requests are dropped unless in image-maker mode, unless
			// IsValidLoginMethod accepts the method, or unless it is one of the three methods
			// named here.
			if((!isImageMaker && !m_bIsLoggedIn) && !IsValidLoginMethod(sMethod) && sMethod != "CheckTeacherPin" && sMethod != "EmailUserQuestion" && sMethod != "AppGetMECharacters") {
				// The design editor is closed and its loading indicators hidden, so it does not
				// wait on a reply that will never arrive.
				if(sMethod == "GetDesignData") {
					LanguageManager lm = LanguageManager.Instance;
					PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle42", true), lm.GetTextValue("PopupContent8", true), lm.GetTextValue("ButtonOk", true), null, "", PopupType.message, "", "");
					DesignManager.Instance.LeaveEditor(false, false, true);
					SelectedGalleryItem.Instance.HideFullScreenLoadingIndicator();
					DesignManager.Instance.HideLoadingIndicator();
				}

				Debug.Log("Ignoring request " + sMethod + " - not logged in");
				// Leaving here queues no reply, so the receiver gets nothing for a dropped
				// request.
				break;
			}
			else {
				// In single request mode, waits frame by frame until the running request clears
				// requestInProgress. The mode is switched on further down by one specific server
				// reply.
				while(singleRequestMode && requestInProgress)
					yield return null;
			}

			requestInProgress = true;

			connectionAttempts++;

			// The form is reused across attempts, so fields build up. The second attempt adds
			// connectionAttempt2 and the third adds connectionAttempt3, each holding Time.time.
			if(connectionAttempts > 1 || (isImageMaker && sMethod == "PreviewDesign")) {
				sQuery.AddField("connectionAttempt" + connectionAttempts, Time.time.ToString());
				Debug.Log(DateTime.Now.ToString("HH:mm:ss") + " - Retry " + (connectionAttempts-1) + " - PerformQuery method " + sMethod + (sMethod == "PreviewDesign" ? System.Text.Encoding.UTF8.GetString(sQuery.data) : ""));
			}

			m_fLastQueryTime = Time.time;

			string id = "";

			// BestHTTP path, used whenever _useWWW is false.
			if(!_useWWW) {
				// The query time makes each attempt's URL differ from the one before.
				sUrl += "-" + m_fLastQueryTime;

				HTTPRequest request = new HTTPRequest(new Uri(sUrl), HTTPMethods.Post);
				request.SetFields(sQuery);
				request.IsKeepAlive = false;
				// Without streaming, the whole body is kept so that DataAsText can read it below.
				request.UseStreaming = false;

				request.Send();
				// Yielding on the request as a coroutine waits until BestHTTP has finished it.
				yield return StartCoroutine(request);

				// If another user logged in meanwhile, the reply is thrown away with no
				// ReplyToProcess queued. LogoutUser is exempt because it is expected to change the
				// user.
				if(currentUserID != 0 && sMethod != "LogoutUser" && currentUserID != m_nUserID) {
					Debug.Log("Aborting method " + sMethod + " due to user changing from " + currentUserID + " to " + m_nUserID);
					aborted = true;
					requestInProgress = false;
					yield break;
				}

				// Takes the status from the response, then from the proxy response, and uses 0
				// when neither exists, which counts as a failure.
				int requestStatus = request.Response != null ? request.Response.StatusCode : (request.ProxyResponse != null ? request.ProxyResponse.StatusCode : 0);

				// Statuses 200 through 298 count as success.
				if(requestStatus >= 200 && requestStatus < 299) {
					string result = request.Response != null ? request.Response.DataAsText : request.ProxyResponse.DataAsText;

					id = GenerateGUID();
					ReplyToProcess rp = new ReplyToProcess(id, sMethod, result, pReceiver, clientData);
					_repliesPending.Add(rp);
					// Parsing runs on a new thread. PrepareReply finds the entry through the id
					// captured by the lambda.
					new Thread(()=>PrepareReply(id)).Start();

					connected = true;
				}
				else {
					// With retries = 3, attempts 1 to 3 retry on the next frame and attempt 4
					// gives up. With retries = 0, the first failure gives up.
					if(connectionAttempts <= retries) {
						yield return null;
					}
					else {
						aborted = true;

						id = GenerateGUID();
						// Queues a reply with null text and both flags false. The aborted block
						// below sees the id and calls PrepareReply, which turns null text into a
						// connection-error dictionary.
						ReplyToProcess rp = new ReplyToProcess(id, sMethod, null, pReceiver, clientData, false, false);
						_repliesPending.Add(rp);
					}
				}
			}
			else {
				// WWW or native web pipe path.
				NativeWebRequest requestNative = null;
				WWW requestWWW = null;

				object request;
				if(usingWebPipe) {
					// The timeout is passed as whole seconds, so 20.5 becomes 20.
					requestNative = webPipe.SendHttpWebRequest(sUrl, sQuery != null ? sQuery.headers : null, sQuery != null ? sQuery.data : null, (int)wwwTimeout);
					request = requestNative;
				}
				else {
					// Custom headers are only used when the caller passes them. Otherwise WWW
					// builds its request from the form.
					if(headers == null)
						requestWWW = new WWW(sUrl, sQuery);
					else requestWWW = new WWW(sUrl, sQuery != null ? sQuery.data : null, headers);
					request = requestWWW;
				}

				// Upload methods get a progress coroutine. Mesh validation uploads report to
				// MeshImporter instead.
				if(sMethod == "AddLevelWithSnapshot" || sMethod == "AddTexture" || sMethod == "AddVideo" || sMethod == "AddDesignPhoto") {
					StartCoroutine(HandleWWWProgress(request, sMethod));
				}
				else if(sMethod == "UploadMeshForValidation") {
					MeshImporter.Instance.StartUploadProgress(request);
				}

				// The loop polls once per frame and adds each frame's deltaTime to timer until the
				// request is done or timer exceeds wwwTimeout.
				float timer = 0f;
				bool timedOut = false;

				while((requestNative != null && !requestNative.isDone) || (requestWWW != null && !requestWWW.isDone)) {
					// Cancelling a mesh upload clears the flag and leaves without queuing a reply.
					if(cancelSTLUpload && sMethod == "UploadMeshForValidation") {
						DisposeRequest(request);
						cancelSTLUpload = false;
						requestInProgress = false;
						yield break;
					}

					// Same user-change rule as the BestHTTP path. In addition, the request is
					// disposed and any native request is closed before leaving.
					if(currentUserID != 0 && sMethod != "LogoutUser" && currentUserID != m_nUserID) {
						Debug.Log("Aborting method " + sMethod + " due to user changing from " + currentUserID + " to " + m_nUserID);
						aborted = true;
						DisposeRequest(request);
						if(requestNative != null)
							CloseHttpWebRequest(requestNative);
						requestInProgress = false;
						yield break;
					}

					if(timer > wwwTimeout) {
						timedOut = true;
						break;
					}

					timer += Time.deltaTime;

					yield return null;
				}

				// Renamed after the wait, so the reply's request_type reads AddLevel, while the
				// progress coroutine started earlier received the original name.
				if(sMethod == "AddLevelWithSnapshot")
					sMethod = "AddLevel";

				if(simulatedOfflineType == SimluatedOfflineType.ConnectionManagerFails || simulatedOfflineType == SimluatedOfflineType.BothFail) {
					// For ints, Range(0, 101) yields 0 to 100. A fail chance of 30 therefore fails
					// on 30 of the 101 values, leaving id empty so the aborted block queues a
					// timeout reply.
					int randomInt = UnityEngine.Random.Range(0, 101);

					if(randomInt < simulatedOfflineFailChance) {
						DisposeRequest(request);

						aborted = true;
					}
				}

				if(!aborted && timedOut) {
					DisposeRequest(request);

					// Each timeout doubles the limit for the next attempt: 20, 40, 80 seconds.
					wwwTimeout *= 2f;

					if(connectionAttempts <= retries) {
						yield return null;
					}
					else {
						// id is still empty here, so the aborted block queues a reply flagged as
						// null, which PrepareReply reports as "Request timed out".
						aborted = true;
					}
				}
				else if(!aborted) {
					string responseText = GetResponseText(request);

					// This exact server text, with its leading space, switches on single request
					// mode and retries after two frames. Because of the "< 5" test, even retries =
					// 0 allows up to five attempts.
					if(responseText == " {\"result\":0,\"msg\":\"you have to let us know which method you want to call\"}") {
						singleRequestMode = true;

						if(connectionAttempts < 5 || connectionAttempts <= retries) {
							yield return null;
							yield return null;
						}
						else {
							aborted = true;
						}
					}
					else if(GetRequestError(request) != null) {
						Debug.Log("request.error for request " + sMethod + ": " + GetRequestError(request));

						if(connectionAttempts <= retries) {
							yield return null;
						}
						else {
							aborted = true;

							id = GenerateGUID();
							ReplyToProcess rp = new ReplyToProcess(id, sMethod, responseText, pReceiver, clientData, request == null, GetRequestError(request) != null);
							_repliesPending.Add(rp);
						}
					}
					else {
						connected = true;

						id = GenerateGUID();
						ReplyToProcess rp = new ReplyToProcess(id, sMethod, responseText, pReceiver, clientData, request == null, GetRequestError(request) != null);
						_repliesPending.Add(rp);

						// Success is parsed on a new thread, as in the BestHTTP path.
						new Thread(()=>PrepareReply(id)).Start();
					}
				}

				// The native request is closed after every attempt, whatever the outcome.
				if(requestNative != null) {
					CloseHttpWebRequest(requestNative);
				}

				requestNative = null;
				requestWWW = null;
			}

			if(aborted) {
				// If no reply was queued yet, one is added with both flags true.
				if(id == "") {
					id = GenerateGUID();
					ReplyToProcess rp = new ReplyToProcess(id, sMethod, null, pReceiver, clientData, true, true);
					_repliesPending.Add(rp);
				}

				// On giving up, PrepareReply runs on this coroutine's thread, not on a new thread.
				PrepareReply(id);
			}

			// Releases the next request waiting in single request mode.
			requestInProgress = false;
		}
	}


	/// <summary>
	/// Finds the queued reply by a linear scan for its id, then fills aData and sets complete.
	/// </summary>
	private void PrepareReply(string id) {
		ReplyToProcess reply = null;

		for(int i=0; i<_repliesPending.Count; i++) {
			var rep = _repliesPending[i];
			if(rep != null && rep.id == id) {
				reply = rep;
				break;
			}
		}

		// An unknown id only logs, and no reply is marked complete.
		if(reply == null) {
			Debug.Log("Reply null in PrepareReply for id " + id);
			return;
		}

		reply.threadStarted = true;
		
		// A WWW reply flagged as null becomes a timeout dictionary with result 0.
		if(_useWWW && reply.wwwIsNull) {
			reply.aData = new Dictionary<string, object>();
			reply.aData.Add("request_type", reply.sMethod);
			reply.aData.Add("timeout", true);
			reply.aData.Add("msg", "Request timed out");
			reply.aData.Add("msgKey", "ServerMessage104");
			reply.aData.Add("connectionError", true);
			reply.aData.Add("result", 0);
		}
		else {
			if(!_useWWW) {
				// Empty or null BestHTTP text becomes a connection-error dictionary. This branch
				// returns early, so it must set complete itself.
				if(reply.responseData == "" || reply.responseData == null) {
					reply.aData = new Dictionary<string, object>();
					reply.aData.Add("request_type", reply.sMethod);
					reply.aData.Add("timeout", true);
					reply.aData.Add("msg", "No network connection available.");
					reply.aData.Add("msgKey", "ConnectionError");
					reply.aData.Add("connectionError", true);
					reply.aData.Add("result", 0);
					reply.complete = true;
					return;
				}
			}

			// Because of operator precedence, this parses every BestHTTP reply and every WWW reply
			// without an error.
			if(_useWWW && !reply.wwwHasError || !_useWWW) {
				try {
					string parsedResponse = CleanUnicode(reply.responseData);

					reply.aData = new Dictionary<string, object>();
					// The "as" cast gives null when the top-level JSON is not an object, for
					// example an array. That sends the text on to the key=value fallback.
					reply.aData = JsonReader.Deserialize(parsedResponse) as Dictionary<string, object>;
				}
				catch(Exception ex) {
					reply.exception = ex;
					reply.aData = null;
				}

				// The fallback splits on '&' and '='. "a=1&b=2" gives a → "1" and b → "2" as
				// strings, while "flag" or "c=1=2" are skipped. A repeated key makes Add throw.
				// The exception is stored and the pairs added before it are kept.
				if(reply.aData == null) {
					try {
						reply.aData = new Dictionary<string, object>();

						if(reply.responseData != null) {
							string[] kvpairs = reply.responseData.Trim().Split('&');

							foreach(string s in kvpairs) {
								string[] keyValue = s.Split('=');
								if(keyValue.Length == 2)
									reply.aData.Add(keyValue[0], keyValue[1]);
							}
						}
					}
					catch(Exception exception) {
						reply.exception = exception;
						Debug.Log("Exception (url encoding attempt) " + exception.Message);
					}
				}

				if(reply.aData == null) {
					reply.aData = new Dictionary<string, object>();
					reply.aData.Add("request_type", reply.sMethod);

					string msgToAdd = "Null result from json decode - raw text: " + (reply.responseData != null ? reply.responseData : "null");
					reply.aData.Add("msg", msgToAdd);
					reply.aData.Add("result", 0);
				}
				else {
					// Every parsed reply carries its method name, and result defaults to 0 when
					// the server sent none.
					reply.aData.Add("request_type", reply.sMethod);

					if(!reply.aData.ContainsKey("result"))
						reply.aData.Add("result", 0);
				}
			}
			else {
				// WWW error branch: the text is only used to build a message, never parsed.
				reply.aData = new Dictionary<string, object>();
				reply.aData.Add("request_type", reply.sMethod);

				if(reply.responseData != null) {
					string lowerResponse = reply.responseData.ToLower();

					// Lower-cased text matching any of these phrases is reported as the generic
					// connection error. Any other text is appended to a WWW error message.
					if(lowerResponse.Contains("bad gateway") || lowerResponse.Contains("resolve destination host") || lowerResponse.Contains("resolve host") || lowerResponse.Contains("offline") || lowerResponse.Contains("timed out") || lowerResponse.Contains("no network connection") || lowerResponse.Contains("connect to host") || lowerResponse.Contains("no internet connection") || lowerResponse.Contains("kcferrordomaincfnetwork") || lowerResponse.Contains("remote_name_could_not_be_resolved") || lowerResponse.Contains("connect_to_the_remote_server")) {
						reply.aData.Add("msg", "No network connection available.");
						reply.aData.Add("msgKey", "ConnectionError");
						reply.aData.Add("connectionError", true);
					}
					else {
						string fullMsg = "WWW error has occurred - ";

						reply.aData.Add("msg", fullMsg + lowerResponse);
					}
				}
				else {
					reply.aData.Add("msg", "Server response was empty");
				}

				reply.aData.Add("result", 0);
			}
		}

		// complete is set only after aData is fully built, which marks the reply ready.
		reply.complete = true;
	}


	/// <summary>
	/// Counts a running upload and stores the request in uploadRequests at the index it will
	/// occupy.
	/// </summary>
	private IEnumerator HandleWWWProgress(object request, string method) {
		ShowUploadProgressBar();

		numberOfRunningUploads++;

		int index = uploadRequests.Count;

		uploadRequests.Add(request);

		WWW www = request as WWW;

		if(www != null) {
			// Polls every 0.1 s until the WWW finishes or reports an error.
			while(www != null && (www.error == null && !www.isDone)) {
				yield return new WaitForSeconds(0.1f);
			}
		}
		else {
			NativeWebRequest nwr = request as NativeWebRequest;

			// A native request is tracked until its upload progress reaches 1 or it reports an
			// error, not until the whole response arrives.
			while(nwr != null && nwr.error == null && nwr.uploadProgress < 1f) {
				yield return new WaitForSeconds(0.1f);
			}
		}

		// The slot is set to null rather than removed, so the stored indexes of other running
		// uploads stay valid.
		uploadRequests[index] = null;

		numberOfRunningUploads--;

		yield return null;
	}


	///<summary>
	/// Progress bars.
	///</summary>
	public void ShowUploadProgressBar() {
		// Creates the bar only once. Unity's bool test on an object is also false after it has
		// been destroyed, so a destroyed bar is created again.
		if(!progressBar) {
			progressBar = PopupManager.CreateUploadProgressBar(ReferenceManagerSplash.Instance.popupsCamera.gameObject, LanguageManager.Instance.GetTextValue("PopupContent3", true)).GetComponent<UploadProgressBar>();

			progressBar.sliderValue = 0f;
		}
	}


	///<summary>
	/// Miscellaneous.
	///</summary>
	private string GetToken(bool newToken = false) {
		// A new token is the MD5 hex of 24 random bytes, which is always 32 characters. Otherwise
		// the stored token is returned as it is, which may be empty.
		if(newToken) {
			byte[] number = new byte[24];
			randGenerator.GetBytes(number);

			return GetMd5Hash(number);
		}
		else {
			return m_sClientSessionToken;
		}
	}



	// Plain text
	public string GetMd5Hash(string input) {
		// A null input is logged and hashed as the empty string.
		if(input == null) {
			UnityEngine.Debug.LogError("GetMd5Hash input is null");
			input = "";
		}

		return GetMd5Hash(System.Text.Encoding.UTF8.GetBytes(input));
	}


	// Encoded
	private string GetMd5Hash(byte[] input) {
		byte[] hash = md5Hash.ComputeHash(input);

		// Create a new Stringbuilder to collect the bytes
		// and create a string.
		StringBuilder sb = new StringBuilder();

		// Loop through each byte of the hashed data 
		// and format each one as a hexadecimal string.
		
		for(int i = 0; i < hash.Length; i++) {
			// "x2" pads each byte to two lowercase hex digits, so byte 10 becomes "0a" and a
			// 16-byte hash gives 32 characters.
			sb.Append(hash[i].ToString("x2"));
		}

		// Return the hexadecimal string.
		return sb.ToString();
	}



	// Generate a unique ID.
	public string GenerateGUID() {
		return Guid.NewGuid().ToString();
	}
	

	// Test the user's password.
	public bool ComparePassword(string sPassword) {
		// Compares the hash of the given plain text with the stored hash m_sPassword.
		sPassword = GetMd5Hash(sPassword);
		return (sPassword == m_sPassword);
	}


	public void PasswordUpdated(string newPassword) {
		string newHash = GetMd5Hash(newPassword);

		// The local folder name holds the username, password hash and user id. It is renamed while
		// m_sPassword still holds the old hash, because the old path is built from it.
		if(newHash != m_sPassword) {
			Directory.Move(MakerAssets.PATH_ROOT + MakerAssets.Sanitise(m_sUsername, false) + "_" + m_sPassword + "_" + Instance.m_nUserID, MakerAssets.PATH_ROOT + MakerAssets.Sanitise(m_sUsername, false) + "_" + newHash + "_" + Instance.m_nUserID);

			m_sPassword = newHash;
		}

		// The clear-text copy is emptied, while the login input field receives the new password.
		m_sPasswordClear = "";

		LoginManager.Instance.passwordInputText = newPassword;

		// AutoLogin counts as on when the key is missing, so the new hash is saved by default.
		if(PlayerPrefs.GetInt("AutoLogin", 1) == 1) {
			PlayerPrefs.SetString("PasswordHash", m_sPassword);
			PlayerPrefs.Save();
		}

		// Paths are reset only after the folder move and the hash update.
		MakerAssets.Instance.SetPaths(false);

		if(localUserInfo != null) {
			// The stored secret is the new password, Base64-encoded from its UTF-8 bytes.
			localUserInfo.secret = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(newPassword));
			localUserInfo.Save();
		}
		else {
			MakerAssets.Instance.SetLocalUserInfo(true);
		}
	}

	

	///<summary>
	/// Login methods.
	///</summary>
	public void CreateAccount(string sEmail, string sPassword, string sDisplayName, GameObject pReceiver) {
		// The hash is stored locally, while the form carries the password as entered.
		m_sPassword = GetMd5Hash(sPassword);

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("password", sPassword);
		sQuery.AddField("email", sEmail);
		sQuery.AddField("displayname", sDisplayName);
		sQuery.AddField("method", "CreateAccount");

		m_bLoggingInOutInProgress = true;

		// Running in the background keeps the request coroutine going when the app loses focus.
		Application.runInBackground = true;

		// Account creation uses a 30 s timeout and three retries.
		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"CreateAccount",
									pReceiver, 30, 3));
	}

	public void CreateAccountWithUsername(string sUsername, string sPassword, GameObject pReceiver, string sGroupLoginUsername = null, string sCategoryName = "") {
		WWWForm sQuery = new WWWForm();
		sQuery.AddField("username", sUsername);
		sQuery.AddField("method", "CreateAccountWithUsername");
		sQuery.AddField("version", appVersion);
		sQuery.AddField("deviceType", UnityWebRequest.EscapeURL(SystemInfo.deviceType.ToString()));
		sQuery.AddField("deviceModel", UnityWebRequest.EscapeURL(SystemInfo.deviceModel));
		sQuery.AddField("deviceOS", UnityWebRequest.EscapeURL(SystemInfo.operatingSystem));
		sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));
		// The device fields are URL-escaped before they are added to the form.
		sQuery.AddField("language_code", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);

		if(!string.IsNullOrEmpty(teacherEmail))
			sQuery.AddField("teacherEmail", teacherEmail);

		// The uid_ref and service set by an earlier LoginWithOAuth2 call are sent along, linking
		// the new account to that login.
		if(!string.IsNullOrEmpty(oAuthUIDRef))
			sQuery.AddField("uid_ref", oAuthUIDRef);

		if(!string.IsNullOrEmpty(oAuthService))
			sQuery.AddField("oauth_service", oAuthService);

		// A normal account sends the password as entered together with a freshly generated token.
		// m_sPassword is not set in either branch.
		if(sGroupLoginUsername == null)
		{
			sQuery.AddField("password", sPassword);

			m_sClientSessionToken = GetToken(true);

			sQuery.AddField("token", m_sClientSessionToken);
		} else
		{
			string token = GetToken(false);

			// Group accounts reuse the current token, and the password is MD5(token +
			// m_sGroupPassword). For token "ab" and group value "cd", "abcd" is hashed.
			sPassword = GetMd5Hash(token + m_sGroupPassword);

			sQuery.AddField("password", sPassword);
			sQuery.AddField("token", token);

			sQuery.AddField("groupUsername", sGroupLoginUsername);
			sQuery.AddField("categoryName", sCategoryName);
		}

		m_bLoggingInOutInProgress = true;

		Application.runInBackground = true;

		// No retries, so a failure is reported after the first attempt.
		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"CreateAccountWithUsername",
									pReceiver, 60, 0));
	}

	public void LoginOrCreateUserWithEmail(string sEmail, string sPassword, GameObject pReceiver) {
		string plainPass = sPassword;

		m_sPassword = GetMd5Hash(sPassword);

		m_sClientSessionToken = GetToken(true);
		// The login proof is MD5(token + MD5(password)), sent next to the plain password so the
		// server can either log in or create the account.
		sPassword = GetMd5Hash(m_sClientSessionToken + m_sPassword);

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("email", sEmail);
      	sQuery.AddField("password", plainPass);
		sQuery.AddField("passwordToLogin", sPassword);
		// The email address also serves as the display name.
		sQuery.AddField("displayname", sEmail);
		sQuery.AddField("token", m_sClientSessionToken);
		sQuery.AddField("method", "LoginOrCreateUser");

		m_bLoggingInOutInProgress = true;

		Application.runInBackground = true;

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"LoginOrCreateUser",
									pReceiver, 60, 0));
	}


	// Get the list of initial hero mesh uids.
	public void GetInitialHeroMeshUids(GameObject pReceiver) {
		// The server session token goes in the password field. The default 20 s timeout and three
		// retries apply.
		string sPass = m_sSessionToken;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("password", sPass);
		sQuery.AddField("token", m_sClientSessionToken);
		sQuery.AddField("method", "GetInitialHeroMeshUids");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"GetInitialHeroMeshUids",
									pReceiver));
	}


	public void GetRandomUsername(string original, GameObject pReceiver) {
		// Same session-token and client-token pair as the hero mesh request, plus the original
		// name.
		string sPass = m_sSessionToken;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("password", sPass);
		sQuery.AddField("token", m_sClientSessionToken);
		sQuery.AddField("original", original);
		sQuery.AddField("method", "GetRandomUsername");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"GetRandomUsername",
									pReceiver));
	}


	public void LoginWithQR(string qrString, GameObject pReceiver) {
		// Reuses the stored client token instead of creating a new one.
		string sToken = GetToken(false);
		string sPass = m_sSessionToken;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("password", sPass);
		sQuery.AddField("token", sToken);
		sQuery.AddField("qrString", qrString);
		sQuery.AddField("method", "LoginWithQR");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"LoginWithQR",
									pReceiver, 60, 0, null, null));
	}


	public void AddQrCodeAtCheckpoint(string qrString, GameObject pReceiver) {
		string sToken = GetToken(false);
		string sPass = m_sSessionToken;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("username", m_sUsername);
		// The user id is sent only when logged in, while the username is always sent.
		if(m_bIsLoggedIn) sQuery.AddField("user_id", m_nUserID);
		sQuery.AddField("password", sPass);
		sQuery.AddField("token", sToken);
		sQuery.AddField("qrString", qrString);
		sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));
		sQuery.AddField("method", "AddQrCodeAtCheckpoint");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"AddQrCodeAtCheckpoint",
									pReceiver, 60, 0, null, null));
	}


	public void LoginWithOAuth2(string method, string authorizationCode, string accessToken, string oAuthServiceIn, bool isLogInProcess) {
		// A login made while already logged in, and not offline from login, counts as a checkpoint
		// login. It keeps the existing token, while a fresh login creates a new one.
		bool isCheckpointLogin = IsLoggedIn && !offlineFromLogin;

		m_sClientSessionToken = GetToken(!isCheckpointLogin);

		// A checkpoint login with no stored token still gets a new one.
		if(string.IsNullOrEmpty(m_sClientSessionToken))
			m_sClientSessionToken = GetToken(true);

		// A new uid_ref is made on each call and kept for a later CreateAccountWithUsername.
		oAuthUIDRef = GenerateGUID();
		oAuthService = oAuthServiceIn;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("uid_ref", oAuthUIDRef);
		sQuery.AddField("token", m_sClientSessionToken);
		sQuery.AddField("method", method);

		if(isCheckpointLogin) {
			sQuery.AddField("checkpoint", 1);
			sQuery.AddField("existingUserId", m_nUserID);
		}

		if(isLogInProcess)
			sQuery.AddField("login", 1);

		if(!string.IsNullOrEmpty(authorizationCode))
			sQuery.AddField("authorization_code", authorizationCode);

		if(!string.IsNullOrEmpty(accessToken))
			sQuery.AddField("access_token", accessToken);

		if(!string.IsNullOrEmpty(oAuthService))
			sQuery.AddField("oauth_service", oAuthService);

		sQuery.AddField("version", appVersion);
		sQuery.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
		sQuery.AddField("deviceType", UnityWebRequest.EscapeURL(SystemInfo.deviceType.ToString()));
		sQuery.AddField("deviceModel", UnityWebRequest.EscapeURL(SystemInfo.deviceModel));
		sQuery.AddField("deviceOS", UnityWebRequest.EscapeURL(SystemInfo.operatingSystem));
		sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));

		PlayerPrefs.SetInt("AutoLogin", 1);

		m_bLoggingInOutInProgress = true;

		// Replies always go to LoginManager's object, with a 120 s timeout and no retries.
		StartCoroutine(PerformQuery(m_sServiceUrl, sQuery, method, LoginManager.Instance.gameObject, 120, 0));
	}


	public void ApplePreLogin(GameObject pReceiver) {
		// Resets the third-party attempt counter that the Apple and Clever logins increment.
		thirdPartyLoginAttempts = 0;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("method", "ApplePreLogin");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"ApplePreLogin",
									pReceiver, 60, 0));
	}


	public void LoginWithAppleAppAuth(GameObject pReceiver, string appleUserIdentifier, byte[] jsonWebToken, byte[] authorizationToken) {
		thirdPartyLoginAttempts++;
		
		// A new pendingAppleUID is made before the guard, so it changes even when no request is
		// sent.
		pendingAppleUID = GenerateGUID();
		
		// The checkpoint case is an active challenge checkpoint or a visible settings panel.
		bool isCheckpointLogin = (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive) || UserSettings.Instance.settingsSettings.activeSelf;

		// A login already in progress blocks new requests, except for checkpoint logins.
		if(!m_bLoggingInOutInProgress || isCheckpointLogin) {
			WWWForm sQuery = new WWWForm();

			m_sClientSessionToken = GetToken(!isCheckpointLogin);

			sQuery.AddField("uid_ref", pendingAppleUID);
			sQuery.AddField("method", "LoginWithAppleAppAuth");
			sQuery.AddField("token", m_sClientSessionToken);
			sQuery.AddField("appleUserIdentifier", appleUserIdentifier);
			sQuery.AddField("appleID", "YOUR_APPLE_SERVICE_ID");
			// The identity and authorization tokens arrive as bytes and are sent as UTF-8 text.
			sQuery.AddField("jsonWebToken", System.Text.Encoding.UTF8.GetString(jsonWebToken));
			sQuery.AddField("authToken", System.Text.Encoding.UTF8.GetString(authorizationToken));

			// Exactly one of "checkpoint" or "login" is sent, unlike the OAuth2 path, which can
			// send both or neither.
			if(isCheckpointLogin) {
				sQuery.AddField("checkpoint", 1);
				sQuery.AddField("existingUserId", m_nUserID);
			}
			else
				sQuery.AddField("login", 1);

			sQuery.AddField("version", appVersion);
			sQuery.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
			sQuery.AddField("deviceType", UnityWebRequest.EscapeURL(SystemInfo.deviceType.ToString()));
			sQuery.AddField("deviceModel", UnityWebRequest.EscapeURL(SystemInfo.deviceModel));
			sQuery.AddField("deviceOS", UnityWebRequest.EscapeURL(SystemInfo.operatingSystem));
			sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));

			PlayerPrefs.SetInt("AutoLogin", 1);

			m_bLoggingInOutInProgress = true;

			StartCoroutine(PerformQuery(m_sServiceUrl,
										sQuery,
										"LoginWithAppleAppAuth",
										pReceiver, 60, 0));
		}
	}


	public void LoginWithApple(GameObject pReceiver) {
		thirdPartyLoginAttempts++;

		bool isCheckpointLogin = (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive) || UserSettings.Instance.settingsSettings.activeSelf;

		if(!m_bLoggingInOutInProgress || isCheckpointLogin) {
			WWWForm sQuery = new WWWForm();

			m_sClientSessionToken = GetToken(!isCheckpointLogin);

			// Sends pendingAppleUID, the field that LoginWithAppleAppAuth assigns, without making
			// a new one.
			sQuery.AddField("uid_ref", pendingAppleUID);
			sQuery.AddField("method", "LoginWithApple");
			sQuery.AddField("token", m_sClientSessionToken);

			if(isCheckpointLogin) {
				sQuery.AddField("checkpoint", 1);
				sQuery.AddField("existingUserId", m_nUserID);
			}
			else
				sQuery.AddField("login", 1);

			sQuery.AddField("version", appVersion);
			sQuery.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
			sQuery.AddField("deviceType", UnityWebRequest.EscapeURL(SystemInfo.deviceType.ToString()));
			sQuery.AddField("deviceModel", UnityWebRequest.EscapeURL(SystemInfo.deviceModel));
			sQuery.AddField("deviceOS", UnityWebRequest.EscapeURL(SystemInfo.operatingSystem));
			sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));

			PlayerPrefs.SetInt("AutoLogin", 1);

			m_bLoggingInOutInProgress = true;

			StartCoroutine(PerformQuery(m_sServiceUrl,
										sQuery,
										"LoginWithApple",
										pReceiver, 60, 0));
		}
	}


	public void CleverPreLogin(GameObject pReceiver) {
		thirdPartyLoginAttempts = 0;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("method", "CleverPreLogin");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"CleverPreLogin",
									pReceiver, 60, 0));
	}


	public void LoginWithClever(GameObject pReceiver) {
		thirdPartyLoginAttempts++;
		
		bool isCheckpointLogin = (ChallengeManager.Instance != null && ChallengeManager.CheckpointActive) || UserSettings.Instance.settingsSettings.activeSelf;

		if(!m_bLoggingInOutInProgress || isCheckpointLogin) {
			WWWForm sQuery = new WWWForm();

			m_sClientSessionToken = GetToken(!isCheckpointLogin);

			// Sends pendingCleverUID as uid_ref, under the same guard and checkpoint rules as the
			// Apple login.
			sQuery.AddField("uid_ref", pendingCleverUID);
			sQuery.AddField("method", "LoginWithClever");
			sQuery.AddField("token", m_sClientSessionToken);

			if(isCheckpointLogin) {
				sQuery.AddField("checkpoint", 1);
				sQuery.AddField("existingUserId", m_nUserID);
			}
			else
				sQuery.AddField("login", 1);

			sQuery.AddField("version", appVersion);
			sQuery.AddField("language", LanguageManager.Instance.CurrentlyLoadedCulture.languageCode);
			sQuery.AddField("deviceType", UnityWebRequest.EscapeURL(SystemInfo.deviceType.ToString()));
			sQuery.AddField("deviceModel", UnityWebRequest.EscapeURL(SystemInfo.deviceModel));
			sQuery.AddField("deviceOS", UnityWebRequest.EscapeURL(SystemInfo.operatingSystem));
			sQuery.AddField("deviceId", UnityWebRequest.EscapeURL(SystemInfo.deviceUniqueIdentifier));

			PlayerPrefs.SetInt("AutoLogin", 1);

			m_bLoggingInOutInProgress = true;

			StartCoroutine(PerformQuery(m_sServiceUrl,
										sQuery,
										"LoginWithClever",
										pReceiver, 60, 0));
		}
	}


	public void GoogleAuthPreLogin(GameObject pReceiver) {
		// Resets the third-party attempt counter before the Google login starts.
		thirdPartyLoginAttempts = 0;

		WWWForm sQuery = new WWWForm();
		sQuery.AddField("method", "GoogleAuthPreLogin");

		StartCoroutine(PerformQuery(m_sServiceUrl,
									sQuery,
									"GoogleAuthPreLogin",
									pReceiver, 60, 0));
	}
}
