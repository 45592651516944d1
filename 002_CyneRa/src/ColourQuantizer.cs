/*
 * Reduces a stream of colours to a small palette by cutting each channel into coarse ranges: 8 for
 * red, 8 for green and 4 for blue, which gives 256 cells. Callers run Prepare to reset the
 * counters, pass every pixel through AddColor, then call OnGetPalette to get the most used cells,
 * or GetClosestColour to map a single colour. Each channel range keeps a running sum and a count,
 * and its average becomes that range's palette value; cell hits are counted separately so cells
 * can be ranked. Factors is filled in Start, so AddColor can only work after Start has run.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ColourQuantizer : MonoBehaviour
{
    public static ColourQuantizer Instance;

    /// <summary>
    /// Keyed by the 24-bit RGB integer produced by ConvertAlpha; counts how often each exact colour
    /// was added.
    /// </summary>
    protected Dictionary<int, short> UniqueColors = new Dictionary<int, short>();

    /// <summary>
    /// Keyed by the cell index r + 8g + 64b, which ranges from 0 to 255; the value is how many
    /// added colours fell in that cell.
    /// </summary>
    protected Dictionary<int, int> slotIndexCounts = new Dictionary<int, int>();

    private Color32 BackgroundColor = Color.white;

    /// <summary>
    /// Factors[i] = i / 255, a lookup of alpha weights for the 256 possible alpha bytes.
    /// </summary>
    private double[] Factors;

    private const int Alpha = unchecked((int) 0xFF000000);


    private void Awake()
    {
        Instance = this;
    }

    // Use this for initialization
    private void Start()
    {
        Factors = new double[256];
        for (var i = 0; i < 256; i++)
            Factors[i] = i / 255.0;
    }

    /// <summary>
    /// Sums one channel's values over every pixel that falls in one range; the sum and count are
    /// plain ints.
    /// </summary>
    public struct UniformColorSlot
    {
        private int value;
        private int pixelCount;

        public void AddValue(int component)
        {
            value += component;
            pixelCount++;
        }

        /// <summary>
        /// Truncating integer average, or 0 when no pixel reached this slot.
        /// </summary>
        public int GetAverage()
        {
            var ret = 0;
            if (pixelCount > 0)
                ret = pixelCount == 1 ? value : value / pixelCount;
            return ret;
        }
    };

    private UniformColorSlot[] redSlots;
    private UniformColorSlot[] greenSlots;
    private UniformColorSlot[] blueSlots;


    /// <summary>
    /// Must run before AddColor, GetClosestColour or OnGetPalette, because the slot arrays stay
    /// null until created here. The sizes 8, 8 and 4 match the shifts by 5, 5 and 6 in OnAddColor.
    /// </summary>
    public void Prepare()
    {
        UniqueColors.Clear();
        slotIndexCounts.Clear();
        redSlots = new UniformColorSlot[8];
        greenSlots = new UniformColorSlot[8];
        blueSlots = new UniformColorSlot[4];
    }

    public void AddColor(Color32 color)
    {
        int argb;
        color = ConvertAlpha(color, out argb);
        OnAddColor(color, argb);
    }

    protected void OnAddColor(Color32 color, int key)
    {
        if (UniqueColors.ContainsKey(key))
        {
            UniqueColors[key]++;
        }
        else
        {
            UniqueColors.Add(key, 1);
        }

        // The top 3 bits of red and green and the top 2 bits of blue pick the range; for
        // (200,100,50) this gives r=6, g=3, b=0.
        var r = color.r >> 5;
        var g = color.g >> 5;
        var b = color.b >> 6;

        redSlots[r].AddValue(color.r);
        greenSlots[g].AddValue(color.g);
        blueSlots[b].AddValue(color.b);
        // For that example the index is 6 + 3*8 + 0*64 = 30.
        var index = r + g * redSlots.Length + b * redSlots.Length * greenSlots.Length;

        if (slotIndexCounts.ContainsKey(index))
        {
            slotIndexCounts[index]++;
        }
        else
        {
            slotIndexCounts.Add(index, 1);
        }
    }

    public List<Color32> OnGetPalette(int colorCount)
    {
        var result = new List<Color32>();
        var sortedDict = slotIndexCounts.ToList();
        // Sorts descending, so the most used cells come first and survive the cut to colorCount.
        sortedDict.Sort((x, y) => y.Value.CompareTo(x.Value));

        foreach (var pair in sortedDict)
        {
            // Reverses the encoding: 30 gives b = 30/64 = 0, g = 30/8 % 8 = 3, r = 30 % 8 = 6.
            var b = pair.Key / (redSlots.Length * greenSlots.Length);
            var g = pair.Key / redSlots.Length % greenSlots.Length;
            var r = pair.Key % redSlots.Length;
            // Values come from per-channel range averages, not per-cell averages, so two cells
            // that share a red range also share the same red value.
            var c_r = redSlots[r].GetAverage();
            var c_g = greenSlots[g].GetAverage();
            var c_b = blueSlots[b].GetAverage();
            var c = new Color32((byte) c_r, (byte) c_g, (byte) c_b, 255);
            result.Add(c);
        }

        Debug.Log("Got palette with " + result.Count + " colors");
        if (result.Count > colorCount)
            result.RemoveRange(colorCount, result.Count - colorCount);

        return result;
    }

    /// maps the color into a fake color with same alpha
    internal Color32 ConvertAlpha(Color32 color, out int argb)
    {
        // The returned colour is always the input unchanged; only argb reflects the blend against
        // BackgroundColor.
        var newColor = color;
        if (color.a < 0xff)
        {
            var alpha = Factors[color.a];
            var alpha_inv = Factors[0xff - color.a];
            // For example, alpha 128 and red 100 over white give 100*0.502 + 255*0.498 ≈ 177.
            var r = (int) (color.r * alpha + BackgroundColor.r * alpha_inv);
            var g = (int) (color.g * alpha + BackgroundColor.g * alpha_inv);
            var b = (int) (color.b * alpha + BackgroundColor.b * alpha_inv);
            argb = (r << 16) | (g << 8) | b;
            return newColor;
        }

        argb = color.r << 16 | color.g << 8 | color.b;
        return newColor;
    }

    /// <summary>
    /// Returns the averages of the three ranges this colour falls in, based on the colours added
    /// since Prepare; a range that was never hit contributes 0.
    /// </summary>
    public Color32 GetClosestColour(Color32 colour)
    {
        var red = colour.r >> 5;
        var green = colour.g >> 5;
        var blue = colour.b >> 6;

        var r = redSlots[red].GetAverage();
        var g = greenSlots[green].GetAverage();
        var b = blueSlots[blue].GetAverage();

        return new Color32((byte) r, (byte) g, (byte) b, 255);
    }
}
