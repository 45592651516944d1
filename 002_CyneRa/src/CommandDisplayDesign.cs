/*
 * Command that shows a design on the sender. An MECharacter sender loads the design string as its
 * avatar look. Any other sender keeps one DesignDisplay child per design name, and the GameKit's
 * displayedDesigns list is updated for each display created or destroyed.
 */
using System;
using DataModel;
using GameKitScript;
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandDisplayDesign", order = 3)]
public class CommandDisplayDesign : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        //Hack - Is this hero?
        MECharacter mec = sender.GetComponent<MECharacter>();
        if (mec != null)
        {
            mec.LoadAvatarLook(parameters[0].str);
            return;
        }
        
        string targetDesignDisplayName = "DesignDisplay-" + parameters[0].str;

        Transform designDisplayExists = sender.transform.Find(targetDesignDisplayName);

        //Don't create a duplicate Design Display when there's already one there
        bool swapOldDisplayOut = false;
        // An existing display in any state other than RunningMatch is left alone and the call only
        // logs. A display running a match is taken off the list and destroyed so that a fresh one
        // can replace it.
        if (designDisplayExists != null && designDisplayExists.gameObject.GetComponent<DesignDisplay>().state == DesignDisplay.State.RunningMatch)
        {
            swapOldDisplayOut = true;
            DesignDisplay oldDisplay = designDisplayExists.gameObject.GetComponent<DesignDisplay>();
            (GameMaker.Instance.activeGame as GameKit).displayedDesigns.Remove(oldDisplay);
            Destroy(designDisplayExists.gameObject);
        }
        // Runs when no child had this name, or after the running one was removed.
        if (designDisplayExists == null || swapOldDisplayOut)
        {
            GameObject childGO = new GameObject(targetDesignDisplayName);
            DesignDisplay cd = childGO.AddComponent<DesignDisplay>();
            cd.transform.position = sender.transform.position;
            cd.transform.localScale = Vector3.one * .1f;
            cd.transform.SetParent(sender.transform, true);
            // The display is parented first and keeps its world position and scale, then its local
            // rotation is reset so it faces the same way as the sender.
            cd.transform.localRotation = Quaternion.identity;
            
            cd.DisplayDesign(parameters[0].str, DateTime.MaxValue, -1, false, null, true, true);
            (GameMaker.Instance.activeGame as GameKit).displayedDesigns.Add(cd);

            Debug.Log($"<color=green>Loading a Design Display!{targetDesignDisplayName} at {sender.transform.position}</color>");
        }
        else
        {
            Debug.Log($"Skip creating duplicate Design Display {targetDesignDisplayName} at {sender.transform.position}");
        }
    }

}
