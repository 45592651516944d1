/*
 * Drives a non-player character that loads its look, builds its spoken dialogue from text, and
 * runs an engage cycle with the player. InitCharacter works out which look to show: from a cached
 * character list, the design cache, or a network or disk request. It moves _loadState from Empty
 * towards ApplyingAvatar, and FullyLoaded marks it Spawned once PartLoaded has cleared every
 * pending part uid. Dialogue text comes from a per-language file or a bundled resource, is parsed
 * into Dialogue objects tagged with conditions, and is rebuilt when the language changes. Engage
 * or EngageInGame sets _engageState to Approaching; Update calls HasApproached inside
 * engageDistance to start Zooming, ZoomedIn makes it Engaged and starts speech, and Disengage
 * restores the camera and returns to NotEngaged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataModel;
using DG.Tweening;
using SmartLocalization;
using UnityEngine;
using UnityEngine.Events;

public class MECharacter : Hero
{
  // this is to support multiple types of dialogues - currently the game-specific one has its own data persistence so should override global
  public bool generatesDialogue = true;
  /// <summary>
  /// Every parsed dialogue, each tagged with a condition; SetActiveDialogue picks among those
  /// matching a condition, and the list is cleared before each rebuild.
  /// </summary>
  private List<Dialogue> _dialogues = new List<Dialogue>();

  /// <summary>
  /// Values are ordered, so checks like &gt; NotEngaged and &gt;= Zooming mean "any later stage" of
  /// the engage cycle.
  /// </summary>
  private enum EngageState
  {
    /// NotEngaged
    NotEngaged = 0,
    /// Approaching
    Approaching = 1,
    /// Zooming
    Zooming = 2,
    /// Engaged
    Engaged = 3
  }

  /// <summary>
  /// Ordered loading stages; LoadAvatarLook compares with &gt;= LoadingAvatar to skip a look that
  /// is already being fetched or applied.
  /// </summary>
  private enum LoadState
  {
    /// Empty
    Empty = 0,
    /// LoadingUser
    LoadingUser = 1,
    /// LoadingAvatar
    LoadingAvatar = 2,
    /// ApplyingAvatar
    ApplyingAvatar = 3,
    /// Spawned
    Spawned = 4
  }

  /// <summary>
  /// Selects how InitCharacter finds the look: ManualTrigger returns before doing anything, None
  /// builds an empty dummy that is loaded at once, UserId resolves lookUid through the cached
  /// character list or a user info request, and any other type uses lookUid directly.
  /// </summary>
  public enum LoadType
  {

    /// None
    None,
    /// UserId
    UserId,
    /// LookUid
    LookUid,
    /// ManualTrigger
    ManualTrigger,
  }
  
  [Header("MECharacter")][Space(20)]
  public bool guide;
  
  public LoadType loadType;
  public string lookUid;
  public int userId;
  public string username;
  /// <summary>
  /// Spot the player's hero is walked to by Engage; outside a game its distance from this
  /// character, plus 10, also sets engageDistance.
  /// </summary>
  public Transform playerEngageTransform;
  /// <summary>
  /// Optional camera focus point that HasApproached uses in place of this character's position.
  /// </summary>
  public Transform focusOverride;

  [HideInInspector] public string guid;
  /// <summary>
  /// Radius that ends the approach in Update and, once exceeded while Engaged, breaks off the
  /// engagement; an engage spot 5 units away gives 15, while in a game or for a dummy it is a fixed
  /// 3.
  /// </summary>
  [HideInInspector] public float engageDistance;
  /// <summary>
  /// While true, Update's distance check does not disengage; set by SetLockedTarget and cleared by
  /// Disengage.
  /// </summary>
  [HideInInspector] public bool lockEngageState = false;

  [Header("Speech")] public string dialogueFileName;
  /// <summary>
  /// Dialogue being spoken; in a game it is built from text given to EngageInGame, otherwise
  /// ZoomedIn chooses it through SetActiveDialogue.
  /// </summary>
  public Dialogue activeDialogue;

  private LoadState _loadState;
  private EngageState _engageState;

  /// <summary>
  /// Hero component on this object, fetched in InitCharacter and handed to HeroEditor whenever a
  /// design is applied.
  /// </summary>
  private Hero _hero;
  private GameObject _target;
  private Camera _targetCam;
  /// <summary>
  /// Camera position captured each time an engagement starts.
  /// </summary>
  private Vector3 _targetCamOrigin;
  /// <summary>
  /// Run by FullyLoaded when loading finishes; InitCharacter stores it only for non-dummy loads.
  /// </summary>
  private UnityAction _callback;
  private bool _autoScale;

  public bool IsEngaged
  {
    // True for every stage after NotEngaged, including Approaching, before any zoom has happened.
    get { return _engageState > EngageState.NotEngaged; }
  }

  public bool HasSpawned
  {
    get { return _loadState == LoadState.Spawned; }
  }

  private void Update()
  {
    // Characters without their own dialogue skip all engage behaviour here.
    if (!generatesDialogue)
      return;
    
    if (lookAt != null && lookAt.looking)
    {
      // Falls back to the editor hero when no target has been set yet.
      Vector3 lookPos = (_target == null) ? ReferenceManagerSplash.Instance.editorHero.transform.position : _target.transform.position;
      lookAt.lookAtTargetPosition = lookPos;
    }
        
    // While approaching only the distance check runs; inside engageDistance HasApproached starts
    // the zoom.
    if (_engageState == EngageState.Approaching)
    {
      if (Vector3.Distance(ReferenceManagerSplash.Instance.editorHero.transform.position, _target.transform.position) < engageDistance)
      {
        HasApproached();
      }

      return;
    }
    
    if (_engageState >= EngageState.Zooming)
    {
      // check if we're going outside the radius - get out
      bool ingame = GameMaker.Instance.activeGame != null && GameMaker.Instance.activeGame.avatar != null;

      // Distance is checked only once Engaged, so moving away during the zoom does not cancel it.
      if (_engageState == EngageState.Engaged)
      {
        float dist = Vector3.Distance(ReferenceManagerSplash.Instance.editorHero.transform.position, _target.transform.position);
        if (!lockEngageState && dist > engageDistance)
        {
          Disengage(false);
        }
      }
            
      // look towards the player
      Vector3 lookDir = transform.position - _target.transform.position;
            
      // In a game z is treated as the up axis, so z is flattened and -forward is used as up;
      // elsewhere y is flattened and up is Vector3.up.
      if (ingame)
      {
        lookDir.z = 0f;
      }
      else
      {
        lookDir.y = 0f;
      }

      Vector3 targetUp = ingame == true ? -Vector3.forward : Vector3.up;
      Quaternion desiredRot = Quaternion.LookRotation(lookDir, targetUp);
      // Slerp with 3 * deltaTime eases toward the desired rotation instead of snapping; at 60 fps
      // each frame closes about 5% of the remaining angle.
      _target.transform.rotation = Quaternion.Slerp(_target.transform.rotation, desiredRot, 3f * Time.deltaTime);

      // ai turns to look at the player
      lookDir = _target.transform.position - transform.position;

      if (ingame)
      {
        lookDir.z = 0f;
      }
      else
      {
        lookDir.y = 0f;
      }

      Debug.DrawRay(transform.position, lookDir * 20f, Color.blue);
      desiredRot = Quaternion.LookRotation(lookDir, targetUp);;
      // Same easing for this character, turning toward the target on the same flattened plane.
      transform.rotation = Quaternion.Slerp(transform.rotation, desiredRot, 3 * Time.deltaTime);
    }
  }



  public override void OnEnable()
  {
    // Only an Empty character initialises on enable, so re-enabling a loaded one does not reload
    // it; Reset sets Empty again to allow that.
    if (_loadState == LoadState.Empty)
    {
      InitCharacter();
    }
  }

  private void OnDisable()
  {
    // Stops any iTween running on this object so it does not carry on while disabled.
    iTween.Stop(gameObject);
  }

  public override void LoadingPart(string uid)
  {
    // Each pending uid is recorded once, so a single PartLoaded call clears it even if loading was
    // reported twice.
    if (!loadingUids.Contains(uid))
    {
      loadingUids.Add(uid);
    }
  }

  /// <summary>
  /// With parts A and B pending, loading A leaves 1 and loading B leaves 0, which calls
  /// FullyLoaded. A uid not in the list removes nothing, but still triggers FullyLoaded if the list
  /// is already empty.
  /// </summary>
  public override void PartLoaded(string uid)
  {
    loadingUids.Remove(uid);

    if (loadingUids.Count == 0)
    {
      FullyLoaded();
    }
  }

  /// <summary>
  /// Runs the caller's callback, marks Spawned and blends to Idle over 0.5 seconds; the dummy path
  /// in InitCharacter calls this directly.
  /// </summary>
  public override void FullyLoaded()
  {
    if (_callback != null)
    {
      _callback();
    }

    _loadState = LoadState.Spawned;

    if (_anim != null)
    {
      _anim.CrossFadeInFixedTime("Idle", 0.5f);
    }
  }

  /// <summary>
  /// Left empty so the base Hero behaviour does not run for this character.
  /// </summary>
  public override void EnableAnimation(){ }

  public override void SetIn3D(bool value){}

  public void ClearDialogue()
  {
    _dialogues.Clear();
  }

  //////////////////////////////////////////
  // load user
  public void InitCharacter(UnityAction callback = null, bool autoScale = true)
  {
    // Manually triggered characters return here before registering, loading a look or reading
    // dialogue.
    if (loadType == LoadType.ManualTrigger)
      return;
    
    // Stays MaxValue unless a cached entry matching userId supplies the hero's update time, which
    // is passed to the design cache lookup below.
    DateTime updatedAt = DateTime.MaxValue;
    if (loadType == LoadType.UserId && MECharacterManager.Instance.CachedMECharacters != null)
    {
      // Every entry is scanned with no early exit, so if several match userId the last one wins; a
      // non-numeric MECharacterID makes int.Parse throw.
      foreach (Dictionary<string, object> d in MECharacterManager.Instance.CachedMECharacters)
      {
        if (int.Parse(d["MECharacterID"].ToString()) == userId)
        {
          lookUid = d["MEHeroUID"].ToString();
          updatedAt = DateTime.Parse((string) d["MEHeroUpdatedAt"]);
          gameObject.name = d["MECharacterName"].ToString();
        }
      }
    }

    Debug.Log("MECharacter "+gameObject.name+"-"+userId+"-"+lookUid+" initialising");
    _hero = GetComponent<Hero>();
    // The guid returned here travels with the user info and design requests below.
    guid = MECharacterManager.Instance.RegisterCharacter(this);

    iTween.Stop(gameObject);
    _loadState = LoadState.LoadingUser;

    if (loadType == LoadType.None) // user is an empty dummy
    {
      // Dummies get a fixed radius of 3 and finish loading at once, with no look or dialogue.
      engageDistance = 3f;
      FullyLoaded();
      return;
    }

    _callback = callback;
    _autoScale = autoScale;

    if (generatesDialogue)
    {
      // In a game the radius is a fixed 3; otherwise it reaches 10 units past the engage spot, so
      // a spot 4 units away gives 14.
      engageDistance = GameMaker.Instance.activeGame != null ? 3f : Vector3.Distance(playerEngageTransform.position, transform.position) + 10f;
      SetDialogues();
      // The handler is removed before it is added again here, and removed on destroy.
      LanguageManager.Instance.OnChangeLanguage -= OnLanguageChanged;
      LanguageManager.Instance.OnChangeLanguage += OnLanguageChanged;
    }

    // The design manager is asked first, then the local cache, matched against updatedAt.
    DesignInfo design = DesignManager.Instance.GetDesign(lookUid);
    if (design == null)
    {
      design = MakerAssets.Instance.GetCachedDesign(lookUid, updatedAt);
    }

    // Only a design whose data has already arrived is applied immediately; anything else is
    // requested.
    if (design != null && design.isDataLoaded && design.heroData != null)
    {
      LoadDataOnAvatar(design);
    }
    else
    {
      //load design over network, or load from disk
      if (SocialManager.Instance.m_bIsConnectedToInternet)
      {
        // send a request for the user's most recently updated look
        if (loadType == LoadType.UserId)
          SocialManager.Instance.GetUserInfo(userId, MECharacterManager.Instance.gameObject, guid);
        else
        {
          // Non-UserId loads request the design for lookUid directly, with no known update time.
          PreviewAvatarDesign(lookUid, username, DateTime.MinValue);
        }
      }
      else if (MakerAssets.Instance.GetCachedDesign(lookUid, DateTime.MinValue) != null)
      {
        //Loading look from the cache
        PreviewAvatarDesign(lookUid, username, DateTime.MinValue);
      }
      else
      {
        // With no connection and no cached look the character is marked Spawned and plays Idle;
        // FullyLoaded and its callback are not run on this path.
        _loadState = LoadState.Spawned;
        _anim.Play("Idle");
      }
    }
  }

  public void LoadAvatarLook(string lookUid)
  {
    // Skips a request for the look that is already loading or applied.
    if (this.lookUid == lookUid && (_loadState >= LoadState.LoadingAvatar))
      return;
    
    loadType = LoadType.LookUid;
    
    // The value "random" builds a generated look locally instead of fetching one.
    if (lookUid == "random")
      Randomise();
    else
      PreviewAvatarDesign(lookUid, "", DateTime.MinValue);
  }

  /// <summary>
  /// Builds a design locally: random skin and hair colours with each channel between 0.4 and 1, and
  /// a random mesh for each slot from Base to Logo.
  /// </summary>
  private void Randomise()
  {
    DataModelHero design = new DataModelHero();

    Color32 skinCol = new Color((UnityEngine.Random.Range(0.4f, 1f)), (UnityEngine.Random.Range(0.4f, 1f)), (UnityEngine.Random.Range(0.4f, 1f)));
    design.skinColor = DataModelShape.Color32ToSerializableColor(skinCol);
    Color32 hairCol = new Color((UnityEngine.Random.Range(0.4f, 1f)), (UnityEngine.Random.Range(0.4f, 1f)), (UnityEngine.Random.Range(0.4f, 1f)));
    design.hairColor = DataModelShape.Color32ToSerializableColor(hairCol);

    design.parts = new List<DataHeroPartSetup>();
    const int minMeshIndex = (int) DataModel.MeshType.Base;
    const int maxMeshIndex = (int) DataModel.MeshType.Logo;
    
    // Slots up to Tool always get a part and later slots get one half the time; Range(0, 100)
    // yields 0 to 99, so a chance of 100 never skips and 50 skips on 50 to 99.
    for (int i = minMeshIndex; i < (maxMeshIndex + 1); i++)
    {
      MeshType slotType = (MeshType) i;
      float chanceToApply = (slotType <= MeshType.Tool) ? 100f : 50f;
        
      if (UnityEngine.Random.Range(0, 100) >= chanceToApply)
        continue;

      string meshUid = HeroEditor.Instance.GetRandomMeshUidInSlot(slotType);

      // Slots with no available mesh are left empty.
      if (string.IsNullOrEmpty(meshUid))
        continue;

      DataHeroPartSetup hpData = new DataHeroPartSetup();
      hpData.meshUID = meshUid;
      hpData.meshUserId = -1;
      design.parts.Add(hpData);
    }
    Debug.Log("random MECharacter generated with "+design.parts.Count+" parts");
    // Goes straight to ApplyingAvatar, since nothing is fetched over the network.
    _loadState = LoadState.ApplyingAvatar;
    HeroEditor.Instance.LoadHeroDataOnHero(_hero, design, false);
  }


  ///////////////////////////////////
  // Dialogue
  private void OnLanguageChanged(LanguageManager thisLanguageManager)
  {
    // Rebuilds the dialogue list for the newly loaded language.
    _dialogues.Clear();
    SetDialogues();
  }
    
  /// <summary>
  /// Prefers a downloaded per-user file named by language code, dialogueFileName and userId, and
  /// falls back to the bundled resource for the language.
  /// </summary>
  private void SetDialogues()
  {
    string langCode = LanguageManager.Instance.CurrentlyLoadedCulture.languageCode;
    FileInfo dialogueFile = new FileInfo(MakerAssets.PATH_DIALOGUES+langCode+"_"+dialogueFileName+"_"+userId+".txt");
    
    if (SocialManager.Instance.m_bIsConnectedToInternet)
    {
      // When online a newer version is requested, passing the local file's write time, whether or
      // not the file exists.
      SocialManager.Instance.GetUpdatedDialogue(dialogueFileName+"_"+userId, dialogueFile.LastWriteTimeUtc, HandleSocialEvents.Instance.gameObject);
    }

    if (dialogueFile.Exists)
    {
      StreamReader reader = new StreamReader(dialogueFile.FullName);
      string fileText = reader.ReadToEnd();
      reader.Close();
      BuildDialogues(fileText);
    }
    else
    {
      TextAsset asset = (TextAsset)Resources.Load("dialogues/"+langCode+"_"+dialogueFileName, typeof(TextAsset));
      if (asset)
      {
        BuildDialogues(asset.text);
      }
    }
  }
  
  /// <summary>
  /// Lines without a colon name a Dialogue.Condition and start a new dialogue; lines with a colon
  /// become nodes of the current one. A dialogue with no nodes is dropped when a new condition
  /// begins, but the final one is always added, even if empty. An unknown condition name makes
  /// Enum.Parse throw.
  /// </summary>
  public void BuildDialogues(string fileText)
  {
    _dialogues.Clear();

    List<string> rawDialogue;

    //split by line break - different carriage returns for different OS
    if (fileText.Contains("\r"))
    {
      // Any carriage return selects CRLF splitting, so in a file mixing line endings a lone
      // newline stays inside a line.
      rawDialogue = new List<string>(fileText.Split(new[]{"\r\n"}, StringSplitOptions.None));
    }
    else
    {
      rawDialogue = new List<string>(fileText.Split('\n'));
    }

    // Nodes before the first condition line belong to this initial dialogue, whose condition is
    // left at its default.
    Dialogue tempDial = new Dialogue();

    foreach (string line in rawDialogue)
    {
      if (string.IsNullOrEmpty(line))
        continue;

      if (!line.Contains(":")) //if no colon, this is the start of a dialogue - make a note if it's new comer/beginner/etc
      {
        if (tempDial.nodes.Count > 0)
          _dialogues.Add(tempDial);
        
        tempDial = new Dialogue();
        tempDial.condition = (Dialogue.Condition)System.Enum.Parse(typeof(Dialogue.Condition), line);;
      }
      else
      {
        //try parsing each line as a Node
        Dialogue.DialogueNode node = ParseLine(line);

        if (node == null)
        {
          Debug.LogError("parsing dialogue file " + dialogueFileName + " failed with an incorrect number of arguments on line " + (rawDialogue.IndexOf(line) + 1));
          continue;
        }
        tempDial.nodes.Add(node);
      }
    }
    _dialogues.Add(tempDial); // the final dialogue
  }

  /// <summary>
  /// Parses "Type:text:next:next..." where the first field is a NodeType name or a Buttons{...}
  /// block, the second is the spoken text with {key|value} tags, and any further fields are indexes
  /// of following nodes. The text cannot contain a colon, since every colon starts a new field.
  /// </summary>
  private Dialogue.DialogueNode ParseLine(string line)
  {
    // entries[1] needs at least one colon, which BuildDialogues checks before calling.
    string[] entries = line.Split(':');
    string text = entries[1];
    string animName = string.Empty;
    bool animAll = false;
    int unlockValue = -1;

    Dialogue.DialogueNode.NodeType nodeType;
    List<Dialogue.DialogueNode.Button> buttons = null;

    //see if the part before the colon starts with "Buttons" and if so, assume it's a NodeType
    if (entries[0].StartsWith("Buttons")) //is the node type
    {
      nodeType = Dialogue.DialogueNode.NodeType.Buttons;
      buttons = new List<Dialogue.DialogueNode.Button>();
      
      //this is an interactive speech node!
      int startIdx = entries[0].IndexOf('{');
      int endIdx = entries[0].IndexOf('}');
      // The block between the first { and } holds buttons separated by |, each as
      // label,colour,icon,width,height,callback and an optional target;
      // {OK,green,tick,32,32,Close} gives one button with an empty callback target.
      string[] props = entries[0].Substring(startIdx + 1, endIdx - (startIdx + 1)).Split('|');
      for (int i = 0; i < props.Length; i++)
      {
        string[] buttonDetails = props[i].Split(',');
        Dialogue.DialogueNode.Button b = new Dialogue.DialogueNode.Button();
        b.label = buttonDetails[0];
        b.backgroundColour = buttonDetails[1];
        b.iconName = buttonDetails[2];
        b.iconWidth = Int32.Parse(buttonDetails[3]);
        b.iconHeight = Int32.Parse(buttonDetails[4]);
        b.callback = buttonDetails[5];
        // Exactly six fields means no callback target; with more, the seventh field is used.
        if (buttonDetails.Length == 6)
          b.callbackTarget = "";
        else
          b.callbackTarget = buttonDetails[6];
        b.index = i;
        buttons.Add(b);
      }
    }
    else
    {
      nodeType = (Dialogue.DialogueNode.NodeType)System.Enum.Parse(typeof(Dialogue.DialogueNode.NodeType), entries[0]);
    }
    
    // Each pass handles the first tag and removes it, so the loop ends when no { is left. text
    // tags insert the local username as typed or upper-cased, anim and anim_all set the animation,
    // unlock sets unlockValue, and any other tag is removed with nothing inserted.
    while (text.Contains("{"))
    {
      int startIdx = text.IndexOf('{');
      int endIdx = text.IndexOf('}');

      string[] props = text.Substring(startIdx + 1, endIdx - (startIdx + 1)).Split('|');

      string replaceText = string.Empty;
      if (props[0] == "text")
      {
        if (props[1] == "username")
        {
          replaceText = SocialManager.Instance.m_sUsername.Trim();
        }
        else if (props[1] == "USERNAME")
        {
          replaceText = SocialManager.Instance.m_sUsername.Trim().ToUpper();
        }
      }
      else if (props[0] == "anim")
      {
        animName = props[1];
      }
      else if (props[0] == "anim_all")
      {
        animName = props[1];
        animAll = true;
      }
      else if (props[0] == "unlock")
      {
        unlockValue = Int32.Parse(props[1]);
      }

      // Replace removes every copy of this tag in the text at once, not only the first.
      text = text.Replace(text.Substring(startIdx, endIdx - startIdx + 1), replaceText);
    }

    // Fields after the text become next-node indexes: a four-field line gives two indexes from the
    // third and fourth fields, and a two-field line gives an empty array.
    int[] nextNodeIndexes = new int[entries.Length - 2];
    for (int i = 0; i < nextNodeIndexes.Length; i++)
    {
      nextNodeIndexes[i] = Int32.Parse(entries[i + 2]);
    }

    var node = new Dialogue.DialogueNode()
    {
      nodeType = nodeType,
      text = text,
      animName = animName,
      animAll = animAll,
      unlockValue = unlockValue,
      nextIndexes = nextNodeIndexes
    };
    
    if (nodeType == Dialogue.DialogueNode.NodeType.Buttons)
      node.buttons = buttons.ToArray();

    return node;
  }

  ////////////////////////////////////
  // user data and look loading
  public void PreviewAvatarDesign(string uid, string username, DateTime avatarUpdatedAt)
  {
    Debug.Log("MECharacter "+gameObject.name+"-"+userId+" received avatar uid, was updated at UTC "+avatarUpdatedAt.ToShortTimeString() );
    lookUid = uid;
    this.username = username;
    // The request runs as a coroutine on the manager, so it is tied to the manager's lifetime
    // rather than this character's; its replies go to the social event handler along with this
    // character's guid.
    MECharacterManager.Instance.StartCoroutine(SocialManager.Instance.PreviewDesign(lookUid, avatarUpdatedAt, HandleSocialEvents.Instance.gameObject, true,false,guid));
    _loadState = LoadState.LoadingAvatar;
  }

  /// <summary>
  /// Applies design.heroData to this character's Hero, so the design passed in must have heroData
  /// set.
  /// </summary>
  public void LoadDataOnAvatar(DesignInfo design)
  {
    Debug.Log("MECharacter "+gameObject.name+"-"+userId+" previewed avatar design... loading now");
    _loadState = LoadState.ApplyingAvatar;

    HeroEditor.Instance.LoadHeroDataOnHero(_hero, design.heroData, false);
  }

  /// <summary>
  /// Returns the character to Empty so the next OnEnable initialises it again; it does nothing if
  /// already Empty.
  /// </summary>
  public void Reset()
  {
    if (_loadState == LoadState.Empty)
      return;
    
    Clear(false);
    _loadState = LoadState.Empty;
    ClearDialogue();
  }
    
  /// <summary>
  /// Starts an iso world approach and is ignored if any engagement is under way. It records the
  /// target and camera, then walks the hero to the engage spot, and Update takes over from there.
  /// </summary>
  public void Engage(GameObject target)
  {
    if (_engageState > EngageState.NotEngaged)
      return;
        
    //slide to a location and zoom in
    _engageState = EngageState.Approaching;
    _target = target;
    _targetCam = IsoWorld.Instance.isoWorldCamera;
    _targetCamOrigin = _targetCam.transform.position;
    
    // if this is a guide, instead of going to the player, go to a nearby place to focus in
    if (guide && (Onboarding.Instance.phase < Onboarding.Phase.CurriculumIntro))
    {
      Vector3 focusTargetPos = Onboarding.Instance.GetGuideEngagePosition(); 
      IsoWorld.Instance.MoveHeroToLocation(focusTargetPos);
      
      // Widens the radius to the guide focus spot's distance plus 10, replacing the value set by
      // InitCharacter.
      engageDistance = Vector3.Distance(transform.position, focusTargetPos) + 10f;
    }
    else
    {
      // move hero to engage position, then engage
      IsoWorld.Instance.MoveHeroToLocation(playerEngageTransform.position);
    }
    ChallengeManager.Instance.ClosePopupTutorials();
  }

  public void EngageInGame(GameObject target, Vector3 approachPos, string text)
  {
    // While already engaged, the new line is parsed and appended to the current dialogue unless a
    // node with the same text exists, so a repeated trigger does not duplicate speech.
    if (_engageState > EngageState.NotEngaged)
    {
      // this is either a follow-up speech, or another speech wants to interrupt this current one
      Dialogue.DialogueNode parsedNode = ParseLine(text);
      if (activeDialogue.nodes.Where(x => x.text == parsedNode.text).FirstOrDefault() == null)
      { // it's a new node, add to the current conversation
        activeDialogue.nodes.Add(parsedNode);
      }

      return;
    }

    // A fresh engagement starts a one-node dialogue from the text, then moves the maze avatar to
    // approachPos.
    Dialogue activeDial = new Dialogue();
    activeDial.nodes.Add(ParseLine(text));
    activeDialogue = activeDial;
    
    //slide to a location and zoom in
    _engageState = EngageState.Approaching;
    _target = target;
    _targetCam = ReferenceManagerSplash.Instance.editorShapesCamera;
    _targetCamOrigin = _targetCam.transform.position;
    
    GameMaker.Instance.activeGame.avatar.GetComponent<MazeAvatar>().MoveToPos(approachPos);
  }

  public void SetEngagedState()
  {
    _engageState = EngageState.Engaged;
  }

  /// <summary>
  /// Outside a game the camera fader zooms onto the character over 0.85 seconds, keeping the
  /// orthographic size. In a game the field of view is tweened to 26 while the camera turns toward
  /// the character, and ZoomedIn runs when that tween completes.
  /// </summary>
  private void HasApproached()
  {
    if (GameMaker.Instance.activeGame == null)
    {
      Vector3 focusPos = (focusOverride == null) ? this.transform.position : focusOverride.position;
      if (guide && (Onboarding.Instance.phase < Onboarding.Phase.CurriculumIntro))
      {
        // ready to show a popup - adjust the camera to focus without changing the depth
        focusPos = Onboarding.Instance.GetGuideFocusPosition();
      }
      CameraFader.Instance.ZoomCamera(_targetCam, focusPos, 0.85f, _targetCam.orthographicSize, 160f, "ZoomedIn", gameObject);
    }
    else
    {
      // Running tweens on the camera are killed first so they do not fight the new zoom.
      _targetCam.DOKill();
      _targetCam.DOFieldOfView(26, 0.5f).OnComplete(ZoomedIn);
      _targetCam.transform.DOLookAt(this.transform.position, 0.5f, 0, -Vector3.forward);
    }

    if (lookAt)
    {
      lookAt.looking = true;
    }
    // Both sides start looking at each other; the target needs a Hero with a lookAt somewhere in
    // its children.
    _target.GetComponentInChildren<Hero>().lookAt.lookAtTargetPosition = this.transform.position;
    _target.GetComponentInChildren<Hero>().lookAt.looking = true;

    _engageState = EngageState.Zooming;
  }

  public void SetLockedTarget(GameObject target)
  {
    // Skips the approach and zoom, going straight to Engaged with the distance check disabled
    // until Disengage.
    lockEngageState = true;
    _target = target;
    _targetCam = IsoWorld.Instance.isoWorldCamera;

    if (lookAt)
    {
      lookAt.looking = true;
    }
    _target.GetComponentInChildren<Hero>().lookAt.lookAtTargetPosition = this.transform.position;
    _target.GetComponentInChildren<Hero>().lookAt.looking = true;
        
    _engageState = EngageState.Engaged;
  }

  public void ZoomedIn()
  {
    _engageState = EngageState.Engaged;
    
    // In the iso world the dialogue is chosen now from the current state; in a game the one built
    // by EngageInGame is kept. activeDialogue must be set here, since its Start result is handed
    // to the speech manager.
    if (!GameMaker.Instance.activeGame)
      activeDialogue = SetActiveDialogue();
        
    MECharacterManager.Instance.SpeakWithCharacter(this, activeDialogue.Start());
  }

  /// <summary>
  /// Tries conditions in priority order and takes the first that has at least one dialogue:
  /// onboarding phases, then connection and unlock state, missions, tutorial progress, and finally
  /// Default. A condition with no matching dialogue falls through to the next check.
  /// </summary>
  private Dialogue SetActiveDialogue()
  {
    Dialogue retDialogue = null;
    if (Onboarding.Instance.phase == Onboarding.Phase.NewUserIntro) // the user info hasn't arrived
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.NewUser);
    }

    if (retDialogue == null && Onboarding.Instance.phase == Onboarding.Phase.WaitingForLevel3)
    {
      // More than one completed tutorial counts as started, so 1 gives NotStarted and 2 gives
      // Started.
      Dialogue.Condition cond = (ChallengeManager.Instance.GetNumTutorialsCompleted() > 1)
        ? Dialogue.Condition.WaitingForLevel3Started
        : Dialogue.Condition.WaitingForLevel3NotStarted;
      retDialogue = GetRandomDialogueForCondition(cond);
    }
    
    if (retDialogue == null && Onboarding.Instance.phase == Onboarding.Phase.CurriculumIntro)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.CurriculumIntro);
    }
    
    if (retDialogue == null && Onboarding.Instance.phase == Onboarding.Phase.WaitingForCurriculum)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.WaitingForCurriculum);
    }

    if (retDialogue == null && Onboarding.Instance.phase == Onboarding.Phase.UnlockWorldIntro)
    {
      Dialogue.Condition cond = Dialogue.Condition.WorldUnlockedIntro;
      // Intro steps after the second use the second variants, and a code id of 0 selects the
      // NoSchool variants.
      if( Onboarding.Instance.currentIntroIdx > 2 )
      {
        if (UserSettings.Instance.GetCodeID() == 0) cond = Dialogue.Condition.WorldUnlockedIntroNoSchool2;
        else cond = Dialogue.Condition.WorldUnlockedIntro2;
      }
      else
      {
        if (UserSettings.Instance.GetCodeID() == 0) cond = Dialogue.Condition.WorldUnlockedIntroNoSchool;
        else cond = Dialogue.Condition.WorldUnlockedIntro;
      }
      
      retDialogue = GetRandomDialogueForCondition(cond);
    }
    
    if (retDialogue == null && Onboarding.Instance.phase == Onboarding.Phase.AdvancedTutorialIntro)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.AdvancedTutorialIntro);
    }
        
    if (retDialogue == null && !SocialManager.Instance.m_bIsConnectedToInternet)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.Offline);
    }

    if (retDialogue == null && !SocialManager.Instance.worldAvailableForUser)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.WorldLocked);
    }

    if (retDialogue == null && !SocialManager.Instance.gameZoneAvailableForUser)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.MazeLocked);
    }

    if (retDialogue == null && !SocialManager.Instance.localUserInfo.hasMadeMaze )
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.FirstVisitMaze);
    }

    if (retDialogue == null && !Rocketship.hasRocketDesign)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.NoRocket);
    }

    if (retDialogue == null && SocialManager.Instance.waitingMissions.Count > 0)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.TeacherMission);
    }

    // If tutorial locations were fetched this session, progress is counted from the challenge
    // list; otherwise the manager's totals are used with the same thresholds.
    if (retDialogue == null && ChallengeManager.Instance.locationsFetchedThisSession[0])
    {
      List<Challenge> tutorials = MakerAssets.Instance.GetChallenges(0, SocialManager.Instance.curriculum);
      
      int completedTutorials = 0;
      for (int i = 0; i < tutorials.Count; i++)
      {
        if (tutorials[i].Status == "complete")
          completedTutorials++;
      }

      // With 3 of 5 complete, NoTutorials is skipped and StartedTutorials is tried; 5 of 5 leads
      // to FinishedTutorials.
      if (completedTutorials <= 1)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.NoTutorials);
      }
  
      if (retDialogue == null && completedTutorials < tutorials.Count)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.StartedTutorials);
      }

      if (retDialogue == null && completedTutorials == tutorials.Count)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.FinishedTutorials);
      }
    }
    else if (retDialogue == null) 
    {
      if (ChallengeManager.Instance.tutorialsComplete	<= 1)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.NoTutorials);
      }
  
      if (retDialogue == null && ChallengeManager.Instance.tutorialsComplete < ChallengeManager.Instance.totalTutorials)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.StartedTutorials);
      }

      if (retDialogue == null && ChallengeManager.Instance.tutorialsComplete == ChallengeManager.Instance.totalTutorials)
      {
        retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.FinishedTutorials);
      }
    }
    
    // Returns null if not even a Default dialogue exists.
    if (retDialogue == null)
    {
      retDialogue = GetRandomDialogueForCondition(Dialogue.Condition.Default);
    }

    return retDialogue;
  }

  private Dialogue GetRandomDialogueForCondition(Dialogue.Condition condition)
  {
    List<Dialogue> dialogues = _dialogues.Where(x => x.condition == condition).ToList<Dialogue>();

    if (dialogues.Count > 0)
    {
      // Picks uniformly among matches; the integer Range excludes its upper bound, so the index is
      // always valid.
      Dialogue dialogue = dialogues[UnityEngine.Random.Range(0, dialogues.Count)];
      return dialogue;
    }

    return null;
  }

  /// <summary>
  /// Hides speech, and if the zoom had started, restores the camera. In the iso world it first
  /// advances onboarding during an intro phase, then zooms back to the iso target and size. In a
  /// game it restores field of view 60 and the game kit's camera pose over 0.85 seconds. A
  /// character still approaching only hides speech and stops looking.
  /// </summary>
  public void Disengage(bool instant = false)
  {
    if (_engageState == EngageState.NotEngaged)
      return;

    MECharacterManager.Instance.HideSpeech(instant);

    // if we have approached, zoom back out
    if (_engageState >= EngageState.Zooming)
    {
      if (GameMaker.Instance.activeGame == null)
      {
        // if we're in the critical phase of the tutorial, progress
        if (Onboarding.Instance.phase == Onboarding.Phase.NewUserIntro ||
            (Onboarding.Instance.phase == Onboarding.Phase.CurriculumIntro) ||
            (Onboarding.Instance.phase == Onboarding.Phase.AdvancedTutorialIntro) ||
            (Onboarding.Instance.phase == Onboarding.Phase.UnlockWorldIntro))
        {
          Onboarding.Instance.NextIntroStage();
        }

       CameraFader.Instance.ZoomCamera(_targetCam, IsoWorld.Instance.IsoCameraTarget.position, 0.85f, _targetCam.orthographicSize, IsoWorld.Instance.IsoCameraSize, "");
      }
      else
      {
        _targetCam.DOKill();
        _targetCam.DOFieldOfView(60, 0.85f);
        GameKit gameKit = GameMaker.Instance.activeGame as GameKit;
        Vector3 pos = gameKit.GetCameraPosition();
        Vector3 camTarget = gameKit.GetCameraTarget();
        _targetCam.transform.DOMove(pos, 0.85f);
        Quaternion lookRot = Quaternion.LookRotation(camTarget - pos, -Vector3.forward);
        _targetCam.transform.DORotateQuaternion(lookRot, 0.85f);
      }
    }

    if (lookAt)
    {
      lookAt.looking = false;
    }
    // Here the Hero is looked up on the target object itself, not in its children.
    _target.GetComponent<Hero>().lookAt.looking = false;

    // tell the game kit the minigame has finished
    if (GameMaker.Instance.activeGame != null)
    {
      // Unlocks the maze avatar and tells a GameKit that this character's item is complete.
      if (GameMaker.Instance.activeGame.mazeAvatar != null)
        GameMaker.Instance.activeGame.mazeAvatar.locked = false;
      
      if (GameMaker.Instance.activeGame is GameKit)
      {
        var game = (GameMaker.Instance.activeGame as GameKit);
        game.ItemIsComplete(gameObject);
      }
    }
    
    lockEngageState = false;
    _engageState = EngageState.NotEngaged;
  }

  public void MoveTo(Vector3 target)
  {
    // Movement and the nav mesh agent are enabled first, because SetDestination needs an active
    // agent.
    avatarMovement.enabled = true;
    navMeshAgent.enabled = true;
    navMeshAgent.SetDestination(target);
  }

  public void ReachedTrainingLab()
  {
    // Turns over 1 second to the training lab's default facing.
    transform.DORotate(IsoWorld.Instance.trainingCharacterDefaultTrans.eulerAngles, 1.0f, RotateMode.Fast);
  }
  
  private void OnDestroy()
  {
    MECharacterManager.Instance.UnregisterCharacter(this);
    // The language handler is removed only when a LanguageManager instance exists.
    if (LanguageManager.HasInstance) LanguageManager.Instance.OnChangeLanguage -= OnLanguageChanged;
  }
  
  public void PlayAnimation( string animName, float delay = 0.0f )
  {
    // Blends to the named state over 0.4 seconds.
    _anim.CrossFadeInFixedTime( animName, 0.4f );
  }
}
