/*
 * Scriptable command that adds each parameter's integer to the active game's score, doing nothing
 * unless that game is a GameKit; parameters holding 3 and 5 add 8 in two logged steps.
 */
using DataModel;
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandAddScore", order = 1)]
public class AddScore : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        if (GameMaker.Instance.activeGame is GameKit)
        {
            GameKit g = GameMaker.Instance.activeGame as GameKit;

            foreach (var param in parameters)
            {
                g.GameScore += param.i;
                Debug.Log($"<color=green>CommandAddScore + {param.i}: {g.GameScore}</color>");
            }
        }
    }
}
