/*
 * Command that starts whichever display is on the sender. A ChallengeDisplay on the sender or a
 * descendant runs its challenge; otherwise a DesignDisplay on the sender itself replays its match.
 * With neither, nothing runs.
 */
using System.Collections.Generic;
using DataModel;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandGotoChallenge", order = 3)]
public class CommandGotoChallenge : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Debug.Log("HELLO! I'm a CHALLENGE DISPLAY");


        GameObject child = sender;

        Debug.Log("Child is " + (child == null ? "NULL" : child.name));

        // GetComponentInChildren checks the sender itself before its children, so the challenge
        // branch wins when both components exist.
        ChallengeDisplay cd = child.GetComponentInChildren<ChallengeDisplay>();
        Debug.Log("CD is " + (cd == null ? "NULL" : cd.name + ", " + cd.challenge.id));


        if (cd != null)
        {
            Debug.Log("<color=green>Run a Challenge Display!</color>");
            cd.RunChallenge(false);
        }
        else
        {
            // Unlike the challenge lookup, this looks only at the sender's own components.
            DesignDisplay dd = child.GetComponent<DesignDisplay>();
            Debug.Log("dd is " + (dd == null ? "NULL" : dd.name));
            if (dd != null)
            {
                Debug.Log("<color=green>Run a Design Display Match replay!</color>");
                dd.RunMatchReplay();
            }
        }
    }
}
