/*
 * Runs the learn-mode replay panel. Its buttons step ReplayManager forward and back, and after
 * each move it refreshes the step counter and button states. For each ReplayActionInfo it rewrites
 * the instruction box. UpdateDescriptionLabel picks one of two layouts by matching the action type
 * and prompt text: a compact box tweened toward the editor's bottom-right corner, or a wide strip.
 * It then re-wraps Arabic text to the chosen width. A comment mode swaps the description for a
 * typed author comment and slides an avatar on screen. InitCommenter must run before
 * ShowCommenter, which uses commenterObject without a null check.
 */
using System;
using UnityEngine;
using ArabicSupport;
using DataModel;
using DG.Tweening;
using SmartLocalization;

public class ReplayLearnUIUnit : UIBase {

    /// <summary>
    /// Set true by the compact right-hand layout in UpdateDescriptionLabel and false by the wide
    /// layout.
    /// </summary>
    public bool boxOnScreenRight = false;
    public Transform feedbackElementsTransform;
    public ParticleSystem matchParticle;
    public Transform boxParent;
    public UIPanel feedbackPanel;
	/// <summary>
	/// Target of both layouts' move tweens and of the punch-scale in FeedbackOn, so a punch can
	/// overlap a move.
	/// </summary>
	public Transform boxPunchParent;
	/// <summary>
	/// Multiplied by Vector3.one for the punch, so 5 scales every axis equally.
	/// </summary>
	public float punchMagnitude = 5f;
	public float punchDuration = 1f;
	public int punchVibrato = 90;
	/// <summary>
	/// Raw rai.text last shown in Arabic. It is needed because descriptionLabel.text then holds
	/// reshaped, wrapped text that never equals the incoming string.
	/// </summary>
	string unfixedArabicDescriptionText = "";
    public Animator descriptionLabelAnim;
    public GameObject boxTail;
    public UIWidget hubUIWidget;
    public MEButton nextButton;
    public MEButton commentNextButton;
    public MEButton previousButton;
    public TimerDisplay timerDisplay;
    public UIButton resetViewButton;
    public GameObject hintButtonCross;
    public UILabel stepDescriptionLabel;
    public UILabel stepCountLabel;
    public UILabel stepScoreLabel;
    public UILabel descriptionLabel;
    public Animator learnBoxAnimator;
    public AudioReader descriptionAudioReader;
    public PaletteColor paletteColour;
    public Renderer paletteColourRenderer;
    public GameObject descriptionPanel;
    public GameObject commentObject;
    /// <summary>
    /// Avatar created once by InitCommenter and destroyed by DestroyCommenter.
    /// </summary>
    public GameObject commenterObject { get; private set; }
    public UILabel commentAuthorLabel;
    public UIInput commentInput;
    public Collider commentCollider;
    public TypewriterEffect commentTypewriter;
    public float commenterAvatarScale;
    public Animator feedbackAnim;
    public UILabel splitPointLabel;
    public UISprite editorOverlay;
    public GameObject cameraButtonHighlight;
    /// <summary>
    /// Taken from NextStep or PrevStep results and left unchanged when they return null.
    /// </summary>
    DataModel.UndoRedoType _displayedUndoRedoType;
    public MECharacter authorCharacter;
    NGUIText.Alignment originalDescriptionAlignment;
    NGUIText.Alignment originalStepLabelAlignment;
    Vector3 originalStepLabelPosition;
    int originalStepLabelWidth;
    /// <summary>
    /// Makes InitOriginalValues capture only once, so the stored values come from before any Arabic
    /// change.
    /// </summary>
    bool initValuesFinished = false;
    /// <summary>
    /// True while stepCountLabel carries the Arabic right alignment. It lets the non-Arabic branch
    /// restore the originals exactly once.
    /// </summary>
    bool stepArabicAlignmentSet;
    /// <summary>
    /// True while commentAuthorLabel uses the Arabic alignment, so ShowComment restores the saved
    /// alignment once on switching back.
    /// </summary>
    bool hasBeenArabic = false;
    NGUIText.Alignment originalAuthorNameAlignment;
    /// <summary>
    /// Set when ShowCommenter starts the talking animation and cleared by CommentDone.
    /// </summary>
    bool _talking = false;

    /// <summary>
    /// The next handlers are wrapped in lambdas because a method with an optional parameter does
    /// not convert to a parameterless delegate. Both buttons therefore pass forceNext as false.
    /// </summary>
    public override void InitUI () {
        EventDelegate.Set (nextButton.button.onClick, () => { OnNextButtonClickListener (); });
        EventDelegate.Set (commentNextButton.button.onClick, () => { OnNextButtonClickListener(); });
        EventDelegate.Set (previousButton.button.onClick, OnPreviousButtonClickListener);
        UpdateTotalStepLabel ();
        // Zero offsets on all four sides stretch the overlay over the other UI camera's view.
        editorOverlay.SetAnchor(ReferenceManagerStart.Instance.otherUICamera.gameObject, 0, 0, 0, 0);
    }

    /// <summary>
    /// Both label update methods call this first, so the restore values are read before any Arabic
    /// layout change is applied.
    /// </summary>
    void InitOriginalValues() {
        if (!initValuesFinished) {
            originalDescriptionAlignment = descriptionLabel.alignment;
            originalStepLabelAlignment = stepCountLabel.alignment;
            originalStepLabelPosition = stepCountLabel.transform.localPosition;
            originalStepLabelWidth = stepCountLabel.width;
            initValuesFinished = true;
        }
    }

    /// <summary>
    /// Toggles the hub widget's GameObject rather than this component, so this script keeps running
    /// while hidden.
    /// </summary>
    public override void SetDisplay (bool to) {
        hubUIWidget.gameObject.SetActive (to);
    }


    /// <summary>
    /// State names pick each button's look. UpdateTotalStepLabel later overwrites previousButton's
    /// state from HasPrevStep.
    /// </summary>
    public void SetButtonsEnabled (bool on) {
        nextButton.SetState (on ? "next" : "disabled");
        previousButton.SetState (on ? "previous" : "disabled");
    }

    /// <summary>
    /// The current step is the number of undo states on the replay canvas. For example, 3 states
    /// out of 10 steps shows "Step: 3 / 10".
    /// </summary>
    public void UpdateTotalStepLabel () {
        InitOriginalValues();
        int totalReplayerSteps = ReplayManager.Instance.TotalReplayerStep;
        int currentSteps = ReplayManager.Instance.display.canv.undoStates.Count;
        if(ArabicFixer.IsCurrentLanguageArabic) {
            if(!stepArabicAlignmentSet) {
                stepCountLabel.alignment = NGUIText.Alignment.Right;
                stepArabicAlignmentSet = true;
            }
            // In Arabic the numbers come total first, then the fixed Arabic prefix, so the same
            // case shows "10 / 3" before it.
            stepCountLabel.text =  totalReplayerSteps + " / " + currentSteps + ArabicFixer.Fix(" الخطوة: ");
        } else {
            // Restores the position, alignment and width captured earlier. Width matters because
            // UpdateDescriptionLabel sets stepCountLabel.width for Arabic.
            if(stepArabicAlignmentSet) {
                stepCountLabel.transform.localPosition = originalStepLabelPosition;
                stepCountLabel.alignment = originalStepLabelAlignment;
                if (stepCountLabel.width != originalStepLabelWidth)
                {
                    stepCountLabel.width = originalStepLabelWidth;
                }
                stepArabicAlignmentSet = false;
            }
            stepCountLabel.text = "Step: " + currentSteps + " / " + totalReplayerSteps;
        }
        // Zero total steps disables the button, and 10 of 10 shows "done", where the next click
        // finishes the replay. Anything else shows "next".
        commentNextButton.SetState(totalReplayerSteps == 0 ? "disabled" : ((ReplayManager.Instance.display.canv.undoStates.Count == ReplayManager.Instance.TotalReplayerStep) ? "done" : "next"));
        previousButton.SetState (ReplayManager.Instance.HasPrevStep () ?  "previous" : "disabled");
    }

    /// <summary>
    /// Uses the float's default string form, so 12.5 shows "Score: 12.5".
    /// </summary>
    public void UpdateScoreLabel(float score) {
        stepScoreLabel.text = "Score: " + score;
    }

    /// <summary>
    /// A null rai shows "Begin" and falls through to the wide layout. Unchanged text returns early,
    /// so repeated calls don't replay the change animation or the layout tweens.
    /// </summary>
    public void UpdateDescriptionLabel (ReplayActionInfo rai) {
        InitOriginalValues();
        // if you haven't changed the label, don't change
        int width;
        string currentText;
        if(ArabicFixer.IsCurrentLanguageArabic) {
            currentText = unfixedArabicDescriptionText;
        } else {
            currentText = descriptionLabel.text;
        }
        if (rai != null && currentText == rai.text) {
            return;
        }
        bool arabicBoxType = false;
        string text = "";
        if (rai != null) {
            text = rai.text;
            if (ArabicFixer.IsCurrentLanguageArabic) {
                arabicBoxType = true;
                unfixedArabicDescriptionText = rai.text;
                // The visible Arabic text is set only at the end, once the layout has fixed the
                // wrap width.
                descriptionLabel.textBeforeFixes = rai.arabicUnfixedText;
                descriptionLabel.alignment = NGUIText.Alignment.Right;
            } else {
                if(descriptionLabel.alignment != originalDescriptionAlignment) {
                    descriptionLabel.alignment = originalDescriptionAlignment;
                }
                descriptionLabel.text = text;
            }
        } else {
            descriptionLabel.text = "Begin";
            unfixedArabicDescriptionText = "";
        }
        // Runs on every real text change, including "Begin", so narration and the box change
        // animation restart together.
        descriptionAudioReader.Reset();
        learnBoxAnimator.Play("change");


        // Change Box Position and Style
        float animTime = 0.3f;
        // Picks the compact right-hand box for setArmor, for multipleActionsDesignChange, for the
        // localized undo or confirm prompts, and for text starting "Tap the selected". While the
        // precision tool is open it also picks it for text starting "Write" or "Tap the button to
        // open".
        if (rai != null && (rai.undoRedoType == UndoRedoType.setArmor
            ||rai.undoRedoType == UndoRedoType.multipleActionsDesignChange
            || rai.text == LanguageManager.Instance.GetTextValue("PromptUndo")
            || rai.text == LanguageManager.Instance.GetTextValue("PromptGroupConfirm")
            || rai.text == LanguageManager.Instance.GetTextValue("PromptConfirm")
            || (rai.text != null && rai.text.StartsWith("Tap the selected"))
            || (PrecisionToolUIManager.Instance != null && PrecisionToolUIManager.Instance.IsPrecisionOpen
                && rai.text != null && (rai.text.StartsWith("Write") || rai.text.StartsWith("Tap the button to open"))
            ))
        ) {
            // panRight
            Vector3 panRight = boxParent.worldToLocalMatrix.MultiplyPoint(ReferenceManagerSplash.Instance.editorBottomRight.position);
            // panRight is the editor's bottom-right corner in boxParent's local space, and each
            // branch offsets from it. The first match wins: a setArmor step whose text is the undo
            // prompt gets the undo offset (-225, 164).
            if(rai.text == LanguageManager.Instance.GetTextValue("PromptUndo")) {
                boxPunchParent.transform.DOLocalMove(panRight + new Vector3(-225,164,0), animTime);
            } else if(PrecisionToolUIManager.Instance != null && PrecisionToolUIManager.Instance.IsPrecisionOpen && rai.text != null && rai.text.StartsWith("Tap the button to open")) {
                boxPunchParent.transform.DOLocalMove(panRight + new Vector3(-185,634,0), animTime);
            } else if(rai.undoRedoType == UndoRedoType.multipleActionsDesignChange
                || rai.text == LanguageManager.Instance.GetTextValue("PromptGroupConfirm")
                || (PrecisionToolUIManager.Instance != null && PrecisionToolUIManager.Instance.IsPrecisionOpen && rai.text != null && rai.text.StartsWith("Write"))) {
                boxPunchParent.transform.DOLocalMove(panRight + new Vector3(-185,488,0), animTime);
            } else if(rai.undoRedoType == UndoRedoType.setArmor
                || rai.text == LanguageManager.Instance.GetTextValue("PromptConfirm")
                || (rai.text != null && rai.text.StartsWith("Tap the selected")) ) {
                boxPunchParent.transform.DOLocalMove(panRight + new Vector3(-225,276,0), animTime);
            }

            // Sizes are written as differences: 702-468 gives a 234 by 240 box, the border is 236
            // wide, and the mask is a 244 square.
            TweenWidth.Begin(learnBoxAnimator.gameObject.GetComponent<UISprite>(), animTime, 702 - 468).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(learnBoxAnimator.gameObject.GetComponent<UISprite>(), animTime, 480 - 240).method = UITweener.Method.EaseInOut;
            UISprite border = learnBoxAnimator.transform.Find("border").GetComponent<UISprite>();
            TweenWidth.Begin(border, animTime, 704 - 468).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(border, animTime, 480 - 240).method = UITweener.Method.EaseInOut;
            UISprite maskright = learnBoxAnimator.transform.Find("Sprite").GetComponent<UISprite>();
            TweenWidth.Begin(maskright, animTime, 244).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(maskright, animTime, 244).method = UITweener.Method.EaseInOut;
            stepCountLabel.transform.DOLocalMove(new Vector3(-5,62,0), animTime);

            // The audio reader jumps into place at once while the surrounding elements tween.
            descriptionAudioReader.transform.localPosition = new Vector3(-118,54,0);
            descriptionLabel.transform.parent.parent.DOLocalMove(new Vector3(-42,32,0), animTime);
            UIPanel descriptionPanel = descriptionLabel.transform.parent.parent.GetComponent<UIPanel>();
            UIPanel descriptionPanel2 = descriptionLabel.transform.parent.parent.GetComponent<UIPanel>();
            descriptionLabel.transform.localPosition = new Vector3(-50, 42, 0);
            // The label tweens to 200 wide. The same value goes into width, so Arabic wrapping
            // uses the final width rather than a mid-tween one.
            TweenWidth.Begin(descriptionLabel, animTime, 6 + 194).method = UITweener.Method.EaseInOut;
            width = 6 + 194;

            timerDisplay.transform.localPosition = new Vector3(0, -50);
            // The feedback clip rect becomes 232 by 236 to fit the compact box.
            feedbackPanel.SetRect(0, 0, 464 - 232, 204 + 32);
            feedbackElementsTransform.localPosition = new Vector2(7 * 2, 15 * 2);

            // reaction
            var shapeModule = matchParticle.shape;
            // A squarer emitter matches the compact box, so FeedbackOn particles stay inside it.
            shapeModule.scale = new Vector3(0.6f, 0.6f, 1);
            // The tail appears only in the compact layout.
            boxTail.SetActive(true);
            boxOnScreenRight = true;
        } else {
            // The wide layout moves the box to x 69. It halves the written sizes to a 530 by 106
            // box, a 532 border and a 540 by 110 mask.
            boxPunchParent.transform.DOLocalMove(new Vector3(1 * 69, 0, 0), animTime);
            TweenWidth.Begin(learnBoxAnimator.gameObject.GetComponent<UISprite>(), animTime, 1060 / 2).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(learnBoxAnimator.gameObject.GetComponent<UISprite>(), animTime, 212 / 2).method = UITweener.Method.EaseInOut;
            UISprite border = learnBoxAnimator.transform.Find("border").GetComponent<UISprite>();
            TweenWidth.Begin(border, animTime, 1064 / 2).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(border, animTime, 212 / 2).method = UITweener.Method.EaseInOut;
            UISprite maskleft = learnBoxAnimator.transform.Find("Sprite").GetComponent<UISprite>();
            TweenWidth.Begin(maskleft, animTime, 1080 / 2).method = UITweener.Method.EaseInOut;
            TweenHeight.Begin(maskleft, animTime, 220 / 2).method = UITweener.Method.EaseInOut;

            stepCountLabel.transform.DOLocalMove(new Vector3(-151, -8, 0), animTime);
            descriptionAudioReader.transform.localPosition = new Vector3(-266, -10, 0);

            descriptionLabel.transform.parent.parent.DOLocalMove(new Vector3(-42, -10, 0), animTime);
            UIPanel descriptionPanel = descriptionLabel.transform.parent.parent.GetComponent<UIPanel>();
            UIPanel descriptionPanel2 = descriptionLabel.transform.parent.parent.GetComponent<UIPanel>();
            descriptionLabel.transform.localPosition = new Vector3(-196, 14, 0);
            TweenWidth.Begin(descriptionLabel, animTime, 380 + 9).method = UITweener.Method.EaseInOut;
            // 389 is both the tween target and the Arabic wrap width for this layout.
            width = 380 + 9;

            // The timer sits at x 208, to the right of the strip's text.
            timerDisplay.transform.localPosition = new Vector3(104 * 2, 0);
            // The feedback clip rect becomes 528 by 102.
            feedbackPanel.SetRect(0, 0, 1056 / 2, 204 / 2);
            feedbackElementsTransform.localPosition = Vector2.zero;

            // reaction
            var shapeModule = matchParticle.shape;
            // A wide, flat emitter matches the strip shape.
            shapeModule.scale = new Vector3(1.38f, 0.28f, 1);

            boxTail.SetActive(false);
            boxOnScreenRight = false;
        }



        // Change Label Text
        if (arabicBoxType) {
            // The step label takes the same width. ArabicFixer then breaks the text into lines for
            // that width, using the label's bitmap font and Arabic font size, before it is shown.
            stepCountLabel.width = width;
            text = ArabicFixer.GetCorrectMultiLineText(text, width, descriptionLabel.bitmapFont, descriptionLabel.ArabicFontSize);
            descriptionLabel.text = text;
        }
    }

    /// <summary>
    /// Punch scale and particle burst play together. The particle shape is whatever the last layout
    /// set.
    /// </summary>
    public void FeedbackOn () {
		boxPunchParent.DOPunchScale(Vector3.one * punchMagnitude, punchDuration, punchVibrato);
        matchParticle.Play ();
    }

    /// <summary>
    /// Replaces the description panel with the comment view. Arabic puts the "author says" phrase
    /// before the name, and other languages put the name first.
    /// </summary>
    public void ShowComment(string text) {
        descriptionPanel.SetActive (false);

        string authorSays = LanguageManager.Instance.GetTextValue ("ReplayUnitAuthorSays");
        string authorName = ReplayManager.Instance.display.displayedDesign.authorName;
        string finalAuthorString = "";
        if(ArabicFixer.IsCurrentLanguageArabic) {
            if(!hasBeenArabic) {
                originalAuthorNameAlignment = commentAuthorLabel.alignment;
                hasBeenArabic = true;
            }
            commentAuthorLabel.alignment = NGUIText.Alignment.Right;
            finalAuthorString = authorSays + " " + authorName;
        } else {
            if(hasBeenArabic) {
                commentAuthorLabel.alignment = originalAuthorNameAlignment;
                hasBeenArabic = false;
            }
            finalAuthorString = authorName + " " + authorSays;
        }
        commentAuthorLabel.text = finalAuthorString;
        // Lets the input label interpret encoded markup in comment text.
        commentInput.label.supportEncoding = true;
        // Only admins viewing a showReplay load can click into the comment, and UpdateComment
        // stores what they type.
        commentCollider.enabled = SocialManager.Instance.isAdmin && DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay;
        commentObject.SetActive (true);

        // The typewriter keeps the raw text, while the input gets the reshaped text wrapped to its
        // label width.
        if(ArabicFixer.IsCurrentLanguageArabic) {
            commentTypewriter.unfixedText = text;
            text = ArabicFixer.Fix(text);
            text = ArabicFixer.GetCorrectMultiLineText(text, commentInput.label.width, commentInput.label.bitmapFont, commentInput.label.ArabicFontSize);
        }
        // When the typewriter is active, the value is cleared and the typewriter reset both before
        // and after assigning. This makes typing restart from the first character of the new text.
        if(commentTypewriter.gameObject.activeInHierarchy) {
            commentInput.value = "";
            commentTypewriter.ResetToBeginning();
            commentInput.value = text;
            commentTypewriter.ResetToBeginning();
        } else {
            commentTypewriter.ResetToBeginning();
            commentInput.value = text;
        }
        
        // The avatar appears only if InitCommenter has already created it.
        if (commenterObject) {
            ShowCommenter ();
        }
        // In showReplay loads the hub is forced visible so the comment can be seen.
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay) {
            SetDisplay(true);
        }
    }

    /// <summary>
    /// Acts only on a readComment step. It stores the trimmed input and sets alteredSteps so
    /// ReplayManager knows the steps were edited.
    /// </summary>
    public void UpdateComment() {
        if(ReplayManager.Instance.CurrentReplayerState.actionType == UndoRedoType.readComment) {
            ReplayManager.Instance.CurrentReplayerState.text = commentInput.value.Trim();
            ReplayManager.Instance.alteredSteps = true;
        }
    }

    /// <summary>
    /// Returns early once an avatar exists. It spawns at the off-screen position with the on-screen
    /// rotation, so ShowCommenter only has to move it, and it loads the design author's character
    /// by user id.
    /// </summary>
    public void InitCommenter() {
        if (commenterObject != null) return;
        commenterObject = (GameObject)GameObject.Instantiate (HeroEditor.Instance.genericHeroPrefab, HeroEditor.Instance.avatarOffScreenTransform.transform.position,
            HeroEditor.Instance.avatarOnScreenTransform.rotation);
        commenterObject.transform.localScale = Vector3.one * commenterAvatarScale;
        authorCharacter = commenterObject.GetComponent<MECharacter> ();
        authorCharacter.userId = ReplayManager.Instance.display.displayedDesign.authorID;
        authorCharacter.username = ReplayManager.Instance.display.displayedDesign.authorName;
        authorCharacter.loadType = MECharacter.LoadType.UserId;
        authorCharacter.InitCharacter (null, true);
    }

    /// <summary>
    /// Kills running tweens first, so a pending slide-off from HideComment can't fight the
    /// slide-on. Animation and voice start only while this component's GameObject is active.
    /// </summary>
    public void ShowCommenter () {
        if (!commenterObject.activeSelf) commenterObject.SetActive (true);
        commenterObject.transform.DOKill();
        HeroEditor.Instance.commenterLight.enabled = true;
        commenterObject.transform.DOMove (HeroEditor.Instance.avatarOnScreenTransform.position, 1f).SetEase (Ease.OutQuad);
        ShapeManager.Instance.ShowOrHidePanelShields(true);
        if(this.gameObject.activeSelf) {
            commenterObject.GetComponent<MECharacter> ().PlayAnimation ("Talking", 0);
            _talking = true;
            string username = (commenterObject.GetComponent<MECharacter>().username.Replace(" ", ""));
            // Spaces are removed from the username before the comparison. Two listed usernames get
            // speed 0 and one gets 0.2, while every other name keeps 0.1.
            float baseSpeed = 0.1f;
            if(username == "HungryHank") {
                baseSpeed = 0.2f;
            } else if(username == "BigBuilder" || username == "BlibBlob") {
                baseSpeed = 0;
            }
            CharacterVoice.SpeakWhileTyping(commenterObject, commentTypewriter, username, false, baseSpeed);
        }
    }

    /// <summary>
    /// Only clears the talking flag. HideComment calls it first.
    /// </summary>
    public void CommentDone() {
        _talking = false;
    }

    /// <summary>
    /// Slides the avatar off without deactivating it. The description panel and panel shields come
    /// back only in matchReplay loads.
    /// </summary>
    public void HideComment () {
        CommentDone();
        HeroEditor.Instance.commenterLight.enabled = false;
        commentObject.SetActive (false);
        if (commenterObject) {
            commenterObject.transform.DOMove (HeroEditor.Instance.avatarOffScreenTransform.position, 1f);
        }
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
            descriptionPanel.SetActive(true);
            ShapeManager.Instance.ShowOrHidePanelShields(false);
        }
    }

    /// <summary>
    /// Unity destroys the object at the end of the frame. After that the reference compares equal
    /// to null, so InitCommenter will build a new avatar.
    /// </summary>
    public void DestroyCommenter() {
        if(commenterObject) {
            Destroy(commenterObject);
        }
    }

    /// <summary>
    /// Replaces the description panel with the split point label, and in showReplay loads also
    /// shows the hub.
    /// </summary>
    public void ShowSplitLabel(bool start) {
        descriptionPanel.SetActive(false);
        splitPointLabel.gameObject.SetActive(true);
        if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.showReplay) {
            SetDisplay(true);
        }
    }

    /// <summary>
    /// Does nothing unless the split label is visible. Otherwise it hides the label and, in
    /// matchReplay loads, brings back the description panel and panel shields.
    /// </summary>
    public void HideSplitLabel() {
        if(splitPointLabel.gameObject.activeSelf) {
            splitPointLabel.gameObject.SetActive(false);
            if(DesignManager.Instance.designLoadReason == DesignManager.DesignLoadReason.matchReplay) {
                descriptionPanel.SetActive(true);
                ShapeManager.Instance.ShowOrHidePanelShields(false);
            }
        }
    }

    /// <summary>
    /// Ignored while a special mode is active. AnimationLock blocks the click unless forceNext is
    /// set. When the undo-state count equals the total, the click finishes the replay instead of
    /// stepping.
    /// </summary>
    public void OnNextButtonClickListener (bool forceNext=false) {
        if(SpecialModeUIController.Instance != null && SpecialModeUIController.Instance.IsSpecialModeActive) {
            return;
        }
        if (ReplayManager.Instance.AnimationLock && !forceNext) {
            Debug.Log ("<color=red>Animation Locked</color>");
            return;
        }
        if (ReplayManager.Instance.display.canv.undoStates.Count == ReplayManager.Instance.TotalReplayerStep) {
            HideComment();
            ReplayManager.Instance.ShowFinish (false);
        } else {
            DataModel.UndoRedoType? result = ReplayManager.Instance.NextStep (true);
            if(result.HasValue) {
                _displayedUndoRedoType = result.Value;
            }
            descriptionLabelAnim.Play ("next");
            UpdateTotalStepLabel ();
        }
    }

    /// <summary>
    /// The step label refreshes even when the animation lock blocks the step.
    /// </summary>
    void OnPreviousButtonClickListener () {
        if (ReplayManager.Instance.AnimationLock) {
            Debug.Log ("<color=red>Animation Locked</color>");
        } else {
            DataModel.UndoRedoType? result = ReplayManager.Instance.PrevStep (true);
            if(result.HasValue) {
                _displayedUndoRedoType = result.Value;
            }
            descriptionLabelAnim.Play ("previous");
        }
        UpdateTotalStepLabel ();
    }

    /// <summary>
    /// Hands camera control to ReplayManager's author view.
    /// </summary>
    void OnAutoCameraButtonClickListener () {
        ReplayManager.Instance.SetCameraToAuthorView();
    }

    /// <summary>
    /// Reading renderer.material gives the renderer its own material instance. The colour and
    /// matcap then change only this palette swatch.
    /// </summary>
    public void SetPaletteColor(Color c, int matcap) {
        paletteColourRenderer.material.color = c;
        paletteColour.matcap = matcap;
        DesignManager.Instance.SetMaterialMatcap(paletteColourRenderer.material, matcap);
    }

    public void OnDeleteCurrentStepClicked () {
        ReplayManager.Instance.DeleteCurrentStep ();
    }
}


/// <summary>
/// Display data for one replay step. UpdateDescriptionLabel compares text to skip redundant updates
/// and passes arabicUnfixedText to the label as textBeforeFixes.
/// </summary>
public class ReplayActionInfo {
    public DataModel.UndoRedoType undoRedoType;
    public string text;
    public string arabicUnfixedText;
    public string iconName;
    public Color colour;
    public int matcap;
}
