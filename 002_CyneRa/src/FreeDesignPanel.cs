/*
 * Runs the free-design panel. A module button chooses the design type from its GameObject name,
 * logs it to analytics and opens the editor. A toggle reveals or hides the extra module objects
 * one at a time, 0.05 seconds apart. Disabling the panel stops that animation and hides all of
 * them.
 */
using DarkTonic.MasterAudio;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class FreeDesignPanel : MonoBehaviour
{
    public GameObject[] otherModules;
    bool _showingOtherModules = false;

    private void OnDisable()
    {
        // The coroutine is stopped by name, which works because it is also started by name.
        StopCoroutine("UpdateOtherModules");
        for (int i = 0; i < otherModules.Length; i++)
        {
            otherModules[i].SetActive(false);
        }
        _showingOtherModules = false;
    }

    public void ModuleButtonPressed(GameObject moduleButton)
    {
        ReferenceManagerStart.Instance.freeDesignPanel.SetActive(false);
        // Names are checked in order: Shaper, Blocker, Character, ToyDesigner, Cogger. The first
        // match wins, so "CoggerButton" gives Cogger. A name with no match gives Designer.
        DesignManager.Instance.currentModule = (EnuDesignType)(moduleButton.name.Contains("Shaper") ? EnuDesignType.Shaper :
                                               moduleButton.name.Contains("Blocker") ? EnuDesignType.Blocker :
                                               moduleButton.name.Contains("Character") ? EnuDesignType.Character :
                                               moduleButton.name.Contains("ToyDesigner") ? EnuDesignType.ToyDesigner :
                                               moduleButton.name.Contains("Cogger") ? EnuDesignType.Cogger : EnuDesignType.Designer);

        AnalyticsManager.Instance.LogEvent("FreeDesign:CreateNew", (int)DesignManager.Instance.currentModule);

        DesignManager.Instance.StartGoToEditor("Create", gameObject);
    }

    public void ToggleOtherModules()
    {
        _showingOtherModules = !_showingOtherModules;
        // Restarting cancels a half-finished sequence, so a quick second toggle reverses from the
        // current state.
        StopCoroutine("UpdateOtherModules");
        StartCoroutine("UpdateOtherModules");
    }

    IEnumerator UpdateOtherModules()
    {
        // Modules appear from first to last and disappear from last to first.
        if (_showingOtherModules)
        {
            for (int i = 0; i < otherModules.Length; i++)
            {
                otherModules[i].SetActive(_showingOtherModules);
                yield return new WaitForSeconds(0.05f);
            }
        }
        else
        {
            for (int i = otherModules.Length - 1; i >= 0; i--)
            {
                otherModules[i].SetActive(_showingOtherModules);
                yield return new WaitForSeconds(0.05f);
            }
        }
    }

}
