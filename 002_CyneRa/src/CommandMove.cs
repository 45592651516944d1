/*
 * Command that shifts the sender in world space by the first parameter's v0; (0,1,0) moves an
 * object at (2,0,0) to (2,1,0).
 */
using System.Collections.Generic;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandMove", order = 12)]
public class CommandMove : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Vector3 pos = parameters[0].v0;
        sender.transform.position += pos;
    }
}
