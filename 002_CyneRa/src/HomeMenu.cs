using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The home screen's top bar and its tabs (challenges, gallery, my designs, me, design). A tab's
/// button calls its *TabSelected method; OpenTab does the same from code, and SilentlySelectTab only
/// moves the selection. Instance is set in Awake.
/// </summary>
public class HomeMenu : MonoBehaviour
{
    public static HomeMenu Instance;

    public GameObject topBar;
    public GameObject overlay;
    public GameObject newDesignsBadge;
    public GameObject meShieldObject;

    public UIButtonSelectable challengeTab;
    public UIButtonSelectable galleryTab;
    public UIButtonSelectable myDesignsTab;
    public UIButtonSelectable meTab;
    public UIButtonSelectable designTab;

    /// <summary>After a hero look is bought, my designs shows the hero only.</summary>
    [HideInInspector] public bool heroOnly;

    public UIButtonSelectable CurrentTab { get; private set; }

    void Awake()
    {
        Instance = this;
    }

    public UIButtonSelectable GetSelectedTab()
    {
        return CurrentTab;
    }

    /// <summary>Marks the tab selected, and the others not, without opening its screen.</summary>
    public void SilentlySelectTab(UIButtonSelectable tab)
    {
        CurrentTab = tab;
        foreach (UIButtonSelectable t in new[] { challengeTab, galleryTab, myDesignsTab, meTab, designTab })
        {
            if (t != null)
                t.ChangeSelection(t == tab);
        }
    }

    /// <summary>Selects the tab and opens its screen; ignoreSpeech keeps the hero quiet.</summary>
    public void OpenTab(UIButtonSelectable tab, bool ignoreSpeech = false)
    {
        if (tab == challengeTab)
            ChallengeTabSelected();
        else if (tab == galleryTab)
            GalleryTabSelected(ignoreSpeech);
        else if (tab == myDesignsTab)
            MyDesignsTabSelected(ignoreSpeech);
        else if (tab == meTab)
            MeTabSelected();
        else
            SilentlySelectTab(tab);
    }

    /// <summary>Selects the challenges tab; it opens the challenge screen and records the screen change unless told not to.</summary>
    public void ChallengeTabSelected(bool openScreen = true, bool recordScreen = true)
    {
        SilentlySelectTab(challengeTab);
        if (recordScreen)
        {
            ActivityRecorder.SetScreen("Challenges", "");
            AnalyticsManager.Instance.LogScreen("Challenges");
        }
        if (openScreen && !LeftEditorFor(challengeTab))
        {
            // The profile opened over the challenge screen hid the screen, its root's first child (UserSettings.cs:2203):
            // shown again as back shows it (LoginManager.OnBackButtonClicked).
            ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject.SetActive(true);
            // Away from the game browser's places (over its title screen the place is still the world's: GameMaker.OpenGameBrowser
            // sets the browser's for its list only) the screen leaves the browser, and so its game, as its back does (GameBrowser.BackButtonPressed).
            if (!AtGameBrowser())
                GameMaker.Instance.activeGame = null;
            // Over the competition zone (also back there, LoginManager.Buttons.cs:711-713) the zone is left as its own back button leaves it.
            if (Competition.Instance.zonePanel.activeSelf)
                Competition.Instance.ZoneBackButtonPress();
            else
                ChallengeManager.Instance.ShowChallengeScreen();
        }
    }

    /// <summary>A tab pressed while an editor is enabled, also under the profile opened over it by the me tab, stops a game that
    /// plays in it as back stops it (LoginManager.Buttons.cs:798-803), then leaves the editor as the first commit leaves it for a tab:
    /// LeaveEditor with the tab saves a changed design, closes the editor, then opens the selected tab's screen, the game's way
    /// out (LeftEditor) or the competition zone (DesignManager.LeaveEditor.cs:14, 610-686). Its
    /// challenges branch configures the challenge screen (DesignManager.LeaveEditor.cs:636) in the root that an editor opened from that
    /// screen keeps shown; the profile over the world hid the screen and the root's cameras, its hero button or the gallery and my
    /// designs tabs the root (UserSettings.cs:2201-2205, 2639-2640): shown first, as the challenges tab shows them with no editor.
    /// The gallery and my designs tabs list their designs first, under the left design's page that LeaveEditor shows
    /// (DesignManager.LeaveEditor.cs:667-684), and leave what the tab leaves with no editor once the editor is left (a changed design's save
    /// leaves it some frames later, ShapeManager.SaveAndLoad.cs:265; a game's LeftEditor opens its browser first), as the author search
    /// from the editor waits for it (DesignManager._SearchUserInGalleryWhenReady). An enabled editor hides the top bar: the login
    /// shows it and presses the challenges tab over the editor that it restored (LoginManager.LoginScreen.cs:229-263, 345-346), kept.</summary>
    bool LeftEditorFor(UIButtonSelectable tab, Action listScreen = null, Action openScreen = null)
    {
        if (!ShapeManager.Instance.isEditorEnabled || topBar.activeSelf)
            return false;
        if (GameMaker.Instance.gameState == GameState.Playing)
            GameMaker.Instance.SetState(GameState.Inactive);
        if (UserSettings.Instance.profileMasterPanel.activeSelf)
            UserSettings.Instance.HideMasterPanel();
        if (tab == challengeTab)
        {
            GameObject root = ChallengeManager.Instance.rootObject;
            root.SetActive(true);
            root.transform.GetChild(0).gameObject.SetActive(true);
            root.GetComponent<Camera>().enabled = true;
            root.GetComponent<UICamera>().enabled = true;
        }
        if (listScreen != null)
            listScreen();
        DesignManager.Instance.LeaveEditor(false, false, false, false, tab);
        if (openScreen != null)
            StartCoroutine(_OpenScreenWhenEditorLeft(tab, openScreen));
        return true;
    }

    IEnumerator _OpenScreenWhenEditorLeft(UIButtonSelectable tab, Action openScreen)
    {
        while (ShapeManager.Instance.isEditorEnabled)
            yield return null;
        if (CurrentTab == tab)
            openScreen();
    }

    public void ChallengeTabSelectedAtLocation(ChallengeManager.ChallengeLocation location)
    {
        ChallengeManager.Instance.currentLocation = location;
        ChallengeTabSelected();
    }

    public void GalleryTabSelected(bool ignoreSpeech)
    {
        SilentlySelectTab(galleryTab);
        ActivityRecorder.SetScreen("Gallery", "");
        AnalyticsManager.Instance.LogScreen("Gallery");
        Action listScreen = () =>
        {
            // The design gallery of all types, as an author search goes back to it (DesignManager.cs:419): a hero slot's shop left the
            // hero gallery on that slot's part type (HeroEditor.PartClicks.cs:70-76), also over the hero editor that the tab leaves.
            if (DesignManager.Instance.galleryType == DesignManager.GalleryType.Hero) Search.Instance.CurrentSelectedType = "All";
            DesignManager.Instance.SetGalleryType(DesignManager.GalleryType.Regular);
            DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonGallery);
        };
        // LeaveEditor shows the left design's page, also with no design selected (a new one, DesignManager.LeaveEditor.cs:666-671): that
        // page is closed as the gallery deselects its item (SetCurrentGalleryItem(null)), and the list shows alone.
        Action openScreen = () =>
        {
            if (DesignManager.Instance.selectedDesign == null) DesignManager.Instance.SetCurrentGalleryItem(null);
            LeaveChallengeScreenAndProfile();
            EventManager.EnableHomeScreenCameras(true, false);
        };
        if (LeftEditorFor(galleryTab, listScreen, openScreen))
            return;
        LeaveChallengeScreenAndProfile();
        listScreen();
        EventManager.EnableHomeScreenCameras(true, false);
    }

    public void MyDesignsTabSelected(bool ignoreSpeech)
    {
        SilentlySelectTab(myDesignsTab);
        ActivityRecorder.SetScreen("My designs", "");
        AnalyticsManager.Instance.LogScreen("MyDesigns");
        if (newDesignsBadge != null)
            newDesignsBadge.SetActive(false);
        Action listScreen = () => DesignManager.Instance.ChangeGallery(DesignManager.Instance.buttonMyDesigns);
        if (LeftEditorFor(myDesignsTab, listScreen, () => { LeaveChallengeScreenAndProfile(); UserSettings.Instance.OnShowMyDesignsClicked(ignoreSpeech); }))
            return;
        LeaveChallengeScreenAndProfile();
        listScreen();
        UserSettings.Instance.OnShowMyDesignsClicked(ignoreSpeech);
    }

    /// <summary>The gallery and my designs tabs leave the world, the challenge screen, the profile, the competition zone and the
    /// game browser with its game and its place (as the browser's own ways out leave them, GameBrowser.cs:795-799, 826-838, so that
    /// the next design is not taken for the game's, ShapeManager.SaveAndLoad.cs:401-405, and the challenge screen opens no page with no
    /// game: the world's place, as back gives), as the challenge tab leaves the profile
    /// (ChallengeManager.ShowChallengeScreen); before their screen shows, as closing the profile turns home's cameras off. The
    /// challenge screen that the profile hid (UserSettings.cs:2203) is shown again under its hidden root, as the profile's back
    /// shows it (LoginManager.Buttons.cs:636). The zone is left as its back button leaves it (Competition.ZoneBackButtonPress). The
    /// competition banner pressed over the game browser leaves them so too (Competition.OnCompetitionNotificationClicked).</summary>
    internal void LeaveChallengeScreenAndProfile()
    {
        IsoWorld.Instance.ToggleVisibility(false);
        if (ChallengeManager.Instance.rootObject.activeSelf)
            ChallengeManager.Instance.HideChallengeScreen();
        ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject.SetActive(true);
        if (UserSettings.Instance.profileMasterPanel.activeSelf)
            UserSettings.Instance.HideMasterPanel();
        if (Competition.Instance.zonePanel.activeSelf)
        {
            Competition.Instance.DisplayCompetitionZone(false, false, true, false);
            DesignManager.Instance.currentModule = EnuDesignType.Shaper;
        }
        GameMaker.Instance.HideGameBrowser();
        GameMaker.Instance.activeGame = null;
        if (AtGameBrowser())
            ChallengeManager.Instance.currentLocation = ChallengeManager.ChallengeLocation.navigationMap;
    }

    /// <summary>True where the challenge screen opens the game browser, on its list or a game's page (ChallengeManager.ConfigureChallengeTab).</summary>
    static bool AtGameBrowser()
    {
        ChallengeManager.ChallengeLocation location = ChallengeManager.Instance.currentLocation;
        return location == ChallengeManager.ChallengeLocation.gameBrowser || location == ChallengeManager.ChallengeLocation.gameSelectedGame;
    }

    public void MeTabSelected()
    {
        SilentlySelectTab(meTab);
        ActivityRecorder.SetScreen("Me", "");
        AnalyticsManager.Instance.LogScreen("Me");
        UserSettings.Instance.OnShowProfileMasterPanelClicked();
    }

    public void ToggleHeroOnly(bool heroOnly)
    {
        this.heroOnly = heroOnly;
    }

    /// <summary>The tabs that open once the onboarding lets the user past the first challenges.</summary>
    public void SetUnlockableTabsEnabledState(bool enabled)
    {
        foreach (UIButtonSelectable tab in new[] { galleryTab, myDesignsTab, designTab })
        {
            Collider c = tab != null ? tab.GetComponent<Collider>() : null;
            if (c != null)
                c.enabled = enabled;
        }
    }

    public void ShowTopBar()
    {
        topBar.SetActive(true);
    }

    public void HideTopBar()
    {
        topBar.SetActive(false);
    }

    /// <summary>True on a tab's own screen while it shows, with nothing opened over it (a video, a design's page, the editor,
    /// the challenge screen under the profile): back goes back from those (LoginManager.OnBackButtonClicked).</summary>
    public bool OnRootPanel()
    {
        if (!topBar.activeInHierarchy || CurrentTab == null || (overlay != null && overlay.activeSelf) || ShapeManager.Instance.isEditorEnabled
            || DesignManager.Instance.selectedGalleryItemRoot.activeSelf)
            return false;
        if (CurrentTab == challengeTab)
            return ChallengeManager.Instance.rootObject.transform.GetChild(0).gameObject.activeInHierarchy;
        if (CurrentTab == meTab)
            return UserSettings.Instance.profileMasterPanel.activeSelf && !ChallengeManager.Instance.rootObject.activeInHierarchy;
        return ReferenceManagerStart.Instance.homePageCamera.enabled;
    }
}
