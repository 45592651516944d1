using System;
using System.Collections.Generic;
using DataModel;
using UnityEngine;
using VacuumShaders.TextureAdjustments;

/// <summary>
/// A part worn by a hero (or the hero's costume, on its body renderer). Its texture is drawn in a
/// small palette (colours); each colour replacement (crep) swaps one palette colour for a target
/// colour, and a preset sets all the targets at once. Two palette colours stand for the hero's
/// skin and hair and follow the hero's colours. The replacements are what the hero's saved data
/// keeps for the part (DataHeroPartSetup.colorReplacements).
/// </summary>
public class HeroPart : MonoBehaviour
{
    [Serializable]
    public class ColourReplacement
    {
        public Color colorToReplace;
        public Color targetColor;

        public ColourReplacement(Color colorToReplace, Color targetColor)
        {
            this.colorToReplace = colorToReplace;
            this.targetColor = targetColor;
        }
    }

    /// <summary>The palette colour that a texture uses for skin (the naked model is all skin).</summary>
    public static readonly Color SkinKeyColour = new Color(0f, 0f, 250f / 255f);
    /// <summary>The palette colour that a texture uses for hair.</summary>
    public static readonly Color HairKeyColour = new Color(250f / 255f, 0f, 0f);

    public string meshUid;
    public string partType;
    public bool isEditorHero;
    public Hero hero;

    public List<Color> colours = new List<Color>();
    public List<ColorPreset> presets = new List<ColorPreset>();
    public ColourReplacement[] crep = new ColourReplacement[0];
    public Adjust_HueSaturateLightness[] hue = new Adjust_HueSaturateLightness[0];

    // Per renderer: its original palette texture, and the recoloured copy that it shows.
    private readonly Dictionary<Renderer, Texture2D> _sources = new Dictionary<Renderer, Texture2D>();
    private readonly Dictionary<Renderer, Texture2D> _targets = new Dictionary<Renderer, Texture2D>();

    /// <summary>
    /// Sets the part's palette and presets and colours it: skin and hair from the hero, the rest
    /// from the saved replacements of existingPart when there are some, else from the palette.
    /// </summary>
    public void UpdateTexture(List<Color> colours, List<ColorPreset> presets, string partType, bool isEditorHero, Hero hero, DataHeroPartSetup existingPart = null, bool loadingLook = false)
    {
        this.colours = new List<Color>(colours);
        this.presets = presets != null ? presets : new List<ColorPreset>();
        this.partType = partType;
        this.isEditorHero = isEditorHero;
        this.hero = hero;

        crep = new ColourReplacement[this.colours.Count];
        for (int i = 0; i < crep.Length; i++)
        {
            crep[i] = new ColourReplacement(this.colours[i], this.colours[i]);
        }

        if (hero != null)
        {
            SetKeyColour(SkinKeyColour, hero.skinColour);
            SetKeyColour(HairKeyColour, hero.hairColour);
        }

        if (existingPart != null && existingPart.colorReplacements != null)
        {
            foreach (DataColorReplacement saved in existingPart.colorReplacements)
            {
                Color32 toReplace = DataModelShape.SerializableColorToColor32(saved.colorToReplace);
                foreach (ColourReplacement rep in crep)
                {
                    if (SameColour(rep.colorToReplace, toReplace))
                    {
                        rep.targetColor = DataModelShape.SerializableColorToColor32(saved.targetColor);
                    }
                }
            }
        }

        // A part loaded for a look keeps the look's colours; a fresh part goes into the saved hero
        // with its own.
        UpdateColours(!loadingLook && existingPart == null);
    }

    /// <summary>The replacements as (palette colour, target colour) pairs.</summary>
    public Dictionary<Color, Color> GetColorReplacements()
    {
        Dictionary<Color, Color> result = new Dictionary<Color, Color>();
        foreach (ColourReplacement rep in crep)
        {
            result[rep.colorToReplace] = rep.targetColor;
        }
        return result;
    }

    /// <summary>Gives the skin (or, with isSkin false, the hair) its new colour.</summary>
    public void SetColourSkinHair(Color colour, bool isSkin = true)
    {
        if (SetKeyColour(isSkin ? SkinKeyColour : HairKeyColour, colour))
        {
            UpdateColours(false);
        }
    }

    public void SetColourPreset(int presetIndex)
    {
        if (presetIndex < 0 || presetIndex >= presets.Count)
        {
            return;
        }
        Color[] replacements = presets[presetIndex].replacements;
        int n = 0;
        for (int i = 0; i < crep.Length && n < replacements.Length; i++)
        {
            if (IsKeyColour(crep[i].colorToReplace))
            {
                continue;
            }
            crep[i].targetColor = replacements[n++];
        }
        UpdateColours(true);
    }

    /// <summary>Makes a preset one colour (from ColorPicker.ColorToInt) and puts it on the part.</summary>
    public void SetColourPreset(int presetIndex, int colour)
    {
        if (presetIndex < 0 || presetIndex >= presets.Count)
        {
            return;
        }
        Color c = ColorPicker.IntToColor(colour);
        ColorPreset preset = presets[presetIndex];
        preset.primary = c;
        preset.secondary = c;
        if (preset.replacements != null && preset.replacements.Length > 0)
        {
            preset.replacements[0] = c;
        }
        SetColourPreset(presetIndex);
    }

    /// <summary>Shows this part's presets on the editor's five preset buttons.</summary>
    public void ShowPartPresetButtons()
    {
        ColourPreset[] buttons = HeroEditor.Instance.presetColourButtons;
        for (int i = 0; i < buttons.Length; i++)
        {
            if (i < presets.Count)
            {
                buttons[i].SetColours(presets[i].primary, presets[i].secondary);
                buttons[i].SetEnabled(true);
            }
            else
            {
                buttons[i].SetColours(new Color(0.914f, 0.914f, 0.914f), new Color(0.914f, 0.914f, 0.914f));
                buttons[i].SetEnabled(false);
            }
        }
    }

    /// <summary>
    /// Redraws the part's textures with the replacements. With updateDataModel, the editor hero's
    /// saved data takes the new colours.
    /// </summary>
    public void UpdateColours(bool updateDataModel)
    {
        foreach (Renderer rend in GetComponentsInChildren<Renderer>())
        {
            Recolour(rend);
        }

        if (updateDataModel && isEditorHero && HeroEditor.Instance != null && !string.IsNullOrEmpty(meshUid) && meshUid != "clear")
        {
            HeroEditor.Instance.UpdateColoursOnDataModelPart(this);
        }
    }

    private void Recolour(Renderer rend)
    {
        Texture2D current = rend.material.mainTexture as Texture2D;
        if (current == null)
        {
            return;
        }
        Texture2D target;
        if (!_targets.TryGetValue(rend, out target) || target != current)
        {
            // A texture that is not our last recolouring is a new original.
            _sources[rend] = current;
            target = new Texture2D(current.width, current.height);
            target.name = current.name;
            _targets[rend] = target;
        }

        Color[] pixels = _sources[rend].GetPixels();
        for (int p = 0; p < pixels.Length; p++)
        {
            foreach (ColourReplacement rep in crep)
            {
                if (SameColour(rep.colorToReplace, pixels[p]))
                {
                    Color t = rep.targetColor;
                    pixels[p] = new Color(t.r, t.g, t.b, pixels[p].a);
                    break;
                }
            }
        }
        target.SetPixels(pixels);
        target.Apply();
        rend.material.mainTexture = target;
    }

    private bool SetKeyColour(Color key, Color colour)
    {
        bool changed = false;
        foreach (ColourReplacement rep in crep)
        {
            if (SameColour(rep.colorToReplace, key))
            {
                rep.targetColor = colour;
                changed = true;
            }
        }
        return changed;
    }

    private static bool IsKeyColour(Color colour)
    {
        return SameColour(colour, SkinKeyColour) || SameColour(colour, HairKeyColour);
    }

    private static bool SameColour(Color a, Color b)
    {
        Color32 x = a;
        Color32 y = b;
        return x.r == y.r && x.g == y.g && x.b == y.b;
    }
}
