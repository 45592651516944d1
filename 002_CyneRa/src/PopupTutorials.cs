using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the popup tutorials of challenges: a tutorial (PopupTutorial) is a root panel whose child
/// panels are its steps, shown one at a time; Next moves on and the last step ends it. The active
/// tutorial's locks and shown controls are read by the editor's input code. Instance is set in
/// Awake.
/// </summary>
public class PopupTutorials : MonoBehaviour
{
    public static PopupTutorials Instance;

    public List<PopupTutorial> popupTutorials = new List<PopupTutorial>();
    public GameObject[] overlays = new GameObject[0];
    public Material dragLineMaterial;
    public float dragLineWidth = 4f;
    public int dragLineSteps = 20;

    /// <summary>The score of the tutorial game being played (bugs caught).</summary>
    [HideInInspector] public int score;
    [HideInInspector] public bool gotNewRecord;

    private bool paused;

    public PopupTutorial ActiveTutorial { get; private set; }
    public int ActiveTutorialStep { get; private set; }

    public string ActiveTutorialName
    {
        get { return ActiveTutorial != null ? ActiveTutorial.name : ""; }
    }

    public bool PopupTutorialActive
    {
        get { return ActiveTutorial != null && !paused; }
    }

    public bool IsTutorialOnLastStep
    {
        get { return ActiveTutorial != null && ActiveTutorialStep >= ActiveTutorial.steps.Count - 1; }
    }

    void Awake()
    {
        Instance = this;
    }

    public bool PopupTutorialExists(string tutorialName)
    {
        return popupTutorials.Exists(t => t.name == tutorialName);
    }

    public void StartPopupTutorial(string tutorialName)
    {
        PopupTutorial tutorial = popupTutorials.Find(t => t.name == tutorialName);
        if (tutorial == null)
            return;
        if (ActiveTutorial != null)
            EndCurrentTutorial();

        ActiveTutorial = tutorial;
        ActiveTutorialStep = 0;
        paused = false;
        score = 0;
        gotNewRecord = false;
        if (tutorial.rootPanel != null)
            tutorial.rootPanel.SetActive(true);
        SetOverlaysActive(tutorial.requiresOverlay);
        ShowStep();
        if (tutorial.onStart != null)
            tutorial.onStart.Execute();
    }

    public void NextPressed(bool playSound = true)
    {
        if (ActiveTutorial == null)
            return;
        if (playSound)
            DarkTonic.MasterAudio.MasterAudio.PlaySoundAndForget("ButtonEffectUp");
        if (ActiveTutorial.onNext != null)
            ActiveTutorial.onNext.Execute();
        if (IsTutorialOnLastStep)
        {
            EndCurrentTutorial();
            return;
        }
        ActiveTutorialStep++;
        ShowStep();
    }

    /// <summary>The user did what the current step asks by other means: the step is done.</summary>
    public void ForceTutorialToFinishStep()
    {
        NextPressed(false);
    }

    public void EndCurrentTutorial()
    {
        PopupTutorial tutorial = ActiveTutorial;
        if (tutorial == null)
            return;
        foreach (Step step in tutorial.steps)
        {
            if (step.panel != null)
                step.panel.SetActive(false);
        }
        if (tutorial.rootPanel != null)
            tutorial.rootPanel.SetActive(false);
        SetOverlaysActive(false);
        ActiveTutorial = null;
        ActiveTutorialStep = 0;
        paused = false;
        if (tutorial.onComplete != null)
            tutorial.onComplete.Execute();
    }

    public void PauseTutorial()
    {
        if (ActiveTutorial == null)
            return;
        paused = true;
        SetStepPanelsActive(-1);
    }

    public void ResumeTutorial()
    {
        if (ActiveTutorial == null)
            return;
        paused = false;
        ShowStep();
    }

    public void SetOverlaysActive(bool active)
    {
        if (overlays == null)
            return;
        foreach (GameObject overlay in overlays)
        {
            if (overlay != null)
                overlay.SetActive(active);
        }
    }

    /// <summary>A control is blocked while a locked tutorial runs, unless a step has shown it.</summary>
    public bool ControlBlockedByTutorial(string controlName)
    {
        return ActiveTutorial != null && !ActiveTutorial.unlocked && !ActiveTutorial.showControls.Contains(controlName);
    }

    /// <summary>A bug was caught in the "Bug catcher" tutorial.</summary>
    public void DeletedBug()
    {
        score++;
        NextPressed(false);
    }

    /// <summary>A shape was deleted with its menu: ends a step that showed the delete control.</summary>
    public void ShapeDeletedFromMenu()
    {
        if (PopupTutorialActive && ActiveTutorial.showControls.Contains("delete"))
            NextPressed(false);
    }

    private void ShowStep()
    {
        SetStepPanelsActive(ActiveTutorialStep);
    }

    private void SetStepPanelsActive(int shownStep)
    {
        for (int i = 0; i < ActiveTutorial.steps.Count; i++)
        {
            Step step = ActiveTutorial.steps[i];
            if (step.panel != null)
                step.panel.SetActive(i == shownStep);
        }
    }
}
