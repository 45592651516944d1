/*
 * Turns a voxel design's item list into live scene objects, lets the user place, rotate, script
 * and remove those items in the editor, and runs and times play sessions over the result. Every
 * structural change feeds the design's gameData.items into UpdateMazeData, which destroys and
 * rebuilds _itemObjects and attaches a GameKitScript.Script deserialised from each item's atoms.
 * Script edits go the other way: a method changes the live script, then serialises it back into
 * the item's itemAtoms. Checkpoint items link designs together: rootDesign, currentDesign and the
 * previousDesigns stack record where the player is, and DesignLoaded and SpawnPlayer use that
 * stack to tell a fresh session from a checkpoint hop. A play run goes StartPlaying, then
 * FadeInWhenReady (which fires OnReady), with Update counting time until ReachedMazeEnd hands the
 * milliseconds to CompleteActiveGame.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ArabicSupport;
using DarkTonic.MasterAudio;
using DataModel;
using PicaVoxel;
using SmartLocalization;


public class GameKit : MakerGame 
{
	public Color[] gridColours = new Color[2];
	public GameObject scriptEditorPanel;
	/// <summary>
	/// Set by SelectItemObject and cleared by DeselectItemObject. Clicking the object that is
	/// already selected rotates it instead of selecting it again.
	/// </summary>
	public ItemObject selectedItemObject;

	public UILabel selectedItemTitleLabel;
	public UIGrid scriptEditorGrid;

	public GameObject scriptEventUIPrefab;
	public GameObject scriptCommandUIPrefab;
	public GameObject scriptCommandUIPrefabWithLink;
	public GameObject scriptParameterUIPrefab;
	public GameObject scriptOpenLevelButtonUIPrefab;
	public GameObject scriptLinkLevelInputUIPrefab;
	public GameObject scriptCommandUIMoveCameraPrefab;
	public GameObject scriptDataTypeUICameraPointPrefab;



	public GameObject endGamePanel;	
	public UILabel endGameHeaderLabel;	
	public UILabel endGameScoreLabel;	
	public GameObject endGameMakeButton;
	
	public GameObject confettiParticle;

	public GameObject gridItemPrefab;
	public Material platformMaterial;

	public GameObject[] itemPrefabs;
	public Transform itemButtonParent;
	/// <summary>
	/// Filled in Awake from the children of itemButtonParent that carry a UIButtonSelectable.
	/// SelectedItem and DeselectItems restyle every entry.
	/// </summary>
	private List<UIButtonSelectable> _itemButtons;
	public GameObject itemSelectedShields;
	public GameObject boxAddShield;
	/// <summary>
	/// Scene-side mirror of the current design's items: each entry holds the spawned GameObject,
	/// the voxel points it covers and its ItemType. UpdateMazeData rebuilds the list whole, and
	/// every point lookup goes through ItemObject.ContainsPoint.
	/// </summary>
	private List<ItemObject> _itemObjects = new List<ItemObject>();

	public GameObject jumpButton;
	public UITexture jumpIconTexture;
	public GameObject jumpCountCircle;
	public UILabel jumpCountLabel;
	public GameObject jumpCountInfinite;
	public GameObject jumpSpacePrompt;

	/// <summary>
	/// Reset to false by DesignCreated and SpawnPlayer. While it is false, UpdateJumps shows
	/// jumpSpacePrompt each time jumps become available.
	/// </summary>
	public bool usedJumpThisMaze = false;
	public float panTime = 1.5f;
	public Transform tutorialCameraPanStart;
	public Transform bridgeViewTransform;

	public GameObject titlePanel;
	public UILabel titleNameLabel;
	public UILabel titleAuthorLabel;
	public TweenAlpha titleTween;
	public TweenAlpha authorTween;
	public GameObject[] tutorialPanels;
	
	public GameObject ghostCubes;

	public GameObject endGameTutorialUiPanel;
	public GameObject tutorialPanelOverlays;

	public Color startPositionColour;
	public Color endPositionColour;

	public GameObject startMarkerPrefab;
	public GameObject endMarkerPrefab;

	public GameObject endGameUiPanel;
	public UILabel endGameTimerLabel;
	public UILabel endGamePreviousLabel;

	public GameObject keepMakingButton;

	public GameObject cameraPos;

	/// <summary>
	/// StartCameraPan starts the camera at the avatar position minus this offset. With the avatar
	/// at (0, 0, 0), the camera starts at (9.9, -6.1, 10.2) and then tweens to cameraPos.
	/// </summary>
	public Vector3 _panOffset = new Vector3(-9.9f, 6.1f, -10.2f);
	/// <summary>
	/// A value of -1 means no run of the current creation has been timed yet. DesignCreated and
	/// SpawnPlayer reset it, and CompleteActiveGame keeps the lowest time here when the design was
	/// not loaded for published play.
	/// </summary>
	public int bestTimeThisCreation = -1;
	/// <summary>
	/// Reset to -1 by EnterGame and again at the end of every UpdateMazeData pass.
	/// </summary>
	public int completedChallengeID = -1;

	public GameKit()
	{
		
	}
	
	/// <summary>
	/// Peeks at the most recent design left through a checkpoint without removing it.
	/// CheckpointLoadDesign does the pop when the UID it is asked to load matches this top entry.
	/// </summary>
	public DesignInfo PreviousDesign
	{
		get 
		{ 
			if(previousDesigns.Count > 0)
			{
				return previousDesigns[previousDesigns.Count - 1];
			}
			return rootDesign;
		}
	}

	public float gameCamMinDistance = 2f;
	public float gameCamMaxDistanceEditing = 8f;

	/// <summary>
	/// Both markers are destroyed at the start of each UpdateMazeData pass, so Unity's null check
	/// then reports them as null and they are created again from itemPrefabs. ResetPlay uses their
	/// positions to aim the avatar when it spawns.
	/// </summary>
	private GameObject _startMarker;
	private GameObject _endMarker;

	private UIButtonSelectable _previousModeButton;
	public GameObject TouchControls;
	public GameObject TouchJoystick;
	public GameObject TouchJoystickShield;
	public GameObject needStartHint;
	public GameObject needEndHint;
	public GameObject needTestHint;
	public GameObject needTestShield;
	public GameObject testShield;	
	public GameObject keyboardHint;

	/// <summary>
	/// Both lists are emptied by ClearItemDisplays. FadeInWhenReady polls the states of
	/// displayedDesigns before it fades the scene in.
	/// </summary>
	public List<SayLabelUI> sayLabels = new List<SayLabelUI>();
	public List<DesignDisplay> displayedDesigns = new List<DesignDisplay>();

	/// <summary>
	/// Supplies the title and author in StartCameraPan. CompleteActiveGame compares its id with the
	/// active challenge before it refreshes the browser's time section.
	/// </summary>
	public Challenge _gameChallenge;

	public int GameScore {get; set;}

	int challengeIdEditingRoom = 447026;
	int challengeIdCatwalk = 447027;
	int challengeIdPodium = 447028;
	
	/// <summary>
	/// Captured once in Awake, before any play run moves the avatar. StartPlaying resets to this
	/// base and then applies the start item's quarter turns, so rotations do not pile up across
	/// runs.
	/// </summary>
	private Quaternion _avatarInitialRotation;

	/// <summary>
	/// Update adds Time.deltaTime to _timer only while _counting is true. ReachedMazeEnd stops
	/// counting and rounds the result to milliseconds, so 12.3456 s becomes RoundToInt(12345.6) =
	/// 12346.
	/// </summary>
	private bool _counting;
	private float _timer;
	/// <summary>
	/// Set by MovedHero during a tutorial. Once it is true, Update no longer brings up the keyboard
	/// hint.
	/// </summary>
	private bool movedHero;
	public int gamePhase;
	/// <summary>
	/// Set when CheckpointLoadDesign runs and cleared by EnterGame and StartPlaying. With an empty
	/// previousDesigns stack it decides whether DesignLoaded and SpawnPlayer treat a load as the
	/// start of a fresh session.
	/// </summary>
	private bool checkpointUsed = false;

	/// <summary>
	/// rootDesign is the first design loaded in a session, currentDesign is the one on screen, and
	/// previousDesigns is a stack of designs left through checkpoints, with the most recent one
	/// last.
	/// </summary>
	public DesignInfo rootDesign;
	public DesignInfo currentDesign;
	public List<DesignInfo> previousDesigns = new List<DesignInfo>();

	public bool startingChallenge = false;

	public GameObject prefabPlayer;

	public CommandDictionary commandDictionary;

	public RuntimeAnimatorController quizAnimatorController;
	private GameObject _quizUIPrefab;
	private QuizDisplay _quizUI;
	public PlaySoundResult quizIntroLoop;
	
	/// <summary>
	/// The int casts truncate toward zero, so (2.9, -1.5, 0) would become (2, -1, 0). Positions
	/// written by ToSerializableVector are whole numbers, so a round trip through the two
	/// converters is exact.
	/// </summary>
	static public PicaVoxelPoint ToPicaVoxelPoint(SerializableVector3 serializedVector)
	{
		return new PicaVoxelPoint((int)serializedVector.x, (int)serializedVector.y, (int)serializedVector.z);
	}
	
	static public SerializableVector3 ToSerializableVector(PicaVoxelPoint point)
	{
		return new SerializableVector3((float)point.X, (float)point.Y, (float)point.Z);
	}

	static public SerializableVector3 ToSerializableVector(Vector3 v)
	{
		return new SerializableVector3(v.x, v.y, v.z);
	}

	static public Vector3 FromSerializableVector(SerializableVector3 v)
	{
		return new Vector3(v.x, v.y, v.z);
	}

	/// <summary>
	/// Loads the QuizUI prefab from Resources on first need and keeps both the prefab and the
	/// instance. The instance is parented under the main bottom UI anchor and InitUI runs once on
	/// creation. When shouldCreateIfNotExist is false, the call returns the existing instance or
	/// null.
	/// </summary>
	public QuizDisplay GetCurrentQuizUI(bool shouldCreateIfNotExist)
	{
		if(!_quizUI && shouldCreateIfNotExist)
		{
			if(!_quizUIPrefab)
			{
				_quizUIPrefab = Resources.Load("Prefabs/QuizUI") as GameObject;
			}
			GameObject quizUIObject = Instantiate(_quizUIPrefab, ReferenceManagerStart.Instance.mainUiBottomAnchor.transform);
			_quizUI = quizUIObject.GetComponent<QuizDisplay>();
			_quizUI.InitUI();
		}
		return _quizUI;
	}

	/// <summary>
	/// The base Awake runs first. Each selectable child button then gets an EventDelegate that
	/// calls SelectedItem by name with that button as its first parameter, so the handler knows
	/// which button was clicked.
	/// </summary>
	public override void Awake()
	{
		base.Awake();

		_itemButtons = new List<UIButtonSelectable>();
		foreach(Transform button in itemButtonParent)
		{
			UIButtonSelectable uib = button.GetComponent<UIButtonSelectable>();
			if (uib != null)
			{
				_itemButtons.Add(uib);
				EventDelegate eventDel = new EventDelegate(this, "SelectedItem");
				eventDel.parameters[0].value = uib;
				uib.onClick.Add(eventDel);
			}
		}
		_avatarInitialRotation = avatar.transform.rotation;

	}
	
	/// <summary>
	/// The keyboard hint appears only in a tutorial, with camera and controls unlocked, before the
	/// hero has moved and after more than 3 seconds of counted time. Because _timer only advances
	/// while _counting is true, the hint cannot appear before a run starts.
	/// </summary>
	void Update()
	{
		if(_counting)
		{
			_timer += Time.deltaTime;
		}

		if(tutorial && !cameraLocked && ! controlsLocked && !movedHero && _timer > 3f && !keyboardHint.activeSelf) 
		{
			keyboardHint.SetActive(true);
		}
	}
	
	/// <summary>
	/// Resets the editor for a brand new design. The decorative platformRoot is hidden, the simple
	/// platform is shown, the block size slider is set to 0 and applied, and jump-prompt and
	/// best-time state is cleared.
	/// </summary>
	public override void DesignCreated()
	{
		ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
		ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
		hasPressedFinish = false;
		
		bestTimeThisCreation = -1;
		
		ReferenceManagerStart.Instance.blockSizeSlider.Set(0);
		ReferenceManagerStart.Instance.SetBlockSize();	
		ReferenceManagerStart.Instance.SwitchVoxelPanel(true);
		
		SetWinnable(false);
		usedJumpThisMaze = false;
	}
	
	/// <summary>
	/// Registers this kit as GameMaker's active game and empties the checkpoint stack, so the next
	/// DesignLoaded records its design as the root.
	/// </summary>
	public override void EnterGame ()
	{
		completedChallengeID = -1;
		checkpointUsed = false;
		previousDesigns.Clear();
		GameMaker.Instance.activeGame = this;
		challengeType = Challenge.ChallengeType.gameKit;	

		needTestShield.SetActive(false);
	}

	/// <summary>
	/// Link points of Say commands that have already fired. ItemIsComplete and UpdateMazeData skip
	/// any link found here, which keeps those commands from firing again.
	/// </summary>
	public List<PicaVoxelPoint> triggeredItems = new List<PicaVoxelPoint>();
	
	/// <summary>
	/// Filled by StartPlaying from the camera position and camera target items. While a cache is
	/// null, the getters below fall back to the live editor camera and the avatar.
	/// </summary>
	Vector3? _cacheCamTargetPos;
	Vector3? _cacheCamPos;

	public Vector3 GetCameraPosition()
	{
		if (_cacheCamPos != null)
			return (Vector3)_cacheCamPos;
		else
			return ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
	}
	
	public Vector3 GetCameraTarget()
	{
		if (_cacheCamTargetPos != null)
			return (Vector3)_cacheCamTargetPos;
		else
			return avatar.transform.position;
	}


	/// <summary>
	/// Walks both lists from the end and destroys each GameObject. Entries of displayedDesigns may
	/// already be destroyed, so each one is null-checked, and Clear is called on every live display
	/// before its object goes. Both lists are emptied afterwards.
	/// </summary>
	public void ClearItemDisplays()
	{
		for(int i = sayLabels.Count - 1; i >= 0; i --)
		{
			Destroy(sayLabels[i].gameObject);
		}
		sayLabels.Clear();

		for(int i = displayedDesigns.Count - 1; i >= 0; i --)
		{
			if(displayedDesigns[i] != null)
			{
				displayedDesigns[i].Clear();
				Destroy(displayedDesigns[i].gameObject);
			}
		}
		displayedDesigns.Clear();
	}


	/// <summary>
	/// While this is non-null, the next SelectItemObject call is used to pick the link target for
	/// this command instead of selecting an item.
	/// </summary>
	GameKitScript.Command _linkingCommand = null;
	public bool LinkingCommand => _linkingCommand != null;
	/// <summary>
	/// Enters linking mode. The prompt stays at the top of the screen until SelectItemObject
	/// consumes the next pick.
	/// </summary>
	public void StartSelectingLinkedItemForParameter(GameKitScript.Command c)
	{
		_linkingCommand = c;
		ShapeManager.Instance.ShowMessageAtTop("Select the item you wait for", "", true);
	}

	/// <summary>
	/// Only the GetUserInfo reply is handled, and a reply without UserUID is ignored. A non-zero
	/// result starts a design preview coroutine when heroUID is non-empty, while a zero result
	/// shows the server's msg in an info popup. int.Parse throws if UserUID is not numeric.
	/// </summary>
	private void HandleReplies(Dictionary<string, object> aData)
	{
		string request_type = (string)aData["request_type"];
		Debug.Log("GameKit HandleReplies " + request_type);			

		if (request_type == "GetUserInfo")
		{
			if (!aData.ContainsKey("UserUID"))
				return;
			
			int userUid = int.Parse((string)aData["UserUID"]);
			int result = (int)aData["result"];		
			
			if (result != 0)
			{
				string name = (aData.ContainsKey("UserName")) ? (string)aData["UserName"] : UserPopup.Instance.userNameLabel.text;
				string heroUID = (string)aData["heroUID"];
				if (heroUID != string.Empty)
				{
					StartCoroutine(SocialManager.Instance.PreviewDesign(heroUID, DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
				}
			}
			else
			{			
				LanguageManager lm = LanguageManager.Instance;			

				PopupManager.Instance.ShowInfoPopup(lm.GetTextValue("PopupTitle17"), (string)aData["msg"], lm.GetTextValue("ButtonOk"), null);
			}
		}
	}

	/// <summary>
	/// Has three outcomes. In linking mode the clicked point becomes the pending command's link and
	/// the pick ends. Clicking the item that is already selected rotates it. Any other item becomes
	/// the selection and opens the script editor.
	/// </summary>
	public void SelectItemObject(ItemObject itemObject, PicaVoxelPoint point)
	{
		if(LinkingCommand)
		{
			_linkingCommand.link = point;
			// The command's parent is its Event and the Event's parent is the Script, so this
			// refreshes the script panel that owns the command.
			_linkingCommand.parent.parent.UpdateUI(false);
			ShapeManager.Instance.HideMessageAtTop();
			_linkingCommand = null;
			return;
		}

		if (selectedItemObject == itemObject)
		{
			// Rotates through the item's first covered point, which is the voxel the item was
			// placed on.
			RotateItemAtPoint(itemObject.points[0]);
		}
		else
		{
			selectedItemObject = itemObject;

			// A script component is added on demand, so every selected item can be scripted even
			// if UpdateMazeData did not attach one.
			GameKitScript.Script script = itemObject.itemObj.GetComponent<GameKitScript.Script>();			
			if (script == null)
			{
				script = itemObject.itemObj.AddComponent<GameKitScript.Script>();
			}

			if(script != null)
			{
				script.UpdateUI(false);
			}
			
			// Hides the palette row and greys the tools tab while the script editor panel is shown
			// in its place.
			ReferenceManagerStart.Instance.paletteButtons[0].transform.parent.gameObject.SetActive(false);
			Color lightGrey = new Color(165f/255, 169f/255, 171f/255);
			ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UISprite>().color = lightGrey;
			ReferenceManagerStart.Instance.toolsTabButton.GetComponent<UIButton>().defaultColor = lightGrey;
			selectedItemTitleLabel.text = itemObject.itemType.ToString();
			scriptEditorPanel.SetActive(true);			
		}
	}
	
	/// <summary>
	/// Returns the first avatar item in _itemObjects order, which follows the order of
	/// gameData.items, or null if the design has none. HostWave uses the result without a null
	/// check.
	/// </summary>
	public GameObject GetFirstAvatar()
	{
		for(int i = 0; i < _itemObjects.Count; i ++)
		{
			if(_itemObjects[i].itemType == ItemType.DESIGN_AVATAR)
			{
				return _itemObjects[i].itemObj;
			}
		}

		return null;
	}

	public void LoadDataOnAvatar(string nickname, DesignInfo design)
	{

	}

	/// <summary>
	/// Announces that item has completed to every script listening for OnItemComplete. A listener
	/// reacts when its event's first command links to any point the completed item covers (scripted
	/// items cover two points). An empty linkFilterID fires the whole event after 0.1 s, and a
	/// non-empty one fires only the linked command matching that id. Links already in
	/// triggeredItems are skipped.
	/// </summary>
	public void ItemIsComplete(GameObject item, bool retriggerOnLoad = false, string linkFilterID = "")
	{
		ItemObject completedItemObject = _itemObjects.Where(x => x.itemObj == item).FirstOrDefault();

		//	Bad!
		if (completedItemObject == null)
		{
			Debug.Log("ItemIsComplete with item " + item.name + " couldn't find corresponding itemObject");
			return;
		}

		foreach (ItemObject itemObj in _itemObjects)
		{
			Debug.Log("ItemIsComplete checking " + itemObj.itemObj.name);

			GameKitScript.Script script = itemObj.itemObj.GetComponent<GameKitScript.Script>();

			if (script != null && script.RespondsToEvent(GameKitScript.Script.OnItemComplete))
			{
				for (int j = 0; j < script.EventTriggers.Count; j++)
				{
					GameKitScript.Event eventTrigger = script.EventTriggers[j];

					if (eventTrigger.e == GameKitScript.Script.OnItemComplete)					
					{
						Debug.Log("ItemIsComplete looking for link " + (eventTrigger.commands.Count > 0 ? eventTrigger.commands[0].link.ToString() : "none"));
						// Only the first command's link is consulted, so an event's other commands
						// never decide whether it matches.
						if (eventTrigger.commands.Count > 0 && completedItemObject.ContainsPoint(eventTrigger.commands[0].link))
						{
							Debug.Log("Found OnItemComplete linked at " + eventTrigger.commands[0].link + " with script " + script);

							bool haveTriggered = false;
							// Linear scan using point equality: a match with any stored link marks
							// this trigger as already fired.
							foreach(PicaVoxelPoint p in triggeredItems)
							{
								if(p == eventTrigger.commands[0].link)
								{
									haveTriggered = true;
								}
							}

							if(!haveTriggered)
							{
								
								if(linkFilterID == "")
								{
									script.TriggerEventAfterDelay(GameKitScript.Script.OnItemComplete, 0.1f);
								}
								else
								{
									script.TriggerLinkedCommand(GameKitScript.Script.OnItemComplete, linkFilterID);
								}

								//	Only triggered once for Say command
								if(eventTrigger.commands[0].command.name == "Say")
								{
									triggeredItems.Add(eventTrigger.commands[0].link);
								}
							}
							else
							{
								Debug.Log("Skipping triggering item at at " + eventTrigger.commands[0].link + " with script " + script);
							}							
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Replaces the item's atoms with a three-atom script meaning On Touch, Load Design, then the
	/// trimmed UID typed into input. The live script is rebuilt from these atoms and the design is
	/// autosaved. Any atoms the item had before are discarded.
	/// </summary>
	public void CheckpointLinkDesign(GameObject itemObj, UIInput input)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			// The item is found from the voxel under the object's world position, so the object
			// must still sit on its item's stored point.
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item item = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			item.itemAtoms = new List<DataModel.DataModelGameKitAtom>();
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[0].type = DataModelGameKitDataType.COMMAND;
			item.itemAtoms[0].str = "On Touch";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[1].type =  DataModelGameKitDataType.CLAUSE;
			item.itemAtoms[1].str = "Load Design";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[2].type = DataModelGameKitDataType.DESIGN;
			item.itemAtoms[2].str = input.value.Trim();
			
			script.Deserialise(item.itemAtoms);

		}
		ShapeManager.Instance.AutoSaveDesign();
	}

	/// <summary>
	/// Pushes the current design onto the stack, generates a fresh UID and writes a checkpoint
	/// script pointing at it, then autosaves so the parent keeps the link. It then loads a new
	/// design under that UID, records the parent's UID on it, saves again and rebuilds the items
	/// from the new design.
	/// </summary>
	public void CheckpointCreateDesign(GameObject itemObj)
	{
		// Captured before LoadDesign, because GetDesign returns the new design after the load.
		var parentDesignUid = ShapeManager.Instance.GetDesign().globalUID;
		previousDesigns.Add(ShapeManager.Instance.GetDesign());

		string designUid = SocialManager.Instance.GenerateGUID();
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item item = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			item.itemAtoms = new List<DataModel.DataModelGameKitAtom>();
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[0].type = DataModelGameKitDataType.COMMAND;
			item.itemAtoms[0].str = "On Touch";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[1].type =  DataModelGameKitDataType.CLAUSE;
			item.itemAtoms[1].str = "Load Design";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[2].type = DataModelGameKitDataType.DESIGN;
			item.itemAtoms[2].str = designUid;
			
			script.Deserialise(item.itemAtoms);
		}
		ShapeManager.Instance.AutoSaveDesign();
		
		bool success = ShapeManager.Instance.LoadDesign(null, DesignManager.Instance.gameObject, null, EnuDesignType.Voxel, true, true, false, designUid); 					
		
		DesignInfo design = ShapeManager.Instance.GetDesign();
		design.parentUID = parentDesignUid;
		ShapeManager.Instance.AutoSaveDesign();
		Debug.Log("Created design " + design.globalUID + " should be " + designUid + " with parent " + design.parentUID + " is ready " + success.ToString());
		UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
	}

	/// <summary>
	/// Writes the same On Touch, Load Design triple as the other checkpoint methods, but aims it
	/// back at the design the player came from. Unlike those methods it refreshes the script UI and
	/// does not autosave.
	/// </summary>
	public void CheckpointSetPrevious(GameObject itemObj)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item item = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			item.itemAtoms = new List<DataModel.DataModelGameKitAtom>();
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[0].type = DataModelGameKitDataType.COMMAND;
			item.itemAtoms[0].str = "On Touch";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[1].type =  DataModelGameKitDataType.CLAUSE;
			item.itemAtoms[1].str = "Load Design";
			
			item.itemAtoms.Add(new DataModel.DataModelGameKitAtom());
			item.itemAtoms[2].type = DataModelGameKitDataType.DESIGN;
			// Links to the top of previousDesigns, or to the root design when the list is empty.
			item.itemAtoms[2].str = PreviousDesign.globalUID;
			
			script.Deserialise(item.itemAtoms);
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// Moves between linked designs using the stack. If designUID matches the top of
	/// previousDesigns, the top is popped and loaded (going back). Otherwise currentDesign is
	/// pushed and the UID is looked up (going forward). For example, from root A, going to B leaves
	/// the stack as [A] with B current, and a checkpoint in B back to A pops, leaving [] with A
	/// current.
	/// </summary>
	public void CheckpointLoadDesign(string designUID)
	{
		// Pending editing voxels are reverted and the design being left is saved before it is
		// replaced.
		Singleton<World>.Instance.modifyTerrain.RevertEditingVoxels();
		ShapeManager.Instance.AutoSaveDesign();
		DesignInfo newDesign = null;
		checkpointUsed = true;

		if(previousDesigns.Count > 0 && designUID == previousDesigns[previousDesigns.Count - 1].globalUID)
		{
			newDesign = previousDesigns[previousDesigns.Count - 1];
			previousDesigns.RemoveAt(previousDesigns.Count - 1);
		}
		else
		{
			previousDesigns.Add(currentDesign);
			newDesign = DesignManager.Instance.GetDesign(designUID);
			Debug.Log("tried to get designInfo " + newDesign + " for " + designUID);
		}
		
		currentDesign = newDesign;

		bool success = ShapeManager.Instance.LoadDesign(newDesign, DesignManager.Instance.gameObject, null, EnuDesignType.Voxel, false, false, false, "");
		Debug.Log("Loading design " + currentDesign.globalUID + " should be " + designUID + " is ready " + success.ToString());
		DesignManager.Instance.FinishGoingToEditor(true);	
		UpdateMazeData(currentDesign.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
		
		// The editor slide panel is shown unless the game is in the Playing state.
		ShapeManager.Instance.ShowHideEditorSlidePanel(GameMaker.Instance.gameState != GameState.Playing);
		
		// Every script in the scene, not only those on this design's items, receives OnLoad after
		// the rebuild.
		GameKitScript.Script[] scripts = GameObject.FindObjectsOfType<GameKitScript.Script>();
		if (scripts != null)
		{
			foreach (GameKitScript.Script sc in scripts)
			{
				sc.TriggerEvent(GameKitScript.Script.OnLoad);
			}
		}
	}
	
	/// <summary>
	/// Pushes the current design onto the stack and loads a blank design whose type comes from
	/// casting designTypeInt to EnuDesignType. The new design becomes current, the avatar is hidden
	/// and the editor panel is opened. No checkpoint is linked to it here.
	/// </summary>
	public void CreateNewDesign(int designTypeInt)
	{
		ShapeManager.Instance.AutoSaveDesign();

		previousDesigns.Add(currentDesign);

		EnuDesignType designType = (EnuDesignType)designTypeInt;
		bool success = ShapeManager.Instance.LoadDesign(null,
													DesignManager.Instance.gameObject,
													null,
													designType,
													false, 
													false,
													false,
													"");

		DesignManager.Instance.FinishGoingToEditor(true);
		currentDesign = ShapeManager.Instance.GetDesign();
		
		avatar.SetActive(false);
		
		
		ShapeManager.Instance.ShowHideEditorSlidePanel(true);
	}


	/// <summary>
	/// Strips a checkpoint's link. The item's stored atoms become an empty list and the live
	/// script's events are cleared, then the UI is refreshed.
	/// </summary>
	public void CheckpointDetachDesign(GameObject itemObj)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			// Reading this value requires the first event to hold a command with at least one
			// parameter.
			string designUid = script.EventTriggers[0].commands[0].parameters[0].str;
			
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(script.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			
			customObjectItem.itemAtoms = new List<DataModelGameKitAtom>();
			
			script.EventTriggers.Clear();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// SingleOrDefault expects at most one camera position item and throws
	/// InvalidOperationException if it finds two. PlaceItem keeps that type to a single instance.
	/// The item's script then runs the OnCustom command whose id matches pathID.
	/// </summary>
	public void CameraPathTrigger(string pathID)
	{
		DesignInfo design = DesignManager.Instance.selectedDesign;
		ItemObject cameraPosition = _itemObjects.SingleOrDefault(x => x.itemType == ItemType.DESIGN_CAMERA_POSITION);
		if (cameraPosition != null)
		{
			cameraPosition.itemObj.GetComponent<GameKitScript.Script>().TriggerCommandID(GameKitScript.Script.OnCustom, pathID);
		}
		else
		{
			Debug.Log("CameraPathTrigger couldn't find CameraPosition item");
		}
	}

	/// <summary>
	/// Asks the CameraOrbit on the editor camera to refresh its internal values after a path has
	/// moved the camera.
	/// </summary>
	public void OnCameraPathComplete(string pathID)
	{
		Debug.Log("OnCameraPathComplete " + pathID + " - Updating camera values");
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues(false);
	}

	/// <summary>
	/// Appends a Move Camera command whose parameters follow a fixed layout. Indices 0 to 2 are a
	/// "Path" string, the float 1 and the string "Linear,Linear,Path", and index 3 onward are
	/// camera snapshots of position, Euler angles and scale. The first snapshot is the camera's
	/// current pose. The whole script is then serialised back into the item so the stored data
	/// matches.
	/// </summary>
	public void CameraPathAdd(GameObject itemObj, GameKitScript.Event eventTrigger)
	{
		if(itemObj.GetComponent<GameKitScript.Script>())
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);

			List<GameKitScript.Atom> parameters = new List<GameKitScript.Atom> ();
			parameters.Add(new GameKitScript.Atom(null, GameKitScript.DataType.String));
			parameters[0].str = "Path";			

			parameters.Add(new GameKitScript.Atom(null, GameKitScript.DataType.Float));
			parameters[1].f = 1f;			
	
			parameters.Add(new GameKitScript.Atom(null, GameKitScript.DataType.String));
			parameters[2].str = "Linear,Linear,Path";

			parameters.Add(new GameKitScript.Atom(null, GameKitScript.DataType.ThreeVectors));
			parameters[3].v0 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			parameters[3].v1 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
			parameters[3].v2 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localScale;
										
			eventTrigger.NewCommand(GameKitScript.Script.CommandMoveCamera, parameters);			
			customObjectItem.itemAtoms = itemObj.GetComponent<GameKitScript.Script>().Serialise();
		}
	}

	/// <summary>
	/// Appends the current camera pose as one more snapshot after the existing ones, then stores
	/// the script and refreshes its UI.
	/// </summary>
	public void CameraPathAddPoint(GameObject itemObj, GameKitScript.Command command)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);

			GameKitScript.Atom newPoint = new GameKitScript.Atom(command, GameKitScript.DataType.ThreeVectors);
			newPoint.v0 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			newPoint.v1 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
			newPoint.v2 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localScale;
			command.parameters.Add(newPoint);			
			customObjectItem.itemAtoms = script.Serialise();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// index counts from the start of the parameter list, so under the layout built by
	/// CameraPathAdd the first snapshot is at index 3.
	/// </summary>
	public void CameraPathDeletePoint(GameObject itemObj, GameKitScript.Command command, int index)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			command.parameters.RemoveRange(index, 1);			
			customObjectItem.itemAtoms = script.Serialise();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// Overwrites the snapshot at index with the camera's current position, Euler angles and scale.
	/// </summary>
	public void CameraPathSetPoint(GameObject itemObj, GameKitScript.Command command, int index)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			
			command.parameters[index].v0 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			command.parameters[index].v1 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
			command.parameters[index].v2 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localScale;						

			customObjectItem.itemAtoms = script.Serialise();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// The reverse of CameraPathSetPoint: it moves the editor camera to the snapshot stored at
	/// index.
	/// </summary>
	public void CameraPathShowPoint(GameObject itemObj, GameKitScript.Command command, int index)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = command.parameters[index].v0;
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles = command.parameters[index].v1;
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.localScale = command.parameters[index].v2;						

			customObjectItem.itemAtoms = script.Serialise();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// Keeps the three header parameters and replaces every snapshot with a single one of the
	/// current pose. With 7 parameters, RemoveRange(3, 4) leaves 3 and the add brings it to 4. The
	/// command must hold at least three parameters, or RemoveRange throws.
	/// </summary>
	public void CameraPathClearPoints(GameObject itemObj, GameKitScript.Command command)
	{
		GameKitScript.Script script = itemObj.GetComponent<GameKitScript.Script>();
		if(script)
		{
			PicaVoxelPoint point = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelArrayPosition(itemObj.transform.position);
			DataModel.Item customObjectItem = GameMaker.Instance.activeGame.GetItemAtPoint(point);
			
			command.parameters.RemoveRange(3, command.parameters.Count - 3);

			GameKitScript.Atom newPoint = new GameKitScript.Atom(command, GameKitScript.DataType.ThreeVectors);
			newPoint.v0 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
			newPoint.v1 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles;
			newPoint.v2 = ReferenceManagerSplash.Instance.editorShapesCamera.transform.localScale;
			command.parameters.Add(newPoint);						

			customObjectItem.itemAtoms = script.Serialise();
			script.UpdateUI(false);
		}
	}

	/// <summary>
	/// Rebuilds scene items for the newly selected design. Only a load with an empty stack and no
	/// checkpoint use records the design as root and current, because checkpoint loads set
	/// currentDesign themselves. SpawnPlayer runs even when the design or its gameData is null.
	/// </summary>
	public override void DesignLoaded()
	{
		DesignInfo design = DesignManager.Instance.selectedDesign;
		Debug.LogFormat("{0}: DesignLoaded. Selected design is ", design != null ? design.globalUID : "null");
		if(design != null && design.gameData != null)
		{
			ReferenceManagerEditor.Instance.platformRoot.SetActive(false);
			
			UpdateMazeData(design.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
			
			if(previousDesigns.Count == 0 && !checkpointUsed)
			{
				rootDesign = design;
				currentDesign = design;
			}
		}
		else
		{
			Debug.LogWarning("DesignLoaded with null design");
		}

		SpawnPlayer();		
	}
	
	/// <summary>
	/// Takes one of two paths. A fresh session hides the avatar, loads the user's hero onto it and
	/// then either finishes the intro at once for published play or resets the editor widgets. A
	/// checkpoint hop goes straight into play and resets editor widgets only when the load was not
	/// for published play.
	/// </summary>
	void SpawnPlayer()
	{
		avatar.GetComponent<MazeAvatar>().makerGame = this;

		if(previousDesigns.Count == 0 && !checkpointUsed)
		{
			avatar.SetActive(false);
			avatar.GetComponent<MazeAvatar>().isLoading = false;
			HeroEditor.Instance.LoadHeroDataOnHero(avatar.GetComponent<Hero>(), DesignManager.Instance.GetUserHero().heroData, false);
			
			bestTimeThisCreation = -1;
			
			if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
			{
				// For published play PanComplete is called directly, so no camera pan runs and the
				// timer starts at once.
				PanComplete();
				runsThisPlay = 0;
				sawRatingThisPlay = false;
			}
			else 
			{
				hasPressedFinish = false;
				ReferenceManagerStart.Instance.blockSizeSlider.Set(0);
				ReferenceManagerStart.Instance.SetBlockSize();
				ReferenceManagerStart.Instance.SwitchVoxelPanel(true);
				ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
				SetWinnable(false);
			}
			
			usedJumpThisMaze = false;
			Singleton<World>.Instance.modifyTerrain.SyncUndoItemsToWorld();
		}
		else
		{
			// If the game is already Playing, StartPlaying is called directly. Otherwise the
			// switch to Playing is requested through GameMaker.
			if(GameMaker.Instance.gameState == GameState.Playing)
			{
				StartPlaying();
			}
			else
			{
				GameMaker.Instance.SetState(GameState.Playing);
			}
			
			if(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame)
			{
				hasPressedFinish = false;
				ReferenceManagerStart.Instance.blockSizeSlider.Set(0);
				ReferenceManagerStart.Instance.SetBlockSize();
				ReferenceManagerStart.Instance.SwitchVoxelPanel(true);
				ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
				SetWinnable(false);
			}
		}
	}	
	
	/// <summary>
	/// Expects a room name of the form "uid-username", so "42-player" requests info for user 42. A
	/// name with any other number of dashes is ignored, and a non-numeric uid makes int.Parse
	/// throw. This object is passed along with the request.
	/// </summary>
	public void OnPlayerEnteredRoom(string name)
	{
		Debug.Log("Player " + name + " entered room");
		string[] parts = name.Split(new char[] {'-'});
		if(parts.Length == 2)
		{
			int userUid = int.Parse(parts[0]);
			string username = parts[1];
			SocialManager.Instance.GetUserInfo(userUid, gameObject, "");
		}
	}
	
	/// <summary>
	/// Any edit marks the maze as not winnable. In this class SetWinnable only logs the state.
	/// </summary>
	public override void DesignModified()
	{
		SetWinnable(false);
	}
	
	/// <summary>
	/// True when any of the six block-material buttons is selected.
	/// </summary>
	public override bool MaterialSelected()
	{
		return ReferenceManagerStart.Instance.addIceBlockButton.isSelected 
		|| ReferenceManagerStart.Instance.addLavaBlockButton.isSelected
		|| ReferenceManagerStart.Instance.addGrassBlockButton.isSelected
		|| ReferenceManagerStart.Instance.addBrickBlockButton.isSelected
		|| ReferenceManagerStart.Instance.addStoneBlockButton.isSelected
		|| ReferenceManagerStart.Instance.addWoodBlockButton.isSelected;
	}
	
	/// <summary>
	/// Returns every item button to the plain ring sprite and the unselected colour, then hides
	/// both shields.
	/// </summary>
	public override void DeselectItems()
	{
		foreach(UIButtonSelectable uib in _itemButtons)
		{
			uib.transform.GetChild(0).GetComponent<UISprite>().spriteName = "LargerCircle1";
			uib.ChangeSelection(false);
			uib.UpdateColor(true, true);			
		}
		itemSelectedShields.SetActive(false);
		boxAddShield.SetActive(false);
	}

	public void DeselectItemObject()
	{
		if(selectedItemObject != null)
		{
			scriptEditorPanel.SetActive(false);
			selectedItemObject = null;
		}
	}
	
	/// <summary>
	/// Reads the avatar's jump count, where -1 means unlimited, a positive number is a count and 0
	/// means none. The button pops in from zero scale only when it was hidden, and the count circle
	/// pulses from 0.85 to full size on every call. The infinite icon and the numeric label are
	/// mutually exclusive. Other negative values change nothing.
	/// </summary>
	public void UpdateJumps()
	{
		int newJumps = avatar.GetComponent<MazeAvatar>().jumps;
		if(newJumps > 0 || newJumps == -1)
		{
			string resourceName = newJumps == -1 ? "Rainbow Spring_84px" : "Yellow Spring_84px";	
			jumpIconTexture.mainTexture = Resources.Load("GameMaker/MazeMaker/" + resourceName) as Texture2D;
			
			if(!jumpButton.activeSelf)
			{
				jumpButton.transform.localScale = Vector3.zero;
				jumpButton.SetActive(true);
				iTween.ScaleTo(jumpButton, iTween.Hash("scale", Vector3.one, "time", 0.5f, "easetype", "easeOutBounce"));
			}
			
			jumpCountInfinite.SetActive(newJumps == -1);
			jumpCountLabel.gameObject.SetActive(newJumps > 0);
			jumpCountCircle.transform.localScale = Vector3.one * 0.85f;
			jumpCountLabel.text = newJumps.ToString();
			iTween.ScaleTo(jumpCountCircle, iTween.Hash("scale", Vector3.one, "time", 0.35f, "easetype", "easeOutBounce"));
			
			if(!usedJumpThisMaze)
			{
				jumpSpacePrompt.SetActive(true);
			}
		}
		else if(newJumps == 0)
		{
			if(jumpButton.activeSelf)
			{
				jumpButton.SetActive(false);
			}
		}
	}
	
	/// <summary>
	/// Marks the clicked button with the dashed ring and clears the others and the palette. Both
	/// shields are shown unless the choice is one of the six block-material buttons.
	/// </summary>
	public void SelectedItem(UIButtonSelectable selected)
	{
		foreach(UIButtonSelectable uib in _itemButtons)
		{
			uib.transform.GetChild(0).GetComponent<UISprite>().spriteName = (uib == selected) ? "dashed_circle" : "LargerCircle1";
			uib.ChangeSelection(selected == uib);
			uib.UpdateColor(true, true);
		}
		ReferenceManagerStart.Instance.DeselectPaletteButtons();
		itemSelectedShields.SetActive(selected != ReferenceManagerStart.Instance.addLavaBlockButton 
												&& selected != ReferenceManagerStart.Instance.addIceBlockButton
												&& selected != ReferenceManagerStart.Instance.addGrassBlockButton
												&& selected != ReferenceManagerStart.Instance.addBrickBlockButton
												&& selected != ReferenceManagerStart.Instance.addStoneBlockButton
												&& selected != ReferenceManagerStart.Instance.addWoodBlockButton);
		boxAddShield.SetActive(selected != ReferenceManagerStart.Instance.addLavaBlockButton 
												&& selected != ReferenceManagerStart.Instance.addIceBlockButton
												&& selected != ReferenceManagerStart.Instance.addGrassBlockButton
												&& selected != ReferenceManagerStart.Instance.addBrickBlockButton
												&& selected != ReferenceManagerStart.Instance.addStoneBlockButton
												&& selected != ReferenceManagerStart.Instance.addWoodBlockButton);

		// && binds tighter than ||, so this reads as: any of the seven listed tools is selected,
		// or a non-material item was chosen while the box-add tool is selected. Either case
		// switches to the plain add tool and deselects the other tools.
		if(ReferenceManagerStart.Instance.selectableBoxPaint.isSelected 
		   || ReferenceManagerStart.Instance.selectableFillPaint.isSelected
		   || ReferenceManagerStart.Instance.selectablePaint.isSelected
		   || ReferenceManagerStart.Instance.selectableFace.isSelected
		   || ReferenceManagerStart.Instance.selectableCamera.isSelected
		   || ReferenceManagerStart.Instance.addStartPointButton.isSelected
		   || ReferenceManagerStart.Instance.addEndPointButton.isSelected 
		   || selected != ReferenceManagerStart.Instance.addLavaBlockButton 
			   && selected != ReferenceManagerStart.Instance.addIceBlockButton
			   && selected != ReferenceManagerStart.Instance.addGrassBlockButton
			   && selected != ReferenceManagerStart.Instance.addBrickBlockButton
			   && selected != ReferenceManagerStart.Instance.addStoneBlockButton
			   && selected != ReferenceManagerStart.Instance.addWoodBlockButton && ReferenceManagerStart.Instance.selectableBoxAdd.isSelected)
		{
			ReferenceManagerStart.Instance.selectableAdd.OnClick();
			
			ReferenceManagerStart.Instance.selectableCamera.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableSubtract.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectablePaint.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableBoxAdd.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableBoxSubtract.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableBoxPaint.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableFillPaint.ChangeSelection(false);
			ReferenceManagerStart.Instance.selectableFace.ChangeSelection(false);
		}
	}

 	/// <summary>
 	/// Only counts in a tutorial. It marks the hero as moved and hides the keyboard hint, which
 	/// Update will not show again.
 	/// </summary>
 	public void MovedHero()
 	{
 		if(tutorial)
 		{
	 		movedHero = true;
	 		keyboardHint.SetActive(false);
		}
 	}

	/// <summary>
	/// Locks controls for the intro. Outside a tutorial it shows the title and author, putting the
	/// localised word after the author's name when Arabic is current and before it otherwise. The
	/// camera starts behind the avatar, looks at it with Vector3.back as up, then moves to
	/// cameraPos over panTime after a 1 s delay. The rotation tween starts at once, without that
	/// delay.
	/// </summary>
	void StartCameraPan()
	{
		Debug.Log("StartCameraPan");		
		controlsLocked = true;

		if(!tutorial)
		{
			titleNameLabel.text = _gameChallenge.title;
			if(ArabicFixer.IsCurrentLanguageArabic)
			{
				titleAuthorLabel.text = _gameChallenge.authorName + " " + LanguageManager.Instance.GetTextValue("DetailsPanel1");
			}
			else
			{
				titleAuthorLabel.text = LanguageManager.Instance.GetTextValue("DetailsPanel1") + " " + _gameChallenge.authorName;
			}

			titlePanel.SetActive(true);
			titleTween.ResetToBeginning();
			titleTween.PlayForward();
			authorTween.ResetToBeginning();		
			authorTween.PlayForward();
		}

		if(avatar != null)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = avatar.transform.position - _panOffset;
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.LookAt(avatar.transform.position, Vector3.back);			
			
			Vector3 endTargetPosition = cameraPos.transform.position;
			CameraFader.Instance.FadeBackIn(0.5f);	
			// iTween calls PanComplete by name on this GameObject when the move finishes, so
			// renaming that method would break the pan's ending.
			iTween.MoveTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, iTween.Hash("position", endTargetPosition, "time", panTime, "delay", 1f, "easetype", "easeInOutQuad", "oncomplete", "PanComplete", "oncompletetarget", gameObject));
			iTween.RotateTo(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject, cameraPos.transform.eulerAngles, panTime);
		}
		else
		{
			PanComplete();
		}
	}
	
	/// <summary>
	/// Unlocks controls, enters Playing and restarts the timer from zero, so a run's time is
	/// measured from the end of the pan.
	/// </summary>
	void PanComplete()
	{
		titlePanel.SetActive(false);
		Debug.Log("PanComplete");
		controlsLocked = false;
		GameMaker.Instance.SetState(GameState.Playing);
		
		_timer = 0;
		_counting = true;
	}	

	public override void ProgressTutorial()
	{
	}

	/// <summary>
	/// Only camera position, camera target and design display items toggle their "model" child.
	/// They are all visible while editing, and during play only design displays whose script
	/// responds to OnTouch stay visible.
	/// </summary>
	public override void SetItemVisibleState(bool editing)
	{
		foreach(ItemObject itemObject in _itemObjects)
		{	
			bool isVisible = editing || (itemObject.itemType == ItemType.DESIGN_DESIGN && itemObject.itemObj.GetComponent<GameKitScript.Script>().RespondsToEvent(GameKitScript.Script.OnTouch));
			if(itemObject.itemType == ItemType.DESIGN_CAMERA_POSITION 
			   || itemObject.itemType == ItemType.DESIGN_CAMERA_TARGET 
			   || itemObject.itemType == ItemType.DESIGN_DESIGN)
			{
				itemObject.itemObj.transform.Find("model").gameObject.SetActive(isVisible);

				Debug.Log("SetItemVisibleState " + itemObject.itemType + " enabled: " + isVisible);
			}
		}
	}
	
	/// <summary>
	/// Four guards (a design exists, is a voxel design, has an item list and has a loaded frame)
	/// each log an error and return before UpdateMazeData can run on missing data.
	/// </summary>
	public override void UpdateItems()
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if (designInfo == null)
		{
			Debug.LogError("Attempting to load MazeMaker items on a null design.");
			return;
		}
		
		if (designInfo.designType != EnuDesignType.Voxel)
		{
			Debug.LogError("Attempting to load MazeMaker items on a " + designInfo.designType + " design: " + designInfo.globalUID);
			return;
		}
		
		if (designInfo.gameData == null || designInfo.gameData.items == null)
		{
			Debug.LogError("Attempting to load MazeMaker items with no gamedata");
			return;
		}

		if (Singleton<World>.Instance.modifyTerrain == null || Singleton<World>.Instance.modifyTerrain.voxelObject == null || Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame() == null)
		{
			Debug.LogError("Attempting to load MazeMaker items with no blocker data loaded");
			return;
		}

		UpdateMazeData(designInfo.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
	}
	
	/// <summary>
	/// Stops the clock and hides the jump button. A tutorial shows its own end panel and records no
	/// time, while any other run passes the rounded milliseconds to CompleteActiveGame.
	/// </summary>
	public void ReachedMazeEnd()
	{
		_counting = false;
		jumpButton.SetActive(false);
		
		if(tutorial)
		{
			endGameTutorialUiPanel.SetActive(true);
		}
		else
		{
			int milliseconds = Mathf.RoundToInt(_timer * 1000);			
			CompleteActiveGame(milliseconds);
			ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);
		}
	}

	/// <summary>
	/// Builds the end screen from a finished time. For published play, a new personal best updates
	/// the challenge, the server and the local leaderboard copy, and the header reflects world
	/// record, placing or personal best. A time that is no better shows the player's time and best
	/// and posts with the fifth argument false. When testing one's own creation, only
	/// bestTimeThisCreation is tracked and the keep-making button is offered.
	/// </summary>
	public void CompleteActiveGame(int milliseconds)
	{
		LanguageManager lm = LanguageManager.Instance;

		if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
		{
			//	-1 represents not yet completed, so any time is better
			if(ChallengeManager.Instance.activeChallenge.bestScore == -1  || milliseconds < ChallengeManager.Instance.activeChallenge.bestScore)
			{	
				// Taken before bestScore is overwritten, because the previous value is needed for
				// the "previous best" line.
				bool isFirstCompletion = ChallengeManager.Instance.activeChallenge.bestScore == -1;
				int previousBestScore = 0;
				if(!isFirstCompletion)
				{
					previousBestScore = ChallengeManager.Instance.activeChallenge.bestScore;
				}		

				//	Update best score
				ChallengeManager.Instance.activeChallenge.bestScore = milliseconds;				
				SocialManager.Instance.UpdateUserChallenge(string.Empty, "complete", ChallengeManager.Instance.activeChallenge.id, null, milliseconds, true, true);
				
				bool addedScore = false;
				//	Re-use data copy from server
				for(int i = 0; i < ChallengeManager.Instance.activeChallenge.bestScores.Length; i++)
				{
					BestScore bestScore = ChallengeManager.Instance.activeChallenge.bestScores[i];

					//	See if there's an existing score to replace
					if(bestScore != null && bestScore.username == SocialManager.Instance.m_sUsername)
					{						
						bestScore.score = milliseconds;
						addedScore = true;
						break;
					}
				}

				if (!addedScore)
				{
					// When the player had no entry on the board and GetTimeRanking returns less
					// than 6, the new time overwrites bestScores[4] and the sort below moves it
					// into place.
					if (ChallengeManager.Instance.activeChallenge.GetTimeRanking(milliseconds) < 6)
					{
						ChallengeManager.Instance.activeChallenge.bestScores[4] = new BestScore(SocialManager.Instance.m_sUsername, milliseconds);
						addedScore = true;
					}				
				}

				if (addedScore)
				{
					// Sorts ascending by time, with null entries keyed as float.MaxValue so they
					// go to the end. On a five-entry board of 9000, 12000, 15000, 20000 and 30000,
					// a new 14000 replaces 30000 and sorts to third.
					ChallengeManager.Instance.activeChallenge.bestScores = ChallengeManager.Instance.activeChallenge.bestScores.OrderBy(x => x != null ? x.score : float.MaxValue).ToArray();
				}

				// A rank of 0 means first place and also turns on the confetti, while -1 means the
				// player is not on the board.
				int candidateID = ChallengeManager.Instance.activeChallenge.GetUserRank(SocialManager.Instance.m_sUsername);
				confettiParticle.SetActive(candidateID == 0);

				if (candidateID != -1)
				{				
					if (candidateID == 0)
					{
						endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndWorldRecord");
						endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubWorldRecord");
						endGameHeaderLabel.color = new Color(253f / 255.0f, 190f / 255.0f, 56f / 255.0f, 1f);
					}
					else
					{
						// The suffix is derived from candidateID + 1: 1 gives "2ND", 2 gives "3RD"
						// and 3 or more gives "TH". Rank 0 never reaches this line.
						endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndPlaced").Replace("<arg>", (candidateID + 1).ToString() + (candidateID + 1 == 2 ? "ND" : candidateID + 1 == 3 ? "RD" : "TH"));
						endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubPlaced");
						endGameHeaderLabel.color = new Color(242f / 255.0f, 123f / 255.0f, 125f / 255.0f, 1f);
					}
				}
				else
				{
					endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndPersonalBest");
					endGameHeaderLabel.color = new Color(130f / 255.0f, 188f / 255.0f, 0.0f, 1f);
					
					if(isFirstCompletion)
					{
						endGamePreviousLabel.text = "";
					}
					else
					{
						endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubPreviousBest") + " " + GameBrowser.Instance.FormatMilliseconds(previousBestScore);
					}
				}
						
				// The browser's time section is refreshed only when the challenge just played is
				// this game's own challenge.
				if (_gameChallenge.id == ChallengeManager.Instance.activeChallenge.id)
				{
					GameBrowser.Instance.UpdateSelectedTimeSection(ChallengeManager.Instance.activeChallenge);
				}
			}
			else
			{
				endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndYourTime");
				endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubYourBest") + " " + GameBrowser.Instance.FormatMilliseconds(ChallengeManager.Instance.activeChallenge.bestScore);
				endGameHeaderLabel.color = new Color(0.0f, 173f / 255.0f, 168f / 255.0f, 1f);
				SocialManager.Instance.UpdateUserChallenge(string.Empty, "complete", ChallengeManager.Instance.activeChallenge.id, null, milliseconds, false, true);
			}

			keepMakingButton.SetActive(false);
		}
		else
		{
			if(bestTimeThisCreation == -1 || milliseconds < bestTimeThisCreation)
			{
				bestTimeThisCreation = milliseconds;
			}
			endGameHeaderLabel.text = lm.GetTextValue("MazeManiaEndYourTime");
			
			if(bestTimeThisCreation != -1)
			{
				endGamePreviousLabel.text = lm.GetTextValue("MazeManiaEndSubYourBest") + " " + GameBrowser.Instance.FormatMilliseconds(bestTimeThisCreation);
			}
			else
			{
				endGamePreviousLabel.text = "";
			}
			endGameHeaderLabel.color = new Color(0.0f, 173f / 255.0f, 168f / 255.0f, 1f);
			
			keepMakingButton.SetActive(true);
		}
		
		endGameTimerLabel.text = GameBrowser.Instance.FormatMilliseconds(milliseconds);
		endGameUiPanel.SetActive(true);
	}
	
	/// <summary>
	/// Unlocks the camera, restores the back-to-edit button unless this is published play, hides
	/// the end panel and restarts the run through ResetPlay.
	/// </summary>
	public void RestartGame()
	{
		GameMaker.Instance.activeGame.cameraLocked = false;
		if(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame)
		{			
			ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(true);
		}
		endGamePanel.SetActive(false);
		ResetPlay(true);
	}

	/// <summary>
	/// Snapshots the editor camera's position, rotation and field of view so CloseEndGameUi can put
	/// the camera back before leaving the editor.
	/// </summary>
	public override void EditorFinishButtonPressed()
	{
		snapCameraPosition = ReferenceManagerSplash.Instance.editorShapesCamera.transform.position;
		snapCameraRotation = ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation;
		snapCameraFov = ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView;
		CloseEndGameUi();
	}

	/// <summary>
	/// A tutorial marks the maze as made both locally and as a server completion. Published play
	/// then shows the rating panel. In every other case play ends, and outside a tutorial the
	/// camera snapshot is restored and the design is marked shared, time-stamped and saved before
	/// the editor is left.
	/// </summary>
	public void CloseEndGameUi()
	{
		if(tutorial)
		{
			endGameTutorialUiPanel.SetActive(false);
			GameBrowser.Instance.hasMadeMaze = true;
			SocialManager.Instance.localUserInfo.hasMadeMaze = true;
			SocialManager.Instance.localUserInfo.Save();
			SocialManager.Instance.AddUserCompletionByName("has_made_maze", "", HandleSocialEvents.Instance.gameObject);
		}
		else
		{
			endGameUiPanel.SetActive(false);
			hasPressedFinish = true;
		}

		if(!tutorial && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.playGame)
		{
			GameMaker.Instance.ShowRateGamePanel();
			sawRatingThisPlay = true;
		}
		else
		{
			if(GameMaker.Instance.gameState == GameState.Playing)
			{
				GameMaker.Instance.SetState(GameState.Inactive);
			}

			bool isCalledFromGameBrowserButton = !tutorial && DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame;
			if (isCalledFromGameBrowserButton)
			{
				DesignInfo designInfo = ShapeManager.Instance.GetDesign();
				if(designInfo != null)
				{
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = snapCameraPosition;
					ReferenceManagerSplash.Instance.editorShapesCamera.transform.rotation = snapCameraRotation;
					ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = snapCameraFov;
					ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues(false);
					designInfo.isShared = true;		
					// Ticks of the local clock, in units of 100 ns.
					designInfo.lastChange = DateTime.Now.Ticks;
					designInfo.SaveMetadata(true);
				}
			}

			DesignManager.Instance.LeaveEditor(false, false, false, false, null, false, isCalledFromGameBrowserButton);
		}
	}
	
	/// <summary>
	/// Removes every item from the current design with cleared set to true, so the voxels under
	/// them are not written back, and destroys all scene items.
	/// </summary>
	public override void DesignCleared()
	{ 
		RemoveAllItems(ShapeManager.Instance.GetDesign(), true);
		SetWinnable(false);
	}
	
	/// <summary>
	/// Returns a code for the first selected placement button, in the order checked here, so the
	/// order decides which button wins if several are selected. The first group returns literal
	/// integers, the later buttons return ItemType values cast to int, and -1 means nothing is
	/// selected.
	/// </summary>
	public override int GetPlacingItemType()
	{
		if (ReferenceManagerStart.Instance.addStartPointButton.isSelected)
		{
			return 0;
		}
		else if (ReferenceManagerStart.Instance.addEndPointButton.isSelected)
		{
			return 1;
		}
		else if (ReferenceManagerStart.Instance.addIceBlockButton.isSelected)
		{
			return 2;
		}
		else if (ReferenceManagerStart.Instance.addLavaBlockButton.isSelected)
		{
			return 3;
		}
		else if(ReferenceManagerStart.Instance.addGrassBlockButton.isSelected)
		{
			return 9;
		}
		else if(ReferenceManagerStart.Instance.addBrickBlockButton.isSelected)
		{
			return 10;
		}
		else if(ReferenceManagerStart.Instance.addStoneBlockButton.isSelected)
		{
			return 11;
		}
		else if(ReferenceManagerStart.Instance.addWoodBlockButton.isSelected)
		{
			return 12;
		}
		else if(ReferenceManagerStart.Instance.addSingleJumpButton.isSelected)
		{
			return 5;
		}
		else if(ReferenceManagerStart.Instance.addInfiniteJumpButton.isSelected)
		{
			return 6;
		}
		else if (ReferenceManagerStart.Instance.addZombieBlockButton.isSelected)
		{
			return 4;
		}
		else if(ReferenceManagerStart.Instance.addButtonButton.isSelected)
		{
			return (int)ItemType.DESIGN_BUTTON;
		}
		else if(ReferenceManagerStart.Instance.addBillboardButton.isSelected)
		{
			return (int)ItemType.DESIGN_BILLBOARD;
		}
		else if(ReferenceManagerStart.Instance.addPersonButton.isSelected)
		{
			return (int)ItemType.DESIGN_AVATAR;
		}
		else if(ReferenceManagerStart.Instance.addCheckpointButton.isSelected)
		{
			return (int)ItemType.DESIGN_CHECKPOINT;
		}
		else if(ReferenceManagerStart.Instance.addDesignDisplayButton.isSelected)
		{
			return (int)ItemType.DESIGN_DESIGN;
		}
		else if(ReferenceManagerStart.Instance.addCameraPositionButton.isSelected)
		{
			return (int)ItemType.DESIGN_CAMERA_POSITION;
		}
		else if(ReferenceManagerStart.Instance.addCameraTargetButton.isSelected)
		{
			return (int)ItemType.DESIGN_CAMERA_TARGET;
		}
		else if(ReferenceManagerStart.Instance.addQuizButton.isSelected)
		{
			return (int)ItemType.DESIGN_QUIZ;
		}
		else if(ReferenceManagerStart.Instance.addTimerButton.isSelected)
		{
			return (int)ItemType.DESIGN_TIMER;
		}

		return -1;

	}
	
	/// <summary>
	/// Runs in three passes. All scene objects are destroyed and the list is emptied. Each item is
	/// then spawned: start and end items paint their voxel and place a marker, while other types
	/// get a prefab, a two-point footprint and a script deserialised from the item's atoms.
	/// Finally, OnItemComplete listeners linked to items that display an already completed
	/// challenge are fired.
	/// </summary>
	public void UpdateMazeData(List<Item> items, Frame frame)
	{
		// DestroyImmediate removes the old objects within this call, so nothing from the previous
		// pass is still live while the new ones are created.
		DestroyImmediate(_startMarker);
		DestroyImmediate(_endMarker);
		foreach(ItemObject itemObject in _itemObjects)
		{
			DestroyImmediate(itemObject.itemObj);
		}	
		_itemObjects.Clear();
		
		foreach(Item item in items)
		{
			PicaVoxelPoint point = ToPicaVoxelPoint(item.itemPosition);
			Vector3 worldPosition = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(point.X, point.Y, point.Z);
			if(item.itemType == ItemType.BLOCK_START_POINT || item.itemType == ItemType.BLOCK_END_POINT)
			{
				// Don't recolour start/end blocks when refreshing (this also prevents undo/redo from changing the start/end points)
				int previousSelectedColor = VoxelPersistance.SelectedColor;
				// SelectColour is wrapped in a save and restore of VoxelPersistance.SelectedColor,
				// so the user's paint colour is unchanged afterwards.
				int placingColorIndex = Singleton<World>.Instance.modifyTerrain.SelectColour(item.itemType == ItemType.BLOCK_START_POINT ? startPositionColour : endPositionColour, 0, 0, true);
				Singleton<World>.Instance.modifyTerrain.voxelObject.SetVoxelAtArrayPosition(point, new Voxel() { data = (byte)placingColorIndex }, true);
				VoxelPersistance.SelectedColor = previousSelectedColor;

				if(item.itemType == ItemType.BLOCK_START_POINT)
				{
					if(_startMarker == null)
					{
						// itemPrefabs is indexed by the ItemType's integer value, so the array
						// order must follow the enum. Markers sit half a voxel toward negative z
						// from the voxel centre.
						_startMarker = (GameObject)Instantiate(itemPrefabs[(int)ItemType.BLOCK_START_POINT], worldPosition - Vector3.forward * 0.5f, startMarkerPrefab.transform.rotation);
						bool visible = (GameMaker.Instance.gameState == GameState.Editing);
						_startMarker.SetActive(visible);
						// itemValue counts quarter turns around Vector3.back: 0 to 3 gives 0°,
						// 90°, 180° or 270°.
						_startMarker.transform.Rotate(Vector3.back, item.itemValue * 90f, Space.World);
					}
					else
					{
						_startMarker.transform.position = worldPosition - Vector3.forward * 0.5f;
					}

					ItemObject itemObj = new ItemObject(_startMarker, new PicaVoxelPoint[]{point}, item.itemType);
					_itemObjects.Add(itemObj);
				}
				else if(item.itemType == ItemType.BLOCK_END_POINT)
				{					
					if(_endMarker == null)
					{
						_endMarker = (GameObject)Instantiate(itemPrefabs[(int)ItemType.BLOCK_END_POINT], worldPosition - Vector3.forward * 0.5f, endMarkerPrefab.transform.rotation);
						// The end marker's first child spins continuously, and a BoxCollider is
						// added to the marker when it is created.
						iTween.RotateBy(_endMarker.transform.GetChild(0).gameObject, iTween.Hash("y", -1, "time", 5f, "easetype", "linear", "looptype", "loop"));
						_endMarker.AddComponent<BoxCollider>();
					}
					else
					{
						_endMarker.transform.position = worldPosition - Vector3.forward * 0.5f;
					}
					
					ItemObject itemObj = new ItemObject(_endMarker, new PicaVoxelPoint[]{point}, item.itemType);
					_itemObjects.Add(itemObj);
				}
			}
			else if (item.itemType == DataModel.ItemType.ZOMBIE || item.itemType == DataModel.ItemType.JUMP_SINGLE || item.itemType == DataModel.ItemType.JUMP_INFINITE
				|| item.itemType == DataModel.ItemType.DESIGN_BUTTON || item.itemType == DataModel.ItemType.DESIGN_BILLBOARD || item.itemType == DataModel.ItemType.DESIGN_AVATAR
				|| item.itemType == DataModel.ItemType.DESIGN_CHECKPOINT
				|| item.itemType == DataModel.ItemType.DESIGN_DESIGN
				|| item.itemType == DataModel.ItemType.DESIGN_CAMERA_POSITION
				|| item.itemType == DataModel.ItemType.DESIGN_CAMERA_TARGET
				|| item.itemType == DataModel.ItemType.DESIGN_QUIZ
				|| item.itemType == DataModel.ItemType.DESIGN_TIMER)
			{			
				GameObject itemObject = (GameObject)Instantiate(itemPrefabs[(int)item.itemType], worldPosition - Vector3.forward * 0.5f, itemPrefabs[(int)item.itemType].transform.rotation);
				itemObject.name = item.itemType.ToString();
				itemObject.transform.Rotate(Vector3.back, item.itemValue * 90f, Space.World);
				// Scripted items cover their own voxel and the one at z - 1, and
				// ContainsPoint-based lookups match either point.
				PicaVoxelPoint[] points = (new PicaVoxelPoint[]{point, point + new PicaVoxelPoint(0, 0, -1)});
				ItemObject itemObj = new ItemObject(itemObject, points, item.itemType);
				_itemObjects.Add(itemObj);

				GameKitScript.Script script = itemObject.AddComponent<GameKitScript.Script>();
				script.Deserialise(item.itemAtoms);
				script.itemObject = itemObj;


				if(item.itemType == DataModel.ItemType.DESIGN_CAMERA_POSITION 
					|| item.itemType == DataModel.ItemType.DESIGN_CAMERA_TARGET 
					|| item.itemType == ItemType.DESIGN_DESIGN
					|| item.itemType == ItemType.DESIGN_QUIZ
					|| item.itemType == ItemType.DESIGN_TIMER)
				{
					bool editing = GameMaker.Instance.gameState == GameState.Editing;
					// Same rule as SetItemVisibleState: everything is visible while editing, and
					// during play only design displays that respond to OnTouch stay visible.
					bool visible = editing || (item.itemType == DataModel.ItemType.DESIGN_DESIGN && itemObject.GetComponent<GameKitScript.Script>().RespondsToEvent(GameKitScript.Script.OnTouch));
					Transform modelTransform = itemObject.transform.Find("model");
					if(modelTransform != null)
					{
						modelTransform.gameObject.SetActive(visible);
					}
					
					Debug.Log("UpdateMazeData " + item.itemType + " enabled: " + visible);

					// Outside editing, a quiz item without an OnExit event gets one whose single
					// command is Hide. SingleOrDefault throws if the script already holds two
					// OnExit events.
					if(item.itemType == ItemType.DESIGN_QUIZ && 
						!editing)
					{
						GameKitScript.Event showAtom = script.EventTriggers.SingleOrDefault(x => x.e == GameKitScript.Script.OnExit);
						if(showAtom == null)
						{						
							showAtom = new GameKitScript.Event(script, GameKitScript.Script.OnExit);
							script.EventTriggers.Add(showAtom);	
							showAtom.NewCommand(GameKitScript.Script.CommandHide, null);
						}
					}
				}		
			
				// When the active challenge is a quiz, avatar items swap their animator controller
				// for quizAnimatorController.
				if(ChallengeManager.Instance.activeChallenge != null
					&& ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.quiz)
				{
					if(item.itemType == ItemType.DESIGN_AVATAR)
					{
						itemObject.GetComponent<Animator>().runtimeAnimatorController = quizAnimatorController;
					}
				}
			}
		}

		foreach (ItemObject itemObj in _itemObjects)
		{
			GameKitScript.Script script = itemObj.itemObj.GetComponent<GameKitScript.Script>();

			if (script != null && script.RespondsToEvent(GameKitScript.Script.OnItemComplete))
			{
				for (int j = 0; j < script.EventTriggers.Count; j++)
				{
					GameKitScript.Event eventTrigger = script.EventTriggers[j];

					if (eventTrigger.e == GameKitScript.Script.OnItemComplete)					
					{
						// For every listening event, every item is checked against the event's
						// first link, so this pass grows with the square of the item count.
						foreach (ItemObject secondItemObj in _itemObjects)
						{
							if (eventTrigger.commands.Count > 0 && secondItemObj.ContainsPoint(eventTrigger.commands[0].link))
							{
								GameKitScript.Script otherScript = secondItemObj.itemObj.GetComponent<GameKitScript.Script>();
								Debug.Log("Found OnItemComplete linked at " + eventTrigger.commands[0].link + " with script " + otherScript);
								if(otherScript != null)
								{
									GameKitScript.Command displayChallenge = otherScript.GetCommandOfType(GameKitScript.Script.CommandDisplayChallenge);
									if(displayChallenge != null)
									{
										Debug.Log("Checking " + displayChallenge.parameters[0].i + " = " + completedChallengeID);
										// Only a linked item carrying a display-challenge command
										// whose first integer parameter names a completed
										// challenge causes the listener to fire.
										if(ChallengeManager.Instance.IsChallengeComplete(displayChallenge.parameters[0].i))
										{
											bool haveTriggered = false;
											foreach(PicaVoxelPoint p in triggeredItems)
											{
												if(p == displayChallenge.link)
												{
													haveTriggered = true;
												}
											}

											if(!haveTriggered)
											{										
												// The listener's own OnItemComplete fires after 0.5
												// s, not the linked item's script.
												script.TriggerEventAfterDelay(GameKitScript.Script.OnItemComplete, 0.5f);
												
												//	Only triggered once for Say command
												if(displayChallenge.command.name == "Say")
												{
													triggeredItems.Add(displayChallenge.link);
												}
											}																			
											else
											{
												Debug.Log("Skipping triggering item at at " + displayChallenge.link + " with script " + script);
											}
										}
									}
								}
							}
						}
					}
				}
			}
		}

		completedChallengeID = -1;
		
		Singleton<World>.Instance.modifyTerrain.voxelObject.UpdateAllChunks();
		Singleton<World>.Instance.ApplyTexturesFromData();
		SetWinnable(false);
	}
	
	
	/// <summary>
	/// Only zombie and jump items keep painted data, and only the first such item at the point is
	/// updated. Every other item type ignores painting.
	/// </summary>
	public override void PaintItemAtPoint(PicaVoxelPoint point, int data)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if(designInfo != null)
		{
			foreach(Item item in designInfo.gameData.items)
			{
				if (item.itemPosition.x == point.X && item.itemPosition.y == point.Y && item.itemPosition.z == point.Z)
				{
					if(item.itemType == ItemType.ZOMBIE || item.itemType == ItemType.JUMP_SINGLE || item.itemType == ItemType.JUMP_INFINITE)
					{
						item.itemData = (byte)data;
						break;
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Removes every item that now falls outside the resized frame, notifying the terrain for each
	/// one and writing its stored voxel data back, then rebuilds. The loop runs backwards because
	/// RemoveItem deletes from the list being indexed.
	/// </summary>
	public override void PlatformResized()
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		
		for (int i = designInfo.gameData.items.Count - 1; i >= 0; i--)
		{
			Item item = designInfo.gameData.items[i];
			if(Singleton<World>.Instance.modifyTerrain.voxelObject.IsPointOutsideOfFrame(ToPicaVoxelPoint(item.itemPosition)))
			{
				RemoveItem(designInfo, item, false, false);
			}
		}

		UpdateMazeData(designInfo.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
	}
	
	/// <summary>
	/// Puts the scene back into editing: the avatar and end panel are hidden, editor widgets are
	/// shown, all item objects are re-enabled and editor buttons are limited to validItemTypes.
	/// Every script then gets OnEditorLoad, and pending editing voxels are reverted last.
	/// </summary>
	public override void StartEditor()
	{
		Debug.LogFormat("{0}: StartEditor", name);
		
		avatar.GetComponent<MazeAvatar>().isLoading = false;
		avatar.SetActive(false);
		endGamePanel.SetActive(false);
		ReferenceManagerSplash.Instance.cameraCubeController.SetActive(true);
		ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);
		ReferenceManagerStart.Instance.tabButtonParent.SetActive(true);
		ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
		ReferenceManagerStart.Instance.SwitchVoxelPanel(true);

		foreach (ItemObject itemObj in _itemObjects)
		{
			itemObj.itemObj.SetActive(true);
		}

		foreach(EditorButtonDisplayHandler button in ReferenceManagerStart.Instance.editorButtonHandlers)
		{
			button.ShowCorrectButtons(validItemTypes.ToList(), true);
		}

		GameKitScript.Script[] scripts = GameObject.FindObjectsOfType<GameKitScript.Script>();
		if (scripts != null)
		{
			foreach (GameKitScript.Script sc in scripts)
			{
				sc.TriggerEvent(GameKitScript.Script.OnEditorLoad);
			}
		}
		
		Singleton<World>.Instance.modifyTerrain.RevertEditingVoxels();
	}
	
	/// <summary>
	/// Fires OnExit on every script after published play, then returns to the quiz curriculum map
	/// or the navigation map depending on the active challenge's type. Leaving from My Designs
	/// reopens the gallery, and any other exit returns to the game browser. All three routes then
	/// run the same teardown of items, hints, camera, UI panels, flags, triggers and audio.
	/// </summary>
	public override void LeftEditor(DesignManager.DesignLoadReason designLoadReson)
	{
		Debug.LogFormat("{0}: LeftEditor", name);
		if(designLoadReson == DesignManager.DesignLoadReason.playGame)
		{
			GameKitScript.Script[] scripts = GameObject.FindObjectsOfType<GameKitScript.Script>();
			if (scripts != null)
			{
				foreach (GameKitScript.Script sc in scripts)
				{
					sc.TriggerEvent(GameKitScript.Script.OnExit);
				}
			}

			if(ChallengeManager.Instance.activeChallenge != null
				&& ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.quiz)
			{
				ChallengeManager.Instance.EnterChallengeMap(ChallengeManager.ChallengeLocation.curriculumChallenges);
			}
			else
			{
				GameMaker.Instance.gameBrowserPanel.SetActive(true);
				GameBrowser.Instance.browserPanel.SetActive(false);
				GameBrowser.Instance.selectedGamePanel.SetActive(true);
				ChallengeManager.Instance.EnterChallengeMap(ChallengeManager.ChallengeLocation.navigationMap);
			}
			
			GameMaker.Instance.activeGame = null;
			Singleton<World>.Instance.modifyTerrain.RevertEditingVoxels();
		}
		else if(HomeMenu.Instance.myDesignsTab.isSelected)
		{	
			UserSettings.Instance.OnShowProfileMasterPanelClicked(false);
			UserSettings.Instance.OnHideProfileSettingsClicked();
			UserSettings.Instance.buttonProfile.ChangeSelection(false);
			UserSettings.Instance.OnShowMyDesignsClicked(false);
			DesignManager.Instance.ShowSelectedGalleryItem(DesignManager.Instance.selectedDesign.hasReplayData);
			GameMaker.Instance.activeGame = null;
		}
		else
		{
			GameMaker.Instance.gameBrowserPanel.SetActive(true);
			GameBrowser.Instance.FinishedNewGame();
		}
		
		// Any pending Invoke of CountdownEnded is cancelled, so a countdown started before leaving
		// cannot fire afterwards.
		CancelInvoke("CountdownEnded");
		if(ReferenceManagerStart.Instance.toonCountdownObject != null)
		{
			Destroy(ReferenceManagerStart.Instance.toonCountdownObject);
		}
		
		GameMaker.Instance.clickMarker.SetActive(false);
		ClearItemObjects();
		ClearItemDisplays();
		
		DeselectItems();
		
		if(ReferenceManagerStart.Instance.currentColor != null)
		{
			ReferenceManagerStart.Instance.SetCurrentColor(ReferenceManagerStart.Instance.currentColor, true);
		}
		
		iTween.Stop(ReferenceManagerSplash.Instance.editorShapesCamera.gameObject);
		ReferenceManagerSplash.Instance.editorShapesCamera.fieldOfView = 60;
		
		
		jumpButton.SetActive(false);
		jumpIconTexture.mainTexture = null;
		
		ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
		ClearHints();	
		DeselectItems();
		tutorialPanelOverlays.SetActive(false);
		
		ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
		GameMaker.Instance.tapToPlaceItemPanel.SetActive(false);
		titlePanel.SetActive(false);
		
		ReferenceManagerStart.Instance.SwitchVoxelPanel(false);
		ReferenceManagerStart.Instance.gameBackToEditButton.SetActive(false);
		endGameUiPanel.SetActive(false);
		ghostCubes.SetActive(false);
		endGameTutorialUiPanel.SetActive(false);
		if(ReferenceManagerStart.Instance.addStartPointButton.isSelected)
		{
			ReferenceManagerStart.Instance.addStartPointButton.ChangeSelection(false);
			ReferenceManagerStart.Instance.addStartPointButton.UpdateColor(true, true);
		}
		if(ReferenceManagerStart.Instance.addEndPointButton.isSelected)
		{
			ReferenceManagerStart.Instance.addEndPointButton.ChangeSelection(false);
			ReferenceManagerStart.Instance.addEndPointButton.UpdateColor(true, true);
		}
		
		_counting = false;
		isCountdownActive = false;
		cameraLocked = false;
		controlsLocked = false;
		// The platform's visibility comes from the PlateVisibility preference, which is treated as
		// visible when the key is absent.
		ReferenceManagerEditor.Instance.platformRoot.SetActive(PlayerPrefs.GetInt("PlateVisibility", 1) == 1);
		keyboardHint.SetActive(false);
		
		foreach(GameTrigger gameTrigger in gameTriggers)
		{
			gameTrigger.gameObject.SetActive(false);
		}
		
		tutorial = false;
		MasterAudio.StopPlaylist();
	}
	
	public void ClearHints()
	{
		needStartHint.SetActive(false);
		needEndHint.SetActive(false);
		
		foreach(GameObject panel in tutorialPanels)
		{
			panel.SetActive(false);
		}
		
		needTestHint.SetActive(false);
	}
	
	/// <summary>
	/// Prepares and starts a run with gravity off and mesh colliders generated. The avatar goes to
	/// the start item, and the camera caches come from the camera position and target items. The
	/// run fails, showing the start hint, only when there is no start item and the design has no
	/// parent. A child design reached through a checkpoint can therefore play without a start. On
	/// success every script gets OnLoad and FadeInWhenReady takes over.
	/// </summary>
	public override bool StartPlaying()
	{
		Debug.Log("Play GameKit!");

		checkpointUsed = false;
		avatar.GetComponent<MazeAvatar>().isLoading = false;
		avatar.SetActive(false);
		ClearHints();
		GameScore = 0;
		
		Physics.gravity = new Vector3(0, 0, 0);
		
		bool hasStart = false;
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
		frame.GenerateMeshColliders();
		GameMaker.Instance.activeGame.cameraLocked = true;		
		
		foreach(Item item in designInfo.gameData.items)
		{
			if(item.itemType == ItemType.BLOCK_START_POINT)
			{
				hasStart = true;
				// Centres the array index on the frame. For a 16 x 16 x 8 frame, a start at (3, 5,
				// 7) becomes (3 - 8 + 0.5, 5 - 8 + 0.5, 7 - 8) = (-4.5, -2.5, -1).
				avatar.transform.position = new Vector3(item.itemPosition.x - frame.XSize / 2f + 0.5f, item.itemPosition.y - frame.YSize / 2f + 0.5f, item.itemPosition.z - frame.ZSize);
				avatar.transform.rotation = _avatarInitialRotation;
				avatar.transform.Rotate(Vector3.back, item.itemValue * 90f, Space.World);
			}
			else if(item.itemType == ItemType.DESIGN_CAMERA_POSITION)
			{
				PicaVoxelPoint point = ToPicaVoxelPoint(item.itemPosition);
				Vector3 worldPosition = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(point.X, point.Y, point.Z);			
				
				if(item.itemAtoms != null)
				{
					for(int i = 0; i < item.itemAtoms.Count; i ++)
					{
						// Each "Move By" clause adds the v0 of the atom right after it to the
						// camera position, so such a clause must be followed by a vector atom.
						if(item.itemAtoms[i].type == DataModelGameKitDataType.CLAUSE && item.itemAtoms[i].str == "Move By")
						{
							worldPosition += FromSerializableVector(item.itemAtoms[i+1].v0);
						}
					}
				}

				_cacheCamPos = worldPosition;	
			}
			else if(item.itemType == ItemType.DESIGN_CAMERA_TARGET)
			{
				PicaVoxelPoint point = ToPicaVoxelPoint(item.itemPosition);
				Vector3 worldPosition = Singleton<World>.Instance.modifyTerrain.voxelObject.GetVoxelWorldPosition(point.X, point.Y, point.Z);			
				
				_cacheCamTargetPos = worldPosition;
			}
		}
		
		if (!hasStart && string.IsNullOrEmpty(designInfo.parentUID))
		{
			needStartHint.SetActive(true);
			return false;
		}
		else
		{
			ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);
			ClearHints();
			ghostCubes.SetActive(false);
			avatar.SetActive(true);
			avatar.GetComponent<MazeAvatar>().Spawn(90f);
			
			if(_cacheCamPos != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = (Vector3)_cacheCamPos;
			}
			
			if(_cacheCamTargetPos != null)
			{
				ReferenceManagerSplash.Instance.editorShapesCamera.transform.LookAt((Vector3)_cacheCamTargetPos, new Vector3(0, 0, -1));
			}
			
			ReferenceManagerSplash.Instance.cameraCubeController.SetActive(false);
			
			if(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame)
			{
				// For published play the timer is started by PanComplete instead.
				_timer = 0;
				_counting = true;
			}
			
			GameMaker.Instance.tapToPlaceItemPanel.SetActive(false);
			
			ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(false);

			GameKitScript.Script[] scripts = GameObject.FindObjectsOfType<GameKitScript.Script>();
			if (scripts != null)
			{
				foreach (GameKitScript.Script sc in scripts)
				{
					sc.TriggerEvent(GameKitScript.Script.OnLoad);
				}
			}
			

			StartCoroutine(FadeInWhenReady());
			
			return true;
		}
	}

	/// <summary>
	/// Keeps the loading indicator up for at least 1 s, then checks every frame until each active,
	/// non-null design display is Ready or Failed. It then waits for a stable frame rate. In a quiz
	/// it starts the intro audio, the crowd playlist and the host's wave, and then sends OnReady to
	/// every script before fading in.
	/// </summary>
	IEnumerator FadeInWhenReady()
	{
		ShapeManager.Instance.ShowLoadingIndicator(false);

		Debug.Log("FadeInWhenReady");
		yield return new WaitForSeconds(1f);

		bool isReady = false;
		while(!isReady)
		{
			bool waiting = false;

			for(int i = displayedDesigns.Count - 1; i >= 0; i --)
			{
				if(displayedDesigns[i] != null 
				  && displayedDesigns[i].state != DesignDisplay.State.Ready 
				  && displayedDesigns[i].state != DesignDisplay.State.Failed
				  && displayedDesigns[i].gameObject.activeInHierarchy)
				{
					waiting = true;
				}
			}

			if(waiting)
				yield return null;
			else
				isReady = true;
		}
		
		Debug.Log("FadeInWhenReady - wait for stable frame rate");
		yield return StartCoroutine(PerfManager.Instance.WaitForStableFrameRate(2f));
		
		Debug.Log("FadeInWhenReady - trigger OnReady");

		if(ChallengeManager.Instance.activeChallenge != null
			&& ChallengeManager.Instance.activeChallenge.challengeType == Challenge.ChallengeType.quiz)
		{
			MasterAudio.PlaySoundAndForget("CrowdCheerBig");
			
			PlaySoundResult intro = MasterAudio.PlaySound("QuizIntro", variationName:"QuizIntroDrum");
			
			if(intro != null && intro.ActingVariation != null)
			{
				// The quiz intro loop starts only when the drum variation finishes, and its result
				// is kept in quizIntroLoop.
				intro.ActingVariation.SoundFinished += () =>
				{
					quizIntroLoop = MasterAudio.PlaySound("QuizIntro", variationName:"QuizIntroLoop");
				};
			}
			CharacterVoice.SayWelcome("BokKirk", 0.6f);	
			
			MasterAudio.StartPlaylist("Crowd");
			
			Invoke("HostWave", 0.6f);
		}

		GameKitScript.Script[] scripts = GameObject.FindObjectsOfType<GameKitScript.Script>();
		if (scripts != null)
		{
			foreach (GameKitScript.Script sc in scripts)
			{
				sc.TriggerEvent(GameKitScript.Script.OnReady);
			}
		}
		

		ShapeManager.Instance.HideLoadingIndicator();
		CameraFader.Instance.FadeBackIn(0.5f);
	}

	/// <summary>
	/// Cross-fades the first avatar item's Animator into the "waving" state over 0.2 s, and expects
	/// the design to contain an avatar item.
	/// </summary>
	void HostWave()
	{
		GetFirstAvatar().GetComponent<Animator>().CrossFadeInFixedTime("waving", 0.2f);
	}
	
	/// <summary>
	/// Stops the quiz audio bus, clears displays, unlocks the camera and restores gravity to -9.8
	/// on y. The simple platform returns only when play is ending back into an enabled editor.
	/// </summary>
	public override void EndPlaying(GameState state)
	{
		Debug.LogFormat("{0}: EndPlaying", name);
		
		MasterAudio.StopBus("QuizBus");

		ClearItemDisplays();
		GameMaker.Instance.activeGame.cameraLocked = false;
		avatar.GetComponent<MazeAvatar>().CancelZoomOnFace();
		jumpButton.SetActive(false);
		Debug.Log("Stop playing mazemaker!");
		Physics.gravity = new Vector3(0, -9.8f, 0);
		
		avatar.SetActive(false);
		
		if(GameMaker.Instance.prevState == GameState.Editing && ShapeManager.Instance.isEditorEnabled)
		{
			ReferenceManagerEditor.Instance.simplePlatformObject.SetActive(true);
		}
	}
	
	/// <summary>
	/// Shows the end panel with the score and without confetti. The make button appears only when
	/// the design was not opened for published play.
	/// </summary>
	public override void LoseGame()
	{
		endGameHeaderLabel.text = "GAME OVER";
		endGameScoreLabel.text = GameScore.ToString();
		endGameMakeButton.SetActive(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame);
		confettiParticle.SetActive(false);
		endGamePanel.SetActive(true);
		
		avatar.GetComponent<MazeAvatar>().Lose();
	}
	
	public override void WinGame()
	{
		endGameHeaderLabel.text = "You win!";
		endGameScoreLabel.text = GameScore.ToString();
		endGameMakeButton.SetActive(DesignManager.Instance.designLoadReason != DesignManager.DesignLoadReason.playGame);
		confettiParticle.SetActive(true);
		endGamePanel.SetActive(true);
		
		avatar.GetComponent<MazeAvatar>().Win();
	}
	
	/// <summary>
	/// Does nothing in a tutorial. With no argument it uses the current design, or null when that
	/// design is empty, and the browser is then told to refresh its template.
	/// </summary>
	public override void SetTemplateDesign(DesignInfo designInfo = null)
	{
		if(tutorial)
		{
			return;
		}
		
		if(designInfo == null)
		{
			designInfo = ShapeManager.Instance.GetDesign();
			
			if(DesignManager.Instance.DesignIsEmpty(designInfo))
			{
				templateDesign = null;
			}
			else
			{
				templateDesign = designInfo;
			}
		}
		else
		{
			templateDesign = designInfo;
		}
		GameBrowser.Instance.UpdateTemplateDesign();
	}

	/// <summary>
	/// The type check is true for any item while a GameKit is the active game. The first item at
	/// the point has its itemValue stepped through 0 to 3 (3 wraps to 0), and its scene object is
	/// turned 90° to match the itemValue * 90 rotation used at spawn.
	/// </summary>
	public override void RotateItemAtPoint(PicaVoxelPoint point)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if(designInfo != null)
		{
			foreach(Item item in designInfo.gameData.items)
			{
				if ((item.itemType == ItemType.ZOMBIE || GameMaker.Instance.activeGame is GameKit)
				    && item.itemPosition.x == point.X && item.itemPosition.y == point.Y && item.itemPosition.z == point.Z)
				{
					item.itemValue ++;
					if(item.itemValue > 3)
					{
						item.itemValue = 0;
					}
					
					ItemObject itemObject = _itemObjects.Where(x => x.ContainsPoint(point)).FirstOrDefault();
					itemObject.itemObj.transform.Rotate(Vector3.back, 90f, Space.World);
					break;
				}
			}
		}
	}
	
	/// <summary>
	/// Each zombie item must have a spawned object at its point carrying a Zombie component, since
	/// the lookup result is used without a check. ResetZombies and StopZombies below rely on the
	/// same rule.
	/// </summary>
	public void SetZombiesActive(bool activeState)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if(designInfo != null && designInfo.gameData != null)
		{
			foreach(Item item in designInfo.gameData.items)
			{
				if (item.itemType == ItemType.ZOMBIE)
				{
					GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().SetActiveState(activeState);
				}
			}
		}
	}

	public void ResetZombies()
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if(designInfo != null && designInfo.gameData != null)
		{
			foreach(Item item in designInfo.gameData.items)
			{
				if (item.itemType == ItemType.ZOMBIE)
				{
					GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().Reset();
				}
			}
		}
	}
	
	public void StopZombies()
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		if(designInfo != null && designInfo.gameData != null)
		{
			foreach(Item item in designInfo.gameData.items)
			{
				if (item.itemType == ItemType.ZOMBIE)
				{
					GetItemObjectAtPoint(ToPicaVoxelPoint(item.itemPosition)).itemObj.GetComponent<Zombie>().Stop();
				}
			}
		}
	}
	
	/// <summary>
	/// Removes items from the end of the list with batch set, so the terrain is not notified per
	/// item, and cleared is passed as ignoreData. All scene objects are then destroyed immediately.
	/// </summary>
	void RemoveAllItems(DesignInfo design, bool cleared = false)
	{
		for (int i = design.gameData.items.Count - 1; i >= 0; i--)
		{
			RemoveItem(design, design.gameData.items[i], cleared, true);
		}
		
		foreach (ItemObject itemObj in _itemObjects)
		{
			DestroyImmediate(itemObj.itemObj);
		}
		_itemObjects.Clear();
	}
	
	/// <summary>
	/// The public overload removes only the data entry: ignoreData and batch are both true, so no
	/// voxel is written back and the terrain is not notified.
	/// </summary>
	public override void RemoveItem(DesignInfo design, Item item) 
	{
		RemoveItem(design, item, true, true);
	}

	/// <summary>
	/// Uses Destroy, which removes the objects at the end of the frame, unlike the DestroyImmediate
	/// calls used when rebuilding.
	/// </summary>
	public override void ClearItemObjects()
	{
		if (_startMarker != null)
		{
			Destroy(_startMarker);
		}
		if (_endMarker != null)
		{
			Destroy(_endMarker);
		}
		
		foreach(ItemObject itemObj in _itemObjects)
		{
			Destroy(itemObj.itemObj);
		}
		_itemObjects.Clear();
	}
	
	/// <summary>
	/// Destroys the start or end marker if that is the item's type. Unless batch is set, the
	/// terrain is told the item was removed. Unless ignoreData is set, the voxel at the item's
	/// position is rewritten with itemData, the value PlaceItem saved, and the item is finally
	/// removed from the design.
	/// </summary>
	void RemoveItem(DesignInfo design, Item item, bool ignoreData = false, bool batch = false) 
	{
		if(item.itemType == ItemType.BLOCK_START_POINT)
		{
			DestroyImmediate(_startMarker);
		}
		else if(item.itemType == ItemType.BLOCK_END_POINT)
		{
			DestroyImmediate(_endMarker);
		}
		
		if(!batch)
		{
			Singleton<World>.Instance.modifyTerrain.OnItemChange(item, false);
		}
		
		if(!ignoreData)
		{
			Singleton<World>.Instance.modifyTerrain.voxelObject.SetVoxelAtArrayPosition(ToPicaVoxelPoint(item.itemPosition), new Voxel() { data = item.itemData }, true);
		}
		
		design.RemoveItem(item);
	}
	
	/// <summary>
	/// Scans from the end, so the most recently added item at the point wins. It removes the scene
	/// object and the data, redraws chunks and returns the stored voxel byte so the caller can
	/// reuse it. Returns null when no item is at the point.
	/// </summary>
	public override byte? RemoveItemAtPoint(PicaVoxelPoint point, bool ignoreData)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		
		for (int i = designInfo.gameData.items.Count - 1; i >= 0; i--)
		{
			Item item = designInfo.gameData.items[i];
			
			if(point == ToPicaVoxelPoint(item.itemPosition))
			{
				RemoveItemObjectAtPosition(point);
				byte originalData = item.itemData;
				RemoveItem(designInfo, item, ignoreData);
				Singleton<World>.Instance.modifyTerrain.voxelObject.UpdateAllChunks();
				return originalData;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// First data item whose position converts to point, or null.
	/// </summary>
	public override Item GetItemAtPoint(PicaVoxelPoint point)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		
		foreach(Item item in designInfo.gameData.items)
		{
			if(point == ToPicaVoxelPoint(item.itemPosition))
			{
				return item;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// Unlike GetItemAtPoint, this matches either point a scripted item covers, including the one
	/// at z - 1.
	/// </summary>
	public override ItemObject GetItemObjectAtPoint(PicaVoxelPoint point)
	{
		foreach(ItemObject itemObject in _itemObjects)
		{
			if(itemObject.ContainsPoint(point))
			{
				return itemObject;
			}
		}		

		return null;
	}

	public override bool ItemExistsAtPoint(PicaVoxelPoint point)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		
		foreach(Item item in designInfo.gameData.items)
		{
			if(point == ToPicaVoxelPoint(item.itemPosition))
			{
				return true;
			}
		}
		
		return false;
	}
	
	/// <summary>
	/// Destroys and removes only the first match found from the end of the list.
	/// </summary>
	void RemoveItemObjectAtPosition(PicaVoxelPoint point)
	{
		for (int i = _itemObjects.Count - 1; i >= 0; i --)
		{
			if(_itemObjects[i].ContainsPoint(point))
			{
				DestroyImmediate(_itemObjects[i].itemObj);
				_itemObjects.RemoveAt(i);
				return;
			}
		}
	}
	
	/// <summary>
	/// Puts the avatar back for a new run. If there is no start item it waits at (0, 0, -10), and
	/// with several the last one wins. Spawn facing is 90 - atan2(dy, dx) in degrees of the
	/// start-to-end direction: an end along +x gives 90, along +y gives 0, and no markers gives 90.
	/// Jumps, zombies, face zoom, item objects and the timer are all reset, whatever restartTimer
	/// is.
	/// </summary>
	public override void ResetPlay(bool restartTimer)
	{
		GameScore = 0;
		
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		Frame frame = Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame();
		
		avatar.transform.position = new Vector3(0 , 0, -10);
		avatar.GetComponent<MazeAvatar>().ResetAnim();
		foreach(Item item in designInfo.gameData.items)
		{
			if(item.itemType == ItemType.BLOCK_START_POINT)
			{
				avatar.transform.position = new Vector3(item.itemPosition.x - frame.XSize / 2f + 0.5f, item.itemPosition.y - frame.YSize / 2f + 0.5f, item.itemPosition.z - frame.ZSize);
			}
		}
		avatar.SetActive(true);
		
		Vector3 direction = Vector3.zero;
		if(_endMarker != null && _startMarker != null)
		{
			direction = _endMarker.transform.position - _startMarker.transform.position;
		}
		else if(_startMarker != null)
		{
			// With only a start marker, the direction points from the marker toward the world
			// origin.
			direction = Vector3.zero - _startMarker.transform.position;
		}
		avatar.GetComponent<MazeAvatar>().Spawn(90f - Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
		
		if(_cacheCamPos != null)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = (Vector3)_cacheCamPos;
		}
		if(_cacheCamTargetPos != null)
		{
			ReferenceManagerSplash.Instance.editorShapesCamera.transform.LookAt((Vector3)_cacheCamTargetPos, new Vector3(0, 0, -1));
		}
		
		avatar.GetComponent<MazeAvatar>().jumps = 0;
		UpdateJumps();
		ResetZombies();
		avatar.GetComponent<MazeAvatar>().CancelZoomOnFace();
		
		foreach (ItemObject itemObj in _itemObjects)
		{
			itemObj.itemObj.SetActive(true);
		}
		
		_timer = 0;
		_counting = true;
	}
	
	/// <summary>
	/// An existing item at the point blocks placement; a zombie there is rotated a quarter turn
	/// instead unless the user is dragging. Start, end, camera, quiz and timer items are
	/// single-instance, so an earlier one of the same type is removed first. Other items store the
	/// voxel's data, or the selected colour when that data is 0. The design is saved and rebuilt
	/// after any placement.
	/// </summary>
	public override void PlaceItem(Voxel voxel, Vector3 worldPosition, PicaVoxelPoint arrayPoint, ItemType itemType, bool dragging)
	{
		DesignInfo designInfo = ShapeManager.Instance.GetDesign();
		Item newItem = null;
		Item matchingItem = designInfo.GetItemOfType(itemType);
		foreach(Item item in designInfo.gameData.items)
		{
			if (item.itemPosition.x == arrayPoint.X && item.itemPosition.y == arrayPoint.Y && item.itemPosition.z == arrayPoint.Z)
			{
				if(item.itemType == ItemType.ZOMBIE && !dragging)
				{
					item.itemValue++;
					if(item.itemValue > 3)
					{
						item.itemValue = 0;
					}
					
					ItemObject itemObject = _itemObjects.Where(x => x.ContainsPoint(arrayPoint)).FirstOrDefault();
					itemObject.itemObj.transform.Rotate(Vector3.back, 90f, Space.World);
				}
				return;
			}
		}

		if (itemType == ItemType.BLOCK_START_POINT
		    || itemType == ItemType.BLOCK_END_POINT
			|| itemType == ItemType.DESIGN_CAMERA_POSITION
			|| itemType == ItemType.DESIGN_CAMERA_TARGET
			|| itemType == ItemType.DESIGN_QUIZ
			|| itemType == ItemType.DESIGN_TIMER)
		{
			if(matchingItem != null)
			{
				RemoveItem(designInfo, matchingItem, false, false);
			}

			newItem = new Item();
			newItem.itemType = itemType;
			newItem.itemPosition = ToSerializableVector(arrayPoint);
			// The voxel's data is stored as it is, so removing the item later writes the same byte
			// back.
			newItem.itemData = voxel.data;
			designInfo.gameData.items.Add(newItem);
			Singleton<World>.Instance.modifyTerrain.OnItemChange(newItem, true);
		}
		else if(itemType == ItemType.DESIGN_CHECKPOINT)
		{			
			newItem = new Item();
			newItem.itemType = itemType;
			newItem.itemPosition = ToSerializableVector(arrayPoint);
			newItem.itemData = (voxel.data != 0) ? voxel.data : (byte)VoxelPersistance.SelectedColor;
			designInfo.gameData.items.Add(newItem);
			Singleton<World>.Instance.modifyTerrain.OnItemChange(newItem, true);
		}
		else
		{			
			newItem = new Item();
			newItem.itemType = itemType;
			newItem.itemPosition = ToSerializableVector(arrayPoint);
			newItem.itemData = (voxel.data != 0) ? voxel.data : (byte)VoxelPersistance.SelectedColor;
			designInfo.gameData.items.Add(newItem);
			Singleton<World>.Instance.modifyTerrain.OnItemChange(newItem, true);
		}
		designInfo.SaveMetadata(true);
		UpdateMazeData(designInfo.gameData.items, Singleton<World>.Instance.modifyTerrain.voxelObject.GetCurrentFrame());
	}
	
	/// <summary>
	/// Only logs the new state.
	/// </summary>
	public void SetWinnable(bool newState)
	{
		Debug.Log("Maze is winnable: " + newState.ToString());
	}
	
	/// <summary>
	/// Clears the other hints and shows the hint asking the user to test the maze.
	/// </summary>
	public void DemandTest()
	{
		ClearHints();
		needTestHint.SetActive(true);
	}
}
