/*
 * Drives a Unity avatar editor built on UMA: it loads an additive asset scene, spawns a character
 * either fresh (by gender button) or from a saved recipe string, and then switches the editor
 * between attribute sliders, animation posing and manual bone posing. Loading runs as a chain.
 * LoadUMAAssets starts the SetUMAReferences coroutine, which calls either SelectGender or
 * FinishLoadAvatar. Both schedule GetUMAData to poll until the avatar is built. Update then waits
 * for the texture to stop being dirty and for the skeleton to exist before SetPose applies saved
 * bone data and scale. GetAvatarRecipe writes the "animation|time|recipe" string that
 * FinishLoadAvatar parses back.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UMA;
using SmartLocalization;
using System.Linq;

public class Controller : MonoBehaviour
{
	/// <summary>
	/// Receives the skeleton in SetPose, applies saved bone rotations, and reports through isPosed
	/// whether slider edits need a reset warning first.
	/// </summary>
	public CharacterPoser characterPoser;
	public AvatarAnimation avatarAnimation;

	/// <summary>
	/// Set by any slider edit or by a recipe load, and cleared by DoRandom or a fresh gender pick;
	/// while true, ButtonRandom asks for confirmation before randomizing.
	/// </summary>
	public bool changeSinceRandom;

	/// <summary>
	/// Camera field-of-view values that ZoomTo passes to CameraOrbit for each focus area.
	/// </summary>
	private float _overviewFOV = 40;
	private float _headFOV = 17;
	private float _lowerBodyFOV = 25;
	private float _upperBodyFOV = 25;

	/// <summary>
	/// Created lazily on the editor camera by the first ZoomTo call; it moves the camera from its
	/// current transform to the positional tool object.
	/// </summary>
	private TweenTransform _tweenTransform;
	private GameObject _positionToolObject;

	/// <summary>
	/// Each reference marker pairs with a camera transform: ZoomTo keeps the camera's offset from
	/// the marker and applies it to the live bone.
	/// </summary>
	public GameObject defaultOverviewPosition;
	public Transform defaultOverviewCameraTransform;

	public GameObject defaultHeadPosition;
	public Transform defaultHeadCameraTransform;

	public GameObject defaultLowerBodyPosition;
	public Transform defaultLowerBodyCameraTransform;

	public GameObject defaultUpperBodyPosition;
	public Transform defaultUpperBodyCameraTransform;

	public bool characterTutorialActive = false;
	
	public LayerMask popupsLayer;

	// particle explosion to shuffle avatar
	public GameObject explosion;
	public Transform explosionPos;
	public bool sceneIsActive = false;
	
	/// <summary>
	/// Set once a body type is chosen or a recipe is loaded, and cleared by Reset; SetActive(false)
	/// and GetUMAData read it to decide slider and animation handling.
	/// </summary>
	private bool genderSelected = false;
	private string gender;

	private GameObject _myAvatar;
	
	/// <summary>
	/// Set by Update once the texture is ready; Update keeps checking it every frame until
	/// umaData.skeleton exists, and SetPose clears it.
	/// </summary>
	private bool waitingForSkeleton	= false;
	
	private Animator anim;
	public Avatar avatarObject;
	/// <summary>
	/// Counts names handed to Animator avatars in Update; it is reset to 0 whenever a new avatar
	/// GameObject is instantiated.
	/// </summary>
	public int avatarObjectCount;
	public CameraFocus cameraFocus;

	/// <summary>
	/// Animation name taken from a loaded recipe; GetUMAData plays it and then clears it.
	/// </summary>
	public string neededAnimation = "";
	
	/// <summary>
	/// Raised by GetUMAData; Update returns early each frame while umaData.isTextureDirty is true,
	/// then assigns the material and moves on to the skeleton wait.
	/// </summary>
	private bool waitingForDirtyTex = false;

	/// <summary>
	/// One of "", "altering", "posing" or "bones"; SetUIPanels ignores a request for the mode that
	/// is already current.
	/// </summary>
	public string currentMode = "";

	public GameObject GetAvatar()
	{
		return _myAvatar;
	}

	private static Controller instance=null;
	
	/// <summary>
	/// Singleton
	/// </summary>
	public static Controller Instance {
		get {
			return instance;
		}
	}
	
	/// <summary>
	/// The static instance is assigned in Awake, so other components can use Controller.Instance
	/// from their own Start onward.
	/// </summary>
	void Awake () {
		instance = this;
	}

	void Start()
	{
		// Panel references are pulled from ReferenceManagerStart here rather than serialized, so
		// any method that touches them needs Start to have run.
		silhouetteSlidePanel = ReferenceManagerStart.Instance.avatarSilhouettePanel;
		modePanel = ReferenceManagerStart.Instance.avatarModePanel;
		animationsSlidePanel = ReferenceManagerStart.Instance.avatarAnimationsPanel;
		playPauseSlidePanel = ReferenceManagerStart.Instance.avatarPlayPausePanel;
		genderPanel = ReferenceManagerStart.Instance.avatarGenderPanel;
		animPopup = ReferenceManagerStart.Instance.avatarPopup;
		
		// get all sliders, assign event delegates for when they change so we know when to pose the new avatar.
		foreach (GameObject slidersToUse in ReferenceManagerStart.Instance.sliderParentObjects)
		{
			foreach (Transform child in slidersToUse.transform)
			{
				// Each child of every slider parent must carry a UISlider; the delegate's first
				// parameter is bound to that slider so OnSliderChange receives the slider that
				// moved.
				var slider = child.GetComponent<UISlider>();
				var eventDelegate = new EventDelegate(this, "OnSliderChange");
				eventDelegate.parameters[0].value = slider;
				EventDelegate.Add(slider.onChange, eventDelegate);
			}
		}
		
		// animations!
		var animations = animatorController.animationClips;
		// Fills the animation popup with every clip name in the animator controller, in the
		// controller's order.
		var animationsList = (from s in animations select s.name).ToList();

		animPopup.items.AddRange(animationsList);
	}

	/// <summary>
	/// Derived from the current design's type, unlike the sceneIsActive field, which only SetActive
	/// writes.
	/// </summary>
	public bool SceneIsActive 
	{
		get {
			return ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType == EnuDesignType.Avatar;
		}
	}
	
	/// <summary>
	/// Passing true only raises the flag. Passing false tears the editor down: it clears the
	/// sliders, drops any queued slider change, unposes, unloads the UMA scene and restores the UI.
	/// </summary>
	public void SetActive (bool opt)
	{
		if (opt)
		{
			sceneIsActive = true;
			return;
		}
		
		if (SceneIsActive && genderSelected)
			cust.SetSliders("empty");

		_sliderToUpdate = null;
		
		characterPoser.isPosed = false;
		avatarAnimation.LeftEditor();
		ReferenceManagerStart.Instance.UIPanelAvatar.SetActive(false);
		sceneIsActive = false;
		UnloadUMAAssets();
		ResetCameraPosition();
		genderPanel.SetActive(false);
		ReferenceManagerStart.Instance.completeAvatarButton.SetActive(true);
	}

	/// <summary>
	/// Manual zoom and pan both only mark the view as changed since the last save.
	/// </summary>
	public void ManuallyZoomed()
	{
		ShapeManager.Instance.viewRotatedSinceSave = true;
	}

	public void ManuallyPanned()
	{
		ShapeManager.Instance.viewRotatedSinceSave = true;
	}
	
	/// <summary>
	/// Shows only the body-type chooser; the girl button's visibility follows the social manager's
	/// censor flag every time the panel opens.
	/// </summary>
	public void ShowGenderPanel()
	{
		// censor girls for AR 17+
		if (SocialManager.Instance.m_bShouldCensorGirlCharacter)
		{
			genderPanel.transform.Find("ButtonGirl").gameObject.SetActive(false);
		}
		else
		{
			genderPanel.transform.Find("ButtonGirl").gameObject.SetActive(true);
		}

		ReferenceManagerStart.Instance.UIPanelAvatar.SetActive(true);
		modePanel.SetActive(false);
		silhouetteSlidePanel.gameObject.SetActive(false);
		playPauseSlidePanel.gameObject.SetActive(false);
		animationsSlidePanel.gameObject.SetActive(false);
		genderPanel.SetActive(true);
		ReferenceManagerStart.Instance.completeAvatarButton.SetActive(false);
	}

	public void HideUIPanels()
	{
		modePanel.SetActive(false);
		silhouetteSlidePanel.gameObject.SetActive(false);
		playPauseSlidePanel.gameObject.SetActive(false);
		animationsSlidePanel.gameObject.SetActive(false);
		cust.SetSliders("nothing");
		characterPoser.SetBoneTargetsDisplayedState(false);
	}

	public void ShowUIPanels()
	{
		// currentMode is cleared first so that SetUIPanels does not return early for the mode that
		// was already active.
		var modeTmp = currentMode;
		currentMode = "";
		SetUIPanels(modeTmp, true);
	}

	/// <summary>
	/// Buttons are told apart by GameObject name, or for animation buttons by parent name. The
	/// three body-type buttons all load with option 1, which leads on to SelectGender.
	/// </summary>
	public void UIButtonPress(GameObject button) 
	{
		var bt = button.GetComponent<UIButtonSelectable>();

		if(button.name == "ButtonAttributes") {
			SetUIPanels("altering", bt.isSelected);
		} else if(button.name == "ButtonPose") {
			SetUIPanels("posing",bt.isSelected);
		} else if(button.name == "ButtonBones") {
			SetUIPanels("bones",bt.isSelected);
		} else if (button.transform.parent.name == "AvatarAnimations")
		{
			avatarAnimation.SwitchAnimation (true, button.name, 0 );
			// Animation changes stamp the design's lastChange with the current tick count.
			ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
		} else if (button.name == "ButtonPlayPause")
		{
			if(button.GetComponent<UIButtonSelectable>().isSelected){
				avatarAnimation.Play();
				ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
			}
			else{
				avatarAnimation.Pause();
				ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
			}
		} else if (button.name == "ButtonBoy")
		{
			LoadUMAAssets("male",1);
		} else if (button.name == "ButtonGirl")
		{
			LoadUMAAssets("female",1);
		} else if (button.name == "ButtonTroll")
		{
			LoadUMAAssets("troll",1);
		}
	}
	
	public void ResetCameraPosition()
	{
	}
	
	/// <summary>
	/// Destroys the first object found with the "avatar" tag and clears the body-type flag and
	/// mode; cust may be null before any asset scene has loaded, hence the check.
	/// </summary>
	public void Reset()
	{
		// destroy old avatar
		var destroyAvatar = GameObject.FindWithTag("avatar");
		if(destroyAvatar!=null) Destroy(destroyAvatar);
		_myAvatar = null;
		if (cust)
			cust.SetSliders ("largebarrelofointment");
		genderSelected = false;
		currentMode = "";
	}

	/// <summary>
	/// Option 2 makes SetUMAReferences hand the string to FinishLoadAvatar instead of SelectGender;
	/// loading stays true until Update finishes assigning the texture.
	/// </summary>
	public void LoadAvatar(string recipe)
	{
		if(recipe == null) return;
		loading = true;
		LoadUMAAssets(recipe, 2);
	}
	
	private void FinishLoadAvatar(string recipe)
	{
		// do we need to kill the old one
		if(_myAvatar != null) Reset();

		var avatarPosition = Vector3.zero;

		// generic was chosen by SetUMAReferences from the recipe text ("Female", "Elven",
		// otherwise male) before this runs.
		_myAvatar = Instantiate(generic, avatarPosition, Quaternion.identity) as GameObject;
		avatarObjectCount = 0;
		
		var umaTextRecipe = ScriptableObject.CreateInstance<UMATextRecipe>();

		// A three-part string such as "Walk|1.5|<recipe>" gives animation "Walk", frame 1.5 and
		// the UMA recipe. Any other count of parts, including a recipe that itself contains '|',
		// is treated as a bare recipe with no pose.
		var split = recipe.Split('|');
		
		if(split.Length == 3)
		{
			umaTextRecipe.recipeString = split[2];
			neededAnimation = split[0];
			float neededFrame = 0;
			// If the frame cannot be parsed, TryParse leaves neededFrame at 0.
			float.TryParse(split[1], out neededFrame);
			neededAnimationFrame = neededFrame;
			needToPose = true;
		}
		else
		{
			umaTextRecipe.recipeString = recipe;
		}

		// "Idle|0|" is exactly what GetAvatarRecipe returns when no avatar exists, no animation is
		// named and the time is 0, so it carries no character data.
		if (recipe == "Idle|0|")
		{
			// if we are in IM and don't have a recipe, there's a problem!
			if (SocialManager.Instance.isImageMaker)
			{
				ProductCreator.Instance.SkipCurrentDesign("LoadDesign", "Character recipe not valid");
				return;
			}
			else
			{
				Debug.LogWarning("Character recipe not valid");
				ShapeManager.Instance.HideLoadingIndicator();
				return;
			}
		}

		_myAvatar.GetComponent<UMADynamicAvatar>().umaRecipe = umaTextRecipe;

		genderSelected = true;
		createdThisSession = false;
		cust.enabled = true;
		// Polls every half second, starting now, until GetUMAData finds the built avatar and
		// cancels itself.
		InvokeRepeating("GetUMAData", 0, 0.5f);
	}

	UISlider _sliderToUpdate = null;
	/// <summary>
	/// While any popup is open, slider moves are dropped. If the character is posed, a confirmation
	/// popup is shown instead and the slider is parked in _sliderToUpdate until
	/// AnsweredWarningPopup resolves it.
	/// </summary>
	public void OnSliderChange (UISlider slider)
	{
		// need to assign a delegate to sliders which calls this
		if (cust == null || PopupManager.Instance.CurrentPopup != null)
			return;
		
		if (characterPoser.isPosed)
		{
			PopupManager.Instance.ShowYesNoPopup(
				LanguageManager.Instance.GetTextValue("PopupTitleWarning", true),
				LanguageManager.Instance.GetTextValue("PopupContentResetCharacterPose", true),
				LanguageManager.Instance.GetTextValue("ButtonYes", true),
				LanguageManager.Instance.GetTextValue("ButtonCancel", true),
				characterPoser.gameObject,
				"ResetCharacterPose",
				PopupType.warning,
				10
				);
			_sliderToUpdate = slider;
			
			return;
		}
		
		changeSinceRandom = true;
		cust.OnSliderChange(slider, true);
	}

	/// <summary>
	/// A yes answer replays the parked slider change and a no answer discards it; either way
	/// avatarAnimation receives the answer too.
	/// </summary>
	public void AnsweredWarningPopup(bool opt)
	{
		if(opt)
		{
			if (_sliderToUpdate != null)
			{
				// do the slider change that was queued previously
				cust.OnSliderChange(_sliderToUpdate, true);
				_sliderToUpdate = null;
			}
		}
		else
			_sliderToUpdate = null;

		avatarAnimation.AnsweredWarningPopup(opt);
	}

	/// <summary>
	/// Runs only when a "Global" object exists. It gives the skinned mesh a copy of its material
	/// with no main texture and a white tint, picks the shader by quality setting, and moves the
	/// mesh to the SelectFileLayer layer.
	/// </summary>
	private void AssignTexture()
	{
		if(GameObject.Find("Global") != null)
		{
			anim = umaData.animator;
			sk = anim.gameObject.GetComponentInChildren<SkinnedMeshRenderer>();
			var returnObject = sk.gameObject;

			var newMaterial = new Material(returnObject.GetComponent<Renderer>().material);
			newMaterial.mainTexture = null;
			newMaterial.color = Color.white;
			if (PerfManager.Instance.highQualityShadersOn)
			{
				newMaterial.shader = Shader.Find("Standard");
				newMaterial.EnableKeyword("_NORMALMAP");
				newMaterial.SetFloat("_Metallic", 0.0f);
				newMaterial.SetFloat("_Glossiness", 0.52f);
				newMaterial.SetFloat("_BumpScale", 0.3f);
			}
			else
				newMaterial.shader = Shader.Find("Legacy Shaders/Diffuse");
			returnObject.GetComponent<Renderer>().material = newMaterial;
			returnObject.layer = LayerMask.NameToLayer("SelectFileLayer");
		}
	}

	/// <summary>
	/// Makes the play/pause button's selected state match whether the UMA generator reports the
	/// animator as playing.
	/// </summary>
	public void UpdatePlayPauseButton()
	{
		var playPauseButton = playPauseSlidePanel.GetChildByName("ButtonPlayPause").GetComponent<UIButtonSelectable>();
		if (playPauseButton != null && playPauseButton.isSelected != umaData.umaGenerator.animatorPlaying)
		{
			playPauseButton.ChangeSelection(umaData.umaGenerator.animatorPlaying);
		}
	}

	/// <summary>
	/// Handles three modes. "altering" shows the body sliders and returns to idle. "posing" shows
	/// the animation controls. "bones" pauses animation and disables the animator so bone targets
	/// can be dragged by hand.
	/// </summary>
	private void SetUIPanels(string mode, bool isSelected)
	{
		if(modePanel.activeSelf == false)
			modePanel.SetActive(true);

		if(mode == "altering") {

			if(currentMode == "altering" || !isSelected) {
				return;
			}

			// Leaving bone mode turns the animator back on only if no manual pose was applied;
			// playback resumes only if it was playing when bone mode was entered.
			if(currentMode == "bones" && !characterPoser.isPosed && !umaData.animator.enabled) {
				umaData.animator.enabled = true;
				if(avatarAnimation.animationWasPlaying) avatarAnimation.Play();
			}

			cust.SetSliders("overview");
			currentMode = "altering";
			
			if(_myAvatar) avatarAnimation.BackToIdle();
			
			silhouetteSlidePanel.gameObject.SetActive(true);
			animationsSlidePanel.gameObject.SetActive(false);
			playPauseSlidePanel.gameObject.SetActive(false);
			characterPoser.SetBoneTargetsDisplayedState(false);
			
		} else if(mode == "posing") {

			if(currentMode == "posing" || !isSelected) {
				return;
			}

			if(currentMode == "bones" && !characterPoser.isPosed && !umaData.animator.enabled) {
				umaData.animator.enabled = true;
				if(avatarAnimation.animationWasPlaying) avatarAnimation.Play();
			}

			currentMode = "posing";
			cust.SetSliders("empty");
			avatarAnimation.isActive = true;
			
			silhouetteSlidePanel.gameObject.SetActive(false);
			animationsSlidePanel.gameObject.SetActive(true);
			playPauseSlidePanel.gameObject.SetActive(true);
			UpdatePlayPauseButton();
			characterPoser.SetBoneTargetsDisplayedState(false);
		} else if(mode == "bones") {

			if(currentMode == "bones" || !isSelected) {
				return;
			}

			currentMode = "bones";
			cust.SetSliders("empty");
			
			ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue("CharacterPoseLastStep", true), "", false);
			
			silhouetteSlidePanel.gameObject.SetActive(false);
			animationsSlidePanel.gameObject.SetActive(false);
			playPauseSlidePanel.gameObject.SetActive(false);
			// Whether animation was playing is recorded before pausing, so a later switch out of
			// bone mode can resume it.
			avatarAnimation.animationWasPlaying = avatarAnimation.playing;
			avatarAnimation.Pause();
			umaData.animator.enabled = false;

			characterPoser.SetBoneTargetsDisplayedState(true);
		}
	}
	
	/// <summary>
	/// Called repeatedly by InvokeRepeating; returns quietly until the avatar has a UMAData
	/// component and a "Root" child, then cancels the repeat and runs the post-build setup once.
	/// </summary>
	private void GetUMAData()
	{
		if(_myAvatar == null || _myAvatar.GetComponent<UMAData>() == null || _myAvatar.transform.Find("Root") == null)
		{
			return;
		}
		
		CancelInvoke("GetUMAData");

		umaData = _myAvatar.GetComponent<UMAData>();

		if(ReferenceManagerStart.Instance.UIPanelAvatar.activeSelf == false)
			ReferenceManagerStart.Instance.UIPanelAvatar.SetActive(DesignManager.Instance.currentModule != EnuDesignType.Competition && DesignManager.Instance.ownerOfCurrentDesign);
		
		if (needToPose)
		{
			// The pose from a loaded recipe is applied here. needToPose itself stays set until
			// Update clears it, which happens only outside the image maker.
			avatarAnimation.SwitchAnimation(false, neededAnimation, neededAnimationFrame);
			
			animPopup.SetValueSilently(neededAnimation);
			neededAnimation = "";
			neededAnimationFrame = 0;
		}else if (genderSelected)
			animPopup.SetValueSilently("Idle");

		waitingForDirtyTex = true;
		
		// Off-screen bounds updates are kept on and root motion is disabled, so playing an
		// animation does not move the avatar away from its parent.
		_myAvatar.GetComponentInChildren<SkinnedMeshRenderer>().updateWhenOffscreen = true;
		_myAvatar.GetComponentInChildren<Animator>().applyRootMotion = false;
		avatarParentTransform = GameObject.Find("avatar_parent");

		if (avatarParentTransform != null)
		{
			_myAvatar.transform.parent = avatarParentTransform.transform;
		}
	}
	
	/// <summary>
	/// Scales the avatar parent by 30, rotates it -90 degrees about its local X axis and then 180
	/// degrees about world Z. Rotate is relative, so each call adds to the current orientation.
	/// </summary>
	public void SetRotationsAndScale()
	{
		if(avatarParentTransform != null)
		{
			avatarParentTransform.transform.localScale = Vector3.one * 30;
			avatarParentTransform.transform.Rotate (new Vector3 (-90, 0, 0));
			avatarParentTransform.transform.Rotate (new Vector3 (0,0,180), Space.World);
		}
	}

	void Update()
	{
		if(Input.GetMouseButtonUp(0))
		{
			// Releasing the primary mouse button resets the touch limiter and the GUI-use flag.
			touchLimiter = 0;
			usingGUI = false;
		}
		
		//assigns the texture based on the white UMA asset carrier texture object
		if(waitingForDirtyTex)
		{
			// Nothing below runs on frames when the texture is still dirty, including the skeleton
			// wait and the avatar-name tracking.
			if(umaData.isTextureDirty) return;
			ShapeManager.Instance.HideLoadingIndicator();
			AssignTexture();
			waitingForDirtyTex = false;
			
			SearchForAvatarWarnings();
			loading = false;
			
			if (!SocialManager.Instance.isImageMaker)
			{
				if (DesignManager.Instance.currentModule != EnuDesignType.Competition)
				{
					modePanel.SetActive(true);
					if (DesignManager.Instance.ownerOfCurrentDesign)
						ReferenceManagerStart.Instance.buttonAttributes.BroadcastMessage("OnClick");
				}
				
				needToPose = false;
			}
			waitingForSkeleton = true;
		}

		if (waitingForSkeleton)
		{
			if(umaData.skeleton == null)
				return;
			StartCoroutine(SetPose());
		}
		
		if(_myAvatar != null)
		{
			var _myAnim = _myAvatar.GetComponentInChildren<Animator>();

			// Runs when the Animator's avatar differs from the one tracked last. The first name
			// given leaves avatarObjectCount at 1, so that first avatar is never destroyed when
			// replaced. Example: avatar 0 is named first; when avatar 1 replaces it, avatar 0 is
			// kept; when avatar 2 replaces avatar 1, avatar 1 is destroyed.
			if(_myAnim == null && avatarObject != null || _myAnim != null && avatarObject != _myAnim.avatar)
			{
				if (avatarObject != null && avatarObjectCount != 1)
					Destroy(avatarObject);
				avatarObject = _myAnim != null ? _myAnim.avatar : null;
				if (avatarObject != null)
					avatarObject.name = "avatar "+(avatarObjectCount++);
			}
		}
		DimensionsManager.Instance.UpdateNow();
	}

	IEnumerator SetPose()
	{
		// The flag is cleared at once so Update does not start a second SetPose on the next frame.
		waitingForSkeleton = false;
		
		//for some reason UMA avatars take a few frames after skeleton is filled to properly load themselves and set the bones to the default position
		yield return null;
		yield return null;
		yield return null;
		
		// Bone objects are built only after the three frames above have passed.
		characterPoser.SetUpBoneObjects(umaData.skeleton);
		
		var design = ShapeManager.Instance.GetDesign();
		
		//apply joint rotations
		if(design.characterBoneData != null && design.characterBoneData.boneRotations != null && design.characterBoneData.bonePositions != null) {
			avatarAnimation.Pause();
			umaData.animator.enabled = false;
			characterPoser.SetBoneRotations(design);
		}
		
		SetRotationsAndScale();
		
		// Switches to the overview sliders for a newly created character, or when the camera sits
		// within one unit of the origin (squared length below 1).
		if (createdThisSession || ReferenceManagerSplash.Instance.editorShapesCamera.transform.position.sqrMagnitude < 1)
		{
			cust.SetSliders("overview");
			if (useOldStyleZoom)
				ZoomTo("overview");
		}
		
		if (SocialManager.Instance.isImageMaker)
		{
			// In the image maker this signals ProductCreator that the design has finished loading.
			ProductCreator.Instance.SendMessage("FinishLoadingDesign", 1);
		}
	}
	
	public UMACrowd crowd;
	public UMACustomization cust;
	
	public UMAData umaData;
	public SlotLibrary slotLibrary;
	
	private SkinnedMeshRenderer sk;
	
	public bool loading = false;
	
	public bool needToPose = false;
	public float neededAnimationFrame = 0;
	
	public GameObject man;
	public GameObject girl;
	public GameObject troll;
	public GameObject generic;
	
	public Texture2D metallicGlossMapTexture;

	public UIPopupListEx animPopup;
	
	private GameObject modePanel;
	private GameObject silhouetteSlidePanel;
	private GameObject animationsSlidePanel;
	private GameObject playPauseSlidePanel;
	public GameObject genderPanel;

	private AsyncOperation avatarSceneLoadOperation;
	private GameObject avatarParentTransform;

	public bool useOldStyleZoom;
	/// <summary>
	/// True only for characters started by SelectGender in this session, and false for ones loaded
	/// from a recipe; SetPose uses it to decide whether to reset the view.
	/// </summary>
	private bool createdThisSession;

	public RuntimeAnimatorController animatorController;
	public float touchLimiter;
	public GUISkin mySkin;
	public GUISkin animationButtons;
	public bool usingGUI;

	public bool toggleHeadwear;
	public bool toggleShirtwear;
	public bool toggleFootwear;
	public bool togglePantwear;
	public bool toggleHair;

	/// <summary>
	/// Maps editor button names to slider groups and, with old-style zoom, to camera targets; any
	/// unrecognized name falls through to the overview.
	/// </summary>
	public void SetSliders(string area)
	{
		if (cust == null)
			return;
		
		if (area == "ButtonRandom")
		{
			if (characterPoser.isPosed || changeSinceRandom)
			{
				// The popup calls DoRandom on this object with the user's answer, so randomizing
				// only happens on yes.
				PopupManager.Instance.ShowYesNoPopup(
					LanguageManager.Instance.GetTextValue("PopupTitleWarning", true),
					LanguageManager.Instance.GetTextValue("PopupContentResetCharacter", true),
					LanguageManager.Instance.GetTextValue("ButtonYes", true),
					LanguageManager.Instance.GetTextValue("ButtonCancel", true),
					gameObject,
					"DoRandom",
					PopupType.warning,
					10
					);
					
				return;
			}
			
			if (!characterTutorialActive)
				DoRandom(true);
		}
		else if(area =="ButtonHead")
		{
			cust.SetSliders("head");
			
			if (useOldStyleZoom)
				ZoomTo("face");
		}
		else if(area =="ButtonUpper")
		{
			cust.SetSliders("upper body");
		
			if (useOldStyleZoom)
				ZoomTo("upper");
		}
		else if(area =="ButtonLower")
		{
			cust.SetSliders("lower body");
		
			if (useOldStyleZoom)
				ZoomTo("lower");
		}
		else if(area == "empty")
		{
			cust.SetSliders("empty");
		}
		else {
			cust.SetSliders("overview");
		
			if (useOldStyleZoom)
				ZoomTo("overview");
		}
	}

	/// <summary>
	/// Randomizes every slider, spawns the explosion effect, clears changeSinceRandom and resets
	/// any manual pose; a false answer does nothing.
	/// </summary>
	public void DoRandom(bool opt)
	{
		if (opt)
		{
			cust.RandomizeSliders();
			Instantiate(explosion, explosionPos.position, Quaternion.identity);
			changeSinceRandom = false;
			characterPoser.ResetCharacterPose(true);
		}
	}
	
	/// <summary>
	/// The camera target is the default camera position shifted by how far the live bone sits from
	/// its reference marker. Example: marker at (0,1,0), camera at (0,1,-5), hips at (0,1.2,0)
	/// gives a target of (0,1.2,-5), aimed at the bone with Vector3.back as up.
	/// </summary>
	public void ZoomTo(string area)
	{
		if (_positionToolObject == null)
		{
			_positionToolObject = new GameObject();
			_positionToolObject.name = "avatar_positional_tool";
		}
		if(_tweenTransform == null)
		{
			_tweenTransform = ReferenceManagerSplash.Instance.editorShapesCamera.gameObject.AddComponent<TweenTransform>();
			_tweenTransform.enabled = false;
			_tweenTransform.onFinished.Add (new EventDelegate (OnCameraTweenFinished));
		}
	
		var fovToUse = 0f;
		
		// focus is on hips
		if (area == "overview")
		{
			// Bones are found by global GameObject name, so these lookups assume exactly one
			// loaded avatar with these bone names.
			var hips_bone = GameObject.Find("Hips").transform.position;
			var new_forward_hips = (hips_bone - defaultOverviewPosition.transform.position);
			var new_final_hips = defaultOverviewCameraTransform.position+new_forward_hips;

			_positionToolObject.transform.position = new_final_hips;
			
			var lookRotation = Quaternion.LookRotation((hips_bone - new_final_hips).normalized, Vector3.back);
			_positionToolObject.transform.rotation = lookRotation;
			
			fovToUse = _overviewFOV;
		}else if (area == "face")
		{
			var face_bone = GameObject.Find("Head").transform.position;
			var new_forward_face = (face_bone - defaultHeadPosition.transform.position);
			var new_final_face = defaultHeadCameraTransform.position+new_forward_face;

			_positionToolObject.transform.position = new_final_face;
			
			var lookRotation2 = Quaternion.LookRotation((face_bone - new_final_face).normalized, Vector3.back);
			_positionToolObject.transform.rotation = lookRotation2;
			
			fovToUse = _headFOV;
		}else if (area == "upper")
		{
			
			var upper_bone = GameObject.Find("Spine1Adjust").transform.position;
			var new_forward_upper = (upper_bone - defaultUpperBodyPosition.transform.position);
			var new_final_upper = defaultUpperBodyCameraTransform.position+new_forward_upper;

			_positionToolObject.transform.position = new_final_upper;
			
			var lookRotation3 = Quaternion.LookRotation((upper_bone - new_final_upper).normalized, Vector3.back);
			_positionToolObject.transform.rotation = lookRotation3;
			
			fovToUse = _upperBodyFOV;
		}else if (area == "lower")
		{
			
			var lower_bone = GameObject.Find("LowerBack").transform.position;
			var new_forward_lower = (lower_bone - defaultLowerBodyPosition.transform.position);
			var new_final_lower = defaultLowerBodyCameraTransform.position+new_forward_lower;

			_positionToolObject.transform.position = new_final_lower;
			
			var lookRotation4 = Quaternion.LookRotation((lower_bone - new_final_lower).normalized, Vector3.back);
			_positionToolObject.transform.rotation = lookRotation4;
			
			fovToUse = _lowerBodyFOV;
		}
		
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().AdjustFieldOfView(fovToUse);
		// cameraLerping stays true for the whole tween, and OnCameraTweenFinished clears it.
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().cameraLerping = true;
		_tweenTransform.from = ReferenceManagerSplash.Instance.editorShapesCamera.transform;
		_tweenTransform.to = _positionToolObject.transform;
		_tweenTransform.ResetToBeginning();
		_tweenTransform.PlayForward();
	}
	
	public void OnCameraTweenFinished()
	{
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().cameraLerping = false;
		// After the tween, CameraOrbit recalculates its internal values from the camera's new
		// position.
		ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().UpdateInternalValues(false);
	}

	public void StopTween()
	{

		_tweenTransform.enabled = false;
	}

	public void SearchForAvatarWarnings()
	{
		//Search for avatar warnings.
		if(cust != null) cust.GetAvatarWarnings();
	}
	
	/// <summary>
	/// Reached from SetUMAReferences with option 1 once cust exists. It spawns the chosen prefab,
	/// and "troll" is then stored as gender "male". An unmatched value leaves _myAvatar unchanged
	/// but still starts polling.
	/// </summary>
	public void SelectGender (string g)
	{
		genderSelected = true;
		createdThisSession = true;
		
		modePanel.SetActive(true);
		silhouetteSlidePanel.gameObject.SetActive(true);
		playPauseSlidePanel.gameObject.SetActive(false);
		animationsSlidePanel.gameObject.SetActive(false);
		
		genderPanel.SetActive(false);
		ReferenceManagerStart.Instance.completeAvatarButton.SetActive(true);
		gender = g;
		
		var avatarPosition = Vector3.zero;

		cust.enabled = true;
		
		if(gender == "male") {
			
			_myAvatar = Instantiate(man, avatarPosition, Quaternion.identity) as GameObject;
		
		}else if(gender == "female") {
		
			_myAvatar = Instantiate(girl, avatarPosition, Quaternion.identity) as GameObject;

		}else if(gender == "troll") {
		
			_myAvatar = Instantiate(troll, avatarPosition, Quaternion.identity) as GameObject;
			
			gender = "male";
		}
		avatarObjectCount = 0;
		loading = true;
		InvokeRepeating("GetUMAData", 0, 0.5f);
	}

	/// <summary>
	/// Builds "animation|time|recipe", using "Idle" when no animation is named. Example: Walk at
	/// 1.5 with an avatar present gives "Walk|1.5|" followed by the UMA text recipe, which
	/// FinishLoadAvatar splits back apart.
	/// </summary>
	public string GetAvatarRecipe()
	{
		var recipe = "";
		
		if(avatarAnimation.playingAnimationName != "")
			recipe += avatarAnimation.playingAnimationName;
		else
			recipe += "Idle";
		recipe += "|";
		recipe += avatarAnimation.animationTime;
		recipe += "|";
		
		if(_myAvatar != null) {
			var umaAvatarBase = _myAvatar.GetComponent<UMAAvatarBase>();
		
			var umaTextRecipe = ScriptableObject.CreateInstance<UMATextRecipe>();
			umaTextRecipe.Save(umaAvatarBase.umaData.umaRecipe, umaAvatarBase.context);
	
			recipe += umaTextRecipe.recipeString;
		}
		
		return recipe;
	}

	/// <summary>
	/// umaLoadStarted blocks any further load until UnloadUMAAssets clears it. An existing "UMA"
	/// object is destroyed, and any pending Invoke of UnloadUMAAssets is cancelled, before the new
	/// scene loads.
	/// </summary>
	private void LoadUMAAssets(string g, int opt)
	{
		if (!umaLoadStarted)
		{
			umaLoadStarted = true;
			if (GameObject.Find("UMA") != null)
			{
				CancelInvoke("UnloadUMAAssets");
		    	Destroy(GameObject.Find("UMA"));
			}

			StartCoroutine(SetUMAReferences(g, opt));
		}
	}
	
	/// <summary>
	/// Destroys the avatar through Reset, removes the "UMA" scene object and allows the next
	/// LoadUMAAssets call to run.
	/// </summary>
	public void UnloadUMAAssets()
	{
		Reset();
		if (GameObject.Find("UMA") != null)
		    Destroy(GameObject.Find("UMA"));
		umaLoadStarted = false;
	}

	private bool umaLoadStarted = false;
	
	/// <summary>
	/// Loads the matching additive asset scene. It waits on the async operation when a Pro license
	/// is present, and otherwise polls until a "UMACustomization" object appears; either way that
	/// object must exist by the time cust is looked up.
	/// </summary>
	IEnumerator SetUMAReferences(string g, int opt)
	{
		if (!SocialManager.Instance.isImageMaker)
			ShapeManager.Instance.ShowLoadingIndicator(false);

		var hasProLicense = Application.HasProLicense();
		if(hasProLicense)
		{
			if(g == "male")
			{
				avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsMale");
				while (!avatarSceneLoadOperation.isDone)
				{
				  yield return null;
				}
			}
			else if(g == "female")
			{
				avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsFemale");
				while (!avatarSceneLoadOperation.isDone)
				{
				  yield return null;
				}
			}
			else if(g == "troll")
			{
				avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsTroll");
				while (!avatarSceneLoadOperation.isDone)
				{
				  yield return null;
				}
			}
			else
			{
				// For recipe strings, the body is guessed from the text: "Female" picks the girl
				// prefab, "Elven" picks the troll prefab, and anything else picks the man prefab.
				// The chosen prefab is stored in generic for FinishLoadAvatar.
				if(g.Contains("Female"))
				{
					generic = girl;
					avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsFemale");
					while (!avatarSceneLoadOperation.isDone)
					{
					  yield return null;
					}
				}
				else if(g.Contains("Elven"))
				{
					generic = troll;
					avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsTroll");
					while (!avatarSceneLoadOperation.isDone)
					{
					  yield return null;
					}
				}
				else
				{
					generic = man;
					avatarSceneLoadOperation = Application.LoadLevelAdditiveAsync("UMAAssetsMale");
					while (!avatarSceneLoadOperation.isDone)
					{
					  yield return null;
					}
				}
			}
		}
		else
		{
			if(g == "male")
			{
				Application.LoadLevelAdditive("UMAAssetsMale");
				while (GameObject.Find("UMACustomization") == null)
				{
				  yield return null;
				}
			}
			else if(g == "female")
			{
				Application.LoadLevelAdditive("UMAAssetsFemale");
				while (GameObject.Find("UMACustomization") == null)
				{
				  yield return null;
				}
			}
			else if(g == "troll")
			{
				Application.LoadLevelAdditive("UMAAssetsTroll");
				while (GameObject.Find("UMACustomization") == null)
				{
				  yield return null;
				}
			}
			else
			{
				if(g.Contains("Female"))
				{
					generic = girl;
					Application.LoadLevelAdditive("UMAAssetsFemale");
					while (GameObject.Find("UMACustomization") == null)
					{
					  yield return null;
					}
				}
				else if(g.Contains("Elven"))
				{
					generic = troll;
					Application.LoadLevelAdditive("UMAAssetsTroll");
					while (GameObject.Find("UMACustomization") == null)
					{
					  yield return null;
					}
				}
				else
				{
					generic = man;
					Application.LoadLevelAdditive("UMAAssetsMale");
					while (GameObject.Find("UMACustomization") == null)
					{
					  yield return null;
					}
				}
			}
		}
		
		cust = GameObject.Find("UMACustomization").GetComponent<UMACustomization>();
		
		// Option 1 comes from the body-type buttons and starts a fresh character; any other option
		// treats g as a recipe and marks it as changed since the last randomize.
		if(opt == 1)
		{
			changeSinceRandom = false;
			SelectGender(g);
		}
		else
		{
			changeSinceRandom = true;
			FinishLoadAvatar(g);
		}
	}
}
