/*
 * Command that attaches a ChallengeDisplay child to the sender, named from the first parameter's
 * string and set up with its integer, and adds its design to the GameKit's displayedDesigns. A
 * repeat call with the same string finds the existing child and only logs.
 */
using System.Collections.Generic;
using DataModel;
using DG.Tweening;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandDisplayChallenge", order = 3)]
public class CommandDisplayChallenge : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Debug.Log("HELLO! I'm a CHALLENGE DISPLAY");

        string targetChallengeDisplayName = "ChallengeDisplay-" + parameters[0].str;
        // Find searches direct children by name, so one sender never gets two displays for the
        // same string.
        if (sender.transform.Find(targetChallengeDisplayName) == null)
        {
            GameObject childGO = new GameObject("ChallengeDisplay-" + parameters[0].str);
            ChallengeDisplay cd = childGO.AddComponent<ChallengeDisplay>();
            cd.transform.position = sender.transform.position;
            cd.transform.localScale = Vector3.one * .1f;
            cd.Setup(parameters[0].i);
            // Keeping world position here leaves the 0.1 world scale set above in place.
            cd.transform.SetParent(sender.transform, true);
            (GameMaker.Instance.activeGame as GameKit).displayedDesigns.Add(cd.design);
            Debug.Log($"<color=green>Loading a Challenge Display! {targetChallengeDisplayName} at {sender.transform.position}</color>");
        }
        else
        {
            Debug.Log($"Skip creating duplicate challenge display {targetChallengeDisplayName} at {sender.transform.position}");
        }
    }
}
