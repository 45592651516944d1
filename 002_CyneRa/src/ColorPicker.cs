using System.Collections;
using UnityEngine;

/// <summary>
/// A hue/saturation/value colour picker: a hue slider and a saturation-value square with a
/// cursor. activeColor is the picked colour; RefreshCursor shows it, PointAtActiveColor moves the
/// controls to it. The eye dropper (static, one for the whole game) picks the colour under the
/// pointer instead. Colours are kept in player prefs as ints (ColorToInt / IntToColor).
/// </summary>
public class ColorPicker : MonoBehaviour
{
    public static ColorPicker Instance;

    public static bool isEyeDropperEnabled;

    public UISlider hueSlider;
    /// <summary>The saturation-value square; the cursor sits on it.</summary>
    public UIWidget pickerArea;
    public UIWidget cursor;
    public UIWidget preview;
    public GameObject eyeDropperButtonSelected;

    public Color activeColor = Color.white;

    private float _hue;
    private float _saturation;
    private float _value = 1f;
    private bool _pointing;

    void Awake()
    {
        Instance = this;
    }

    void OnEnable()
    {
        // Of the game's pickers, the one on screen is the one the other code talks to.
        Instance = this;
        if (hueSlider != null)
        {
            EventDelegate.Set(hueSlider.onChange, OnHueChanged);
        }
    }

    public static int ColorToInt(Color colour)
    {
        Color32 c = colour;
        return (c.a << 24) | (c.r << 16) | (c.g << 8) | c.b;
    }

    public static Color IntToColor(int value)
    {
        return new Color32((byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF), (byte)((value >> 24) & 0xFF));
    }

    public static void EnableOrDisableDropper(bool enable)
    {
        isEyeDropperEnabled = enable;
        if (Instance != null && Instance.eyeDropperButtonSelected != null)
        {
            Instance.eyeDropperButtonSelected.SetActive(enable);
        }
    }

    /// <summary>
    /// Reads the colour of the screen at a position once the frame is drawn, makes it the active
    /// colour and turns the eye dropper off.
    /// </summary>
    public static IEnumerator GetColorSample(Vector2 position)
    {
        yield return new WaitForEndOfFrame();
        Texture2D sample = new Texture2D(1, 1, TextureFormat.RGB24, false);
        sample.ReadPixels(new Rect(position.x, position.y, 1, 1), 0, 0);
        sample.Apply();
        Color colour = sample.GetPixel(0, 0);
        Object.Destroy(sample);

        EnableOrDisableDropper(false);
        if (Instance != null)
        {
            Instance.activeColor = colour;
            Instance.PointAtActiveColor();
            Instance.RefreshCursor();
        }
    }

    /// <summary>Moves the hue slider and the cursor to the active colour.</summary>
    public void PointAtActiveColor()
    {
        RGBToHSV(activeColor, out _hue, out _saturation, out _value);
        if (hueSlider != null)
        {
            _pointing = true;
            hueSlider.value = _hue;
            _pointing = false;
        }
    }

    /// <summary>Shows the active colour: the cursor's place on the square and the preview.</summary>
    public void RefreshCursor()
    {
        if (cursor != null && pickerArea != null)
        {
            cursor.transform.localPosition = pickerArea.transform.localPosition
                + new Vector3((_saturation - 0.5f) * pickerArea.width, (_value - 0.5f) * pickerArea.height, 0f);
        }
        if (pickerArea != null)
        {
            pickerArea.color = HSVToRGB(_hue, 1f, 1f);
        }
        if (preview != null)
        {
            preview.color = activeColor;
        }
    }

    /// <summary>
    /// The player touched the square at a point given from its bottom-left (0,0) to its top-right
    /// (1,1): that is the saturation and value of the new colour.
    /// </summary>
    public void PickAt(Vector2 normalised)
    {
        _saturation = Mathf.Clamp01(normalised.x);
        _value = Mathf.Clamp01(normalised.y);
        UpdateActiveColor();
    }

    void OnPress(bool pressed)
    {
        if (pressed)
        {
            PickAtPointer();
        }
    }

    void OnDrag(Vector2 delta)
    {
        PickAtPointer();
    }

    private void PickAtPointer()
    {
        Camera uiCamera = NGUITools.FindCameraForLayer(gameObject.layer);
        if (pickerArea == null || uiCamera == null)
        {
            return;
        }
        Vector3 world = uiCamera.ScreenToWorldPoint(UICamera.currentTouch.pos);
        Vector3 local = pickerArea.transform.InverseTransformPoint(world);
        PickAt(new Vector2(local.x / pickerArea.width + 0.5f, local.y / pickerArea.height + 0.5f));
    }

    private void OnHueChanged()
    {
        if (_pointing)
        {
            return;
        }
        _hue = hueSlider.value;
        UpdateActiveColor();
    }

    private void UpdateActiveColor()
    {
        activeColor = HSVToRGB(_hue, _saturation, _value);
        RefreshCursor();
    }

    private static void RGBToHSV(Color c, out float h, out float s, out float v)
    {
        float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
        float d = max - min;
        v = max;
        s = max > 0f ? d / max : 0f;
        if (d <= 0f)
        {
            h = 0f;
        }
        else if (max == c.r)
        {
            h = ((c.g - c.b) / d) / 6f;
        }
        else if (max == c.g)
        {
            h = (2f + (c.b - c.r) / d) / 6f;
        }
        else
        {
            h = (4f + (c.r - c.g) / d) / 6f;
        }
        if (h < 0f)
        {
            h += 1f;
        }
    }

    private static Color HSVToRGB(float h, float s, float v)
    {
        float h6 = (h - Mathf.Floor(h)) * 6f;
        int sector = (int)h6 % 6;
        float f = h6 - (int)h6;
        float p = v * (1f - s);
        float q = v * (1f - s * f);
        float t = v * (1f - s * (1f - f));
        switch (sector)
        {
            case 0: return new Color(v, t, p);
            case 1: return new Color(q, v, p);
            case 2: return new Color(p, v, t);
            case 3: return new Color(p, q, v);
            case 4: return new Color(t, p, v);
            default: return new Color(v, p, q);
        }
    }
}
