using UnityEngine;
using PicaVoxel;

/// <summary>
/// Base class for maker game modes. GameMaker drives it through the virtual hooks. Only
/// GetPlacingItemType must be overridden.
/// </summary>
public abstract class MakerGame : MonoBehaviour
{
    //The name of the game
    public string name;

    //The description of the game
    public string description;

		//The valid item types for the game
    public DataModel.ItemType[] validItemTypes;

	public DesignInfo templateDesign;

    //For determining if the map if from the worldmap path
    public Challenge.ChallengeType challengeType;

    public bool tutorial;
    public int tutorialStep;

    public GameTrigger[] gameTriggers;

    public bool controlsLocked;
    public bool cameraLocked;
    public bool isCountdownActive;

    public Vector3 snapCameraPosition;
    public Quaternion snapCameraRotation;
    public float snapCameraFov;

    public bool fullScreenPlayMode;

    //controls under platorm visibility
    public bool showsPlatformInPlayMode;

    public bool hasPressedFinish;

    public int runsThisPlay;
    public bool sawRatingThisPlay;

	#region From MazeMaker

	public GameObject avatar;
    public Animator avatarAnimator;
    public MazeAvatar mazeAvatar;

    public byte maxPlayersPerRoom;
	#endregion

    #region MonoBehaviour

    public virtual void Awake() {
        // templateDesign is cleared on every Awake, so a value set in the Inspector is discarded.
        templateDesign = null;

        // avatar is optional. avatarAnimator and mazeAvatar stay null without it.
        if (avatar)
        {
            avatarAnimator = avatar.GetComponent<Animator>();
            mazeAvatar = avatar.GetComponent<MazeAvatar>();
        }
    }

    #endregion

    #region MakerGame

    // Called from GameMaker always
    public virtual void StartTutorial()
    {
        // Every tutorial trigger is re-enabled, because each one disables itself after firing.
        foreach(GameTrigger trigger  in gameTriggers)
        {
            trigger.gameObject.SetActive(true);
        }

        // tutorialStep starts at 0 again. GameMaker checks it for thresholds such as above 1 and
        // at most 2.
        tutorialStep = 0;

        tutorial = true;
    }
    public virtual void ProgressTutorial()
    {
        //Implement in subclass
    }
    // Events from UI buttons
    public virtual void DesignCreated() { }
    public virtual void DesignLoaded() { }
    public virtual void DesignCleared() { }
    public virtual void DesignModified() { }
    public virtual void PlatformResized() { }

    /// <summary>
    /// Starts the editor; should prepare the game for editing, usually
    /// creating a maze grid the player can place things onto, etc.
    /// </summary>
    public virtual void StartEditor() { }

    /// <summary>
    /// Called when the finish button is clicked in the editor
    /// </summary>
    public virtual void EditorFinishButtonPressed() { }

    /// <summary>
    /// Called after we leave the editor; should do any required tidy up
    /// </summary>
    /// <param name="designLoadReson">Design load reson.</param>
    public virtual void LeftEditor(DesignManager.DesignLoadReason designLoadReson) { }

    /// <summary>
    /// Sets the game up for playing, which in a maze game normally  means finding the cabinet...
    /// </summary>
    /// <returns><c>true</c>, if playing was started, <c>false</c> otherwise.</returns>
    public virtual bool StartPlaying() { return false;  }

    /// <summary>
    /// When the game state becomes something other than playing, this should 
    /// be used to clean up the 'sandbox simulator' style items that are spawned 
    /// with the play button.
    /// </summary>
    /// <param name="state">State.</param>
    public virtual void EndPlaying(GameState state) { }

    /// <summary>
    /// Sets the template design.
    /// </summary>
    /// <param name="designInfo">Design info.</param>
    public virtual void SetTemplateDesign(DesignInfo designInfo = null) { }

    /// <summary>
    /// Updates the viewable item prefabs to reflect the state of the game.
    /// </summary>
    public virtual void UpdateItems() { }

    /// <summary>
    /// Removes a single item instance
    /// </summary>
    /// <param name="design">Design.</param>
    /// <param name="item">Item.</param>
    public virtual void RemoveItem(DesignInfo design, DataModel.Item item) { }

    /// <summary>
    /// Remove all 'physical' instances of an item from the scene when deleting
    /// a level, shape, etc.
    /// </summary>
    public virtual void ClearItemObjects() { }

    /// <summary>
    /// Normally called in online mode when the player has entered a 'room' in a 
    /// multiplayer game
    /// </summary>
    public virtual void EnterGame() { }

    /// <summary>
    /// Resets the play mode, including maze timers.
    /// </summary>
    /// <param name="restartTimer">If set to <c>true</c> restart timer.</param>
    public virtual void ResetPlay(bool restartTimer) { }
    #endregion

    #region MakerGame - item manipulation

    /// <summary>
    /// Used by the editor's touch handling code to determine if there is
    /// already an item in the cube at the given grid point.
    /// </summary>
    /// <returns><c>true</c>, if exists at point was itemed, <c>false</c> otherwise.</returns>
    /// <param name="point">Point.</param>
    public virtual bool ItemExistsAtPoint(PicaVoxelPoint point)
    {
        // By default no item exists, so editor placement is never blocked.
        return false;
    }

    /// <summary>
    /// Called by the editor's touch handling code to place an item at the given grid point.
    /// Usually this involves calling AddViewItem to add a 'physical' instance in the game
    /// when your designs are updated
    /// </summary>
    /// <param name="worldPosition">World position.</param>
    /// <param name="arrayPoint">Array point.</param>
    /// <param name="itemType">Item type.</param>
    public virtual void PlaceItem(Voxel voxel, Vector3 worldPosition, PicaVoxelPoint arrayPoint, DataModel.ItemType itemType, bool dragging) { }

    /// <summary>
    /// Removes an item at a given grid location, and erases the voxel in the design manager.
    /// </summary>
    /// <returns>The item at point.</returns>
    /// <param name="point">Point.</param>
    public virtual byte? RemoveItemAtPoint(PicaVoxelPoint point, bool ignoreData) { return null; }

    /// <summary>
    /// Gets the item at point.
    /// </summary>
    /// <returns>The item at point.</returns>
    /// <param name="point">Point.</param>
    public virtual DataModel.Item GetItemAtPoint(PicaVoxelPoint point) { return null; }

    /// <summary>
    /// Gets the item object at point.
    /// </summary>
    /// <returns>The item object at point.</returns>
    /// <param name="point">Point.</param>
    public virtual ItemObject GetItemObjectAtPoint(PicaVoxelPoint point) { return null; }

    /// <summary>
    /// Paints an item at point
    /// </summary>
    /// <param name="point">Point.</param>
    /// <param name="data">Data.</param>
    public virtual void PaintItemAtPoint(PicaVoxelPoint point, int data) { }

    /// <summary>
    /// Rotates the item at point.
    /// </summary>
    /// <param name="point">Point.</param>
    public virtual void RotateItemAtPoint(PicaVoxelPoint point) { }

    /// <summary>
    /// Is there a material selected?
    /// </summary>
    /// <returns><c>true</c>, if selected was materialed, <c>false</c> otherwise.</returns>
    public virtual bool MaterialSelected() { return false; }

    /// <summary>
    /// Used by the editor to reset and remove the editor UI group.
    /// </summary>
    public virtual void DeselectItems() { }
    #endregion

    #region MakerGame - win / lose flow


    /// <summary>
    /// Handles things that happen when you lose a game, normally used when
    /// resetting after falling into a hole.
    /// </summary>
    public virtual void LoseGame() { }


    /// <summary>
    /// Handles things that happen when you win a game, normally this is when
    /// the avatar lands in the cabinet
    /// </summary>
    public virtual void WinGame() { }

    /// <summary>
    /// Multiplayer - called when we join a game via network
    /// </summary>
    public virtual void JoinedNetworkGame() { }
    #endregion

    /// <summary>
    /// Returns the type of item that the game expects to be placed by the game
    /// in the current context, providing the way for an easier editor UI.
    /// </summary>
    public abstract int GetPlacingItemType();

    //Control visibility od Item, for preview purposes
    public virtual void SetItemVisibleState(bool editing)
    {

    }

}
