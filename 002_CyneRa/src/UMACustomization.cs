using System.Collections.Generic;
using UMA;
using UnityEngine;

/// <summary>
/// The avatar designer's body sliders (the game's own version, on NGUI sliders). The sliders sit
/// in groups under ReferenceManagerStart.sliderParentObjects, one parent per body area ("head",
/// "upper body", "lower body", "overview"), each slider named after the body value it sets. The
/// values are kept here from 0 to 1, 0.5 being the average; extreme values give avatar warnings.
/// </summary>
public class UMACustomization : MonoBehaviour
{
    public UMAData umaData;

    /// <summary>Below or above these, a value is shown as a warning.</summary>
    public float warningLow = 0.05f;
    public float warningHigh = 0.95f;
    public GameObject warningIcon;
    public UILabel warningLabel;

    public Dictionary<string, float> values = new Dictionary<string, float>();

    private bool _settingSliders;

    /// <summary>A new avatar: every body value from its recipe's DNA, else the average, shown on the sliders.</summary>
    public void AvatarSetup()
    {
        foreach (UISlider slider in AllSliders())
        {
            float value;
            SetValue(slider.name, umaData != null && umaData.umaRecipe.dna.TryGetValue(slider.name, out value) ? value : 0.5f);
        }
        SetSliders("overview");
    }

    /// <summary>Keeps a body value and writes it into the avatar's recipe, which the saved recipe holds.</summary>
    private void SetValue(string name, float value)
    {
        values[name] = value;
        if (umaData != null)
        {
            umaData.umaRecipe.dna[name] = value;
        }
    }

    /// <summary>Shows the sliders of one body area; any other name ("empty") hides them all.</summary>
    public void SetSliders(string group)
    {
        foreach (GameObject parent in ReferenceManagerStart.Instance.sliderParentObjects)
        {
            bool show = parent.name.ToLower() == group.ToLower();
            parent.SetActive(show);
            if (!show)
            {
                continue;
            }
            _settingSliders = true;
            foreach (Transform child in parent.transform)
            {
                UISlider slider = child.GetComponent<UISlider>();
                float value;
                if (slider != null && values.TryGetValue(slider.name, out value))
                {
                    slider.value = value;
                }
            }
            _settingSliders = false;
        }
    }

    public void OnSliderChange(UISlider slider, bool updateAvatar)
    {
        if (_settingSliders || slider == null)
        {
            return;
        }
        SetValue(slider.name, slider.value);
        if (updateAvatar)
        {
            GetAvatarWarnings();
            // A changed body is a change of the design, saved on leaving as an animation picked is.
            ShapeManager.Instance.GetDesign().lastChange = System.DateTime.Now.Ticks;
        }
    }

    public void RandomizeSliders()
    {
        foreach (UISlider slider in AllSliders())
        {
            SetValue(slider.name, Random.Range(0.2f, 0.8f));
        }
        _settingSliders = true;
        foreach (UISlider slider in AllSliders())
        {
            slider.value = values[slider.name];
        }
        _settingSliders = false;
        GetAvatarWarnings();
    }

    /// <summary>The body values at their extremes; the warning shows while there are any.</summary>
    public List<string> GetAvatarWarnings()
    {
        List<string> warnings = new List<string>();
        foreach (KeyValuePair<string, float> pair in values)
        {
            if (pair.Value < warningLow || pair.Value > warningHigh)
            {
                warnings.Add(pair.Key);
            }
        }
        if (warningIcon != null)
        {
            warningIcon.SetActive(warnings.Count > 0);
        }
        if (warningLabel != null)
        {
            warningLabel.text = string.Join(", ", warnings.ToArray());
        }
        return warnings;
    }

    private List<UISlider> AllSliders()
    {
        List<UISlider> sliders = new List<UISlider>();
        foreach (GameObject parent in ReferenceManagerStart.Instance.sliderParentObjects)
        {
            foreach (Transform child in parent.transform)
            {
                UISlider slider = child.GetComponent<UISlider>();
                if (slider != null)
                {
                    sliders.Add(slider);
                }
            }
        }
        return sliders;
    }
}
