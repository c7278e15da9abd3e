/*
 * Holds the shared colours for the mod's screens as static read-only fields, plus three helpers
 * that build and convert them. Hex turns a 24-bit RGB number into an opaque Color. Alpha keeps a
 * colour's RGB and replaces its opacity. Tag turns a colour into a lowercase "#rrggbb" string.
 * Fields that need transparency are built from fractions of 255 with an explicit alpha, because
 * Hex always gives full opacity.
 */
using UnityEngine;

namespace KingFishersIslandTools.Ui;

internal static class Palette
{
    internal static readonly Color Green = Hex(0x4EF0A6);
    internal static readonly Color Teal = Hex(0x36C9D8);
    internal static readonly Color Violet = Hex(0x8C7CFF);
    internal static readonly Color Red = Hex(0xFF5A6E);
    internal static readonly Color Amber = Hex(0xFFC95C);
    internal static readonly Color Blue = Hex(0x5AA6FF);
    internal static readonly Color Text = Hex(0xE9F1F7);
    internal static readonly Color TextDim = Hex(0x7F91A3);
    internal static readonly Color Caption = Hex(0x8EA0B2);
    internal static readonly Color Heading = Hex(0x8FA3B6);
    internal static readonly Color Ink = Hex(0x0B1220);
    internal static readonly Color Bad = Hex(0xFF8D9B);
    internal static readonly Color Warn = Hex(0xFF8090);
    internal static readonly Color Tell = Hex(0x7FDCEA);
    internal static readonly Color Balance = Hex(0xA9C6D6);
    internal static readonly Color Muted = Hex(0xC9D4DE);
    internal static readonly Color TabHover = Hex(0xCFE0EC);
    internal static readonly Color Cook = Hex(0xFF9A3C);
    internal static readonly Color Placeholder = Hex(0x6F8296);
    /// <summary>
    /// Hex cannot carry opacity, so each channel is written as a fraction of 255, with the alpha as
    /// the fourth argument.
    /// </summary>
    internal static readonly Color ScrollBar = new(200f / 255f, 220f / 255f, 235f / 255f, 0.42f);

    // Panels and controls.
    internal static readonly Color Panel = new(13f / 255f, 22f / 255f, 38f / 255f, 0.92f);
    internal static readonly Color PanelEdge = new(140f / 255f, 200f / 255f, 230f / 255f, 0.14f);
    internal static readonly Color Shadow = new(0f, 0f, 0f, 0.45f);
    internal static readonly Color Divider = new(1f, 1f, 1f, 0.06f);
    internal static readonly Color RowHover = new(1f, 1f, 1f, 0.035f);
    internal static readonly Color Field = new(0f, 0f, 0f, 0.35f);
    internal static readonly Color FieldEdge = Hex(0x2A3A52);
    internal static readonly Color TrackOff = Hex(0x1A2638);
    internal static readonly Color TrackEdge = Hex(0x2E405A);
    internal static readonly Color KnobOff = Hex(0x5D6F84);
    internal static readonly Color KnobOn = Hex(0xEAFFF6);
    internal static readonly Color SegOn = Hex(0x1C2B42);
    internal static readonly Color SegText = Hex(0xB9C7D4);

    // Keys.
    internal static readonly Color KeyFace = SegOn;
    internal static readonly Color KeyHover = Hex(0x243A5A);
    internal static readonly Color KeyPulse = Hex(0x2B4A70);
    internal static readonly Color KeyBad = Hex(0x4A1C26);
    internal static readonly Color KeyRim = Hex(0x3A4F6E);
    internal static readonly Color KeyBase = Hex(0x0A1424);

    internal static readonly Color TipBack = Hex(0x06101C);
    internal static readonly Color TipText = Hex(0xEAF6FF);
    internal static readonly Color Down = Hex(0x6D7A88);
    /// <summary>
    /// Copies TabHover, so it depends on declaration order in the same way as KeyFace.
    /// </summary>
    internal static readonly Color TagText = TabHover;
    internal static readonly Color TagBack = new(1f, 1f, 1f, 0.080f);
    internal static readonly Color AfkBack = new(1f, 201f / 255f, 92f / 255f, 0.12f);
    internal static readonly Color DownText = Hex(0xC3CCD6);
    internal static readonly Color DownBack = new(160f / 255f, 170f / 255f, 185f / 255f, 0.16f);
    internal static readonly Color Splash = Hex(0xB9B0FF);

    /// <summary>
    /// Takes bits 16 to 23 as red, 8 to 15 as green and 0 to 7 as blue; higher bits are masked
    /// away. For example, 0xFF8000 gives r = 1, g = 128/255 ≈ 0.502 and b = 0, with alpha left at
    /// 1.
    /// </summary>
    internal static Color Hex(int rgb) => new(
        ((rgb >> 16) & 0xFF) / 255f,
        ((rgb >> 8) & 0xFF) / 255f,
        (rgb & 0xFF) / 255f);

    /// <summary>
    /// Builds a new colour rather than changing the one passed in. For example, Alpha(Color.black,
    /// 0.3f) gives black at 30% opacity.
    /// </summary>
    internal static Color Alpha(Color color, float alpha) => new(color.r, color.g, color.b, alpha);

    /// <summary>
    /// ToHtmlStringRGB gives six uppercase hex digits and drops alpha, so pure red comes out as
    /// "#ff0000" whatever its opacity.
    /// </summary>
    internal static string Tag(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color).ToLowerInvariant();
}
