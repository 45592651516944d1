/*
 * Overrides every MakerGame hook with a body that only writes the hook's name, prefixed by this
 * object's name, to the Unity console. This makes the order in which the host calls the hooks
 * visible. It keeps no state and changes nothing beyond logging.
 */
using DataModel;
using UnityEngine;

public class NewGameTemplate : MakerGame
{
    public override void EnterGame()
    {
        Debug.LogFormat("{0}: EnterGame", name);
    }

    /// <summary>
    /// Returning true lets playing begin; the log line is the only other effect.
    /// </summary>
    public override bool StartPlaying()
    {
        Debug.LogFormat("{0}: StartPlaying", name);
        return true;
    }

    public override void DesignCreated()
    {
        Debug.LogFormat("{0}: DesignCreated", name);
    }

    public override void DesignLoaded()
    {
        Debug.LogFormat("{0}: DesignLoaded", name);
    }

    /// <summary>
    /// The passed game state is not read.
    /// </summary>
    public override void EndPlaying(GameState state)
    {
        Debug.LogFormat("{0}: EndPlaying", name);
    }

    /// <summary>
    /// The load reason is not read.
    /// </summary>
    public override void LeftEditor(DesignManager.DesignLoadReason designLoadReson)
    {
        Debug.LogFormat("{0}: LeftEditor", name);
    }

    public override void StartEditor()
    {
        Debug.LogFormat("{0}: StartEditor", name);
    }

    public override void DesignCleared()
    {
        Debug.LogFormat("{0}: DesignCleared", name);
    }

    public override void PlatformResized()
    {
        Debug.LogFormat("{0}: PlatformResized", name);
    }

    public override void DesignModified()
    {
        Debug.LogFormat("{0}: DesignModified", name);
    }

    public override void StartTutorial()
    {
        Debug.LogFormat("{0}: StartTutorial", name);
    }

    public override void ProgressTutorial()
    {
        Debug.LogFormat("{0}: ProgressTutorial", name);
    }

    /// <summary>
    /// designInfo defaults to null and is not read.
    /// </summary>
    public override void SetTemplateDesign(DesignInfo designInfo = null)
    {
        Debug.LogFormat("{0}: SetTemplateDesign", name);
    }

    /// <summary>
    /// Returns -1 after logging, so no item type is reported as being placed.
    /// </summary>
    public override int GetPlacingItemType()
    {
        Debug.LogFormat("{0}: GetPlacingItemType", name);
        return -1;
    }

    public override void UpdateItems()
    {
        Debug.LogFormat("{0}: UpdateItems", name);
    }

    public override void RemoveItem(DesignInfo design, Item item)
    {
        Debug.LogFormat("{0}: RemoveItem", name);
    }

    public override void ClearItemObjects()
    {
        Debug.LogFormat("{0}: ClearItemObjects", name);
    }
}
