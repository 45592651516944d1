/*
 * Command that logs, then passes the first parameter's string to the active GameKit's
 * CheckpointLoadDesign.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandLoadDesign", order = 1)]
public class LoadDesign : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Debug.Log("<color=green>Load design: " + parameters[0].str + "</color>");

        (GameMaker.Instance.activeGame as GameKit).CheckpointLoadDesign(parameters[0].str);
    }
}
