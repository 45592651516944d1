using UnityEngine;

namespace CyneRa.Settings
{
    /// <summary>The game's named colours (the editor camera's background among them).</summary>
    public static class MEColors
    {
        public enum EnuMEColors
        {
            Turquoise,
            Turquoise50
        }

        /// <summary>Turquoise, and the same at half strength.</summary>
        public static Color GetColor(EnuMEColors colour)
        {
            Color turquoise = new Color32(64, 224, 208, 255);
            switch (colour)
            {
                case EnuMEColors.Turquoise50:
                    return new Color(turquoise.r, turquoise.g, turquoise.b, 0.5f);
                default:
                    return turquoise;
            }
        }
    }
}
