/*
 * Command that calls WinGame on GameMaker's active game; parameters and sender are not used.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandWinGame", order = 6)]
public class WinGame : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        GameMaker.Instance.activeGame.WinGame();
    }
}
