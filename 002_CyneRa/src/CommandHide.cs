using System.Collections.Generic;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandHide", order = 8)]
public class CommandHide : CommandInvoke
{
    /// <summary>
    /// Hides only the first child, treated as the item's visual, and disables the first collider
    /// found so the hidden item can no longer be touched.
    /// </summary>
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        //Get the first visual in the item and deactivate it
        if (sender.transform.childCount > 0)
        {
            sender.transform.GetChild(0).gameObject.SetActive(false);

            Collider collider = sender.GetComponentInChildren<Collider>();
            if (collider != null)
            {
                collider.enabled = false;
            }
        }

        //Let the game know if the quest is over or not
        Script script = sender.GetComponent<Script>();
        if (script != null)
        {   //Only players get here from quiz answers
            // Only a player item's hide updates the current quiz UI; GetCurrentQuizUI(false) may
            // return null when no quiz is showing.
            if (script.itemObject.itemType == DataModel.ItemType.Player)
            {
                QuizDisplay display = (GameMaker.Instance.activeGame as GameKit).GetCurrentQuizUI(false);

                if (display != null)
                {
                    display.OnExit();   //Update the UI
                }
            }
        }
    }
}
