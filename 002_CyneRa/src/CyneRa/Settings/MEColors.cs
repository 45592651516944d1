using UnityEngine;

namespace CyneRa.Settings
{
    /// <summary>The game's named colours by enum, as the scene's Colours holds them.</summary>
    public static class MEColors
    {
        public enum EnuMEColors
        {
            Turquoise,
            Turquoise50,
        }

        public static Color GetColor(EnuMEColors colour)
        {
            switch (colour)
            {
                case EnuMEColors.Turquoise50:
                    return Colours.Instance.turquoise50;
                default:
                    return Colours.Instance.turquoise;
            }
        }
    }
}
