/*
 * Command that calls LoseGame on GameMaker's active game; parameters and sender are not used.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandLoseGame", order = 5)]
public class LoseGame : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        GameMaker.Instance.activeGame.LoseGame();
    }
}
