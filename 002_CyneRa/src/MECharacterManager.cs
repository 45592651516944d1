/*
 * Keeps the registry of MECharacter instances in a scene and runs the single shared dialogue box
 * they speak through. Characters register themselves and are found later by guid, by the avatar
 * they display, or by being the engaged one, which is the first character reporting IsEngaged.
 * SpeakWithCharacter shows a dialogue node: it plays an animation, types the text out, clears old
 * buttons and remembers the node. When typing finishes, TypewriterFinished shows the yes/no
 * buttons or builds custom buttons for that node. The box-press, yes, no and custom-button
 * handlers each ask the engaged character's activeDialogue for the next node and feed it back into
 * SpeakWithCharacter, or disengage the character at an End node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DataModel;
using UnityEngine;

/// <summary>
/// Handles ME interactions e.g.
/// loading ME characters and resetting them in the Activity scenes.
/// </summary>
public class MECharacterManager : MonoBehaviour
{
    /// <summary>
    /// These are the registered characters. All lookups here are linear scans that return the first
    /// match.
    /// </summary>
    private List<MECharacter> _characters = new List<MECharacter>();

    /// <summary>
    /// Set in Awake, so the last manager to wake becomes the shared instance.
    /// </summary>
    public static MECharacterManager Instance;

	public MECharacter trainingLabCharacter;

    // Dialogue UI
    public GameObject dialogueBox;
    public UILabel dialogueUsernameText;
    public UILabel dialogueTextLabel;
    public GameObject dialogueYesNoButtons;
    public UIGrid customButtonGrid;
    public GameObject customButtonPrefab;
    public Animator dialogueNextAnim;
    public AudioReader dialogueAudioReader;

    private TypewriterEffect _typewriter;
    private IEnumerator _resetAnimCoroutine;
    /// <summary>
    /// The node last shown. TypewriterFinished reads it to decide which buttons appear, so it must
    /// be set before typing completes.
    /// </summary>
    private Dialogue.DialogueNode _currentNode;

    [HideInInspector]
    public Dictionary<string, object>[] CachedMECharacters;

    public bool IsDialogueVisible { get { return dialogueBox.activeSelf; } }

    private void Awake()
    {
        Instance = this;
        _typewriter = dialogueTextLabel.GetComponent<TypewriterEffect>();
        // TypewriterFinished is hooked to the typewriter's completion here. That makes button
        // display follow the end of each typed line.
        _typewriter.onFinished.Add(new EventDelegate(TypewriterFinished));
    }

	/// <summary>
	/// The returned id is not stored on the character, so GetCharacterByGUID finds this character
	/// only once its guid field holds that value.
	/// </summary>
	public string RegisterCharacter(MECharacter meCharacter)
	{
        // Generate a guid and register this character
        var guid = SocialManager.Instance.GenerateGUID();
        _characters.Add(meCharacter);
        return guid;
	}

	public void UnregisterCharacter(MECharacter meCharacter)
	{
		_characters.Remove(meCharacter);
	}

    public MECharacter GetCharacterByGUID(string guid)
    {
        return _characters.Where(x => x.guid == guid).FirstOrDefault();
    }

    public bool IsLoadingAvatar(string avatarUid)
    {
        // True when any registered character is set to show the given avatar design.
        return _characters.Where(x => x.lookUid == avatarUid).FirstOrDefault() != null;
    }

    public void CharacterDataReceived(DesignInfo designInfo, string guid)
    {
        // The guid must belong to a registered character, because a null lookup is dereferenced on
        // the next line.
        var character = GetCharacterByGUID(guid);
        character.username = designInfo.authorName;
        character.LoadDataOnAvatar(designInfo);
    }

    /// <summary>
    /// Matches uid either as a character's own look design or as the design behind any mesh used by
    /// a part of that look's hero data.
    /// </summary>
    public bool OnCharacter(string uid)
    {
        foreach (var c in _characters)
        {

            if (c.lookUid == uid)
                return true;

            // Also check the meshes used by the parts of the character's design
            if (!string.IsNullOrEmpty(c.lookUid))
            {
                var design = DesignManager.Instance.GetDesign(c.lookUid);
                if (design != null && design.heroData != null)
                {
                    foreach (var part in design.heroData.parts)
                    {
                        var mesh = MeshManager.Instance.GetMeshData(part.meshUID);
                        if (mesh != null && mesh.designUid == uid)
                            return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only GetUserInfo replies are handled, and a reply without UserUID is ignored. The clientData
    /// field carries the guid of the requesting character.
    /// </summary>
    private void HandleReplies(Dictionary<string, object> aData)
    {
        if ((string)aData["request_type"] == "GetUserInfo")
        {
            if (!aData.ContainsKey("UserUID"))
                return;

            var userID = int.Parse((string)aData["UserUID"]);
            var guid = (string)aData["clientData"];

            // Get the character
            MECharacter character = GetCharacterByGUID(guid);
            if (character == null)
            {
                Debug.LogError("Failed to get MECharacter for guid " + guid);
                return;
            }

            // Check the result of the request
            if ((int)aData["result"] == 0)
            {
                // Default user name
                character.username = "Maker";

                // Disable loading spinner
                character.FullyLoaded();
                return;
            }

            // Get the username and the hero datetime if present
            var userName = (string)aData["UserName"];
            // MaxValue is the fallback whenever heroUpdatedAt is missing or unparseable. A parsed
            // time is marked as UTC without being converted.
            var heroUpdatedAt = DateTime.MaxValue;
            DateTime parsedHeroUpdatedAt;

            if (aData.ContainsKey("heroUpdatedAt") && DateTime.TryParse((string)aData["heroUpdatedAt"], out parsedHeroUpdatedAt))
                heroUpdatedAt = DateTime.SpecifyKind(parsedHeroUpdatedAt, DateTimeKind.Utc);

            // Check if a hero was received
            if ((int)aData["result"] != 0)
            {
                var heroUid = (string)aData["heroUID"];
                // An empty hero uid leaves the character without a previewed design.
                if (heroUid != string.Empty)
                    character.PreviewAvatarDesign(heroUid, userName, heroUpdatedAt);
            }
            else
            {
                var language = SmartLocalization.LanguageManager.Instance;
                PopupManager.Instance.ShowInfoPopup(language.GetTextValue("PopupTitle17"), (string)aData["msg"], language.GetTextValue("ButtonOk"));
            }
        }
    }

    public void ClearCharacters()
    {
        foreach (var meCharacter in _characters)
        {
            meCharacter.Reset();
        }
    }

	/// <summary>
	/// Disengages all characters
	/// </summary>
	public void DisengageAll(bool instant = false)
	{
        // Only the first engaged character is found and disengaged. With none engaged, nothing
        // happens.
        var character = GetEngagedCharacter();
        if (character != null)
        {
            character.Disengage(instant);
        }
	}

    public void SpeakWithCharacter(MECharacter c, Dialogue.DialogueNode node)
    {
        // If an animation is assigned for this node, play it
        dialogueUsernameText.text = c.username;

        // Without a node animation the speaker plays Talking. With animAll, every MECharacter in
        // the scene plays the node animation and no Idle reset is scheduled.
        if (string.IsNullOrEmpty(node.animName))
        {
            c.PlayAnimation("Talking");
        }
        else
        {
            if (node.animAll)
            {
                var allMeCharacters = FindObjectsOfType<MECharacter>();
                foreach (var meChar in allMeCharacters)
                {
                    meChar.PlayAnimation(node.animName, 0f);
                }
            }
            else
            {
                c.PlayAnimation(node.animName, 0f);

                // A pending Idle reset is stopped first, so an earlier timer cannot cut into the
                // new animation. The new reset crossfades this speaker to Idle 1.5 s later.
                if (_resetAnimCoroutine != null)
                    StopCoroutine(_resetAnimCoroutine);

                _resetAnimCoroutine = StopAnimIn(1.5f, c);
                StartCoroutine(_resetAnimCoroutine);
            }
        }

        // Unlock buildings
        if (node.unlockValue > -1)
        {
            // Unlocked buildings are checked within UnlockBuilding
            Onboarding.Instance.UnlockBuilding(node.unlockValue);
        }

        // If the typewriter is still in play, cancel it
        if (_typewriter.isActive)
            _typewriter.Finish(false);

        // Set the dialogue text
        string finalText = node.text;
        if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
        {
            // For Arabic the typewriter keeps the raw text while the label shows the shaped
            // version from ArabicFixer.
            _typewriter.unfixedText = finalText;
            finalText = ArabicSupport.ArabicFixer.Fix(finalText, true);
        }

        // If the label is visible, it is blanked and reset before the new text goes in, so the
        // next line is typed from the start rather than shown at once. If the label is hidden, the
        // typewriter is only reset before the text is set.
        if (dialogueTextLabel.gameObject.activeInHierarchy)
        {
            // First reset to blank
            dialogueTextLabel.text = "";
            _typewriter.ResetToBeginning();

            // Swap to dialogue for print out
            dialogueTextLabel.text = finalText;
            _typewriter.ResetToBeginning();
        }
        else
        {
            _typewriter.ResetToBeginning();
            dialogueTextLabel.text = finalText;
        }

        // Destroy any existing buttons
        for (var i = customButtonGrid.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(customButtonGrid.GetChild(i).gameObject);
        }

        // Hide standard yes to no buttons
        dialogueYesNoButtons.SetActive(false);

        // Set the current node so we can tell what kind of buttons to display when typewriteing has finished
        _currentNode = node;

        dialogueAudioReader.Reset();
        // The voice sound name is the username without spaces, so "Maker Bot" becomes "MakerBot".
        // A sound plays every 0.1 s while typing.
        var soundName = c.username.Replace(" ", "");
        var aInterval = 0.1f;
        CharacterVoice.SpeakWhileTyping(c.gameObject, _typewriter, soundName, false, aInterval); // speak during typing

        // Don't spam the pop when the user clicks the buttons to progress through dialogue
        if (!dialogueBox.activeSelf)
        {
            // The box pops in from zero height to full height over 0.75 s, but only when it was
            // hidden.
            dialogueBox.transform.localScale = new Vector3(1f, 0f, 1f);
            dialogueBox.SetActive(true);

            iTween.ScaleTo(dialogueBox, iTween.Hash("y", 1f, "time", 0.75f, "easetype", "easeOutBack"));
        }
    }

	/// <summary>
	/// The training lab character is shown only under the advanced or video parent and hidden under
	/// any other parent. Neither change happens while onboarding is active.
	/// </summary>
	public void SetCharacterParent(MECharacter character, Transform parent, bool withMovement = false)
	{
		if (character == trainingLabCharacter)
		{
			if (parent == ChallengeManager.Instance.advancedCharacterParent || parent == ChallengeManager.Instance.videoCharacterParent)
			{
				if (!Onboarding.Instance.onboardingActive)
				{
					trainingLabCharacter.gameObject.SetActive(true);
				}
			}
			else
			{
				if (!Onboarding.Instance.onboardingActive)
				{
					trainingLabCharacter.gameObject.SetActive(false);
				}
			}
		}

		// Movement and the nav mesh agent are switched off while the character is snapped to the
		// parent's origin. They are re-enabled only when withMovement is true.
		character.avatarMovement.enabled = false;
		character.navMeshAgent.enabled = false;

		character.transform.parent = parent;
		character.transform.localPosition = Vector3.zero;
		character.transform.localRotation = Quaternion.identity;
		character.transform.localScale = Vector3.one;
		// The whole character hierarchy takes the parent's layer.
		DesignManager.Instance.SetLayerRecursively(character.gameObject, parent.gameObject.layer);

		character.avatarMovement.enabled = withMovement;
		character.navMeshAgent.enabled = withMovement;
	}

    // Used to switch off talking animation after a while
    private IEnumerator StopAnimIn(float time, MECharacter c)
    {
        yield return new WaitForSeconds(time);
        c._anim.CrossFadeInFixedTime("Idle", 0.4f);
    }

    public void DialogueBoxPressed()
    {
        // A press while text is still typing completes the line. Only a later press advances the
        // dialogue.
        if (_typewriter.isActive)
        {
            _typewriter.Finish(true);
            return;
        }

        // Get the engaged character and proceed to the MECharacter dialogue if there is one
        var c = GetEngagedCharacter();

        if (c == null || c.activeDialogue == null || c.activeDialogue.CurrentNode == null)
            return;

        // YesNo and Buttons nodes are not advanced by a box press, because their own buttons move
        // them on. An End node disengages the character.
        if (c.activeDialogue.CurrentNode.nodeType != Dialogue.DialogueNode.NodeType.YesNo && c.activeDialogue.CurrentNode.nodeType != Dialogue.DialogueNode.NodeType.Buttons)
        {
            if (c.activeDialogue.CurrentNode.nodeType == Dialogue.DialogueNode.NodeType.End)
            {
                c.Disengage(false);
                return;
            }

            // Play animation for next icon
            dialogueNextAnim.Play("press");
            SpeakWithCharacter(c, c.activeDialogue.PositivePressed());
        }
    }

    public void ReceivedDialogue(string dialogueFilename, string text)
    {
        // Find the correct character.
        var c = _characters.Where(x => dialogueFilename == x.dialogueFileName + "_" + x.userId).FirstOrDefault();

        // An engaged character keeps its current dialogue, and the received text is dropped.
        if (c != null && !c.IsEngaged)
            c.BuildDialogues(text);
    }

    private void TypewriterFinished()
    {
        if (_currentNode.nodeType == Dialogue.DialogueNode.NodeType.YesNo)
        {
            dialogueYesNoButtons.SetActive(true);
        }
        else if (_currentNode.nodeType == Dialogue.DialogueNode.NodeType.Buttons)
        {
            CreateCustomButtons();
        }
        else
        {
            // Play animation for next icon
            dialogueNextAnim.Play("idle");
        }
    }

    public void SpeechNegativePressed()
    {
        // This assumes a character is engaged, because a null result is dereferenced.
        var c = GetEngagedCharacter();
        SpeakWithCharacter(c, c.activeDialogue.NegativePressed());
    }

    public void SpeechPositivePressed()
    {
        // Typing is stopped before the answer is handled, so the next line starts cleanly.
        if (_typewriter.isActive)
            _typewriter.Finish(false);

        var c = GetEngagedCharacter();

        if (c.activeDialogue.CurrentNode.nodeType == Dialogue.DialogueNode.NodeType.End)
        {
            c.Disengage(false);
            return;
        }

        SpeakWithCharacter(c, c.activeDialogue.PositivePressed());
    }

    private void CreateCustomButtons()
    {
        for (int i = 0; i < _currentNode.buttons.Length; i++)
        {
            var newButton = NGUITools.AddChild(customButtonGrid.gameObject, customButtonPrefab);

            // Set label and backgorund colour
            var newLabel = _currentNode.buttons[i].label;
            if (ArabicSupport.ArabicFixer.IsCurrentLanguageArabic)
            {
                newLabel = ArabicSupport.ArabicFixer.Fix(newLabel, true);
            }
            newButton.GetComponentInChildren<UILabel>().text = newLabel;

            Color parsed;
            // The stored colour has no leading '#', so one is added before parsing.
            ColorUtility.TryParseHtmlString("#" + _currentNode.buttons[i].backgroundColour, out parsed);
            newButton.transform.Find("inner").GetComponent<UISprite>().color = parsed;

            // Set icon and its dimensions
            var icon = newButton.transform.Find("icon").GetComponent<UISprite>();
            icon.spriteName = _currentNode.buttons[i].iconName;
            icon.width = _currentNode.buttons[i].iconWidth;
            icon.height = _currentNode.buttons[i].iconHeight;

            // Add onClick event to call the custom button method
            var ev = new EventDelegate();
            // Target and methodName are set first so NGUI can build the parameter list that
            // parameters[0] fills with this button's data.
            ev.target = this;
            ev.methodName = "CustomButtonPressed";
            ev.parameters[0].value = _currentNode.buttons[i];
            newButton.GetComponent<UIButton>().onClick.Add(ev);
        }

        // Lays the new buttons out in the grid once all of them exist.
        customButtonGrid.Reposition();
    }

    public void CustomButtonPressed(Dialogue.DialogueNode.Button customButton)
    {
        // Destroy any existing buttons
        for (var i = customButtonGrid.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(customButtonGrid.GetChild(i).gameObject);
        }

        // Get the engaged character (so they don't leave/repon character after above step)
        var engagedCharacter = GetEngagedCharacter();

        if (!string.IsNullOrEmpty(customButton.callbackTarget))
            GameObject.Find(customButton.callbackTarget).SendMessage(customButton.callback);

        // A next index of 0 for this button means the dialogue ends here.
        if (_currentNode.nextIndexes[customButton.index] == 0)
        {
            engagedCharacter.Disengage(false);
        }
        else
        {
            // Proceed to the next node
            SpeakWithCharacter(engagedCharacter, engagedCharacter.activeDialogue.CustomButtonPressed(customButton));
        }
    }

    private MECharacter GetEngagedCharacter()
    {
        return _characters.Where(x => x.IsEngaged).FirstOrDefault();
    }

    /// <summary>
    /// Hides speech dialogue box.
    /// </summary>
    public void HideSpeech(bool instant = false)
    {

        if (instant)
        {
            dialogueBox.transform.localScale = new Vector3(1f, 0f, 1f);
            dialogueBox.SetActive(false);
        }
        else
        {
            // The box shrinks to zero height over 0.5 s. iTween then calls HideSpeechComplete on
            // this object to deactivate it.
            iTween.ScaleTo(dialogueBox, iTween.Hash("y", 0f, "time", 0.5f, "oncomplete", "HideSpeechComplete", "oncompletetarget", gameObject));
        }

        dialogueNextAnim.Play("off");
        dialogueYesNoButtons.SetActive(false);

        // Destroy any existing buttons
        for (var i = customButtonGrid.transform.childCount - 1; i >= 0; i--)
        {
            Destroy(customButtonGrid.GetChild(i).gameObject);
        }
    }

    public void HideSpeechComplete()
    {
        dialogueBox.SetActive(false);
    }
}
