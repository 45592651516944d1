/*
 * Base command asset: each subclass overrides Invoke, which takes the parameter list and sender,
 * and this base does nothing.
 */
using System.Collections.Generic;
using GameKitScript;
using UnityEngine;

public class CommandInvoke : ScriptableObject
{
    public virtual void Invoke(List<Atom> parameters, GameObject sender)
    {
    }
}
