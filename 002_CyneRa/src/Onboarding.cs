/*
 * Runs the onboarding sequence as an ordered Phase enum, where each phase can have a LocationIntro
 * made of stages set up in the inspector. StartPhase picks the intro for the current phase and
 * positions the actors, then _RunIntroStage runs each stage in turn. A stage moves the hero or a
 * character, tweens the camera, or starts dialogue, and then advances after a delay, on a movement
 * or tween callback, or only when something calls NextIntroStage. After the last stage,
 * PhaseComplete runs the intro's callback, increments phase and saves it locally and, when online,
 * to the server. Other members use the phase to gate buildings, play unlock effects and locate the
 * guide.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Onboarding : MonoBehaviour
{
	#region Enums
	[System.Serializable]
	public class LocationIntro
	{
		public enum StageEnum { EnterPlayer, EnterCharacter, TweenCamera, StartDialogue }

		[System.Serializable]
		public class Stage
		{
			/// <summary>
			/// None means the stage never advances itself and NextIntroStage must be called from
			/// outside; OnComplete hooks the movement or tween finishing; Delay waits nextDelay
			/// seconds after the stage's action has begun.
			/// </summary>
			public enum NextEnum { None, OnComplete, Delay }

			public StageEnum stageEnum;
			public NextEnum nextEnum;
			/// <summary>
			/// Both delays are in seconds; startDelay is waited before the stage's action runs.
			/// </summary>
			public float startDelay = 0f;
			public float nextDelay = 0f;
		}

		public Phase phase;
		/// <summary>
		/// StartPhase prefers an intro with this flag when UserSettings.GetCodeID returns 0, and
		/// otherwise falls back to any intro for the phase.
		/// </summary>
		public bool noClassCode = false;
		public List<Stage> stages = new List<Stage>();

		/// <summary>
		/// Used by TweenCamera stages as the camera target destination and by
		/// GetGuideFocusPosition.
		/// </summary>
		public Transform cameraZoomTrans;
		public float cameraZoomSize;
		public float cameraZoomTime = 1.5f;
		public Ease cameraZoomEaseType = Ease.InOutCubic;

		public bool hidesTopBar = true;

		public MECharacter character;
		public Transform playerStartTransform;
		public Transform playerEndTransform;
		public Transform characterStartTrans;
		public Transform characterEndTrans;

		/// <summary>
		/// Executed by PhaseComplete before phase is incremented.
		/// </summary>
		public EventDelegate OnComplete;
	}
	#endregion

	// Variables
	#region Settings fields
	public static Onboarding Instance;
	/// <summary>
	/// When false, IsBuildingEnabled ignores phase and gates every building on user level alone.
	/// </summary>
	public bool onboardingActive;
	public int onboardingUserId;

	/// <summary>
	/// Index into the current intro's stages; StartPhase resets it to 0 and NextIntroStage moves it
	/// forward.
	/// </summary>
	public int currentIntroIdx { get; private set; }

	public LocationIntro[] locationIntroductions;

	public Phase phase;

	public bool userHasBeenToWorld;		//The user has been to the world. No longer use character to train but a dummy curriculum challenge
	#endregion

	#region Cached variables
	private LocationIntro _currentLocationIntro;
	private IEnumerator _introCoroutine;
	#endregion

	#region Dummy Curriculum challenge
	public Challenge dummyCurriculumChallenge;
	public string dummyChallengeDesignUid;

	public int practiceChallengeId = -1;
	#endregion

	#region Building unlock 
	public Transform[] buildingMeshesToScaleOnUnlock;
	public ParticleSystem[] buildingUnlockParticles;
	#endregion
	
	#region Lifecycle methods
	/// <summary>
	/// Whichever instance wakes last becomes Instance; any dummy challenge assigned in the
	/// inspector is discarded.
	/// </summary>
	void Awake()
	{
		Instance = this;
		dummyCurriculumChallenge = null;
	}
	#endregion

	#region In game methods
	public void SetCharacterId(int id)
	{

	}

	public void SetPracticeChallengeId(int id)
	{
		practiceChallengeId = id;
	}

	public void SetDefaultPracticeChallenge()
	{
	}

	/// <summary>
	/// Covers the phases from ReadyForCurriculumIntro through UnlockWorldIntro, enum values 2 to 6.
	/// It needs a CurriculumIntro entry in locationIntroductions, because First throws when none
	/// matches.
	/// </summary>
	public void SetUserAndCharacterPlaces()
	{
		if (phase >= Phase.ReadyForCurriculumIntro && phase <= Phase.UnlockWorldIntro)
		{
			//Move the hero
			IsoWorld.Instance.heroLocation = DoorType.curriculum;

			LocationIntro locIntro = locationIntroductions.Where(x => x.phase == Phase.CurriculumIntro).First();
			MECharacterManager.Instance.SetCharacterParent(MECharacterManager.Instance.trainingLabCharacter, locIntro.characterEndTrans, true);
			
			IsoWorld.Instance.ManualHeroPlacement(locIntro.playerEndTransform);
		}
	}

	/// <summary>
	/// During onboarding the five listed doors open from ReadyForCurriculumIntro onward, and any
	/// other door type returns true. Example: at WaitingForLevel3 the daily door is shut. Outside
	/// onboarding every door needs user level 3 or higher.
	/// </summary>
	public bool IsBuildingEnabled(DoorType doorType)
	{
		if (onboardingActive)
		{
			if (doorType == DoorType.daily)
			{
				return phase >= Phase.ReadyForCurriculumIntro;
			}
			else if (doorType == DoorType.curriculum)
			{
				int classCode = UserSettings.Instance.GetCodeID();
				return phase >= Phase.ReadyForCurriculumIntro;
			}
			else if (doorType == DoorType.stadium)
			{
				return phase >= Phase.ReadyForCurriculumIntro;
			}
			else if (doorType == DoorType.userChallenges)
			{
				return phase >= Phase.ReadyForCurriculumIntro;
			}
			else if (doorType == DoorType.game)
			{
				return phase >= Phase.ReadyForCurriculumIntro;
			}
		}
		else
		{
			return UserSettings.Instance.userLevel >= 3;
		}
		return true;
	}

	/// <summary>
	/// Needs a CurriculumIntro entry, because First throws when none matches.
	/// </summary>
	public Transform GetCurriculumTrainingCharTransform()
	{
		return locationIntroductions.Where(x => x.phase == Phase.CurriculumIntro).First().characterEndTrans;
	}
	#endregion

	#region Maintaining phases, coroutines, etc
	/// <summary>
	/// When no intro matches the phase, it logs and returns without starting a coroutine, so phase
	/// stays where it is.
	/// </summary>
	public void StartPhase()
	{
		LocationIntro introduction = null;
		if (UserSettings.Instance.GetCodeID() == 0)
		{
			//No classCode? Then use the location intro flagged to be used when user has no class code
			introduction = locationIntroductions.Where(x => x.phase == phase && x.noClassCode).FirstOrDefault();
		}

		if (introduction == null)
		{
			introduction = locationIntroductions.Where(x => x.phase == phase).FirstOrDefault();
		}
			
		
		if (introduction == null)
		{
			Debug.Log("tried to start phase " + phase + " but don't have related phase LocationIntroduction");
			return;
		}

		//Slide the top bar down
		if (introduction.hidesTopBar)
		{
			HomeMenu.Instance.topBar.transform.localPosition = new Vector2(HomeMenu.Instance.topBar.transform.localPosition.x, 464f);
		}
		
		//De-activate the character and player
        if (introduction.character != null && introduction.characterStartTrans != null)
        {
            introduction.character.gameObject.SetActive(false);
        }

		if (introduction.playerStartTransform != null)
		{
			ReferenceManagerSplash.Instance.editorHero.ForceToPosition(introduction.playerStartTransform.position);
			ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(false);
		}

		// The index has to be reset before the coroutine starts, because _RunIntroStage reads
		// stages[currentIntroIdx]; an intro with no stages throws here.
		currentIntroIdx = 0;
		_currentLocationIntro = introduction;
		_introCoroutine = _RunIntroStage();
		StartCoroutine(_introCoroutine);

	}

	/// <summary>
	/// Each stage runs in a fresh coroutine. Example: with startDelay 1 and a Delay stage whose
	/// nextDelay is 2, the action starts at 1 s and the next stage at about 3 s; for EnterCharacter
	/// the wait for the character to spawn comes before the nextDelay.
	/// </summary>
	IEnumerator _RunIntroStage()
	{
		LocationIntro.Stage currentStage = _currentLocationIntro.stages[currentIntroIdx];
		yield return new WaitForSeconds(currentStage.startDelay);

		//Set onComplete, if there is one
		switch (currentStage.stageEnum)
		{
			case LocationIntro.StageEnum.EnterPlayer:
				StartPlayerMovement(currentStage);
				break;

			case LocationIntro.StageEnum.EnterCharacter:
				yield return StartCoroutine(InitCharacter());
				StartCharacterMovement(currentStage);
				break;

			case LocationIntro.StageEnum.TweenCamera:
				StartCameraTween(currentStage);
				break;

			case LocationIntro.StageEnum.StartDialogue:
				StartDialogue(currentStage);
				break;
		}

		//If we're not waiting for an event, then start the delay for the next intro stage
		if (currentStage.nextEnum == LocationIntro.Stage.NextEnum.Delay)
		{
			yield return new WaitForSeconds(currentStage.nextDelay);
			NextIntroStage();
		}
	}

	/// <summary>
	/// Returns at once if the character has already spawned; otherwise it activates the character,
	/// polls every 0.1 s until HasSpawned is true, then waits one more 0.1 s.
	/// </summary>
	IEnumerator InitCharacter()
	{
		if (_currentLocationIntro.character.HasSpawned == false)
		{
			_currentLocationIntro.character.gameObject.SetActive(true);
			var wait = new WaitForSeconds(0.1f);
			while (_currentLocationIntro.character.HasSpawned == false)
			{
				yield return wait;
			}
			yield return wait;
		}
	}

	/// <summary>
	/// Called by the Delay path, by movement and tween callbacks, or from outside for None stages;
	/// going past the last stage calls PhaseComplete.
	/// </summary>
	public void NextIntroStage()
	{
		currentIntroIdx++;
		if (currentIntroIdx < _currentLocationIntro.stages.Count)
		{
			_introCoroutine = _RunIntroStage();
			StartCoroutine(_introCoroutine);
		}
		else
		{
			PhaseComplete();
		}
		
	}

	#region Change settings in response to cue
	/// <summary>
	/// The hero is shown and sent toward the end transform; in OnComplete mode, initMove is cleared
	/// and NextIntroStage is added to AvatarMovement.OnComplete.
	/// </summary>
	void StartPlayerMovement(LocationIntro.Stage stage)
	{
		ReferenceManagerSplash.Instance.editorHero.gameObject.SetActive(true);
		if (_currentLocationIntro.playerStartTransform != null)
		{
			ReferenceManagerSplash.Instance.editorHero.ForceToPosition(_currentLocationIntro.playerStartTransform.position);
		}
		IsoWorld.Instance.MoveHeroToLocation(_currentLocationIntro.playerEndTransform.position);

		//Set the onComplete function if needed
		if (stage.nextEnum == LocationIntro.Stage.NextEnum.OnComplete)
		{
			ReferenceManagerSplash.Instance.editorHero.GetComponent<AvatarMovement>().initMove = false;
			ReferenceManagerSplash.Instance.editorHero.GetComponent<AvatarMovement>().OnComplete += NextIntroStage;
		}
	}

	/// <summary>
	/// Movement and the nav mesh agent are switched off before the character is placed at its start
	/// transform, then MoveTo sends it to the end and it is locked onto the hero.
	/// </summary>
	void StartCharacterMovement(LocationIntro.Stage stage)
	{
		_currentLocationIntro.character.avatarMovement.enabled = false;
		_currentLocationIntro.character.navMeshAgent.enabled = false;

		_currentLocationIntro.character.gameObject.SetActive(true);
		
		if (_currentLocationIntro.characterStartTrans != null)
		{
			_currentLocationIntro.character.transform.position = _currentLocationIntro.characterStartTrans.position;
			_currentLocationIntro.character.transform.rotation = _currentLocationIntro.characterStartTrans.rotation;
		}

		_currentLocationIntro.character.MoveTo(_currentLocationIntro.characterEndTrans.position);
		_currentLocationIntro.character.SetLockedTarget(ReferenceManagerSplash.Instance.editorHero.gameObject);

		if (stage.nextEnum == LocationIntro.Stage.NextEnum.OnComplete)
		{
			_currentLocationIntro.character.avatarMovement.initMove = false;
			_currentLocationIntro.character.avatarMovement.OnComplete += NextIntroStage;
		}
	}

	/// <summary>
	/// The camera target move and the orthographic zoom run side by side with the same time and
	/// ease; only the move tween can advance the stage.
	/// </summary>
	void StartCameraTween(LocationIntro.Stage stage)
	{
		if (stage.nextEnum == LocationIntro.Stage.NextEnum.OnComplete)
		{

			IsoWorld.Instance.cameraTarget.transform.DOMove(_currentLocationIntro.cameraZoomTrans.position, _currentLocationIntro.cameraZoomTime).SetEase(_currentLocationIntro.cameraZoomEaseType).OnComplete(NextIntroStage);
		}
		else
		{
			IsoWorld.Instance.cameraTarget.transform.DOMove(_currentLocationIntro.cameraZoomTrans.position, _currentLocationIntro.cameraZoomTime).SetEase(_currentLocationIntro.cameraZoomEaseType);
		}
		IsoWorld.Instance.isoWorldCamera.DOOrthoSize(_currentLocationIntro.cameraZoomSize, _currentLocationIntro.cameraZoomTime).SetEase(_currentLocationIntro.cameraZoomEaseType);
	}

	/// <summary>
	/// Does not advance by itself; it needs a Delay next mode or an outside call to NextIntroStage.
	/// </summary>
	void StartDialogue(LocationIntro.Stage stage)
	{
		_currentLocationIntro.character.SetLockedTarget(ReferenceManagerSplash.Instance.editorHero.gameObject);
		_currentLocationIntro.character.ZoomedIn();
	}
	#endregion
	
	public void PhaseComplete()
	{
		// For the four intro phases, the top bar comes back after one second and the first
		// onboarding task is shown.
		if (phase == Phase.NewUserIntro 
			|| phase == Phase.CurriculumIntro
			|| phase == Phase.UnlockWorldIntro 
			|| phase == Phase.AdvancedTutorialIntro)
		{
			HomeMenu.Instance.Invoke("ShowTopBar", 1f);
            
			//Show new objectives
			TODOList.Instance.ui.ShowNewTask(TODOList.Instance.onboardingTasks[0]);
		}

		if (_currentLocationIntro.OnComplete != null)
		{
			_currentLocationIntro.OnComplete.Execute();
		}

		// Advances to the next enum value. Example: finishing CurriculumIntro (3) gives
		// WaitingForCurriculum (4), which places the hero at the curriculum building; finishing
		// UnlockWorldIntro gives ReadyForAdvancedTutorialIntro, which sends the training character
		// to its default spot.
		phase++;
		if (phase == Phase.WaitingForCurriculum)
		{
			IsoWorld.Instance.heroLocation = DoorType.curriculum;
		}
		else if (phase == Phase.ReadyForAdvancedTutorialIntro)
		{
			MECharacterManager.Instance.trainingLabCharacter.MoveTo(IsoWorld.Instance.trainingCharacterDefaultTrans.position);

			
			//Wait for a couple of frames to make sure the position updates so that the settings are correctly set
			StartCoroutine("SetOnComplete");
			
		}

		// The new phase is stored as an int on the local user info, and sent to the server only
		// when online.
		SocialManager.Instance.localUserInfo.onboardingStep = (int) phase;

		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.SetOnboardingStep((int)phase, HandleSocialEvents.Instance.gameObject);
		}
	}

	/// <summary>
	/// Jumps straight to Unlocked from any phase, saves it the same way as PhaseComplete, and turns
	/// onboarding off.
	/// </summary>
	public void CompleteOnboarding()
	{
		phase = Phase.Unlocked;
		SocialManager.Instance.localUserInfo.onboardingStep = (int)phase;
		if (SocialManager.Instance.m_bIsConnectedToInternet)
		{
			SocialManager.Instance.SetOnboardingStep((int)phase, HandleSocialEvents.Instance.gameObject);
		}
		onboardingActive = false;
	}

	/// <summary>
	/// Subscribes ReachedTrainingLab on the character of the intro that has just completed.
	/// </summary>
	IEnumerator SetOnComplete()
	{
		yield return null;
		yield return null;
		_currentLocationIntro.character.avatarMovement.OnComplete += _currentLocationIntro.character.ReachedTrainingLab;
	}
	#endregion

	#region Buildings unlock
	/// <summary>
	/// doorTypeInt indexes both arrays, so their entries must follow DoorType's numeric order. The
	/// game door needs game zone access and a connection; daily is always allowed; the others need
	/// a connection.
	/// </summary>
	public void UnlockBuilding(int doorTypeInt)
	{
		DoorType doorType = (DoorType) doorTypeInt;

		//Game type has some restrictions, and building menu height isn't set on awake,
		//so that's handled elsewhere somewhat
		bool allowThisBuilding = true;
		if (doorType == DoorType.game)
		{
			allowThisBuilding = SocialManager.Instance.gameZoneAvailableForUser && SocialManager.Instance.m_bIsConnectedToInternet;
		}
		else
		{
			allowThisBuilding = doorType == DoorType.daily || SocialManager.Instance.m_bIsConnectedToInternet;
		}
		ChallengeManager.Instance.SetBuildingEnabled(doorType, allowThisBuilding);

		Transform meshToScale = buildingMeshesToScaleOnUnlock[doorTypeInt];
		// Example: a mesh with z scale 2 is punched by 0.145 on z over one second, with vibrato 5
		// and elasticity 5.
		meshToScale.DOPunchScale(Vector3.forward * meshToScale.localScale.z * 0.0725f, 1f, 5, 5f);

		buildingUnlockParticles[doorTypeInt].Play();
	}
	#endregion

	#region Buildings unlock
	/// <summary>
	/// Phases up to WaitingForLevel3 use the NewUserIntro entry, those up to WaitingForCurriculum
	/// use the CurriculumIntro entry, and later ones use the UnlockWorldIntro entry. The chosen
	/// entry must exist, because FirstOrDefault gives null when nothing matches.
	/// </summary>
	public Vector3 GetGuideEngagePosition()
	{
		Phase introPhase = 0;
		if (phase <= Phase.WaitingForLevel3)
		{
			introPhase = Phase.NewUserIntro;
		}
		else if (phase <= Phase.WaitingForCurriculum)
		{
			introPhase = Phase.CurriculumIntro;
		}
		else
		{
			introPhase = Phase.UnlockWorldIntro;
		}

		return locationIntroductions.Where(x => x.phase == introPhase).FirstOrDefault().playerEndTransform.position;
	}

	/// <summary>
	/// Uses the same phase mapping as GetGuideEngagePosition, but returns the intro's camera zoom
	/// position.
	/// </summary>
	public Vector3 GetGuideFocusPosition()
	{
		Phase introPhase = 0;
		if (phase <= Phase.WaitingForLevel3)
		{
			introPhase = Phase.NewUserIntro;
		}
		else if (phase <= Phase.WaitingForCurriculum)
		{
			introPhase = Phase.CurriculumIntro;
		}
		else
		{
			introPhase = Phase.UnlockWorldIntro;
		}

		return locationIntroductions.Where(x => x.phase == introPhase).FirstOrDefault().cameraZoomTrans.position;
	}


	public Challenge GetDummyCurriculumChallenge()
	{
		return dummyCurriculumChallenge;
	}
	#endregion

	#region Building unlock
	/// <summary>
	/// The null check keeps a null active challenge from matching a null dummy challenge; the
	/// prompt also needs a normal design load.
	/// </summary>
	public bool ShouldShowFinishPrompt()
	{
		return ChallengeManager.Instance.activeChallenge != null
			&& ChallengeManager.Instance.activeChallenge == dummyCurriculumChallenge
			&& DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.normal;
	}
	#endregion

	/// <summary>
	/// The order matters, because the code compares phases with relational operators and advances
	/// them with ++.
	/// </summary>
	public enum Phase
	{
		NewUserIntro,
		WaitingForLevel3,
        ReadyForCurriculumIntro,
		CurriculumIntro,         //Character and user get into position
		WaitingForCurriculum,
        ReadyForUnlockWorldIntro,
		UnlockWorldIntro,
		ReadyForAdvancedTutorialIntro,
		AdvancedTutorialIntro,
		Unlocked
	}
}
