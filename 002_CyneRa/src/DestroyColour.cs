/*
 * Command that has the World's terrain modifier destroy blocks of the colour in the first
 * parameter's integer. The cast to byte wraps, so 300 becomes 44.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandDestroyColour", order = 2)]
public class DestroyColour : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Singleton<World>.Instance.modifyTerrain.DestroyBlocksOfColour((byte)parameters[0].i);
    }
}
