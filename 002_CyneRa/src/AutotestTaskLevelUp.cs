/*
 * Moves the finger pointer to the level-up close button, then closes the stinger directly and
 * reports completion.
 */
using UnityEngine;
using System;

public class AutotestTaskLevelUp : AutotestTask
{
    public Transform closeButton;

    public override void DoAutotestTask(Action completion, AutotestLogger logger)
    {
        AutotestController.Instance.MoveFingerPointerToPosition(closeButton.position, new Action(() =>
        {
            LevelUpStinger.Instance.Close();
            completion();
        }));
    }
}
