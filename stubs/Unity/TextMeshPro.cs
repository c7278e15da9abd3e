/*
 * Stand-in for TextMesh Pro (TMPro) and the engine's TextCore glyph types: text components keep
 * their text and settings, an input field keeps its text and raises its events, and a sprite asset
 * keeps its glyph and character tables. Sizes are measured plainly from the character count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public partial class Material
    {
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        public void SetTexture(int id, Texture texture) => _textures[id] = texture;
    }

    public sealed partial class Texture2D
    {
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    SetPixel(x + col, y + row, colors[row * blockWidth + col]);
        }
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphMetrics
    {
        public float width, height, horizontalBearingX, horizontalBearingY, horizontalAdvance;
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width; this.height = height; horizontalBearingX = bearingX;
            horizontalBearingY = bearingY; horizontalAdvance = advance;
        }
    }

    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Bottom, Right, MidlineLeft, Midline, MidlineRight, CaplineLeft }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract class TMP_Asset : ScriptableObject
    {
        private string m_Version;
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public readonly HashSet<char> Characters = new HashSet<char>();
        /// <summary>
        /// Both flags are ignored, and any character below 128 counts as present even if the font
        /// lacks it. TextMesh Pro looks the character up in the asset's tables.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            character < 128 || Characters.Contains(character);
    }

    public sealed class TMP_SpriteGlyph
    {
        /// <summary>
        /// Scale and atlas index are dropped here, while TextMesh Pro stores them on the glyph.
        /// </summary>
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect rect, float scale, int atlasIndex)
        {
            this.index = index; this.metrics = metrics; glyphRect = rect;
        }
        public uint index;
        public GlyphMetrics metrics;
        public GlyphRect glyphRect;
    }

    public sealed class TMP_SpriteCharacter
    {
        /// <summary>
        /// The asset argument is dropped, and TextMesh Pro keeps it on the character. Name stays
        /// null until set, so UpdateLookupTables files such characters under the empty string.
        /// </summary>
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset asset, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode; this.glyph = glyph;
        }
        public uint unicode;
        public TMP_SpriteGlyph glyph;
        public string name;
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteGlyph> spriteGlyphTable { get; } = new List<TMP_SpriteGlyph>();
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; } = new List<TMP_SpriteCharacter>();
        private readonly Dictionary<string, int> _byName = new Dictionary<string, int>();

        public void UpdateLookupTables()
        {
            _byName.Clear();
            for (int i = 0; i < spriteCharacterTable.Count; i++) _byName[spriteCharacterTable[i].name ?? string.Empty] = i;
        }

        public int GetSpriteIndexFromName(string name) => _byName.TryGetValue(name, out int i) ? i : -1;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; } = new TMP_FontAsset { name = "Default" };
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }

    public static class ShaderUtilities
    {
        /// <summary>
        /// A fixed id here, while TextMesh Pro gets it from Shader.PropertyToID at run time.
        /// </summary>
        public static int ID_MainTex = 1;
    }

    public static class MaterialReferenceManager
    {
        internal static readonly Dictionary<string, TMP_SpriteAsset> Sprites = new Dictionary<string, TMP_SpriteAsset>();
        public static void AddSpriteAsset(TMP_SpriteAsset asset) => Sprites[asset.name] = asset;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool extraPadding { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public void SetCharArray(char[] sourceText, int start, int length) => text = new string(sourceText, start, length);

        // Half the font size a character, on one line.
        public Vector2 GetPreferredValues(string value) =>
            new Vector2((value ?? string.Empty).Length * fontSize * 0.5f + margin.x + margin.z, fontSize * 1.2f + margin.y + margin.w);

        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight => GetPreferredValues(text).y;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        public class SelectionEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public bool richText { get; set; }
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public Color selectionColor { get; set; }
        public bool isFocused { get; private set; }
        public SelectionEvent onSelect { get; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; } = new SelectionEvent();
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        /// <summary>Typing into the field: the value is kept within the limit and the change is told.</summary>
        public string text
        {
            get => _text;
            set
            {
                string next = Limit(value);
                if (next == _text) return;
                _text = next;
                Show();
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = Limit(value);
            Show();
        }

        private string Limit(string value)
        {
            value ??= string.Empty;
            if (characterValidation == CharacterValidation.Digit) value = string.Concat(Array.FindAll(value.ToCharArray(), char.IsDigit));
            return characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
        }

        private void Show()
        {
            if (textComponent != null) textComponent.text = _text;
        }

        /// <summary>
        /// Focus turns on at once here. TextMesh Pro's field activates on its next update, so
        /// isFocused stays false until then.
        /// </summary>
        public void ActivateInputField() => OnSelect(null);
        public void DeactivateInputField() => OnDeselect(null);

        public override void OnSelect(BaseEventData eventData)
        {
            isFocused = true;
            onSelect.Invoke(_text);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            isFocused = false;
            onDeselect.Invoke(_text);
        }

        /// <summary>Enter pressed in the field.</summary>
        public void Submit() => onSubmit.Invoke(_text);
    }
}
