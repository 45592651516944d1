/*
 * Command that passes the first parameter's string as a URL to the sender's BillBoardHandler to
 * load and show. Senders without that component are ignored.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandDisplayImage", order = 2)]
public class DisplayImage : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        string url = parameters[0].str;
        BillBoardHandler bbh = sender.GetComponent<BillBoardHandler>();
        if (bbh)
        {
            bbh.GetImage(url);
        }
    }
}
