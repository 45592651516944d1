using DarkTonic.MasterAudio;
using UnityEngine;

/// <summary>Plays a button's click sound when it is pressed (NGUI sends OnPress).</summary>
public class ButtonClicker : MonoBehaviour
{
    public string mouseDownSound = "";

    void OnPress(bool pressed)
    {
        if (pressed && !string.IsNullOrEmpty(mouseDownSound))
        {
            MasterAudio.PlaySoundAndForget(mouseDownSound);
        }
    }
}
