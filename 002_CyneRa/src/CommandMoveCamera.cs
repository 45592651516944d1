/*
 * Command that plays a DOTween sequence moving the editor shapes camera through points given as
 * parameters, then reports the sender complete to the GameKit with the first parameter's string.
 * Parameter 1 holds seconds per point and parameter 2 the ease settings. Parameters from index 3
 * hold positions in v0 and rotations in v1. The rotation tween and either the separate moves or a
 * single Catmull-Rom path all start at time 0.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using GameKitScript;
using UnityEngine;

[CreateAssetMenu(fileName = "CommandInvoke", menuName = "ScriptableObjects/CommandMoveCamera", order = 13)]
public class CommandMoveCamera : CommandInvoke
{
    public override void Invoke(List<Atom> parameters, GameObject sender)
    {
        Debug.Log("Moving camera");
        Sequence cameraMove = DOTween.Sequence();
        List<Vector3> dopathPoints = new List<Vector3>();

        bool doPathTween = false;
        bool tweenFromCurrentPosition = false;
        Ease tweenEase = Ease.Linear;
        Ease sequenceEaseType = Ease.Linear;

        // Three comma-separated parts are read as the tween ease, the sequence ease and flags,
        // e.g. "InQuad,Linear,Path TweenFirst". Any other count uses only the first part as the
        // tween ease.
        string[] easeParams = parameters[2].str.Split(',');

        if (easeParams.Length == 3)
        {
            if (Enum.TryParse<Ease>(easeParams[0], out Ease parsedTweenEase))
            {
                tweenEase = parsedTweenEase;
                Debug.Log("Tween ease type set to " + tweenEase);
            }

            if (Enum.TryParse<Ease>(easeParams[1], out Ease parsedSequenceEase))
            {
                sequenceEaseType = parsedSequenceEase;
                Debug.Log("Sequence ease type set to " + sequenceEaseType);
            }

            // Flags are matched by substring, so "Path" and "TweenFirst" may appear together in
            // any order.
            if (easeParams[2].Contains("Path"))
            {
                Debug.Log("Using DOPath for position tweens");
                doPathTween = true;
            }

            if (easeParams[2].Contains("TweenFirst"))
            {
                Debug.Log("Tweening from current camera position to first point");
                tweenFromCurrentPosition = true;
            }
        }
        else if (Enum.TryParse<Ease>(easeParams[0], out Ease parsedSingleEase))
        {
            tweenEase = parsedSingleEase;
            Debug.Log("Tween ease type set to " + tweenEase);
        }

        int paramIndex = 3;

        // Without TweenFirst the first point is a snap: the camera jumps there at once and is not
        // tweened.
        if (!tweenFromCurrentPosition)
        {
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.position = parameters[paramIndex].v0;
            ReferenceManagerSplash.Instance.editorShapesCamera.transform.eulerAngles = parameters[paramIndex].v1;
            paramIndex++;
        }

        // With 5 parameters and a snap, paramIndex is 4, leaving 1 point, so a 2-second step gives
        // a 2-second rotation.
        float numPointsToMoveTo = parameters.Count - paramIndex;
        float tweenDuration = numPointsToMoveTo * parameters[1].f;
        // Only the last parameter's rotation is tweened, and it spans the whole duration.
        cameraMove.Append(ReferenceManagerSplash.Instance.editorShapesCamera.transform.DORotate(parameters[parameters.Count - 1].v1, tweenDuration).SetEase(tweenEase));

        for (int i = paramIndex; i < parameters.Count; i++)
        {
            dopathPoints.Add(parameters[i].v0);
            
            if (doPathTween == false)
            {
                // Join places each move at the rotation's start, so every DOMove begins at time 0
                // and lasts one step.
                cameraMove.Join(ReferenceManagerSplash.Instance.editorShapesCamera.transform.DOMove(parameters[i].v0, parameters[1].f).SetEase(tweenEase));
            }
        }

        if (doPathTween && dopathPoints.Count > 0)
        {
            // Insert at 0 runs the path alongside the rotation, spreading all points over the full
            // duration.
            cameraMove.Insert(0, ReferenceManagerSplash.Instance.editorShapesCamera.transform.DOPath(dopathPoints.ToArray(), tweenDuration, PathType.CatmullRom, PathMode.Full3D, 10).SetEase(tweenEase));
        }

        // This ease shapes the sequence's overall timeline on top of each tween's own ease.
        cameraMove.SetEase(sequenceEaseType);

        GameKit g = GameMaker.Instance.activeGame as GameKit;
        // g is read when the command runs, so the callback reports to that game even if activeGame
        // changes later.
        cameraMove.OnComplete(() =>
                         {
                             g.ItemIsComplete(sender, false, parameters[0].str);
                         });  
        cameraMove.Play();
    }
}
