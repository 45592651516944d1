using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

/// <summary>
/// Shows one challenge and starts it; Setup must run before RunChallenge so that challenge and
/// design are set.
/// </summary>
class ChallengeDisplay : MonoBehaviour {
    public DesignDisplay design;
    public Challenge challenge;


	public void Start(){
	}
    /// <summary>
    /// When the challenge is not held locally, setup finishes later in HandleReplies after the
    /// server reply arrives on this gameObject.
    /// </summary>
    public void Setup(int challengeId) {

		//get the challenge from our list
		challenge = ChallengeManager.Instance.GetChallengeById(challengeId);
		if (challenge == null)
		{
			Debug.Log("CHALLENGE: Don't have challenge " + challengeId + ". Go fetch!");
			//if we don't already have a local copy of that challenge, get it from the server
			SocialManager.Instance.GetCustomChallenge(challengeId, gameObject);
		} else
		{
			Debug.Log("CHALLENGE: We have data on challenge " + challengeId + ". We'll go direct to setup.");
			SetupGotChallengeData();
		}
	}

	public void HandleReplies(Dictionary<string, object> data)
	{
		// got the server reply to the GetCustomChallenge
		Debug.Log("CHALLENGE: Got a response!");
		// Only the first entry of the returned challenge array is used, so an empty array would
		// throw here.
		if ((int)data["result"] != (int)EnuResult.Error) {
			Dictionary<string, object>[] challengeArray = (Dictionary<string, object>[])data["challenge"];
			Debug.Log("CHALLENGE: Got " + challengeArray.Length + " challenges.");
			challenge = ChallengeManager.Instance.ParseChallenge(challengeArray[0]);
			// parse will take care of adding the challenge to the list. We'll also call this too explicitly just in case there's something we need to do after it
			ChallengeManager.Instance.ParseUserChallenges(challengeArray[0], challenge);
			Debug.Log("CHALLENGE: Got challenge " + challenge.id);


			// set everything up with that challenge data
			SetupGotChallengeData();
		}else{
            Debug.LogError("CHALLENGE: Something went wrong with the load. Do something sane here pls?");
		}
	}

    /// <summary>
    /// Picks the owned design linked to this challenge with the latest modificationDate, excluding
    /// the template; with none found nothing is displayed.
    /// </summary>
    private void SetupGotChallengeData() {

		//add the design display component if it doesn't exist
		if (design == null)
		{
			design = gameObject.AddComponent<DesignDisplay>();
		}

		//design display decides if it should use the local design or go fetch one
		string displayedDesignUID = "";
		// Starting at MinValue means any real modification date wins the first comparison; ties
		// keep the earlier design seen.
		System.DateTime newestDate = System.DateTime.MinValue;
		foreach (DesignInfo curDesign in DesignManager.Instance.ownedDesigns.Values) {
			//if the owned design has a linked challenge id that matches this one, is newer than one we've already picked, and isn't the template, use it instead
			if (curDesign.linkedId == challenge.id && curDesign.modificationDate > newestDate && curDesign.globalUID != challenge.templateDesignUID) {
				displayedDesignUID = curDesign.globalUID;
				newestDate = curDesign.modificationDate;
			}
		}

		//board challenges always use the template
		if ((int)challenge.challengeType == (int)EnuChallengeType.Board) {
			displayedDesignUID = challenge.templateDesignUID;
		}

		if (!string.IsNullOrEmpty (displayedDesignUID)) {
            design.DisplayDesign(displayedDesignUID, System.DateTime.MinValue, -1, false, null, true, true);
		}
		//also pre-cache the default design from the server if that's not the design we're using
		if (displayedDesignUID != challenge.templateDesignUID && DesignManager.Instance.GetDesign(challenge.templateDesignUID) == null) {
			DesignManager.Instance.StartCoroutine(SocialManager.Instance.PreviewDesign(challenge.templateDesignUID, System.DateTime.MaxValue, HandleSocialEvents.Instance.gameObject));
		} 
    }


	/// <summary>
	/// Order matters: the world and game are paused and the kit recorded as paused before the
	/// editor is entered.
	/// </summary>
	public void RunChallenge(bool forceTemplate = false){
		Debug.Log ("Run challenge:");
        // pause the Main World (if it's loaded)
        if (World.Instance != null) {
            World.Instance.isActive = false;
        }
        // pause the active game
        GameKit kit = GameMaker.Instance.activeGame as GameKit;
        // startingChallenge is true only for the span of this method and is reset at the end.
        kit.startingChallenge = true;
        GameMaker.Instance.SetState(GameState.Inactive);

        GameMaker.Instance.pausedGame = kit;
        GameMaker.Instance.pauseLocation = kit.avatar.transform.position;
        GameMaker.Instance.activeGame = null;

        //go back to editor if appropriate
        DesignManager.Instance.LeaveEditor();
        kit.ClearItemObjects();
        kit.ClearItemDisplays();

		if((int)challenge.challengeType == (int)EnuChallengeType.Board){
			ChallengeManager.Instance.ChallengeActionButtonPressed(null,challenge, false,false);
		}else if(!forceTemplate && design.displayedDesign != null && design.displayedDesign.globalUID != challenge.templateDesignUID ){
			ChallengeManager.Instance.activeChallenge = challenge;
			DesignManager.Instance.selectedDesign = design.displayedDesign;
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
            DesignManager.Instance.StartGoToEditor ("Edit", null,false,design.displayedDesign.designType);
		}else if(challenge.templateDesignUID != "" && DesignManager.Instance.GetDesign (challenge.templateDesignUID) != null){
            ChallengeManager.Instance.activeChallenge = challenge;
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.matchReplay;
			// GetDesign is expected to return the template here, which relies on the pre-cache
			// started during setup having finished.
			DesignInfo playback = DesignManager.Instance.GetDesign (challenge.templateDesignUID);
			ReplayManager.Instance.SetupReplay (playback.globalUID);
			DesignManager.Instance.StartGoToEditor ("Create", null,false,playback.designType);
            

        }else{
			ChallengeManager.Instance.activeChallenge = challenge;
            DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
			DesignManager.Instance.StartGoToEditor ("Create", null,false,EnuDesignType.Shaper);
		}
        kit.startingChallenge = false;
    }
}
