/*
 * Command that leaves the running GameKit game to open the editor for a new design, of the type
 * given by the first parameter's integer. It deactivates the World if one exists and stores the
 * game as GameMaker's paused game at the avatar's position. It then clears activeGame, leaves the
 * current editor, clears the game's item objects and displays, and starts the editor in Create
 * mode.
 */
using DG.Tweening;
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandNewDesign", order = 10)]
public class CommandNewDesign : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        EnuDesignType designType = (EnuDesignType)parameters[0].i;
        Debug.Log("<color=green>Creating new " + designType.ToString() + " design</color>");

        if (Singleton<World>.Instance != null)
        {
            Singleton<World>.Instance.isActive = false;
        }

        // The game is kept in a local because activeGame is set to null below and later steps
        // still use it.
        GameKit challengeGO = GameMaker.Instance.activeGame as GameKit;
        (GameMaker.Instance.activeGame as GameKit).startingChallenge = true;
        GameMaker.Instance.SetState(GameState.Inactive);
        GameMaker.Instance.pausedGame = challengeGO;
        GameMaker.Instance.pauseLocation = challengeGO.avatar.transform.position;
        GameMaker.Instance.activeGame = null;
        DesignManager.Instance.LeaveEditor(false, false, false, false, null, false, false, false);
        challengeGO.ClearItemObjects();
        challengeGO.ClearItemDisplays();
        DesignManager.Instance.designLoadReason = DesignManager.DesignLoadReason.normal;
        DesignManager.Instance.StartGoToEditor("Create", null, false, designType);
        // startingChallenge stays true only while the switch above runs.
        challengeGO.startingChallenge = false;
    }
}
