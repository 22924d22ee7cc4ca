// Stand-in for the MaterialDesignColors library: the Material palette's swatch names the program
// uses, their 500 colours, and the Swatch/Hue types.
using System.Collections.Generic;
using System.Windows.Media;

namespace MaterialDesignColors
{
    public enum MaterialDesignColor
    {
        Red,
        Pink,
        DeepPurple,
        Blue,
        LightBlue,
        Lime,
        Orange,
    }

    public static class SwatchHelper
    {
        /// <summary>The 500 colour of each swatch.</summary>
        public static IReadOnlyDictionary<MaterialDesignColor, Color> Lookup { get; } = new Dictionary<MaterialDesignColor, Color>
        {
            [MaterialDesignColor.Red] = Color.FromRgb(0xF4, 0x43, 0x36),
            [MaterialDesignColor.Pink] = Color.FromRgb(0xE9, 0x1E, 0x63),
            [MaterialDesignColor.DeepPurple] = Color.FromRgb(0x67, 0x3A, 0xB7),
            [MaterialDesignColor.Blue] = Color.FromRgb(0x21, 0x96, 0xF3),
            [MaterialDesignColor.LightBlue] = Color.FromRgb(0x03, 0xA9, 0xF4),
            [MaterialDesignColor.Lime] = Color.FromRgb(0xCD, 0xDC, 0x39),
            [MaterialDesignColor.Orange] = Color.FromRgb(0xFF, 0x98, 0x00),
        };
    }

    public class Hue
    {
        public Color Color { get; }
    }

    /// <summary>A swatch's main hue and, for swatches that have accents, its accent hue.</summary>
    public class Swatch
    {
        public Hue? ExemplarHue { get; }

        public Hue? SecondaryExemplarHue { get; }
    }
}
