/// <summary>
/// Brightens or darkens a color by scaling its RGB channels with a signed factor, leaving alpha
/// unchanged.
/// </summary>
public static class ColorExtension {
    public static UnityEngine.Color ChangeColorBrightness(this UnityEngine.Color color, float correctionFactor) {
        float red = color.r;
        float green = color.g;
        float blue = color.b;

        // Both branches multiply by 1 + factor: 0.5 gives ×1.5, -0.5 gives ×0.5, and zero leaves
        // the color as is.
        if (correctionFactor > 0) {
            correctionFactor = 1 + correctionFactor;
            red *= correctionFactor;
            green *= correctionFactor;
            blue *= correctionFactor;
        } else if (correctionFactor < 0) {
            red *= (1 + correctionFactor);
            green *= (1 + correctionFactor);
            blue *= (1 + correctionFactor);
        }

        return new UnityEngine.Color(red, green, blue, color.a);
    }
}
