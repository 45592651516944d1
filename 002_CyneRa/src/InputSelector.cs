using System;
using UnityEngine;

/// <summary>
/// Lets the player pick how tutorial gestures are shown (a hand, a mouse, videos...). The picked
/// option is kept in UserSettings.selectedGestureName and selectedGesture for DisplayGesture and
/// InputSelectorLauncher to use.
/// </summary>
public class InputSelector : MonoBehaviour
{
    [Serializable]
    public class GestureOption
    {
        public string name;
        /// <summary>The tutorials play videos for this option instead of an animated prefab.</summary>
        public bool hasVideos;
        public string videoName;
        /// <summary>The folder of this option's videos under the streaming assets.</summary>
        public string videoPrefix;
        /// <summary>The gesture prefab under Resources/gestures.</summary>
        public string prefabName;
        /// <summary>An animation that the prefab plays instead of its default one.</summary>
        public string customAnim;
    }

    public GestureOption[] options;

    void Awake()
    {
        if (UserSettings.selectedGesture == null && options != null && options.Length > 0)
        {
            Select(string.IsNullOrEmpty(UserSettings.selectedGestureName) ? options[0].name : UserSettings.selectedGestureName);
        }
    }

    /// <summary>Picks the option of this name; an unknown name leaves the choice as it was.</summary>
    public void Select(string optionName)
    {
        foreach (GestureOption option in options)
        {
            if (option.name == optionName)
            {
                UserSettings.selectedGestureName = option.name;
                UserSettings.selectedGesture = option;
                return;
            }
        }
    }
}
