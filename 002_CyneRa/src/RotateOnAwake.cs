/*
 * Spins this object, or each listed target instead, with iTween: one linear turn about the axis
 * every time seconds, looping forever.
 */
using UnityEngine;

public class RotateOnAwake : MonoBehaviour {
    public string axis = "y";
    public float time = 7.0f;
    public GameObject[] targets;

    void Awake () {
        if (targets == null || targets.Length == 0)
            iTween.RotateBy(gameObject, iTween.Hash(axis, -1f, "time", time, "easetype", "linear", "looptype", "loop"));
        else
            foreach (var target in targets)
                iTween.RotateBy(target, iTween.Hash(axis, -1f, "time", time, "easetype", "linear", "looptype", "loop"));
    }
}
