/*
 * Command that joins every parameter's string, each followed by a newline. An MECharacter sender
 * then engages the player's avatar with those words at a point 2 units from the sender toward the
 * avatar. Other senders only log.
 */
using GameKitScript;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandSay", order = 1)]
public class Say : CommandInvoke
{
    public GameObject sayLabelPrefab;

    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        string words = "";

        foreach (var param in parameters)
        {
            words += param.str + "\n";
        }

        // NONPLAYER characters are MECharacters
        MECharacter mec = sender.GetComponent<MECharacter>();
        if (mec != null)
        {
            Vector3 point = sender.transform.position;
            Vector3 back = (GameMaker.Instance.activeGame.avatar.transform.position - sender.transform.position);

            // A sender at (0,0,0) and an avatar at (10,0,0) give (2,0,0). If both share a
            // position, normalized is zero and the point stays at the sender.
            point += back.normalized * 2;
            mec.EngageInGame(GameMaker.Instance.activeGame.avatar.gameObject, point, words);
            Debug.Log("<color=green>Did I say something? </color>" + words);
        }
        else
        {
            Debug.Log("<color=red>Tried to use a Say command on a non-MECharacter</color>" + words);
        }
    }
}
