/*
 * Enabling this component does nothing, because OnEnable returns at once.
 */
using System;
using ArabicSupport;
using DarkTonic.MasterAudio;
using UnityEngine;
using Random = UnityEngine.Random;

public class TouchscreenInputManager : MonoBehaviour {
	protected void OnEnable () {
              return;
    }

}
