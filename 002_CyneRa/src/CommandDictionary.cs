using System;
using System.Collections.Generic;
using GameKitScript;
using RotaryHeart.Lib.SerializableDictionary;
using UnityEngine;

/// <summary>
/// The GameKit's commands by name (the names of Script.CommandTypes), each a CommandInvoke asset
/// set in the scene. Looking a name up gives the asset's Invoke, which a script's command calls
/// with its parameters and the object that sent it.
/// </summary>
[Serializable]
public class CommandDictionary : SerializableDictionaryBase<string, CommandInvoke>
{
    public new Action<List<Atom>, GameObject> this[string commandName]
    {
        get { return base[commandName].Invoke; }
    }
}
