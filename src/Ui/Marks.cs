/*
 * Builds a TextMesh Pro sprite asset from the pictures named in Pictures, laid side by side in one
 * texture, and registers it so rich-text sprite tags can draw them inline. Register fills Sheet
 * only when every step succeeds. On a missing shader or an exception it logs a warning and leaves
 * Sheet null, so a later call tries again. Tag builds the tag for an index, and Make.Text attaches
 * Sheet to new text once it exists.
 */
using System;
using HarmonyLib;
using KingFishersIslandTools.Core;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// The pictures to hand the text when words cannot say it.
///
/// They ride on the game's own text renderer: TextMesh Pro draws a sprite as a glyph once
/// a sprite asset is registered under the name a rich-text <c>&lt;sprite&gt;</c> tag asks for. So
/// a picture placed in a line keeps the line's size and its baseline, and a tinted mark takes
/// the line's own colour.
///
/// The sheet is one row of square cells, one per picture.
/// </summary>
internal static class Marks
{
    internal const string AssetName = "KfitMarks";

    /// <summary>
    /// These indices must match the order of Pictures, because the glyph at position i is built
    /// from Pictures[i].
    /// </summary>
    internal const int Person = 0;
    internal const int Arrow = 1;

    const int Cell = 64;

    static readonly string[] Pictures = { "person", "arrow" };

    internal static TMP_SpriteAsset Sheet { get; private set; }

    /// <summary>
    /// The tag for a mark, or nothing before the asset is there - so a caller never has to
    /// ask whether sprites have been registered yet.
    /// </summary>
    internal static string Tag(int index, bool tinted)
        => Sheet == null ? string.Empty : "<sprite=\"" + AssetName + "\" index=" + index + (tinted ? " tint=1>" : ">");

    internal static void Register()
    {
        if (Sheet != null)
        {
            return;
        }

        Texture2D source = null;
        Material material = null;
        TMP_SpriteAsset asset = null;
        try
        {
            // Each picture gets one cell of width and the sheet is one cell high, so two pictures
            // give 128 by 64, with mipmaps.
            source = new(Cell * Pictures.Length, Cell, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };

            // Start from a clear sheet, so a picture that is missing leaves an empty cell.
            Color32[] blank = new Color32[source.width * source.height];
            source.SetPixels32(blank);

            for (int i = 0; i < Pictures.Length; i++)
            {
                Texture2D picture = Art.Texture(Pictures[i]);
                // A picture of any other size is skipped, and its cell stays clear.
                if (picture != null && picture.width == Cell && picture.height == Cell)
                {
                    source.SetPixels32(i * Cell, 0, Cell, Cell, picture.GetPixels32());
                }
            }

            // Builds the mipmaps and drops the CPU-side copy of the pixels, so the sheet cannot be
            // written again after this.
            source.Apply(true, true);

            // The sprite shader, or failing that the one the default sprite sheet uses.
            Shader shader = Shader.Find("TextMeshPro/Sprite");
            if (shader == null && TMP_Settings.defaultSpriteAsset != null && TMP_Settings.defaultSpriteAsset.material != null)
            {
                shader = TMP_Settings.defaultSpriteAsset.material.shader;
            }

            if (shader == null)
            {
                IslandPlugin.Log.LogWarning("Text sprite shader not found; text marks are left out.");
                return;
            }

            material = new(shader)
            {
                hideFlags = HideFlags.HideAndDontSave,
            };

            material.SetTexture(ShaderUtilities.ID_MainTex, source);

            asset = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            asset.name = AssetName;
            asset.hideFlags = HideFlags.HideAndDontSave;

            // The version field is not public, so it is set by reflection.
            AccessTools.Field(typeof(TMP_Asset), "m_Version")?.SetValue(asset, "1.1.0");

            asset.spriteSheet = source;
            asset.material = material;

            for (int i = 0; i < Pictures.Length; i++)
            {
                GlyphMetrics metrics = new(Cell, Cell, 0, 55.04f, Cell);
                GlyphRect rect = new(i * Cell, 0, Cell, Cell);
                // Glyph i points at cell i of the sheet.
                TMP_SpriteGlyph glyph = new((uint)i, metrics, rect, 1f, 0);

                asset.spriteGlyphTable.Add(glyph);

                // Every character shares one code value, so marks are found by index or name
                // rather than by a character.
                TMP_SpriteCharacter character = new(SpriteMarker, asset, glyph)
                {
                    name = Pictures[i],
                };

                asset.spriteCharacterTable.Add(character);
            }

            // The lookup tables are rebuilt after both tables are filled and before the asset is
            // registered by name.
            asset.UpdateLookupTables();
            MaterialReferenceManager.AddSpriteAsset(asset);

            // Assigned last, so Tag returns tags only for an asset that is fully set up.
            Sheet = asset;
        }
        catch (Exception ex)
        {
            IslandPlugin.Log.LogWarning("Text marks not ready: " + ex.Message);
        }
        finally
        {
            // What a failed try made is never unloaded by itself, so it goes before the next try.
            if (Sheet == null)
            {
                if (asset != null) UnityEngine.Object.Destroy(asset);
                if (material != null) UnityEngine.Object.Destroy(material);
                if (source != null) UnityEngine.Object.Destroy(source);
            }
        }
    }

    const uint SpriteMarker = 0xFFFEu;
}
