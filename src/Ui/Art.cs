/*
 * Builds and caches everything the mod draws at run time: the game's font, found by reflection on
 * its localization manager; a text filter that swaps glyphs the font cannot draw for ASCII; and
 * sprites and textures computed pixel by pixel from distance functions. Most sprite builders
 * follow one path. They check Made under a key made of their kind and parameters, fill a Color32
 * array from Edge, Stroke or a radial falloff, then hand it to Cut, which uploads it and wraps it
 * in a nine-sliced sprite. Crest, Curtain and the embedded PNGs return plain textures instead.
 * Crest and the PNGs are cached; Curtain builds a new texture on every call.
 */
#nullable disable
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// One hand for everything the mod draws: the game's own font, the palette
/// colours, and every texture here made fresh in code. Game assets are never
/// copied into the project; what you see that looks like game art is this
/// colour, this spacing and this font.
///
/// Textures are cached for the session. Rounded shapes are sliced, so one corner
/// radius serves every panel size; the cache holds a couple of dozen small
/// images and no per-component bitmaps.
/// </summary>
internal static class Art
{
    /// True once the game's localization manager exists, or the font is already
    /// known. A failed lookup counts as ready, so callers never wait on it.
    internal static bool FontReady
    {
        get
        {
            if (_font != null)
            {
                return true;
            }
            try
            {
                // A non-null singleton means the game has created its localization manager, which
                // is the same instance Font reads the default font asset from.
                return AccessTools.Field(typeof(LocalizationManager), "_instance").GetValue(null) != null;
            }
            catch (System.Exception)
            {
                return true;
            }
        }
    }

    /// The game's own TMP font asset when it has loaded: the mod keeps the face
    /// already on every game panel, so nothing is bundled.
    private static TMP_FontAsset _font;
    internal static TMP_FontAsset Font
    {
        get
        {
            if (_font != null)
            {
                return _font;
            }
            try
            {
                // The ?. covers a missing field, and a null result covers a manager not yet
                // created; in both cases _font stays null here and drops to TMP's default below.
                object loc = AccessTools.Field(typeof(LocalizationManager), "_instance")?.GetValue(null);
                if (loc != null)
                {
                    _font = AccessTools.Field(typeof(LocalizationManager), "_defaultFontAsset")?.GetValue(loc) as TMP_FontAsset;
                }
            }
            catch (System.Exception)
            {
                // Fall through to the TMP default below.
            }
            if (_font == null)
            {
                // The fallback is stored in _font as well, so a read made before the game's
                // manager exists keeps TMP's default font for the rest of the session, and
                // FontReady reports true from then on.
                _font = TMP_Settings.defaultFontAsset;
            }
            return _font;
        }
    }

    /// Glyphs the game's font may not draw, mapped to ASCII. Each glyph is looked
    /// up once (fallbacks included) and the answer cached. Only runs when one of
    /// the listed glyphs is actually present in the string, so plain text stays free.
    private static readonly char[] Special = { '…', '€', '·', '→', '„', '”', '«', '»', '—', '−' };
    /// <summary>
    /// Index-aligned with Special: Special[i] is replaced by Plain[i], and both arrays hold ten
    /// entries.
    /// </summary>
    private static readonly string[] Plain = { "...", "EUR", "-", "->", "\"", "\"", "\"", "\"", "-", "-" };
    /// <summary>
    /// Per-glyph answer from the font, kept whether true or false, so a glyph the font lacks is not
    /// searched for again.
    /// </summary>
    private static readonly Dictionary<char, bool> Glyphs = new();

    internal static string Safe(string text)
    {
        // Null or empty text comes back unchanged, and so does all text when no font is available
        // at all.
        if (string.IsNullOrEmpty(text) || Font == null)
        {
            return text;
        }
        for (int i = 0; i < Special.Length; i++)
        {
            char mark = Special[i];
            // Every Special entry is tested, but the font is queried only for glyphs that occur in
            // this text.
            if (text.IndexOf(mark) < 0)
            {
                continue;
            }
            if (!Glyphs.TryGetValue(mark, out bool drawn))
            {
                drawn = Font.HasCharacter(mark, true, true);
                Glyphs[mark] = drawn;
            }
            if (!drawn)
            {
                // Replaces every occurrence. For example, "5 €" becomes "5 EUR" when the font
                // lacks the euro sign.
                text = text.Replace(mark.ToString(), Plain[i]);
            }
        }
        return text;
    }

    private static readonly Dictionary<string, Sprite> Made = new();

    /// A white rounded rectangle, solid or hollow with a stroke, drawn at 4x and
    /// sliced so it stretches to any size. Cached per radius and stroke.
    internal static Sprite Box(float radius, float stroke = 0f)
    {
        const int scale = Fine;
        string key = "box" + radius + "/" + stroke;
        if (Made.TryGetValue(key, out Sprite cached))
        {
            return cached;
        }
        // Worked example for radius 4: inset 16 and size 36, so the texture is 36 by 36. Cut's
        // border of 17 on each side leaves a 2-pixel middle strip that stretches to any panel
        // size.
        int inset = Mathf.CeilToInt(radius * scale);
        int size = inset * 2 + scale;
        float centre = size * 0.5f;
        // Corner radius in texture pixels. Edge is given the texture's full half-size, so the
        // rounded rectangle touches the texture border.
        float round = radius * scale;
        float line = stroke * scale;
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float edge = Edge(x + 0.5f - centre, y + 0.5f - centre, centre, centre, round);
                // Edge is negative inside the shape. Cover is 1 more than half a pixel inside, 0
                // more than half a pixel outside, and ramps linearly between: a one-pixel
                // anti-aliased rim.
                float cover = Mathf.Clamp01(0.5f - edge);
                if (line > 0f)
                {
                    // The second factor is 0 deeper than line + 0.5 pixels inside the edge, so
                    // only a band about line pixels wide survives. Stroke 1 at 4x leaves a 4-pixel
                    // ring.
                    cover *= Mathf.Clamp01(0.5f + edge + line);
                }
                // White with only alpha varying, so an Image's colour tints the shape to any
                // palette colour.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(cover * 255f + 0.5f));
            }
        }
        // The border of inset + 1 keeps each whole corner, plus one pixel, out of the stretched
        // middle.
        cached = Cut(pixels, size, size, inset + 1, scale);
        Made[key] = cached;
        return cached;
    }

    /// A rounded rectangle whose edge fades out softly over `blur`, drawn at 2x.
    internal static Sprite Haze(float radius, float blur)
    {
        const int scale = 2;
        string key = "haze" + radius + "/" + blur;
        if (Made.TryGetValue(key, out Sprite cached))
        {
            return cached;
        }
        // Worked example for radius 4 and blur 6: inset 20, size 44, centre 22, half 10, corner 8.
        // The fade runs from 6 pixels inside the rectangle's edge to 6 outside, ending 16 from
        // centre, 6 short of the border.
        int inset = Mathf.CeilToInt((radius + blur) * scale);
        int size = inset * 2 + 4;
        float centre = size * 0.5f;
        // The rectangle is pulled in by blur * 2 texture pixels (blur points at 2x), so the outer
        // half of the fade fits inside the texture.
        float half = centre - blur * 2f;
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float edge = Edge(x + 0.5f - centre, y + 0.5f - centre, half, half, radius * scale);
                // Distance scaled by the fade width of blur * 2 texture pixels. Away is 1 at blur
                // pixels inside the edge and 0 at blur pixels outside.
                float away = Mathf.Clamp01(0.5f - edge / (blur * 2f));
                // Smoothstep, so the fade eases in and out instead of ending in a hard linear
                // crease.
                float soft = away * away * (3f - 2f * away);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(soft * 255f + 0.5f));
            }
        }
        cached = Cut(pixels, size, size, inset + 1, scale);
        Made[key] = cached;
        return cached;
    }

    /// A small rounded shape: the box with a 4px radius.
    internal static Sprite Dot => Box(4f);

    /// A neutral, very soft disc - the cheap blur.
    internal static Sprite Glow
    {
        get
        {
            if (Made.TryGetValue("glow", out Sprite cached))
            {
                return cached;
            }
            const int size = 64;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres to -1..1 on both axes, so r is 0 at the centre and 1 at
                    // the middle of each side.
                    float u = (x + 0.5f) / size * 2f - 1f;
                    float v = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // A Gaussian falloff multiplied by a cut that is 1 up to r = 5/6 and drops to
                    // 0 at r = 1, so the disc's rim and the corners are fully transparent.
                    float alpha = Mathf.Exp(-r * r * 4.5f) * Mathf.Clamp01((1f - r) * 6f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f + 0.5f));
                }
            }
            // Border 0: the glow is not sliced and scales as a whole picture.
            cached = Cut(pixels, size, size, 0, 4);
            Made["glow"] = cached;
            return cached;
        }
    }

    /// Colour that follows a rounded rectangle: green, teal, violet in order across,
    /// each band soft into the next, with the same anti-aliased silhouette as `Box`.
    /// A Gradient fills a bounding box, so over this shape it would show past the corners.
    internal static Sprite Aurora(float radius)
    {
        const int scale = Fine;
        // Fixed width of 384 pixels across which the colours run. The height comes from the radius
        // as in Box: radius 4 gives 36 rows.
        const int size = 384;
        string key = "aurora" + radius;
        if (Made.TryGetValue(key, out Sprite cached))
        {
            return cached;
        }
        int inset = Mathf.CeilToInt(radius * scale);
        int tall = inset * 2 + scale;
        float cx = size * 0.5f;
        float cy = tall * 0.5f;
        float round = radius * scale;
        Color32[] pixels = new Color32[size * tall];
        for (int x = 0; x < size; x++)
        {
            float across = x / (float)(size - 1);
            // Green to teal over the first 55% of the width, then teal to violet over the rest. A
            // column at 0.275 across is halfway between green and teal.
            Color hue = across < 0.55f
                ? Color.Lerp(Palette.Green, Palette.Teal, across / 0.55f)
                : Color.Lerp(Palette.Teal, Palette.Violet, (across - 0.55f) / 0.45f);
            for (int y = 0; y < tall; y++)
            {
                float edge = Edge(x + 0.5f - cx, y + 0.5f - cy, cx, cy, round);
                float cover = Mathf.Clamp01(0.5f - edge);
                // The hue is stored in the pixels, unlike the white sprites, so an Image colour
                // multiplies it rather than supplying it.
                pixels[y * size + x] = new Color32(
                    (byte)(hue.r * 255f + 0.5f),
                    (byte)(hue.g * 255f + 0.5f),
                    (byte)(hue.b * 255f + 0.5f),
                    (byte)(cover * 255f + 0.5f));
            }
        }
        // Sliced like Box: the inset + 1 columns at each end keep their hues, and the middle band
        // stretches with the width.
        cached = Cut(pixels, size, tall, inset + 1, scale);
        Made[key] = cached;
        return cached;
    }

    /// <summary>
    /// Signed distance to a rounded rectangle centred on the origin, with half-extent halfW by
    /// halfH including the corners: negative inside, zero on the outline. Example: half-extent 18,
    /// round 16, point (18, 0) gives dx 16, dy -2, so the result is 16 + 0 - 16 = 0, on the edge.
    /// </summary>
    private static float Edge(float px, float py, float halfW, float halfH, float round)
    {
        float dx = Mathf.Abs(px) - (halfW - round);
        float dy = Mathf.Abs(py) - (halfH - round);
        float ox = Mathf.Max(dx, 0f);
        float oy = Mathf.Max(dy, 0f);
        return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - round;
    }

    private static Sprite Cut(Color32[] pixels, int width, int height, int border, int scale)
    {
        // HideAndDontSave keeps the texture out of the hierarchy and out of Unity's unused-asset
        // unloading, so the session cache keeps it alive across scene loads.
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        texture.SetPixels32(pixels);
        // No mipmaps, and the CPU copy is released, so the pixels cannot be read back afterwards.
        texture.Apply(false, true);
        // Pixels per unit of 100 * scale makes a sprite drawn at 2x or 4x come out the same size
        // as a 1x one. FullRect gives the quad mesh that slicing needs, and the Vector4 border is
        // left, bottom, right, top.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height),
            new Vector2(0.5f, 0.5f), 100f * scale, 0, SpriteMeshType.FullRect,
            new Vector4(border, border, border, border));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// A thin hollow circle, soft, over transparency.
    internal static Sprite Ring
    {
        get
        {
            if (Made.TryGetValue("ring", out Sprite cached))
            {
                return cached;
            }
            const int size = 64;
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - size * 0.5f;
                    float dy = y + 0.5f - size * 0.5f;
                    // Distance from the circle of radius 28 pixels (64 * 0.4375) through the
                    // texture.
                    float d = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - size * 0.4375f);
                    // Fully opaque within 1.2 pixels of the circle, fading to nothing at 2.2, so
                    // the line is about 4.4 pixels wide.
                    float cover = Mathf.Clamp01(2.2f - d);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(cover * 255f + 0.5f));
                }
            }
            cached = Cut(pixels, size, size, 0, 4);
            Made["ring"] = cached;
            return cached;
        }
    }

    /// A check mark: two joined strokes, white where they run, transparent around them.
    internal static Sprite Check
    {
        get
        {
            if (Made.TryGetValue("check", out Sprite cached))
            {
                return cached;
            }
            const int size = 64;
            // Points in 0..1 texture space with y up: a on the left, b lower in the middle, c at
            // the upper right, forming the two arms of the mark.
            Vector2 a = new(0.18f, 0.52f);
            Vector2 b = new(0.41f, 0.28f);
            Vector2 c = new(0.83f, 0.74f);
            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new((x + 0.5f) / size, (y + 0.5f) / size);
                    // Distance to the nearer arm less a half-thickness of 0.085, about 5.4 of the
                    // 64 pixels.
                    float d = Mathf.Min(Stroke(p, a, b), Stroke(p, b, c)) - 0.085f;
                    // Multiplying by size turns the distance into pixels, giving a one-pixel
                    // anti-aliased edge as in Box.
                    float cover = Mathf.Clamp01(0.5f - d * size);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(cover * 255f + 0.5f));
                }
            }
            cached = Cut(pixels, size, size, 0, 4);
            Made["check"] = cached;
            return cached;
        }
    }

    private static float Stroke(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Projects p onto the segment and clamps to its ends, so the distance is to the segment,
        // not to the infinite line.
        float along = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
        return (p - (a + ab * along)).magnitude;
    }

    /// A 64 by 16 band of waves that tiles across.
    private static Texture2D _crest;
    internal static Texture2D Crest()
    {
        if (_crest != null)
        {
            return _crest;
        }
        const int wide = 64;
        const int tall = 16;
        Color32[] pixels = new Color32[wide * tall];
        for (int x = 0; x < wide; x++)
        {
            // Two full sine periods across the 64 columns, so the first and last columns match
            // when the texture repeats. The wave height stays between 0.35 and 0.85 of the 16
            // rows.
            float rise = tall * (0.6f + 0.25f * Mathf.Sin((x + 0.5f) / wide * Mathf.PI * 4f));
            for (int y = 0; y < tall; y++)
            {
                // Rows below the wave line are opaque, with a one-pixel fade at the line itself.
                float cover = Mathf.Clamp01(rise - y);
                pixels[y * wide + x] = new Color32(255, 255, 255, (byte)(cover * 255f + 0.5f));
            }
        }
        _crest = new Texture2D(wide, tall, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        _crest.SetPixels32(pixels);
        _crest.Apply(false, true);
        return _crest;
    }

    /// A wide, thin band of green, teal and violet, clear at both ends and fading
    /// out toward its bottom row.
    internal static Texture2D Curtain()
    {
        Color[] hues = { new(0, 0, 0, 0), Palette.Alpha(Palette.Green, 0.55f),
            Palette.Alpha(Palette.Teal, 0.45f), Palette.Alpha(Palette.Violet, 0.5f), new(0, 0, 0, 0) };
        float[] at = { 0f, 0.22f, 0.45f, 0.7f, 1f };
        const int wide = 256;
        const int tall = 32;
        Color32[] pixels = new Color32[wide * tall];
        for (int x = 0; x < wide; x++)
        {
            float across = x / (float)(wide - 1);
            int seg = 0;
            // Finds the stop segment holding this column. Seg stops at 3, so the last segment
            // spans 0.7 to 1. Example: 0.5 across lands in segment 2 (0.45 to 0.7) with t = 0.2,
            // one fifth of the way from teal to violet.
            while (seg < at.Length - 2 && across > at[seg + 1]) { seg++; }
            float t = Mathf.InverseLerp(at[seg], at[seg + 1], across);
            Color a = hues[seg], b = hues[seg + 1];
            // The end stops are transparent black: take the neighbour's colour so
            // the fade does not run through black.
            if (a.a == 0f) { a = new Color(b.r, b.g, b.b, 0f); }
            if (b.a == 0f) { b = new Color(a.r, a.g, a.b, 0f); }
            Color hue = Color.Lerp(a, b, t);
            for (int y = 0; y < tall; y++)
            {
                // Row 0 is the bottom in Unity's pixel order, so alpha there is 0, rising to the
                // full stop alpha at the top row.
                float cover = y / (float)(tall - 1);
                Color32 put = new Color(hue.r, hue.g, hue.b, hue.a * cover);
                pixels[y * wide + x] = put;
            }
        }
        Texture2D bar = new(wide, tall, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        bar.SetPixels32(pixels);
        bar.Apply(false, true);
        return bar;
    }

    /// An embedded PNG as a whole-picture sprite, cached on its name. The room
    /// counts in points, not pixels, so the picture shows the same size at any scale.
    internal static Sprite Picture(string name)
    {
        string key = "pic" + name;
        if (Made.TryGetValue(key, out Sprite cached))
        {
            return cached;
        }
        Texture2D texture = Texture(name);
        if (texture == null)
        {
            return null;
        }
        // 400 pixels per unit equals Cut's 100 * 4 for the 4x sprites. No border is set, so the
        // picture scales whole. A missing texture returns null without adding a sprite to the
        // cache.
        cached = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f), 100f * Fine, 0, SpriteMeshType.FullRect);
        cached.hideFlags = HideFlags.HideAndDontSave;
        Made[key] = cached;
        return cached;
    }

    /// PNGs embedded in the assembly, loaded once and cached by name; a missing
    /// one is cached as null too.
    internal static Texture2D Texture(string name)
    {
        if (Loaded.TryGetValue(name, out Texture2D cached))
        {
            return cached;
        }
        using Stream stream = typeof(Art).Assembly.GetManifestResourceStream(ResourcePrefix + name + ".png");
        if (stream == null)
        {
            Loaded[name] = null;
            return null;
        }
        byte[] png = new byte[stream.Length];
        // Stream.Read may return fewer bytes than asked, so reading loops until the buffer is
        // full. Reaching the end of the stream early stops the loop.
        for (int filled = 0; filled < png.Length;)
        {
            int read = stream.Read(png, filled, png.Length - filled);
            if (read <= 0)
            {
                break;
            }
            filled += read;
        }
        // The 2 by 2 size is a placeholder: LoadImage resizes the texture to the PNG. Mipmaps with
        // trilinear filtering keep the picture smooth when it is drawn smaller.
        Texture2D made = new(2, 2, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };
        ImageConversion.LoadImage(made, png, false);
        Loaded[name] = made;
        return made;
    }

    private const int Fine = 4;
    private const string ResourcePrefix = "kfit.";
    private static readonly Dictionary<string, Texture2D> Loaded = new();
}
