using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using CyneRa;
using CyneRa.Utilities;
using CyneRa.PlatformPermissions;
using System.Security.Cryptography;
using SmartLocalization;
using DataModel;
using SimpleFileBrowser;

public class MakerAssets : MonoBehaviour
{

    public static MakerAssets Instance;

    // Why an account sync failed, as LoginManager reports it to PopupSyncUser.LoginUserResponse:
    // 0 when creating means the name is taken and when logging in the password is wrong, 1 the
    // user is not found, 2 the name is wrong and a suggestion came back.
    public enum EnuMakeAccountResult { ResultUsernameTaken = 0, ResultValidationFail = 0, ResultFail = 1, ResultUsernameWrongWithSuggestion = 2 }

    public delegate void TextureDelegate(Texture2D texture);
    public delegate void TextureFailedDelegate(string error);

    public List<DesignInfo> defaultDesigns = new List<DesignInfo>();

    GameObject loadItemInfoPopup;
    FileInputType currentInputType;

    [HideInInspector]
    string fileName;

    [HideInInspector]
    public bool isLoadingLocalDesigns, isLoadingLocalMeshes, isLoadingLocalUser;

    public bool imageShared;

    public static int hiResMinSize = 2048;

    public static string PATH_ROOT,
    PATH_MESHES,
    PATH_VIDEOS,
    PATH_TEXTURES,
    PATH_DESIGNS,
    PATH_USER_ROOT,
    PATH_USER_LIST,
    PATH_USER_CHALLENGES,
    PATH_EXPORT,
    PATH_IMPORT,
    PATH_TEMP_IMAGES,
    PATH_UI_TEXTURES,
    PATH_CARDS,
    PATH_ASSESSMENTS,
    PATH_HEX_CODES,
    PATH_DIALOGUES,
    PATH_AUDIO,
    PATH_ME_CHARACTERS,
    PATH_GHOSTS,
    PATH_TODO_TASKS,
    PATH_USER_TODO_TASKS;

    public static long ticksAtStart;

    public static bool showTimeStamps = false;

    public bool fileBrowserShowing;
    public bool lastFileBrowserWasSuccessful;

    public Coroutine loadLocalDesignCoroutine;
    public Coroutine loadLocalMeshCoroutine;

    void Awake()
    {
        ticksAtStart = System.DateTime.Now.Ticks;
        showTimeStamps = false;

        Instance = this;
    }

    void Start()
    {
        string serverPrefix = "default";
        string[] loginServerNameSplit = SocialManager.Instance.m_sApplicationServerAddress.Split('.');

        if(loginServerNameSplit.Length > 1)
        {
            string[] loginServerNameSplit2 = loginServerNameSplit[0].Split(new string[] {":/"}, StringSplitOptions.RemoveEmptyEntries);
            loginServerNameSplit2[1] = loginServerNameSplit2[1].Replace(":", "");

            serverPrefix = loginServerNameSplit2[1];
        }

        PATH_ROOT = Application.persistentDataPath + serverPrefix + "/";
        PATH_ME_CHARACTERS = Application.persistentDataPath + serverPrefix + "/MECharacters/";

        DirectoryInfo dataDirectoryInfo = new DirectoryInfo(PATH_ROOT);
        if (!dataDirectoryInfo.Exists)
        {
            dataDirectoryInfo.Create();
        }

        Directory.CreateDirectory(PATH_ME_CHARACTERS);

        LoadDefaultAssets();
    }


    public List<LocalUser> GetLocalUsers()
    {
        List<LocalUser> localUsers = new List<LocalUser>();
        DirectoryInfo dataDirectoryInfo = new DirectoryInfo(PATH_ROOT);

        List<DirectoryInfo> useLess = new List<DirectoryInfo>();

        foreach (var fileInfo in dataDirectoryInfo.GetDirectories())
        {
            if (fileInfo.Name == "_generators" || fileInfo.Name == "_temp" || fileInfo.Name == "challenges" || fileInfo.Name == "Audio" || fileInfo.Name == "MECharacters" || fileInfo.Name == "Ghosts")
            {
                continue;
            }

            //test for local user data

            //_1234567890
            int index = fileInfo.Name.LastIndexOf('_');
            if (index > 0)
            {
                int index3 = fileInfo.Name.LastIndexOf('_', index - 1);
                localUsers.Add(new LocalUser(fileInfo.Name.Substring(0, index3), fileInfo.Name.Substring(index3 + 1, index - index3 - 1), int.Parse(fileInfo.Name.Substring(index + 1)), fileInfo.FullName + "/"));
            }
            else
            {
                useLess.Add(fileInfo);
            }
        }

        for (int i = useLess.Count - 1; i >= 0; i--)
        {
            useLess[i].Delete(true);
        }

        return localUsers;
    }

    public string[] GetLocalUserNames()
    {
        List<LocalUser> localUsers = GetLocalUsers();

        string[] names = new string[localUsers.Count];

        for (int i = 0; i < localUsers.Count; i++)
        {
            names[i] = localUsers[i].username;
        }

        return names;
    }

    public static string Sanitise(string name, bool clean = false)
    {
        string legal = "";

        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];

            if ((c < ' ') || ("/\\<>:\"\'|?*%".Contains(c)))
            {
                legal += (clean) ? "" : "%" + ((int)c).ToString("X2");
            }
            else
            {
                legal += c.ToString();
            }
        }

        return legal;
    }

    public void RenameTempPath()
    {
        DirectoryInfo directoryInfo = new DirectoryInfo(PATH_ROOT + "_temp");

        string pathPrefix = Sanitise(SocialManager.Instance.m_sUsername) + "_" + SocialManager.Instance.m_sPassword + "_" + SocialManager.Instance.m_nUserID;

        directoryInfo.MoveTo(PATH_ROOT + pathPrefix);
    }

    public void SetPaths(bool useTempPath = false)
    {
        string serverPrefix = "default";
        string[] loginServerNameSplit = SocialManager.Instance.m_sApplicationServerAddress.Split('.');

        if (loginServerNameSplit.Length > 1)
        {
            string[] loginServerNameSplit2 = loginServerNameSplit[0].Split(new string[] { ":/" }, StringSplitOptions.RemoveEmptyEntries);
            loginServerNameSplit2[1] = loginServerNameSplit2[1].Replace(":", "");

            serverPrefix = loginServerNameSplit2[1];
        }

        string pathPrefix = useTempPath ? "_temp" : Sanitise(SocialManager.Instance.m_sUsername) + "_" + SocialManager.Instance.m_sPassword + "_" + SocialManager.Instance.m_nUserID;
        if (SocialManager.Instance.isImageMaker)
        {
            pathPrefix = "_generators";
        }

        Debug.Log("ServerPrefix " + serverPrefix);

        PATH_MESHES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Meshes/";
        PATH_VIDEOS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Videos/";
        PATH_TEXTURES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Textures/";
        PATH_DESIGNS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Designs/";
        PATH_EXPORT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Export/";
        PATH_IMPORT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Import/";
        PATH_TEMP_IMAGES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/TempImages/";
        PATH_UI_TEXTURES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UITextures/";
        PATH_CARDS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Cards/";
        PATH_HEX_CODES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/HexCodes/";
        PATH_ASSESSMENTS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Assessments/";

        PATH_USER_ROOT = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/";
        PATH_USER_LIST = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UserList/";
        PATH_USER_CHALLENGES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UserChallenges/";
        PATH_DIALOGUES = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/Dialogues/";

        PATH_AUDIO = Application.persistentDataPath + serverPrefix + "/Audio/";
        PATH_GHOSTS = Application.persistentDataPath + serverPrefix + "/Ghosts/";

        PATH_TODO_TASKS = Application.persistentDataPath + serverPrefix + "/TODOTasks/";
        PATH_USER_TODO_TASKS = Application.persistentDataPath + serverPrefix + "/" + pathPrefix + "/UserTODOTasks/";

        CreatePaths();

        Debug.Log("Local asset paths set. Screen resolution " + Screen.width + "," + Screen.height);

        if (!UnifiedHttpClient.useUnifiedHttpClient)
        {
            if (UnifiedHttpClient.gotHttpRequestException || UnifiedHttpClient.gotSystemWebProxyException || !UnifiedHttpClient.isUserInOfflineMode)
            {
                UnifiedHttpClient.SendLogFile("HttpClientTestFailed");
            }
        }
    }

    void CreatePaths()
    {
        string[] paths =
        {
#if UNITY_STANDALONE_WIN || UNITY_STANDALONE_OSX || UNITY_WINRT_8_0 || UNITY_EDITOR
            PATH_TEMP_IMAGES,
            PATH_UI_TEXTURES,
#endif
            PATH_MESHES,
            PATH_VIDEOS,
            PATH_TEXTURES,
            PATH_DESIGNS,
            PATH_USER_LIST,
            PATH_EXPORT,
            PATH_IMPORT,
            PATH_CARDS,
            PATH_TODO_TASKS,
            PATH_USER_TODO_TASKS,
            PATH_HEX_CODES,
            PATH_ASSESSMENTS,
            PATH_USER_CHALLENGES,
            PATH_DIALOGUES,
            PATH_AUDIO,
            PATH_GHOSTS
        };

        for (int i = 0; i < paths.Length; i++)
        {
            DirectoryInfo dataDirectoryInfo = new DirectoryInfo(paths[i]);
            if (!dataDirectoryInfo.Exists)
            {
                dataDirectoryInfo.Create();
            }
        }

        SetRunSettings();
    }

    public void LoadDefaultAssets()
    {
        TextAsset[] defaultAssets = Resources.LoadAll<TextAsset>("DefaultAssets/Designs");

        for (int i = 0; i < defaultAssets.Length; i++)
        {
            DesignInfo designInfo = new DesignInfo();
            designInfo.Deserialize(defaultAssets[i].bytes);

            defaultDesigns.Add(designInfo);
        }

        defaultAssets = Resources.LoadAll<TextAsset>("DefaultAssets/Meshes");

        for (int i = 0; i < defaultAssets.Length; i++)
        {
            DataModelMesh meshInfo = new DataModelMesh();
            try
            {
                meshInfo.DoDeserializeMetadata(defaultAssets[i].bytes);
            } catch (Exception ex)
            {
                Debug.Log("Mesh failed to load: " + defaultAssets[i].name + " ex " + ex.Message);
            }
            if (!meshInfo.unlocked && MeshManager.Instance.initialHeroMeshUids.Contains(meshInfo.uniqueID))
            {
                meshInfo.unlocked = true;
            }
            MeshManager.Instance.defaultMeshes.Add(meshInfo);
        }

        MeshManager.Instance.RemoveNonDefaultMeshes();

        if (PerfManager.Instance.IsLowMemoryDevice())
        {
            Resources.UnloadUnusedAssets();
        }
    }

    public IEnumerator LoadLocalContent(bool ignoreUserList = false)
    {
        while (ReferenceManagerStart.Instance == null)
        {
            yield return null;
        }
        if (showTimeStamps)
        {
            Debug.LogWarning("Timestamp: " + new TimeSpan(DateTime.Now.Ticks - ticksAtStart).TotalSeconds.ToString("N2") + " - MakerAssets->LoadUserContent timestamps");
        }

        isLoadingLocalDesigns = true;
        isLoadingLocalMeshes = true;
        isLoadingLocalUser = true;
        loadLocalDesignCoroutine = StartCoroutine(DesignManager.Instance.LoadLocalDesigns());
        loadLocalMeshCoroutine = StartCoroutine(MeshManager.Instance.LoadLocalMeshes());
        if (!ignoreUserList)
        {
            SetLocalUserInfo();
        }
    }


    public void SetLocalUserInfo(bool overwrite = false)
    {
        FileInfo fileInfo = new FileInfo(PATH_USER_ROOT + SocialManager.Instance.m_nUserID + ".user");
        if (fileInfo.Exists && !overwrite)
        {
            FileStream fileStream = fileInfo.OpenRead();
            UserInfo user = new UserInfo();
            byte[] fileContent = new byte[fileInfo.Length];
            fileStream.Read(fileContent, 0, fileContent.Length);
            fileStream.Close();
            user.Deserialize(fileContent);
            SocialManager.Instance.localUserInfo = user;
        }
        else
        {
            SocialManager.Instance.localUserInfo = new UserInfo();
            if (SocialManager.Instance.m_nUserID < 0)
            {
                if (LoginManager.Instance.loginUserPanel.activeInHierarchy)
                {
                    SocialManager.Instance.localUserInfo.secret = Convert.ToBase64String(Encoding.UTF8.GetBytes(LoginManager.Instance.passwordStep1Input[LoginManager.Instance.visibleIdx].value.Trim()));
                }
                else
                {
                    SocialManager.Instance.localUserInfo.secret = Convert.ToBase64String(Encoding.UTF8.GetBytes(LoginManager.Instance.offlineAddPasswordInput[LoginManager.Instance.visibleIdx].value.Trim()));
                }
            }
            else
            {
                SocialManager.Instance.localUserInfo.secret = Convert.ToBase64String(Encoding.UTF8.GetBytes(LoginManager.Instance.passwordInputText));
            }
            SocialManager.Instance.localUserInfo.curriculum = SocialManager.Instance.curriculum;
            SocialManager.Instance.localUserInfo.Save();
        }
    }

    public string GetOfflineUserInfoString()
    {
        List<string> s = new List<string>();
        List<LocalUser> localUsers = GetLocalUsers();
        for (int i = 0; i < localUsers.Count; i++)
        {
            FileInfo fileInfo = new FileInfo(localUsers[i].rootPath + localUsers[i].id + ".user");
            if (fileInfo.Exists)
            {
                FileStream fileStream = fileInfo.OpenRead();
                UserInfo user = new UserInfo();
                byte[] fileContent = new byte[fileInfo.Length];
                fileStream.Read(fileContent, 0, fileContent.Length);
                fileStream.Close();
                user.Deserialize(fileContent);

                string decodedPassword = "";
                if (user.secret != null)
                {
                    decodedPassword = Encoding.UTF8.GetString(Convert.FromBase64String(user.secret));
                }

                //check if password exists
                if (!string.IsNullOrEmpty(decodedPassword))
                {
                    s.Add("username: " + localUsers[i].username + ", password: " + decodedPassword);
                }
            }
        }
        return string.Join("\n", s.ToArray());
    }

    public void MoveCurrentDataToNewUser()
    {
        string oldUserRoot = MakerAssets.PATH_USER_ROOT;
        string oldDesignsRoot = MakerAssets.PATH_DESIGNS;
        string oldMeshRoot = MakerAssets.PATH_MESHES;
        string oldChallengesPath = MakerAssets.PATH_USER_CHALLENGES;
        string oldAssessmentsPath = MakerAssets.PATH_ASSESSMENTS;

        SetPaths();

        Debug.Log(string.Format("moving from {0} to {1}", oldDesignsRoot, PATH_DESIGNS));

        //move designs
        var d = new DirectoryInfo(oldDesignsRoot);
        FileInfo[] files = d.GetFiles();
        foreach (var file in files)
        {
            try
            {
                file.CopyTo((PATH_DESIGNS + file.Name), true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_DESIGNS + file.Name);
            }
        }

        //move meshes
        d = new DirectoryInfo(oldMeshRoot);
        files = d.GetFiles();
        foreach (var file in files)
        {
            try
            {
                file.CopyTo((PATH_MESHES + file.Name), true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_MESHES + file.Name);
            }
        }

        //move assessments
        d = new DirectoryInfo(oldAssessmentsPath);
        files = d.GetFiles();
        foreach (var file in files)
        {
            try
            {
                file.CopyTo((PATH_ASSESSMENTS + file.Name), true);
            }
            catch
            {
                Debug.Log("failed copying file " + PATH_ASSESSMENTS + file.Name);
            }
        }

        //move user challenges
        d = new DirectoryInfo(oldChallengesPath);
        files = d.GetFiles();
        foreach (var file in files)
        {
            FileStream fileStream = file.OpenRead();

            UserChallenge challenge = new UserChallenge();
            byte[] fileContent = new byte[file.Length];
            fileStream.Read(fileContent, 0, fileContent.Length);
            fileStream.Close();
            challenge.Deserialize(fileContent);
            //fix ids!
            challenge.userId = SocialManager.Instance.m_nUserID;
            if (challenge.assessment != null)
            {
                challenge.assessment.UserId = SocialManager.Instance.m_nUserID;
            }
            challenge.Save();
        }

        //delete old user folder
        d = new DirectoryInfo(oldUserRoot);
        d.Delete(recursive: true);

    }

    public List<string> GetLocalMeshListForCategory(List<DataModelMesh> meshes, bool includeLocked)
    {
        List<string> meshUIDs = new List<string>();
        var unlockedMeshes = meshes.Where(s => s.unlocked);
        unlockedMeshes = unlockedMeshes.OrderByDescending(s => s.unlockedOn).ToList();

        if (!includeLocked)
        {
            meshUIDs.AddRange(unlockedMeshes.Select(s => s.uniqueID));
            return meshUIDs;
        }
        meshes = meshes.Except(unlockedMeshes).ToList();
        meshes = meshes.OrderByDescending(s => s.useCount).ToList();
        meshUIDs.AddRange(unlockedMeshes.Select(s => s.uniqueID));
        int newMeshesToAdd = 50 - meshUIDs.Count;
        if (newMeshesToAdd > 0)
        {
            meshUIDs.AddRange(meshes.Take(newMeshesToAdd).Select(s => s.uniqueID));
        }
        return meshUIDs;
    }

    public Challenge GetDefaultPracticeChallenge()
    {
        string prefix = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);

        TextAsset challengeReward = Resources.Load<TextAsset>("challenges/" + prefix + "/advanced/" + 1011023 + ".chl");

        Challenge challenge = new Challenge();
        challenge.Deserialize(challengeReward.bytes);
        return challenge;
    }

    public DataModelTODOTask[] GetOnboardingTasks()
    {
        TextAsset[] onboardingTaskAssets = Resources.LoadAll<TextAsset>("OnboardingTasks/");

        DataModelTODOTask[] dParsedTasks = new DataModelTODOTask[onboardingTaskAssets.Length];

        int index = 0;
        foreach (TextAsset textAsset in onboardingTaskAssets)
        {
            DataModelTODOTask currentDMTaskInfo = new DataModelTODOTask();
            currentDMTaskInfo.Deserialize(textAsset.bytes);

            dParsedTasks[index] = currentDMTaskInfo;

            index++;
        }

        return dParsedTasks;
    }

    public DataModelUserTODOTask GetUserTODOTaskForTaskId(int taskId)
    {

        FileInfo fileInfo = new FileInfo(PATH_USER_TODO_TASKS + SocialManager.Instance.m_nUserID + "_" + taskId + ".utask");
        if (fileInfo.Exists)
        {
            FileStream fileStream = fileInfo.OpenRead();
            DataModelUserTODOTask userTODOTask = new DataModelUserTODOTask();
            byte[] fileContent = new byte[fileInfo.Length];

            fileStream.Read(fileContent, 0, fileContent.Length);
            fileStream.Close();

            userTODOTask.Deserialize(fileContent);
            return userTODOTask;
        }
        return null;
    }


    /// <summary>
    /// reads the local paths for a curriculum challenge, and attaches any completed UserChallenge in the MakerAssets.PATH_USER_CHALLENGES folder
    /// </summary>
    /// <param name="challengeId"></param>
    /// <returns></returns>
    public Challenge GetCurriculumChallenge(int challengeId)
    {
        string prefix = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);

        //try all the scripts folders
        for (int x = 1; x <= 9; x++)
        {
            TextAsset challengeReward = Resources.Load<TextAsset>("challenges/" + prefix + "/curriculum/" + x + "/" + challengeId + ".chl");
            if (challengeReward != null)
            {
                Challenge challenge = new Challenge();
                challenge.Deserialize(challengeReward.bytes);
                string[] userChallengePaths = Directory.GetFiles(MakerAssets.PATH_USER_CHALLENGES, string.Format("{0}_{1}_*", SocialManager.Instance.m_nUserID, challenge.id));
                if (userChallengePaths.Length != 0)
                {
                    foreach (string path in userChallengePaths)
                    {
                        FileInfo fileInfo = new FileInfo(path);
                        FileStream fileStream = fileInfo.OpenRead();
                        UserChallenge userChallenge = new UserChallenge();
                        byte[] fileContent = new byte[fileInfo.Length];
                        fileStream.Read(fileContent, 0, fileContent.Length);
                        fileStream.Close();
                        userChallenge.Deserialize(fileContent);
                        challenge.userChallenges.Add(userChallenge);
                    }
                    if (userChallengePaths.Length > 1)
                    {
                        challenge.userChallenges = challenge.userChallenges.OrderBy(uc => uc.createdAt).ToList();
                    }
                }
                return challenge;
            }
        }

        return null;
    }

    /// <summary>
    /// Gets a tutorial with a certain id...  This is the ID, not the challenge ID.  Used for navigating to the camera tutorial etc outside of the Challenge structure.
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public Challenge GetTutorialWithId(int id)
    {
        string prefix = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.StartsWith("zh") ? "zh" : "en";

        TextAsset challengeReward = Resources.Load<TextAsset>("challenges/" + prefix + "/tutorial/" + id + ".chl");
        if (challengeReward != null)
        {
            Challenge challenge = new Challenge();
            challenge.Deserialize(challengeReward.bytes);
            return challenge;
        }
        return null;
    }

    /// <summary>
    /// Returns the challenges in the order that they appear on the server.  AssessmentChallenges are excluded.
    /// </summary>
    /// <param name="challengeType"></param>
    /// <param name="curriculum"></param>
    /// <returns></returns>
    public List<Challenge> GetChallenges(int challengeType, int curriculum = -1)
    {
        Challenge.ChallengeType type = (Challenge.ChallengeType)challengeType;

        List<Challenge> challenges = new List<Challenge>();

        string path = string.Empty;
        string prefix = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);

        //check for a path based file path first
        
        if (type == Challenge.ChallengeType.curriculum)
        {
            path = MakerAssets.PATH_ROOT + "challenges/paths/" + prefix + "/" + curriculum.ToString() + "/";
            DirectoryInfo theFolder = new DirectoryInfo(path);
            if (theFolder.Exists)
            {
                FileInfo[] Files = theFolder.GetFiles();
                foreach (FileInfo file in Files)
                {
                    FileStream fileStream = file.OpenRead();
                    byte[] fileContent = new byte[file.Length];
                    fileStream.Read(fileContent, 0, fileContent.Length);
                    fileStream.Close();
                    Challenge currentChallenge = new Challenge();
                    currentChallenge.Deserialize(fileContent);
                    challenges.Add(currentChallenge);
                }
            }
        }

        //if the custom paths failed to load, try the default ones
        if (challenges.Count == 0)
        {
            if (challengeType == (int)Challenge.ChallengeType.none)
            {
                type = Challenge.ChallengeType.advanced;
            }

            path = "challenges/" + prefix + "/" + type.ToString() + "/";
            if (type == Challenge.ChallengeType.curriculum)
            {
                path += curriculum.ToString() + "/";
            }
            TextAsset[] challengeAssetInfos = Resources.LoadAll<TextAsset>(path);
            foreach (TextAsset challengeInfo in challengeAssetInfos)
            {
                Challenge currentChallenge = new Challenge();
                currentChallenge.Deserialize(challengeInfo.bytes);
                challenges.Add(currentChallenge);
            }
        }

        foreach (Challenge c in challenges)
        {
            string[] userChallengePath = Directory.GetFiles(MakerAssets.PATH_USER_CHALLENGES, string.Format("{0}_{1}_*", SocialManager.Instance.m_nUserID, c.id));
            if (userChallengePath.Length != 0)
            {
                foreach (string path2 in userChallengePath)
                {
                    FileInfo fileInfo = new FileInfo(path2);
                    FileStream fileStream = fileInfo.OpenRead();

                    UserChallenge userChallenge = new UserChallenge();
                    byte[] fileContent = new byte[fileInfo.Length];

                    fileStream.Read(fileContent, 0, fileContent.Length);
                    fileStream.Close();

                    userChallenge.Deserialize(fileContent);

                    c.userChallenges.Add(userChallenge);
                }
                if (userChallengePath.Length > 1)
                {
                    c.userChallenges = c.userChallenges.OrderBy(x => x.createdAt).ToList();
                }
            }
        }
        challenges = challenges.OrderBy(x => x.idx).ToList();
        
        if (challengeType != (int)Challenge.ChallengeType.assessmentCalibration)
        {
            int numCompleted = 0;
            int numCompletedCamTutsBeforeWeek1 = 0;
            int numLockedCamTutsBeforeWeek1 = 0;
            bool subLockStarted = false;
            foreach (Challenge c in challenges)
            {
                bool hasBeenCompleted = false;
                foreach (UserChallenge u in c.userChallenges)
                {
                    if (u.status == "complete")
                    {
                        hasBeenCompleted = true;
                    }
                }

                bool isCameraTutorial = c.challengeType == default(Challenge.ChallengeType) && c.IsCameraTutorial;

                //only count the first 3 camera tutorials...  The camera tutorials should always be first, so this special logic shouldn't interfere
                //with the rest of the challenge progression system
                if (hasBeenCompleted && !subLockStarted)
                {
                    if (isCameraTutorial)
                    {
                        numCompletedCamTutsBeforeWeek1++;
                    }
                    else
                    {
                        numCompleted++;
                    }
                }
                else if (!isCameraTutorial) // challenges besides the camera tutorials, that have not been completed, will get the subsequent challenges to lock
                {
                    subLockStarted = true;
                }
                else //a camera tut, that has not been completed, and yet we have still have not started locking things yet (ie not here the camera tuts are in the /col)
                {
                    numLockedCamTutsBeforeWeek1++;
                }
            }
            
            if (numCompleted > 1)
            {
                //add in completed camera tutorials on the second unlock and after, to the numCompleted
                numCompleted += numLockedCamTutsBeforeWeek1 + numCompletedCamTutsBeforeWeek1;
            }
            else
            {
                //add in the max of the camera tutorials, to the number completed, but don't mark any as complete yet other than week 1
                numCompleted += numCompletedCamTutsBeforeWeek1;
                subLockStarted =  true;
            }
            ChallengeManager.Instance.numCompleted = numCompleted;
        }
        
        Debug.Log("loaded challenges of type " + challengeType + " (curriculum " + curriculum + ") from " + path + " - got " + challenges.Count);
        
        return challenges;
    }


    public Challenge GetDailyChallenge()
    {
        // load from files and look for/load local UserChallenge
        string prefix = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode.Substring(0, 2);

        TextAsset[] challengeAssetInfos = Resources.LoadAll<TextAsset>("challenges/" + prefix + "/daily/");
        int daysSinceStart = (int)(DateTime.Now - DateTime.Parse("2021-01-02")).TotalDays;  // assumes there are 7 only
        int index = daysSinceStart % challengeAssetInfos.Length;

        Challenge dailyChallenge = new Challenge();
        dailyChallenge.Deserialize(challengeAssetInfos[index].bytes);

        string[] userChallengePath = Directory.GetFiles(MakerAssets.PATH_USER_CHALLENGES, string.Format("{0}_{1}_*", SocialManager.Instance.m_nUserID, dailyChallenge.id));
        if (userChallengePath.Length != 0)
        {
            foreach (string path2 in userChallengePath)
            {
                FileInfo fileInfo = new FileInfo(path2);
                FileStream fileStream = fileInfo.OpenRead();

                UserChallenge userChallenge = new UserChallenge();
                byte[] fileContent = new byte[fileInfo.Length];

                fileStream.Read(fileContent, 0, fileContent.Length);
                fileStream.Close();

                userChallenge.Deserialize(fileContent);

                dailyChallenge.userChallenges.Add(userChallenge);
            }

            if (userChallengePath.Length > 1)
            {
                dailyChallenge.userChallenges = dailyChallenge.userChallenges.OrderBy(x => x.createdAt).ToList();
            }
        }
        ChallengeManager.Instance.dailyChallenge = dailyChallenge;

        return dailyChallenge;
    }

    public void UpdateUserChallenge(Challenge challenge, int userId, string designUid, string status, DataModel.DataModelAssessment assessment = null, int score = -1, int score2 = -1, int score3 = -1, int bestScore = -1)
    {
        if (challenge.UserChallenge == null || challenge.UserDesignUID != designUid)
        {
            UserChallenge newChallenge = new UserChallenge();
            newChallenge.challengeId = challenge.id;
            newChallenge.userId = userId;
            newChallenge.createdAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc).ToLocalTime();
            challenge.userChallenges.Add(newChallenge);
        }
        challenge.UserChallenge.designUID = designUid;
        challenge.UserChallenge.status = status;
        if (score != -1)
        {
            challenge.UserChallenge.score = score;
        }
        if (score2 != -1)
        {
            challenge.UserChallenge.score2 = score2;
        }
        if (score3 != -1)
        {
            challenge.UserChallenge.score3 = score3;
        }

        if (bestScore != -1)
        {
            challenge.UserChallenge.bestScore = bestScore;
        }
        if (!string.IsNullOrEmpty(designUid))
        {
            DesignInfo d = DesignManager.Instance.GetDesign(designUid);
            if (d != null)
            {
                if (d.designType == challenge.module)
                {
                    d.linkedId = challenge.id;
                    d.challengeType = (int)challenge.challengeType;
                    d.linkedStatus = status;
                    d.linkedTitle = challenge.title;
                    if (status == "pass" || status == "fail")
                    {
                        d.locked = true;
                    }
                    d.SaveMetadata(true);
                }
                else
                {
                    challenge.UserChallenge.designUID = "";
                }
            }
        }
        if (assessment != null)
        {
            challenge.UserChallenge.assessment = assessment;
        }
        if (!SocialManager.Instance.m_bIsConnectedToInternet)
        {
            challenge.UserChallenge.isSynced = false;
        }
        challenge.UserChallenge.updatedAt = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc).ToLocalTime();
        challenge.UserChallenge.Save();
    }

    public UserChallenge GetLocalUserChallenge(int userId, int challengeId, string designUID)
    {
        FileInfo fileInfo = new FileInfo(PATH_USER_CHALLENGES + userId + "_" + challengeId + "_" + designUID + ".uchl");
        if (fileInfo.Exists)
        {
            FileStream fileStream = fileInfo.OpenRead();
            UserChallenge userChallenge = new UserChallenge();
            byte[] fileContent = new byte[fileInfo.Length];

            fileStream.Read(fileContent, 0, fileContent.Length);
            fileStream.Close();

            userChallenge.Deserialize(fileContent);
            return userChallenge;
        }
        return null;
    }

    public void DeleteUserChallengeWithDesignUid(string designUid)
    {
        string[] paths = Directory.GetFiles(MakerAssets.PATH_USER_CHALLENGES, "*.uchl");

        if (paths.Length != 0)
        {
            foreach (string path2 in paths)
            {
                //match the end of the file name
                int designUidLastIdx = path2.LastIndexOf('_');
                if (designUidLastIdx != -1 && designUidLastIdx + 36 < path2.Length && path2.Substring(designUidLastIdx + 1, 36) == designUid)
                {
                    Debug.Log("deleting user challenge with design uid " + designUid + " from disk");
                    FileInfo info = new FileInfo(path2);
                    info.Delete();
                }
            }
        }
    }

    /// <summary>
    /// Clean any challenges that are no longer on the server... can happen if we're on the development server and some challenges have been deleted...
    /// </summary>
    /// <param name="pathChallenges"></param>
    /// <param name="curriculum"></param>
    public void CleanPathChallenges(List<Challenge> pathChallenges, string languagePrefix, int curriculum)
    {
        DirectoryInfo theFolder = new DirectoryInfo(MakerAssets.PATH_ROOT + "challenges/curriculum/" + languagePrefix + "/" + curriculum.ToString() + "/");
        if (theFolder.Exists)
        {
            FileInfo[] Files = theFolder.GetFiles();
            if (Files.Length != 0)
            {
                foreach (FileInfo file in Files)
                {
                    int extensionStart = file.Name.IndexOf('.');
                    int challengeId = -1;
                    int.TryParse(file.Name.Substring(0, extensionStart), out challengeId);
                    if (challengeId > 0)
                    {
                        if (!pathChallenges.Exists(new Predicate<Challenge>(delegate (Challenge x) { return x.id == challengeId; })))
                        {
                            //remove the file
                            file.Delete();
                        }
                    }
                }
            }
        }
    }

    public static void SetRunSettings()
    {
        if (!PlayerPrefs.HasKey("AutoLogin"))
        {
            PlayerPrefs.SetInt("AutoLogin", 1);
        }
        if (!PlayerPrefs.HasKey("DefaultUserPassword"))
        {
            //create a pass from md5 hash
            MD5 mD5 = new MD5CryptoServiceProvider();
            string s = SystemInfo.deviceUniqueIdentifier;

            for (int i = s.Length; i >= 0; i -= 3)
            {
                s = s.Insert(i, i.ToString());
            }

            byte[] inputData = Encoding.ASCII.GetBytes(s);
            byte[] md5Data = mD5.ComputeHash(inputData);

            StringBuilder strBuilder = new StringBuilder();
            for (int i = 0; i < md5Data.Length; i++)
            {
                strBuilder.Append(md5Data[i].ToString("x2"));
            }

            PlayerPrefs.SetString("DefaultUserPassword", strBuilder.ToString());
        }
        if (!PlayerPrefs.HasKey("DefaultHumanPassword") || PlayerPrefs.GetString("DefaultHumanPassword", "") == String.Empty)
        {
            //generate pass with the array
            string[] animalArray = { "cat", "dog", "wolf", "lion", "bull", "fish", "bird", "bear", "fox" };
            byte[] randomBytes = new byte[2];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            string password = animalArray[randomBytes[0] % animalArray.Length] + (randomBytes[1] % 9);
            PlayerPrefs.SetString("DefaultHumanPassword", password);
        }
        PlayerPrefs.Save();
    }

    public void OpenBrowserWindow(string sURL)
    {
        Application.OpenURL(sURL);
    }

    public IEnumerator ShowFileInput(FileInputType inputType, int objectType = 0)
    {
        if (inputType == FileInputType.Stl || inputType == FileInputType.Zip)
        {
            if (NotificationsManager.Instance.currentlyDisplayedInAppNotification != null && NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "design_stl_ready")
            {
                DesignInfo di = DesignManager.Instance.GetDesign(NotificationsManager.Instance.currentlyDisplayedInAppNotification.target_uid);
                if (di != null)
                {
                    fileName = di.title;
                }
                else
                {
                    fileName = NotificationsManager.Instance.currentlyDisplayedInAppNotification.message;
                }
            }
            else if (NotificationsManager.Instance.messageScroller._selectedGroupNotification != null && NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "stl_ready")
            {
                fileName = NotificationsManager.Instance.messageScroller._selectedGroupNotification.param1;//just set the title at this point... for 3d printing
                NotificationsManager.Instance.messageScroller.downloadingSTLPanel.SetActive(false);
                NotificationsManager.Instance.messageScroller.saveSTLPanel.SetActive(true);
            }
        }
        else
        {
            fileName = (inputType == FileInputType.Log) ? "output.log" : ((inputType == FileInputType.Screenshot) ? (GetSnapShot.Instance.snapShotTexture).name : "");
        }

        StoragePermission.RequestWindowsStoragePermission();
        string popupContent = "PopupContentPermissionGalleryWindows";
        while (!StoragePermission.hasCheckedStoragePermission)
        {
            yield return null;
        }

        if (!StoragePermission.isStoragePermission)
        {
            //if the permission has been rejected, set a popup
            LanguageManager localization = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitlePermissionGallery"), localization.GetTextValue(popupContent), localization.GetTextValue("ButtonOk"));
        }
        else
        {
            StartCoroutine(ShowFileInputCoroutine(inputType, objectType));
        }
    }

    public IEnumerator ShowFileInputCoroutine(FileInputType inputType, int objectType = 0)
    {
        fileBrowserShowing = true;

        currentInputType = inputType;

        if (fileName == string.Empty)
        {
            fileName = LanguageManager.Instance.GetTextValue("DetailsPanel31", false);
        }

        loadItemInfoPopup = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject, true);
        loadItemInfoPopup.GetComponent<LoadingIndicator>().SetSize(new Vector3(Screen.width, Screen.height, 1));

        if (currentInputType == FileInputType.Screenshot)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "jpg" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.MovieCapture)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "mp4" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Stl)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "stl" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Zip)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "zip" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Text || currentInputType == FileInputType.Test)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "txt" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Log)
        {
            FileBrowser.SaveFilePanel("", "", "", fileName, new string[] { "log" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Mesh)
        {
            FileBrowser.OpenFilePanel("", "", new string[] { "stl", "obj" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Video)
        {
            FileBrowser.OpenFilePanel("", "", new string[] { "mp4" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else if (currentInputType == FileInputType.Report)
        {
            FileBrowser.OpenFolderPanel("", "", LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }
        else
        {
            FileBrowser.OpenFilePanel("", System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures), new string[] { "png", "jpg", "jpeg" }, LanguageManager.Instance.GetTextValue("ButtonOk"), OnFileSelected);
        }

        yield return null;
    }

    public void HideFileInput()
    {
    }

    private void OnFileSelected(bool canceled, string path)
    {
        if (canceled)
        {
            PickerCancelled();
        }
        else
        {
            FileSelectedCallback(path);
        }
    }

    private void FileSelectedCallback(string path)
    {
        fileBrowserShowing = false;
        HideLoadingIndicator();
        if (path.Length < 4)
        {
            PickerCancelled();
        }
        else if (currentInputType == FileInputType.Video)
        {
            if (!path.ToUpper().EndsWith(".MP4"))
            {
                PickerCancelled();
                LanguageManager localization = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle46"), localization.GetTextValue("PopupContent33"), localization.GetTextValue("ButtonOk"));
            }
        }
        else if (currentInputType == FileInputType.Mesh)
        {
            if (!path.ToUpper().EndsWith(".SVG") && !path.ToUpper().EndsWith(".STL") && !path.ToUpper().EndsWith(".OBJ"))
            {
                PickerCancelled();
                LanguageManager localization = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle50"), localization.GetTextValue("PopupContent35"), localization.GetTextValue("ButtonOk"));
            }
            else
            {
                FileInfo fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                {
                    path = path.Replace("%20", " ");
                    fileInfo = new FileInfo(path);
                }

                string type = Path.GetExtension(path);

                AnalyticsManager.Instance.LogEvent("Shaper:Import:Success");

                Debug.Log("FileSelectedCallback " + path + " type " + type);

                if (path.ToUpper().EndsWith(".STL") || path.ToUpper().EndsWith(".OBJ"))
                {
                    StartCoroutine(MeshImporter.Instance.StartMeshUpload(path));
                }
                else if (fileInfo.Exists)
                {
                    if (fileInfo.Length > 20000000)//20mb
                    {
                        LanguageManager localization = LanguageManager.Instance;
                        PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle45"), localization.GetTextValue("PopupContentFileSizeError"), localization.GetTextValue("ButtonOk"));
                        return;
                    }
                    FileStream fileStream = fileInfo.OpenRead();
                    byte[] fileContent = new byte[fileInfo.Length];
                    fileStream.Read(fileContent, 0, fileContent.Length);
                    fileStream.Close();

                    fileName = Path.GetFileNameWithoutExtension(path);
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = System.DateTime.Now.ToShortTimeString();
                    }

                    SvgToMesh(ref fileContent, new[] { "shaper" }, true);
                }
            }
        }
        else if (currentInputType == FileInputType.Stl || currentInputType == FileInputType.Photo)
        {
            string extension = Path.GetExtension(path).ToUpper();
            Debug.Log("FileSelectedCallback " + path + " extension " + extension);
            if (extension != ".PNG" && extension != ".JPG" && extension != ".JPEG")
            {
                PickerCancelled();
                LanguageManager localization = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup((currentInputType == FileInputType.Stl) ? localization.GetTextValue("PopupTitle47") : localization.GetTextValue("PopupTitle49"), localization.GetTextValue("PopupContent34"), localization.GetTextValue("ButtonOk"));
            }
            else
            {
                ImagePickerChoseImage(path);
            }
        }
        else if (currentInputType == FileInputType.Text)
        {
            string extension = Path.GetExtension(path);
#if UNITY_WINRT_8_0
			if (extension == null || extension == "") {
				extension = ".txt";
				path += extension;
			}
            extension = extension.ToUpper ();
			//start writing data

            string contents = GetOfflineUserInfoString();
            File.WriteAllText (path, contents);

			lastFileBrowserWasSuccessful = true;
			LoginManager.Instance.teacherPasswordPanel [LoginManager.Instance.visibleIdx].SetActive (false);
#elif UNITY_STANDALONE
			if (extension == null || extension == "") {
				extension = ".txt";
				path += extension;
			}
            extension = extension.ToUpper ();
			string contents = GetOfflineUserInfoString ();
			File.WriteAllText (path, contents);
			lastFileBrowserWasSuccessful = true;
			LoginManager.Instance.teacherPasswordPanel [LoginManager.Instance.visibleIdx].SetActive (false);
			System.Diagnostics.Process.Start ("explorer.exe", ("/root,\"" + path + "\"").Replace ('/', '\\'));
#endif
        }
        else if (currentInputType == FileInputType.Test)
        {
#if !UNITY_WINRT_8_0
            string extension = Path.GetExtension(path);
            if (extension == null || extension == "")
            {
                extension = ".txt";
                path += extension;
            }
            extension = extension.ToUpper();
            File.WriteAllText(path, ActivityRecorder.Instance.WriteToString());
            lastFileBrowserWasSuccessful = true;
#endif
        }
        else if (currentInputType == FileInputType.Log)
        {
            string extension = Path.GetExtension(path);
            if (extension == null || extension == "")
            {
                extension = ".log";
                path += extension;
            }
            extension = extension.ToUpper();

            byte[] debugLogData = System.Convert.FromBase64String(SocialManager.Instance.GetOutputLogData());
            string debugLogString = System.Text.Encoding.UTF8.GetString(debugLogData);

            File.WriteAllText(path, debugLogString);

            lastFileBrowserWasSuccessful = true;


        }
        else if (currentInputType == FileInputType.Screenshot)
        {
            string extension = Path.GetExtension(path);
            if (extension == null || extension == "")
            {
                extension = ".jpg";
                path += extension;
            }
            extension = extension.ToUpper();
            if (extension != ".PNG" && extension != ".JPG" && extension != ".JPEG")
            {
                PickerCancelled();
            }
            else
            {
                string finalPath = Path.ChangeExtension(path, ".jpg");
                //raw bytes are not displaying on exif viewers... let's use a texture and save to jpg instead
                ImageCompression.EncodeJPGToFile(GetSnapShot.Instance.snapShotTexture, 95, finalPath);

                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.Stl)
        {
            string extension = Path.GetExtension(path);
            if (extension == null || extension == "")
            {
                extension = ".stl";
                path += extension;
            }
            extension = extension.ToUpper();
            if (extension != ".STL")
            {
                PickerCancelled();
            }
            else
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (NotificationsManager.Instance.currentlyDisplayedInAppNotification != null && NotificationsManager.Instance.currentlyDisplayedInAppNotification.type == "design_stl_ready")
                {
                    File.Move(NotificationsManager.Instance.currentlyDisplayedInAppNotification.location, path);
                    NotificationsManager.Instance.CloseNotification(-1);
                }
                else if (NotificationsManager.Instance.messageScroller._selectedGroupNotification != null && NotificationsManager.Instance.messageScroller._selectedGroupNotification.groupType == "stl_ready")
                {
                    File.Move(MakerAssets.PATH_DESIGNS + NotificationsManager.Instance.messageScroller._selectedGroupNotification.targetId + (NotificationsManager.Instance.messageScroller._selectedGroupNotification.IsZip ? ".zip" : ".stl"), path);
                }
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.Zip)
        {
            string extension = Path.GetExtension(path);
            if (extension == null || extension == "")
            {
                extension = ".zip";
                path += extension;
            }
            extension = extension.ToUpper();
            if (extension != ".ZIP")
            {
                PickerCancelled();
            }
            else
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(NotificationsManager.Instance.currentlyDisplayedInAppNotification.location, path);
                lastFileBrowserWasSuccessful = true;
            }
        }
        else if (currentInputType == FileInputType.MovieCapture)
        {
            if (Path.GetExtension(path).ToUpper() != ".MP4")
            {
                path += ".mp4";
            }

            if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(HelpManager.Instance._currentMovie.path) && File.Exists(HelpManager.Instance._currentMovie.path))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(HelpManager.Instance._currentMovie.path, path);
                HelpManager.Instance._currentMovie.path = path;
            }
            lastFileBrowserWasSuccessful = true;

        }
        else if (currentInputType == FileInputType.Report)
        {
            ReportGenerator.Instance.GenerateReportAtLocation(path);
        }
    }

    private void FileCanceledCallback()
    {
        HideLoadingIndicator();
        PickerCancelled();
    }

    public void ShowLoadingIndicator(bool showSpinner = true)
    {
        loadItemInfoPopup = PopupManager.CreateLoadingIndicator(ReferenceManagerSplash.Instance.popupsCamera.gameObject, true);
        loadItemInfoPopup.GetComponent<LoadingIndicator>().SetSize(new Vector3(Screen.width, Screen.height, 1));

        if (!showSpinner)
        {
            loadItemInfoPopup.GetComponent<LoadingIndicator>().spinner.gameObject.SetActive(false);
        }
    }

    public void HideLoadingIndicator()
    {
        if (loadItemInfoPopup != null)
        {
            Destroy(loadItemInfoPopup);
            loadItemInfoPopup = null;
        }
    }

    private void PickerCancelled()
    {
        fileBrowserShowing = false;
        lastFileBrowserWasSuccessful = false;
        HideLoadingIndicator();
        if (currentInputType == FileInputType.Mesh)
        {
            AnalyticsManager.Instance.LogEvent("Shaper:Import:Cancelled");
        }
    }

    private void ImagePickerChoseImage(string imagePath)
    {
        lastFileBrowserWasSuccessful = true;
        Debug.Log("ImagePickerChoseImage " + imagePath);
        imagePath = imagePath.Replace('/', System.IO.Path.DirectorySeparatorChar);
        StartCoroutine(TextureFromFileAtPath("file://" + imagePath, TextureLoaded, TextureLoadFailed));
    }

    public void MeshPickerChoseMesh(string shapePath, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer)
    {
        fileName = Path.GetFileNameWithoutExtension(shapePath);
        if (string.IsNullOrEmpty(fileName))
        {
            fileName = System.DateTime.Now.ToShortTimeString();
        }

        FileInfo fileInfo = new FileInfo(shapePath);
        if (!fileInfo.Exists)
        {
            LoadMeshFromFile("", "File does not exist");
            return;
        }
        HideLoadingIndicator();
        FileStream fileStream = fileInfo.OpenRead();
        byte[] fileContent = new byte[fileStream.Length];
        fileStream.Read(fileContent, 0, fileContent.Length);
        fileStream.Close();

        if (shapePath.ToUpper().EndsWith("SVG"))
        {
            SvgToMesh(ref fileContent, aTags, bIsInDrawer);
        }
        else
        {
            StlToMesh(SocialManager.Instance.GenerateGUID(), shapePath, ref fileContent, placeOnZPlane, aTags, bIsInDrawer, bIsInToyDesignerDrawer);
        }
    }

    private IEnumerator TextureFromFileAtPath(string filePath, TextureDelegate del, TextureFailedDelegate errorDel)
    {
        using (WWW www = new WWW(filePath))
        {
            yield return www;

            if (www.error != null)
            {
                if (errorDel != null)
                {
                    errorDel(www.error);
                }
            }
            else
            {
                Texture2D texture = www.texture;
                if (texture != null)
                {
                    texture.name = filePath;
                    del(texture);
                }
                else
                {
                    errorDel("null texture");
                }
            }
        }
    }

    public IEnumerator SaveImageForSharing(string title)
    {
        ShapeManager.Instance.showLogo = true;
        bool paletteButtonsActive = ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.activeSelf;
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
        yield return StartCoroutine(ShapeManager.Instance.GetSnapshotAndSave(false, false, true));
        ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(paletteButtonsActive);
        ShapeManager.Instance.showLogo = false;
        if (title == "")
        {
            title = string.Format("{0:yyyy-MM-dd_hh-mm-ss-tt}", DateTime.Now);
        }
        GetSnapShot.Instance.snapShotTexture.name = title;
        lastFileBrowserWasSuccessful = false;
        yield return StartCoroutine(ShowFileInput(FileInputType.Screenshot));
        while (fileBrowserShowing)
        {
            yield return null;
        }
        if (lastFileBrowserWasSuccessful && CompleteStepsHandler.Instance.buttonShields[2].activeSelf)
        {
            CompleteStepsHandler.Instance.AdvanceCompleteStep();
        }
        if (DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.saveImage)
        {
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            LoginManager.Instance.OnBackButtonClicked();
        }
    }

    public IEnumerator ShareVideo()
    {
        yield return null;
    }

    public void TextureLoaded(Texture2D texture)
    {
        HideLoadingIndicator();
        DesignInfo selectedDesign = ShapeManager.Instance.GetDesign();
        Debug.Log("TextureLoaded " + selectedDesign);
        if (selectedDesign != null && selectedDesign.designType == EnuDesignType.Voxel && World.Instance != null)
        {
            World.Instance.CreateBlockerImage(texture);
        }
        else
        {
            FinishLoadingTexture(texture);
        }
    }

    public void TextureLoadFailed(string error)
    {
        LoadTextureFromFile("", error);
    }

    private void LoadTextureFromFile(string stringData)
    {
        LoadTextureFromFile(stringData, "");
    }

    private void LoadTextureFromFile(string stringData, string error = "")
    {
        HideLoadingIndicator();

        if (stringData == "")
        {
            LanguageManager localization = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup((currentInputType == FileInputType.Stl) ? localization.GetTextValue("PopupTitle47") : localization.GetTextValue("PopupTitle49"), localization.GetTextValue("PopupContent34"), localization.GetTextValue("ButtonOk"));
        }
        else
        {
            string[] dataArray = stringData.Split(new string[] { "?<picto>?" }, StringSplitOptions.None);

            fileName = dataArray[0];

            if (dataArray.Length > 1)
            {
                //if no image name exists
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = System.DateTime.Now.ToShortTimeString();
                }
                else
                {
                    int dotLastIndex = fileName.LastIndexOf('.');
                    if (dotLastIndex > 0)
                    {
                        fileName = fileName.Substring(0, dotLastIndex);
                    }
                }

                dataArray = dataArray[1].Split(','); //it has to be split due to the data format
                char[] base64Chars = dataArray[1].ToCharArray();
                byte[] bytes = Convert.FromBase64CharArray(base64Chars, 0, base64Chars.Length);

                LoadTextureFromByteArray(bytes);
            }
            else
            {
                Texture2D tex = new Texture2D(0, 0);
                new WWW("file:///" + fileName).LoadImageIntoTexture(tex);
                if (tex && tex.width > 8 && tex.height > 8)
                {
                    tex.name = "LoadTextureFromFile " + fileName + " size: " + tex.width + "x" + tex.height;
                    if (currentInputType == FileInputType.Photo)
                    {
                        DesignInfo selectedDesign = DesignManager.Instance.selectedDesign;
                        if (selectedDesign != null)
                        {
                            //crop to a centred square
                            int size = Math.Min(tex.width, tex.height);
                            Color[] pixels = tex.GetPixels((int)((tex.width - size) * 0.5f), (int)((tex.height - size) * 0.5f), size, size);
                            Destroy(tex);
                            tex = new Texture2D(size, size, TextureFormat.RGB24, false);
                            tex.SetPixels(pixels);
                            selectedDesign.currentPhotoTexture = tex;
                            SocialManager.Instance.AddDesignPhoto(selectedDesign.globalUID, tex.EncodeToPNG(), null, HandleSocialEvents.Instance.gameObject);
                        }
                    }
                }
                else
                {
                    LanguageManager localization = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup((currentInputType == FileInputType.Stl) ? localization.GetTextValue("PopupTitle47") : localization.GetTextValue("PopupTitle49"), localization.GetTextValue("PopupContent11"), localization.GetTextValue("ButtonOk"));
                }
            }
        }
    }

    private void LoadTextureFromByteArray(byte[] bytes)
    {
        try
        {
            Texture2D tex = new Texture2D(0, 0);

            if (tex.LoadImage(bytes) == true && tex.width > 8 && tex.height > 8)
            {
                FinishLoadingTexture(tex);
            }
            else
            {
                LanguageManager localization = LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup((currentInputType == FileInputType.Stl) ? localization.GetTextValue("PopupTitle47") : localization.GetTextValue("PopupTitle49"), localization.GetTextValue("PopupContent34"), localization.GetTextValue("ButtonOk"));
            }
        }
        catch (System.Exception)
        {
            LanguageManager localization = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup((currentInputType == FileInputType.Stl) ? localization.GetTextValue("PopupTitle47") : localization.GetTextValue("PopupTitle49"), localization.GetTextValue("PopupContent11"), localization.GetTextValue("ButtonOk"));
        }
    }

    private void FinishLoadingTexture(Texture2D tex)
    {
        if (currentInputType == FileInputType.Photo)
        {
            PopupManager.Instance.ShowImageEditor();
            if (ImageEditor.Instance != null)
            {
                ImageEditor.Instance.SetTexture(tex);
            }
            tex.name = "DesignPhoto " + fileName + " size: " + tex.width + "x" + tex.height;
        }
    }

    private void LoadMeshFromFile(string stringData)
    {
        LoadMeshFromFile(stringData, "");
    }

    private void LoadMeshFromFile(string stringData, string error = "")
    {
        HideLoadingIndicator();
        if (stringData == "")
        {
            LanguageManager localization = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle50"), string.IsNullOrEmpty(error) ? localization.GetTextValue("PopupContent35") : error, localization.GetTextValue("ButtonOk"));
        }
        else
        {
            string[] dataArray = stringData.Split(new string[] { "?<picto>?" }, StringSplitOptions.None);
            fileName = dataArray[0];

            if (string.IsNullOrEmpty(fileName))
            {
                fileName = System.DateTime.Now.ToShortTimeString();
            }
            else
            {
                int dotLastIndex = fileName.LastIndexOf('.');
                if (dotLastIndex > 0)
                {
                    fileName = fileName.Substring(0, dotLastIndex);
                }
            }

            dataArray = dataArray[1].Split(',');
            char[] base64Chars = dataArray[1].ToCharArray();
            byte[] bytes = Convert.FromBase64CharArray(base64Chars, 0, base64Chars.Length);

            SvgToMesh(ref bytes, null, true);
        }
    }

    public void StlToMesh(string uid, string path, ref byte[] data, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer, int userId = -1, bool beenScaled = false, bool isImport = false)
    {
        fileName = Path.GetFileNameWithoutExtension(path);

        Mesh[] stlMeshes = STL.ImportMeshesFromData(data);
        Mesh mainMesh = null;

        //use the first mesh
        foreach (Mesh nextMesh in stlMeshes)
        {
            if (mainMesh == null)
            {
                mainMesh = nextMesh;
                break;
            }
        }

        if (mainMesh == null)
        {
            if (SocialManager.Instance.isImageMaker)
            {
                ProductCreator.Instance.SkipCurrentDesign("StlToMesh", "Mesh is null after reading STL file " + path);
                return;
            }
        }
        else
        {
            MeshToMesh(uid, path, mainMesh, placeOnZPlane, aTags, bIsInDrawer, bIsInToyDesignerDrawer, userId, beenScaled, false, isImport);
        }
    }

    public void MeshToMesh(string uid, string path, Mesh mesh, bool placeOnZPlane, string[] aTags, bool bIsInDrawer, bool bIsInToyDesignerDrawer, int userId = -1, bool beenScaled = false, bool keepNormals = false, bool isImport = false)
    {
        DataModelMesh newMesh = new DataModelMesh();
        newMesh.isOnServer = false;
        newMesh.uniqueID = uid;

        fileName = Path.GetFileNameWithoutExtension(path);
        newMesh.meshName = fileName;
        newMesh.SetLocalisedName(fileName);
        newMesh.isPublic = true;
        newMesh.meshType = DataModel.MeshType.user;

        foreach (string tag in aTags)
        {
            DataModelTag newTag = new DataModelTag();
            newTag.text = tag;
            newTag.userID = SocialManager.Instance.m_nUserID;
            newTag.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
            newMesh.tagDatas.Add(newTag);
        }

        newMesh.isInDrawer = bIsInDrawer;
        newMesh.isInToyDesignerDrawer = bIsInToyDesignerDrawer;
        newMesh.attachmentPoints = new Vector3[0];
        newMesh.attachmentRotations = new Vector3[0];

        //add uv info

        newMesh.uv = mesh.uv;
        if (newMesh.uv.Length == 0)
        {
            newMesh.uv = UvCalculator.CalculateUVs(mesh.vertices, 1);
        }
        newMesh.triangles = mesh.triangles;
        newMesh.vertices = mesh.vertices;

        if (keepNormals)
        {
            newMesh.normals = mesh.normals;
        }

        //mesh info must be loaded
        newMesh.isBaseDataLoaded = true;

        string extension = path.Substring(path.LastIndexOf("."));

        Texture2D lowResPreview = null, hiResPreview = null;
        if (isImport)
        {
            ProductCreator.waitingOnAddMesh = true;
            DesignInfo newDesign = new DesignInfo();
            newDesign.globalUID = newMesh.uniqueID;
            newDesign.designType = EnuDesignType.Shaper;
            DataModelShape shape = DataModelShape.CreateShape(newMesh.uniqueID, "", Vector3.zero, Vector3.one, -1);
            shape.SetColor(new Color(0.41960785f, 0.37254903f, 0.3254902f, 1), "_Color", 0);
            newDesign.shapeList.Add(shape);

            MeshManager.Instance.AddMeshData(newMesh);
            DesignManager.Instance.ConfigureEditor(newDesign.designType, true);

            ProductCreator.Instance.LoadDesign(newDesign.GetAnimationLength(), newDesign);
        }
        else
        {
            string thumbnailPath = path.Replace(extension, "_smll.png");
            FileInfo fileInfo = new FileInfo(thumbnailPath);
            if (!fileInfo.Exists)
            {
                fileInfo = new FileInfo(thumbnailPath.Replace(".png", ".jpg"));
            }
            if (fileInfo.Exists)
            {
                FileStream fileStream = fileInfo.OpenRead();
                byte[] fileContent = new byte[fileStream.Length];
                fileStream.Read(fileContent, 0, fileContent.Length);
                fileStream.Close();
                lowResPreview = new Texture2D(2, 2);
                lowResPreview.LoadImage(fileContent);
                lowResPreview.name = "MeshToMesh small";
            }

            //we should test large thumbs too!
            thumbnailPath = path.Replace(extension, "_lrg.png");
            fileInfo = new FileInfo(thumbnailPath);
            if (!fileInfo.Exists)
            {
                fileInfo = new FileInfo(thumbnailPath.Replace(".png", ".jpg"));
            }
            if (fileInfo.Exists)
            {
                FileStream fileStream = fileInfo.OpenRead();

                byte[] fileContent = new byte[fileStream.Length];
                fileStream.Read(fileContent, 0, fileContent.Length);
                fileStream.Close();

                hiResPreview = new Texture2D(2, 2);
                hiResPreview.LoadImage(fileContent);
                hiResPreview.name = "MeshToMesh large";
            }
        }

        List<string> tags = new List<string>();
        foreach (DataModelTag tag in newMesh.tagDatas)
        {
            tags.Add(tag.text);
        }

        SocialManager.Instance.AddMesh(newMesh.uniqueID, newMesh.meshName, newMesh.GetLocalisedDescription(), newMesh.cost, newMesh.designUid, newMesh.parentUID, newMesh.readOnly, newMesh.isPublic, newMesh.isInDrawer, newMesh.isInToyDesignerDrawer, newMesh.isInVoxelDrawer, newMesh.isInHeroDrawer, newMesh.meshType, string.Join(",", tags.ToArray()), newMesh.DoSerializeBase(), lowResPreview != null ? lowResPreview.EncodeToJPG() : null, hiResPreview != null ? hiResPreview.EncodeToJPG() : null, null, false, userId, beenScaled, isImport, SocialManager.Instance.gameObject);
    }

    void SvgToMesh(ref byte[] data, string[] aTags, bool bIsInDrawer)
    {
        GameObject svgGameObject = new GameObject(fileName);
        svgGameObject.transform.localScale = Vector3.one;
        RageSvgIn rageSvgIn = svgGameObject.AddComponent<RageSvgIn>();

        rageSvgIn.AntialiasWidth = 0.0f;

        string svgContent = Encoding.Default.GetString(data);

        if (rageSvgIn.ImportData(ref svgContent))
        {
            PopupManager.SetLayer(svgGameObject, LayerMask.NameToLayer("UITransparent"));

            RageSpline[] shaperMeshSplines = svgGameObject.GetComponentsInChildren<RageSpline>();

            //only use the first mesh in a svg file for now
            if (shaperMeshSplines.Length != 0)
            {
                if (shaperMeshSplines.Length == 1)
                {
                    DataModelMesh newMesh = new DataModelMesh();
                    newMesh.isOnServer = false;//so that the mesh does not get deleted when cleaning up meshes
                    newMesh.isInDrawer = bIsInDrawer;
                    newMesh.uniqueID = SocialManager.Instance.GenerateGUID();
                    newMesh.meshName = fileName;
                    newMesh.isBaseDataLoaded = true;
                    newMesh.modificationDate = DateTime.Now;

                    foreach (string tag in aTags)
                    {
                        DataModelTag newTag = new DataModelTag();
                        newTag.text = tag;
                        newTag.userID = SocialManager.Instance.m_nUserID;
                        newTag.languageCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
                        newMesh.tagDatas.Add(newTag);
                    }

                    MeshManager.Instance.AddMeshData(newMesh);

                    //select the first one
                    RageSpline rageSpline = shaperMeshSplines[0];

                    newMesh.isFilled = rageSpline.GetFill() != RageSpline.Fill.None;
                    newMesh.vertexCount = rageSpline.GetVertexCount();

                    newMesh.vertices = new Vector3[rageSpline.rageMeshVerts.Length];
                    for (int j = 0; j < rageSpline.rageMeshVerts.Length; j++)
                    {
                        newMesh.vertices[j] = rageSpline.transform.TransformPoint(rageSpline.rageMeshVerts[j]);
                    }
                    newMesh.uv = new Vector2[newMesh.vertices.Length];
                    newMesh.triangles = new int[rageSpline.rageMeshTris.Length];
                    for (int j = 0; j < rageSpline.rageMeshTris.Length; j++)
                    {
                        newMesh.triangles[j] = rageSpline.rageMeshTris[j];
                    }

                    RageSplinePoint[] points = rageSpline.spline.points;
                    newMesh.points = new Vector3[points.Length];
                    newMesh.controls = new Vector3[points.Length * 2];
                    newMesh.natural = new bool[points.Length];

                    for (int i = 0; i < points.Length; i++)
                    {
                        RageSplinePoint point = points[i];
                        newMesh.points[i] = point.point;
                        newMesh.controls[i * 2] = point.inCtrl;
                        newMesh.controls[i * 2 + 1] = point.outCtrl;
                        newMesh.natural[i] = point.natural;
                    }

                    RuntimeEditor.UVGeneratingAndMeshShrink(ref newMesh.vertices, ref newMesh.uv, rageSpline.extrudeDepth > 0, false);

                    newMesh.ExtractOutlinePoints();
                    newMesh.Save(includeMeshSerializeData: true, includeMeshMetadata: true, includeUsefulData: false, isOnServerRighNow: false);

                    if (bIsInDrawer)
                    {
                        PopulateAssets.Instance.AddNewShape(newMesh.uniqueID, "");
                    }

                    ShapeManager.Instance.AddAndSelectShape(Vector3.zero, newMesh.uniqueID, true);
                    ShapeExplorer.Instance.Close();

                    LanguageManager localization = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle52"), localization.GetTextValue("PopupContent37"), localization.GetTextValue("ButtonOk"));
                }
                else
                {
                    //sort all the rage splines by z pos
                    List<RageSpline> allShapeSplines = new List<RageSpline>(shaperMeshSplines);
                    allShapeSplines.Sort((RageSpline g1, RageSpline g2) => g2.transform.position.z.CompareTo(g1.transform.position.z));

                    ShapeManager.Instance.selectedShapes.Clear();

                    List<GameObject> allShapes = new List<GameObject>();
                    Bounds[] allSplineBounds = new Bounds[shaperMeshSplines.Length];

                    Vector3 orig = new Vector3(100, 100, 0);
                    for (int i = 0; i < allShapeSplines.Count; i++)
                    {
                        DataModelMesh newMesh = new DataModelMesh();
                        newMesh.isOnServer = false;//so that the mesh does not get deleted when cleaning up meshes
                        newMesh.uniqueID = SocialManager.Instance.GenerateGUID();
                        newMesh.meshName = fileName + i;
                        newMesh.isBaseDataLoaded = true;
                        newMesh.modificationDate = DateTime.Now;

                        MeshManager.Instance.AddMeshData(newMesh);

                        RageSpline rageSpline = allShapeSplines[i];

                        newMesh.isFilled = rageSpline.GetFill() != RageSpline.Fill.None;
                        newMesh.vertexCount = rageSpline.GetVertexCount();

                        newMesh.vertices = new Vector3[rageSpline.rageMeshVerts.Length];
                        for (int j = 0; j < rageSpline.rageMeshVerts.Length; j++)
                        {
                            newMesh.vertices[j] = rageSpline.transform.TransformPoint(rageSpline.rageMeshVerts[j]);
                        }
                        newMesh.uv = new Vector2[newMesh.vertices.Length];
                        newMesh.triangles = new int[rageSpline.rageMeshTris.Length];
                        for (int j = 0; j < rageSpline.rageMeshTris.Length; j++)
                        {
                            newMesh.triangles[j] = rageSpline.rageMeshTris[j];
                        }

                        RageSplinePoint[] points = rageSpline.spline.points;
                        newMesh.points = new Vector3[points.Length];
                        newMesh.controls = new Vector3[points.Length * 2];
                        newMesh.natural = new bool[points.Length];

                        for (int j = 0; j < points.Length; j++)
                        {
                            RageSplinePoint point = points[j];
                            newMesh.points[j] = point.point;
                            newMesh.controls[j * 2] = point.inCtrl;
                            newMesh.controls[j * 2 + 1] = point.outCtrl;
                            newMesh.natural[j] = point.natural;
                        }

                        Bounds thisSplineBounds = RuntimeEditor.UVGeneratingAndMeshShrink(ref newMesh.vertices, ref newMesh.uv, rageSpline.extrudeDepth > 0, updateBounds: true);
                        allSplineBounds[i] = thisSplineBounds;

                        newMesh.ExtractOutlinePoints();
                        newMesh.Save(includeMeshSerializeData: true, includeMeshMetadata: true, includeUsefulData: false, isOnServerRighNow: false);
                        PopulateAssets.Instance.AddNewShape(newMesh.uniqueID, "");
                        ShapeManager.Instance.AddAndSelectShape(orig, newMesh.uniqueID, true);

                        GameObject newShapeGameObject = ShapeManager.Instance.selectedShapes[0];
                        allShapes.Add(newShapeGameObject);

                        //set color
                        if (newMesh.isFilled)
                        {
                            ViewShape newShapeViewShape = newShapeGameObject.GetComponent<ViewShape>();
                            if (rageSpline.GetFill() == RageSpline.Fill.Solid)
                            {
                                newShapeViewShape.SetColor("_Color", rageSpline.GetFillColor1());
                            }
                            else
                            {
                                newShapeViewShape.SetColor("_Color", rageSpline.GetFillColor1());
                                newShapeViewShape.SetColor("_Color2", rageSpline.GetFillColor2());
                            }
                        }
                        else
                        {
                            newShapeGameObject.GetComponent<ViewShape>().SetColor("_Color", rageSpline.GetOutlineColor1());
                        }

                        ShapeManager.Instance.selectedShapes.Add(newShapeGameObject);
                    }

                    //fit the shape up
                    Bounds overallBounds = allSplineBounds[0];
                    for (int i = 1; i < allSplineBounds.Length; i++)
                    {
                        overallBounds.Encapsulate(allSplineBounds[i]);
                    }
                    float overallLargestSize = Mathf.Max(overallBounds.size.x, overallBounds.size.y);

                    for (int i = 0; i < allShapes.Count; i++)
                    {
                        Bounds shapeBounds = allSplineBounds[i];
                        float newScale = Mathf.Max(shapeBounds.size.x, shapeBounds.size.y) / overallLargestSize;

                        float newX = 20f * ((shapeBounds.center.x - overallBounds.center.x) / overallLargestSize);
                        float newZ = 20f * ((shapeBounds.center.y - overallBounds.center.y) / overallLargestSize);

                        ViewShape viewShape = allShapes[i].GetComponent<ViewShape>();

                        if (!float.IsNaN(newScale))
                        {
                            viewShape.Scale(orig, new Vector3(newScale, newScale, 1), true, ShapeManager.Instance.CurrentTime);
                            viewShape.Move(new Vector3(newX, newZ, 0) - orig, ShapeManager.Instance.CurrentTime, true, true);
                        }

                        ShapeManager.Instance.selectedShapes.Clear();
                        ShapeManager.Instance.selectedShapes.Add(allShapes[i]);
                        ShapeManager.Instance.ResetRaise(true);
                    }

                    ShapeExplorer.Instance.Close();

                    LanguageManager localization = LanguageManager.Instance;
                    PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle52"), localization.GetTextValue("PopupContent37"), localization.GetTextValue("ButtonOk"));
                }
            }
        }
        else
        {
            LanguageManager localization = LanguageManager.Instance;
            PopupManager.Instance.ShowInfoPopup(localization.GetTextValue("PopupTitle50"), localization.GetTextValue("PopupContent39"), localization.GetTextValue("ButtonOk"));
        }

        Destroy(svgGameObject);
    }

    public IEnumerator LoadLocalDesigns()
    {
        List<DesignInfo> canvasSaveInfo = new List<DesignInfo>();

        DirectoryInfo dir = new DirectoryInfo(PATH_DESIGNS);
        FileInfo[] designFileInfos = dir.GetFiles("*.psv");

        long ticksAtStartDesigns = DateTime.Now.Ticks;

        foreach (FileInfo fileInfo in designFileInfos)
        {
            byte[] fileBytes = null;
            try
            {
                FileStream fileStream = fileInfo.OpenRead();
                fileBytes = new byte[fileInfo.Length];
                fileStream.Read(fileBytes, 0, fileBytes.Length);
                fileStream.Close();
            }
            catch (System.Exception ex)
            {
                Debug.Log("Error reading file " + fileInfo.FullName + " exception " + ex.ToString());
            }
            if (fileBytes != null)
            {
                DesignInfo designInfo = new DesignInfo();
                if (!designInfo.Deserialize(fileBytes))
                {
                    Debug.Log("Deserializing design " + fileInfo.FullName + " failed");
                }
                else
                {
                    if (designInfo.isDataLoaded && designInfo.shapeList.Count == 0 && designInfo.doodleData == null && designInfo.otherData == "" && designInfo.heroData == null && designInfo.designType != EnuDesignType.HeroCostume)
                    {
                        designInfo.isDataLoaded = false;
                    }
                    canvasSaveInfo.Add(designInfo);

                    if (DateTime.Now.Ticks - ticksAtStartDesigns > 200000)
                    {
                        yield return null;
                        ticksAtStartDesigns = DateTime.Now.Ticks;
                    }
                }
            }
        }

        DesignManager.Instance.localDesignList = canvasSaveInfo;
    }

    public DesignInfo GetCachedDesign(string sDesignUID, DateTime updatedAt)
    {
        //search for cached design, if we're online and offline
        FileInfo fileInfo = new FileInfo(PATH_DESIGNS + sDesignUID + ".psv");
        if (!fileInfo.Exists)
        {
            fileInfo = new FileInfo(PATH_ME_CHARACTERS + "Designs/" + sDesignUID + ".psv");
        }
        if (fileInfo.Exists)
        {
            byte[] fileBytes = null;
            try
            {
                FileStream fileStream = fileInfo.OpenRead();
                fileBytes = new byte[fileInfo.Length];
                fileStream.Read(fileBytes, 0, fileBytes.Length);
                fileStream.Close();
            }
            catch (System.Exception ex)
            {
                Debug.Log("GetCachedDesign: error reading file " + fileInfo.FullName + " exception " + ex.ToString());
            }
            if (fileBytes != null)
            {
                DesignInfo designInfo = new DesignInfo();
                if (!designInfo.Deserialize(fileBytes))
                {
                    Debug.Log("GetCachedDesign: deserializing design " + fileInfo.FullName + " failed... continuing");
                }
                else
                {
                    if (designInfo.isDataLoaded && designInfo.shapeList.Count == 0 && designInfo.doodleData == null && designInfo.otherData == "" && designInfo.heroData == null)
                    {
                        designInfo.isDataLoaded = false;
                    }
                    if (designInfo.isDataLoaded)
                    {
                        if ((designInfo.modificationDate - updatedAt).TotalSeconds > -10)
                        {
                            return designInfo;
                        }
                    }
                }
            }
            else
            {
                Debug.Log("GetCachedDesign: couldn't serialize the data... proceeding");
            }
        }
        return null;
    }

    public void GetListOfLocalMeshesToImport(DataModel.MeshType meshType, out string[] fileNames)
    {
        DirectoryInfo dir = new DirectoryInfo(Application.persistentDataPath);
        FileInfo[] meshFiles;
        if (meshType == DataModel.MeshType.flat)
        {
            meshFiles = dir.GetFiles("*.svg");
        }
        else
        {
            meshFiles = dir.GetFiles("*.stl");
        }

        fileNames = new string[meshFiles.Length];

        for (int i = 0; i < meshFiles.Length; i++)
        {
            fileNames[i] = meshFiles[i].Name;
        }
    }

    public IEnumerator LoadLocalMeshes()
    {
        List<DataModelMesh> savedMeshList = new List<DataModelMesh>();

        //also use this list to populate the shape explorer to sync with the server at startup
        List<string> savedMeshUids = new List<string>();

        DirectoryInfo dir = new DirectoryInfo(PATH_MESHES);
        FileInfo[] metaFileInfos = dir.GetFiles("*.mshmeta");

        if (metaFileInfos.Length == 0)
        {
            PlayerPrefs.SetString("LastMeshInfoUpdateForCurrentUser", "");
        }

        long ticksAtStartMeshes = DateTime.Now.Ticks;

        foreach (FileInfo metaInfo in metaFileInfos)
        {
            FileStream fileStream = metaInfo.OpenRead();
            DataModelMesh meshInfo = new DataModelMesh();
            byte[] meshMetadata = new byte[metaInfo.Length];
            fileStream.Read(meshMetadata, 0, meshMetadata.Length);
            fileStream.Close();

            meshInfo.DoDeserializeMetadata(meshMetadata);

            savedMeshList.Add(meshInfo);
            savedMeshUids.Add(meshInfo.uniqueID);


            if (DateTime.Now.Ticks - ticksAtStartMeshes > 200000)
            {
                yield return null;
                ticksAtStartMeshes = DateTime.Now.Ticks;
            }
        }
        MeshManager.Instance.localMeshList = savedMeshList;
    }

    public void DeleteMesh(string meshUid)
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return;
        }
        FileInfo fileInfo = new FileInfo(PATH_MESHES + meshUid + ".mshmeta");
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

        fileInfo = new FileInfo(PATH_MESHES + meshUid + ".msh");
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

        string base64Image = PATH_MESHES + meshUid + ".png";
        fileInfo = new FileInfo(base64Image);
        if (!fileInfo.Exists)
        {
            fileInfo = new FileInfo(PATH_MESHES + meshUid + ".jpg");
        }
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

        base64Image = PATH_MESHES + meshUid + "_lrg.png";
        fileInfo = new FileInfo(base64Image);
        if (!fileInfo.Exists)
        {
            fileInfo = new FileInfo(PATH_MESHES + meshUid + "_lrg.jpg");
        }
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }
    }

    public void DeleteCanvas(DesignInfo canvasInfo)
    {
        if (SocialManager.Instance.isImageMaker)
        {
            return;
        }
        //the images should already exist locally, either downloaded from the server or saved at creation time

        string base64Image = PATH_DESIGNS + canvasInfo.globalUID + "_thumb.png";
        FileInfo fileInfo = new FileInfo(base64Image);
        if (!fileInfo.Exists)
        {
            fileInfo = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + "_thumb.jpg");
        }
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

        base64Image = PATH_DESIGNS + canvasInfo.globalUID + ".png";
        fileInfo = new FileInfo(base64Image);
        if (!fileInfo.Exists)
        {
            fileInfo = new FileInfo(PATH_DESIGNS + canvasInfo.globalUID + ".jpg");
        }
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

        fileInfo = new FileInfo(string.IsNullOrEmpty(canvasInfo.fileName) ? PATH_DESIGNS + canvasInfo.globalUID + ".psv" : canvasInfo.fileName);
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }

    }

    public void ClearLocalAssets()
    {
        DirectoryInfo dataDirectoryInfo = new DirectoryInfo(PATH_ROOT);
        if (dataDirectoryInfo.Exists)
        {
            foreach (DirectoryInfo directoryInfo in dataDirectoryInfo.GetDirectories())
            {
                directoryInfo.Delete(true);
            }
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("ButtonDone"), "", LanguageManager.Instance.GetTextValue("ButtonOk"));
        }
        else
        {
            PopupManager.Instance.ShowInfoPopup(LanguageManager.Instance.GetTextValue("PopupTitle55"), "", LanguageManager.Instance.GetTextValue("ButtonOk"));
            dataDirectoryInfo.Create();
        }
    }

    public void ReceiveImagePath(string path)
    {
        if (path == "")
        {
            PickerCancelled();
        }
        else
        {
            ImagePickerChoseImage(path);
        }
    }

    public IEnumerator CacheRuntimeImages(string cacheLocation, string fileName = null, string fileURL = null, int ttl_in_hours = (24 * 7))
    {
        if (!string.IsNullOrEmpty(fileName))
        {
            string localCacheLocation = PATH_UI_TEXTURES + cacheLocation;

            if (!Directory.Exists(localCacheLocation))
                Directory.CreateDirectory(localCacheLocation);

            string filePath = localCacheLocation + fileName;

            FileInfo fileInfoRoot = new FileInfo(filePath + ".jpg");
            TimeSpan timeSpan = DateTime.Now.Subtract(fileInfoRoot.LastWriteTime);

            if (!fileInfoRoot.Exists || timeSpan.TotalHours > ttl_in_hours)
            {
                Texture2D questionTexture = null;
                if (!string.IsNullOrEmpty(fileURL))
                {
                    yield return StartCoroutine(SocialManager.Instance.LoadTexturePerformQuery(fileURL, "", 2));

                    questionTexture = SocialManager.Instance.m_dRequestedTextures[fileURL];

                    SocialManager.Instance.m_dRequestedTextures.Remove(fileURL);
                }

                if (questionTexture != null)
                {
                    Debug.Log("files doesn't exist. Saving to " + filePath + ".jpg");
                    ImageCompression.EncodeJPGToFile(questionTexture, 95, filePath);
                }
            }
        }
    }
}
