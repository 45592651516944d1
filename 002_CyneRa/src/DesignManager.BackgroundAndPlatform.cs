/*
 * Restores colour and material values when the colour picker is cancelled. It also stores and
 * applies background colours and sizes the build platform from three text inputs. A background
 * colour goes from a hex string (with or without '#') to the splash gradient, the platform
 * materials, the skybox tint and the design's bgColor, and PlayerPrefs keeps it under "BG_" plus
 * the button name. For sizing, SetPlatformSizeFromInputs parses the inputs, SetPlatformSize clamps
 * and applies them, and a data-loss popup for voxel designs can defer the change to
 * ConfirmPlatformResize through _resizeInput.
 */
using System;
using System.Text.RegularExpressions;
using SmartLocalization;
using UnityEngine;

/// <summary>
/// Manager for the ui and input in design zone and color picker (for colors in general)
/// </summary>
public partial class DesignManager : MonoBehaviour
{
    /// <summary>
    /// Puts back the origColor, origMetallic, origSmoothness, origNormal and origMatcap values. For
    /// non-hero designs they go to the picker, the preview sphere, the current palette swatch and
    /// every selected shape at the current time. For hero designs they go to the hero editor target
    /// that is active.
    /// </summary>
    public void ResetCurrentColor()
    { 
        ColorPicker.Instance.activeColor = origColor;
        ColorPicker.Instance.RefreshCursor();

        // A null design also takes the else branch, so the HeroEditor paths run whenever no design
        // is loaded.
        if (ShapeManager.Instance.GetDesign() != null && ShapeManager.Instance.GetDesign().designType != EnuDesignType.Hero)
        {
            sphereRenderer.material.SetFloat("_Metallic", origMetallic);
            sphereRenderer.material.SetFloat("_Glossiness", origSmoothness);
            sphereRenderer.material.SetFloat("_BumpScale", origNormal);
            SetMaterialMatcap(sphereRenderer.material, origMatcap);

            ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().metallic = origMetallic;
            ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().smoothness = origSmoothness;
            ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().normalStrength = origNormal;
            ReferenceManagerStart.Instance.currentColor.GetComponent<PaletteColor>().matcap = origMatcap;

            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_Metallic", origMetallic);
            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_Glossiness", origSmoothness);
            ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material.SetFloat("_BumpScale", origNormal);
            SetMaterialMatcap(ReferenceManagerStart.Instance.currentColor.GetComponent<Renderer>().material, origMatcap);

            if (ShapeManager.Instance.selectedShapes.Count > 0)
            {
                foreach (GameObject o in ShapeManager.Instance.selectedShapes)
                {
                    ViewShape vt = o.GetComponent<ViewShape>();
                    vt.SetColor("_Color", origColor, ShapeManager.Instance.CurrentTime, true);
                    vt.SetMetallic(origMetallic, ShapeManager.Instance.CurrentTime, true);
                    vt.SetSmoothness(origSmoothness, ShapeManager.Instance.CurrentTime, true);
                    vt.SetNormalStrength(origNormal, ShapeManager.Instance.CurrentTime, true);
                    vt.SetMatcap(origMatcap, ShapeManager.Instance.CurrentTime, true);
                }
            }
        }
        else
        {
            // Only one hero target is restored, checked in this order: the skin tab, then the hair
            // or eyebrows tab, then painting mode, and otherwise the preset of the part in the
            // selected slot.
            if (HeroEditor.Instance.GetSelectedTab() == DataModel.MeshType.IntSkins)
            {
                HeroEditor.Instance.GetSelectedSkinButton().transform.GetChild(0).GetComponent<UISprite>().color = origColor;
                HeroEditor.Instance.SetSkinColour(origColor, true, true, true);
                string buttonName = HeroEditor.Instance.GetSelectedSkinButton().name;
                // The skin colour is saved per skin button name as the integer from
                // ColorPicker.ColorToInt, so each button keeps its own reverted colour.
                PlayerPrefs.SetInt("HeroSkinColour_" + buttonName, ColorPicker.ColorToInt(origColor));
            }
            else if (HeroEditor.Instance.GetSelectedTab() == DataModel.MeshType.Hair || HeroEditor.Instance.GetSelectedTab() == DataModel.MeshType.Eyebrows)
            {
                HeroEditor.Instance.SetHairColour(origColor);
                // The hair colour array, the preset button sprites and the saved key all use the
                // index of the selected preset button, so they stay in step.
                HeroEditor.Instance.hairColours[HeroEditor.Instance.GetIdxOfSelectedPresetButton()] = origColor;
                ColourPreset colourPreset = HeroEditor.Instance.presetColourButtons[HeroEditor.Instance.GetIdxOfSelectedPresetButton()];
                colourPreset.sprites[0].color = origColor;
                colourPreset.sprites[1].color = origColor;
                PlayerPrefs.SetInt("HeroHairColour_" + HeroEditor.Instance.GetIdxOfSelectedPresetButton(), ColorPicker.ColorToInt(origColor));
            }
            else if (HeroEditor.Instance._painting)
            {
                HeroEditor.Instance._selectedColour.GetChild(0).GetComponent<UISprite>().color = origColor;
                HeroEditor.Instance.BrushColourChanged(HeroEditor.Instance._selectedColour.GetChild(0).GetComponent<UISprite>(), true);
            }
            else
            {
                HeroEditor.Instance.selectedPreset.SetColours(origColor, origColor);

                HeroPart part = HeroEditor.Instance.GetPartInSlot(HeroEditor.Instance.selectedSlot);
                // An empty slot has no part, so the part's preset is left alone and only the
                // selected preset's colours are reset.
                if (part != null && HeroEditor.Instance != null)
                {
                    part.SetColourPreset(HeroEditor.Instance.GetIdxOfSelectedPresetButton(), ColorPicker.ColorToInt(origColor));
                }
            }
        }
    }

    /// <summary>
    /// Recolours each background palette button whose colour was saved by SaveLocalBackgroundColor.
    /// Buttons with no "BG_" key keep the colour they already have.
    /// </summary>
    public void LoadLocalBackgroundColorPalette()
    {
        for (int i = 0; i < ReferenceManagerStart.Instance.bgColorButtons.Length; i++)
        {
            string buttonName = ReferenceManagerStart.Instance.bgColorButtons[i].name;
            if (PlayerPrefs.HasKey("BG_" + buttonName))
            {
                string colCode = PlayerPrefs.GetString("BG_" + buttonName);
                // The saved codes are stored without '#', and ColorUtility needs it, so "FF8800"
                // is parsed as "#FF8800".
                if (!colCode.StartsWith("#"))
                {
                    colCode = "#" + colCode;
                }
                Color col;
                ColorUtility.TryParseHtmlString(colCode, out col);
                // Each button needs a child named "color" that holds the UISprite to tint.
                UISprite bgSprite = ReferenceManagerStart.Instance.bgColorButtons[i].transform.Find("color").GetComponent<UISprite>();
                bgSprite.color = col;
            }
        }
    }
    /// <summary>
    /// A matcap of 0 selects the plain specular shader variant. Any other value selects the matcap
    /// variant and is used as an index into matcapTextures, so it must be in range for that array.
    /// </summary>
    public void SetMaterialMatcap(Material mat, int matcap)
    {
        if (matcap == 0)
        {
            mat.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular");
        }
        else
        {
            mat.shader = Shader.Find("Hidden/Toony Colors Pro 2/Variants/Mobile Specular Matcap");
            mat.SetTexture("_MatCap", matcapTextures[matcap]);
        }


    }

    /// <summary>
    /// Only red, green and blue are written as two-digit hex, so alpha is dropped. For example,
    /// (255, 136, 0) is stored as "FF8800".
    /// </summary>
    public void SaveLocalBackgroundColor(string buttonName, Color32 color)
    {
        string hexCode = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        PlayerPrefs.SetString("BG_" + buttonName, hexCode);
    }

    /// <summary>
    /// The reset runs before the picker hides, so the original values are back in place once the
    /// picker closes.
    /// </summary>
    public void CancelColorPicker()
    {
        ResetCurrentColor();
        HideColourPicker();
    }   

    /// <summary>
    /// Applies one colour to every background surface. The splash gradient runs from the colour at
    /// the top to a lighter version at the bottom. The platform and skybox colours are shifted by
    /// platformTint and skyboxTint. The design records the '#' form only while the editor is
    /// enabled.
    /// </summary>
    public void SetBackgroundColor(string hexCode)
    {
        Color col;
        string hexCodeTemp = hexCode.StartsWith("#") ? hexCode : "#" + hexCode;
        ColorUtility.TryParseHtmlString(hexCodeTemp, out col);

        //splash
        ReferenceManagerSplash.Instance.home3DSceneBackground.gradientTop = col;
        // A factor of 0.4 moves each channel 40% of the way to white: a red of 0.5 becomes (1 -
        // 0.5) * 0.4 + 0.5 = 0.7.
        ReferenceManagerSplash.Instance.home3DSceneBackground.gradientBottom = ChangeColorBrightness(col, 0.4f);

        //3D model
        ReferenceManagerEditor.Instance.baseInnerRenderer.sharedMaterial.color = ChangeColorBrightness(col, platformTint);
        ReferenceManagerEditor.Instance.baseOuterRenderer.sharedMaterial.color = ChangeColorBrightness(col, platformTint);
        //skybox tint
        skyboxMat.SetColor("_Tint", ChangeColorBrightness(col, skyboxTint));

        if(ShapeManager.Instance.isEditorEnabled)
            ShapeManager.Instance.GetDesign().bgColor = hexCodeTemp;
       
    }

    /// <summary>
    /// Goes through the same hex form as the string overload, so the Color32 alpha is ignored.
    /// </summary>
    public void SetBackgroundColor(Color32 color)
    {
       string hexCode = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        SetBackgroundColor(hexCode);
    }

    /// <summary>
    /// Each default is turned on only if it is not already selected. OnClick selects the wanted
    /// button, and the other buttons in its group are then deselected by hand.
    /// </summary>
    public void SetDefaultPlatform()
    {
        //set print area
        if (!ReferenceManagerStart.Instance.printAreaOnButton.isSelected)
        {
            ReferenceManagerStart.Instance.printAreaOnButton.OnClick();
            ReferenceManagerStart.Instance.printAreaOffButton.ChangeSelection(false);
        }

        //set floor
        if (!ReferenceManagerStart.Instance.floorGridButton.isSelected)
        {
            ReferenceManagerStart.Instance.floorGridButton.OnClick();
            ReferenceManagerStart.Instance.floorSolidButton.ChangeSelection(false);
            ReferenceManagerStart.Instance.floorNoneButton.ChangeSelection(false);
        }
    }


    //------------------------------------------------------------------
    public void TogglePrintAreaVisibility()
    {
        // The on button's selection is the only source of truth, and it is saved as 1 or 0 before
        // the camera updates the visibility of the design bounds.
        printAreaVisible = ReferenceManagerStart.Instance.printAreaOnButton.isSelected;
        PlayerPrefs.SetInt("PlateVisibility", printAreaVisible ? 1 : 0);

        ReferenceManagerSplash.Instance.editorShapesCamera.GetComponent<CameraOrbit>().HandleDesignBoundsVisibilty();
    }

    public void SetPlatformState()
    {
        // Grid wins over Solid, and None is used only when neither button is selected.
        platformState = ReferenceManagerStart.Instance.floorGridButton.isSelected ? PlatformState.Grid :
            ReferenceManagerStart.Instance.floorSolidButton.isSelected ? PlatformState.Solid : PlatformState.None;

        // The platform stays visible for both Grid and Solid, but the grid projector is on only
        // for Grid.
        ReferenceManagerEditor.Instance.platformObject.SetActive(platformState != PlatformState.None);
        ReferenceManagerEditor.Instance.baseGridProjector.enabled = platformState == PlatformState.Grid;
    }

    /// <summary>
    /// The input passed in is not used, and all three dimension fields are read again whenever any
    /// one of them loses focus.
    /// </summary>
    public void DeselectedPlatformDimensionInput(UIInput input)
    {
        SetPlatformSizeFromInputs(resizePlatformControlUI.platformHeightInput, resizePlatformControlUI.platformWidthInput, resizePlatformControlUI.platformDepthInput);
    }

    /// <summary>
    /// Turns the three text fields into millimetres and hands them to SetPlatformSize. It then
    /// clamps its own copies to show or hide the size warning, saves the sizes to PlayerPrefs, and
    /// tells the active game when the platform changed.
    /// </summary>
    public void SetPlatformSizeFromInputs(UIInput heightInput, UIInput widthInput, UIInput depthInput)
    {
        // Commas become dots, so an entry like "12,5" parses as 12.5.
        string realWidthInput = widthInput.value.Replace(",", ".");
        string realHeightInput = heightInput.value.Replace(",", ".");
        string realDepthInput = depthInput.value.Replace(",", ".");

        // Takes the first number from text that may carry units, so "120 [sup]mm" gives "120" and
        // ".5\"" gives ".5".
        string newWidth = Regex.Match(realWidthInput, @"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))").Value;
        string newHeight = Regex.Match(realHeightInput, @"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))").Value;
        string newDepth = Regex.Match(realDepthInput, @"(-?(\d+(\.\d+)?)|(\.\d+))|(-?(\.\d+))").Value;

        float value;

        float width;
        // A blank field, or one with no number in it, keeps the platform's current width.
        if (string.IsNullOrEmpty(widthInput.value) || !float.TryParse(newWidth, out value))
            width = GetPlatformWidth();
        else
            width = float.Parse(newWidth);

        float height;
        if (string.IsNullOrEmpty(heightInput.value) || !float.TryParse(newHeight, out value))
            height = GetPlatformHeight();
        else
            height = float.Parse(newHeight);

        float depth;
        if (string.IsNullOrEmpty(depthInput.value) || !float.TryParse(newDepth, out value))
            depth = GetPlatformDepth();
        else
            depth = float.Parse(newDepth);

        // Imperial entries are read as inches and turned into millimetres: 4 becomes 101.6.
        if (DimensionsManager.Instance.UsingImperialSystem)
        {
            width = width * 25.4f;
            height = height * 25.4f;
            depth = depth * 25.4f;
        }

        // SetPlatformSize clamps on its own. It returns false when a voxel resize is waiting for
        // the user to confirm, and that result controls the voxel save and the game notification
        // below.
        bool hasChanged = SetPlatformSize(height, width, depth, ShapeManager.Instance.GetDesign().designType);

        // This local clamp mirrors the bounds in SetPlatformSize. It decides whether the warning
        // shows and keeps the saved values inside minBaseSize and maxBaseSize.
        if (width < minBaseSize.x || width > maxBaseSize.x || height < minBaseSize.y || height > maxBaseSize.y || depth < minBaseSize.z || depth > maxBaseSize.z)
        {
            if (width < minBaseSize.x) width = minBaseSize.x;
            if (width > maxBaseSize.x) width = maxBaseSize.x;
            if (height < minBaseSize.y) height = minBaseSize.y;
            if (height > maxBaseSize.y) height = maxBaseSize.y;
            if (depth < minBaseSize.z) depth = minBaseSize.z;
            if (depth > maxBaseSize.z) depth = maxBaseSize.z;

            ShapeManager.Instance.ShowMessageAtTop(LanguageManager.Instance.GetTextValue(DimensionsManager.Instance.UsingImperialSystem ? "InvalidPlatformSizeImperial" : "InvalidPlatformSize"), "");
        }
        else
            ShapeManager.Instance.HideMessageAtTop();


        // Voxel sizes are saved only when the resize was applied, since a pending resize is saved
        // later by ConfirmPlatformResize. Other design types always save, with the decimals cut
        // off by the int cast.
        if (ShapeManager.Instance.GetDesign().designType == EnuDesignType.Voxel)
        {
            if (hasChanged)
            {
                PlayerPrefs.SetInt("BlockerEditingSizeX", (int)width);
                PlayerPrefs.SetInt("BlockerEditingSizeY", (int)height);
                PlayerPrefs.SetInt("BlockerEditingSizeZ", (int)depth);
            }
        }

        else
        {
            PlayerPrefs.SetInt("PlatformSizeX", (int)width);
            PlayerPrefs.SetInt("PlatformSizeY", (int)height);
            PlayerPrefs.SetInt("PlatformSizeZ", (int)depth);
        }        

        if (hasChanged && GameMaker.Instance.activeGame != null)
        {
            GameMaker.Instance.activeGame.PlatformResized();
        }
    }

    /// <summary>
    /// Clamps the size, resizes and retiles the platform, writes the values back into the inputs,
    /// and resizes the voxel world. The result is true whenever the size was applied, even if it
    /// did not change. It is false only when a voxel resize would lose data, in which case the
    /// request is held until the user answers.
    /// </summary>
    public bool SetPlatformSize(float height, float width, float depth, EnuDesignType designType, bool isLoading = false, bool force = false)
    {
        // The bounds are cast to int, so a fractional minimum or maximum is cut down before
        // clamping.
        width = Mathf.Clamp(width, (int)minBaseSize.x, (int)maxBaseSize.x);
        height = Mathf.Clamp(height, (int)minBaseSize.y, (int)maxBaseSize.y);
        depth = Mathf.Clamp(depth, (int)minBaseSize.z, (int)maxBaseSize.z);


        Debug.Log("SetPlatformSize " + width + " x " + height);

        // The data-loss check is skipped when loading, when forced, or when no design exists. Only
        // voxel designs are checked.
        if (!force && (!isLoading) && ShapeManager.Instance.GetDesign() != null)
        {
            if (designType == EnuDesignType.Voxel && World.Instance.modifyTerrain.voxelObject.WillWeLoseDataAtNewSize((int)width, (int)height, (int)depth))
            {
                // The request is stored as x = width, y = height, z = depth. The popup then calls
                // ConfirmPlatformResize on this GameObject, and nothing is applied yet.
                _resizeInput = new Vector3(width, height, depth);
                LanguageManager lm = LanguageManager.Instance;
                PopupManager.Instance.ShowYesNoPopup(lm.GetTextValue("PopupTitleWarning"), lm.GetTextValue("PopupContentBlockerDataLoss"), lm.GetTextValue("ButtonYes"), lm.GetTextValue("ButtonNo"), gameObject, "ConfirmPlatformResize");
                return false;
            }
        }

        if (UIInput.current != null) // to prevent issue when value is changed only by code and the select state is still there
        {
            UIInput.current.label.supportEncoding = true;
            UIInput.current.isSelected = false;
        }

        // Millimetres are turned back into inches for display, so 101.6 shows as 4.
        var widthUnit = DimensionsManager.Instance.UsingImperialSystem ? width * (1 / 25.4f) : width;
        var heightUnit = DimensionsManager.Instance.UsingImperialSystem ? height * (1 / 25.4f) : height;
        var depthUnit = DimensionsManager.Instance.UsingImperialSystem ? depth * (1 / 25.4f) : depth;

        // Both the value and the label are set so the field shows the clamped size at once. The
        // unit suffix is one that the number regex in SetPlatformSizeFromInputs steps over when
        // the text is read back.
        resizePlatformControlUI.platformWidthInput.value = DimensionsManager.Instance.UsingImperialSystem ? widthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : widthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";
        resizePlatformControlUI.platformWidthInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? widthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : widthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";
        

        resizePlatformControlUI.platformHeightInput.value = DimensionsManager.Instance.UsingImperialSystem ? heightUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : heightUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";
        resizePlatformControlUI.platformHeightInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? heightUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : heightUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";


        resizePlatformControlUI.platformDepthInput.value = DimensionsManager.Instance.UsingImperialSystem ? depthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : depthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";
        resizePlatformControlUI.platformDepthInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? depthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + " \"" : depthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + " [sup]mm";

        // The factor 0.034375 equals 2.75 / 80, so a width of 160 gives an x scale of 5.5. Width
        // goes to x and height goes to z.
        Vector3 scale = new Vector3(0.034375f * width, 2.75f, 0.034375f * height);//assuming a 80x80mm sphere, scaling 2 is 160x160mm we scale the working plane to match the dimensions of the design area          

        // The 2.75 placed in y above is replaced, leaving the simple platform with a fixed
        // thickness.
        scale.y = 0.5f;
        ReferenceManagerEditor.Instance.simplePlatformObject.transform.localScale = scale;

        // The tiling works out to height / 5 on the texture's x and width / 5 on its y, so a
        // height of 160 gives 32 repeats.
        Vector2 scaling = new Vector2(16f / (80f / height), 16f / (80f / width));
        ReferenceManagerEditor.Instance.CachedSimplePlatformObjectMeshRenderer.material.mainTextureScale = scaling;


        // While loading, only the visuals and inputs are updated. Otherwise voxel designs resize
        // their current frame, and Shaper designs only change their bounds.
        if (!isLoading)
        {
            if(designType == EnuDesignType.Voxel)
            {
                World.Instance.modifyTerrain.voxelObject.ChangeCurrentFrameSize((int)width, (int)height, (int)depth, isLoading);
                
            }
            else if(designType == EnuDesignType.Shaper)
            {
                World.Instance.modifyTerrain.voxelObject.SetBounds((int)width, (int)height, (int)depth);
            }

        }

        return true;
    }


    /// <summary>
    /// Handles the answer to the data-loss popup. Yes applies the stored request with force set to
    /// true, so the check is not run again, then saves the voxel size and notifies the game. No
    /// rewrites the inputs from the current platform size, with unit suffixes that have no space
    /// and no [sup] tag.
    /// </summary>
    public void ConfirmPlatformResize(bool confirm)
    {
        if (confirm)
        {
            // SetPlatformSize takes height first, so _resizeInput.y comes before x.
            SetPlatformSize(_resizeInput.y, _resizeInput.x, _resizeInput.z, ShapeManager.Instance.GetDesign().designType, false, true);
            PlayerPrefs.SetInt("BlockerEditingSizeX", (int)_resizeInput.x);
            PlayerPrefs.SetInt("BlockerEditingSizeY", (int)_resizeInput.y);
            PlayerPrefs.SetInt("BlockerEditingSizeZ", (int)_resizeInput.z);
            if (GameMaker.Instance.activeGame != null)
                GameMaker.Instance.activeGame.PlatformResized();
        }
        else
        {
            float width = GetPlatformWidth();
            float height = GetPlatformHeight();
            float depth = GetPlatformDepth();

            var widthUnit = DimensionsManager.Instance.UsingImperialSystem ? width * (1 / 25.4f) : width;
            var heightUnit = DimensionsManager.Instance.UsingImperialSystem ? height * (1 / 25.4f) : height;
            var depthUnit = DimensionsManager.Instance.UsingImperialSystem ? depth * (1 / 25.4f) : depth;

            resizePlatformControlUI.platformWidthInput.value = DimensionsManager.Instance.UsingImperialSystem ? widthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : widthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";
            resizePlatformControlUI.platformWidthInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? widthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : widthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";

            resizePlatformControlUI.platformHeightInput.value = DimensionsManager.Instance.UsingImperialSystem ? heightUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : heightUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";
            resizePlatformControlUI.platformHeightInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? heightUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : heightUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";

            resizePlatformControlUI.platformDepthInput.value = DimensionsManager.Instance.UsingImperialSystem ? depthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : depthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";
            resizePlatformControlUI.platformDepthInput.label.text = DimensionsManager.Instance.UsingImperialSystem ? depthUnit.ToString(DimensionsManager.Instance.ISDecimalType) + "\"" : depthUnit.ToString(DimensionsManager.Instance.MetricDecimalType) + "mm";           
        }

    }

    /// <summary>
    /// These readers reverse the 2.75 / 80 scaling on platformObject: a scale of 5.5 gives 5.5 * 80
    /// / 2.75 = 160 mm. Height is read from z and depth from y.
    /// </summary>
    public float GetPlatformHeight()
    {
        return (ReferenceManagerEditor.Instance.platformObject.transform.localScale.z * 80) / 2.75f;
    }

    public float GetPlatformWidth()
    {
        return (ReferenceManagerEditor.Instance.platformObject.transform.localScale.x * 80) / 2.75f;
    }

    public float GetPlatformDepth()
    {
        return (ReferenceManagerEditor.Instance.platformObject.transform.localScale.y * 80) / 2.75f;
    }

    /// <summary>
    /// A negative factor darkens by multiplying each channel by 1 plus the factor, so -0.25 turns a
    /// red of 0.8 into 0.6. A zero or positive factor moves each channel toward white by that
    /// fraction. The result always has full alpha.
    /// </summary>
    public static Color ChangeColorBrightness(Color color, float correctionFactor)
    {
        float red = color.r;
        float green = color.g;
        float blue = color.b;

        if (correctionFactor < 0)
        {
            correctionFactor = 1 + correctionFactor;
            red *= correctionFactor;
            green *= correctionFactor;
            blue *= correctionFactor;
        }
        else
        {
            red = (1 - red) * correctionFactor + red;
            green = (1 - green) * correctionFactor + green;
            blue = (1 - blue) * correctionFactor + blue;
        }

        return new Color(red, green, blue);
    }
}
