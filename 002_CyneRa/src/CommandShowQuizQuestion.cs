/*
 * Command that takes the GameKit's current quiz UI, passing true, makes it visible and sets it up
 * with the id of ChallengeManager's active challenge.
 */
using System.Collections.Generic;
using DataModel;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandShowQuizQuestion", order = 11)]
public class CommandShowQuizQuestion : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        QuizDisplay display = (GameMaker.Instance.activeGame as GameKit).GetCurrentQuizUI(true);
        display.SetDisplay(true);
        display.Setup(ChallengeManager.Instance.activeChallenge.id);
    }
}
