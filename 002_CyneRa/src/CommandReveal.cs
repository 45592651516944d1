/*
 * Command that shows the sender's first child and re-enables the first collider found on the
 * sender or its children. A sender with no children is left unchanged.
 */
using System.Collections.Generic;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandReveal", order = 9)]
public class CommandReveal : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        //Get the first visual in the item and activate it 
        if (sender.transform.childCount > 0)
        {
            sender.transform.GetChild(0).gameObject.SetActive(true);

            Collider collider = sender.GetComponentInChildren<Collider>();
            if (collider != null)
            {
                collider.enabled = true;
            }
        }
    }
}
