/*
 * Static helpers that create and set up UI objects. Node makes a named rect child on its parent's
 * layer. Paint, Text and the layout-group helpers each add and configure one component, while Size
 * and Pad supply layout numbers. Layer chains Node, Fill and Paint into a full-size picture that
 * layout ignores. Text attaches the font and the text-mark sheet only if they already exist when
 * it runs, so text built before the marks are registered gets no sprite asset from here.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// The handful of constructions the surface is built from; everything else is data.
///
/// A rect is given its final anchors and its layout strip at the moment it is created - there is no
/// default rect built and then patched - because a panel reads top to bottom and a second pass over
/// the same objects would be a second pass to keep in step.
/// </summary>
internal static class Make
{
    /// <summary>
    /// A rect child, on the layer the root is on so nothing in between changes the camera it is drawn by.
    /// </summary>
    internal static RectTransform Node(string name, Transform parent)
    {
        GameObject go = new(name, typeof(RectTransform))
        {
            layer = parent != null ? parent.gameObject.layer : 5,
        };

        RectTransform rect = (RectTransform)go.transform;
        if (parent != null)
        {
            // Passing false keeps the rect's local position, rotation and scale instead of
            // adjusting them to hold its world placement under the new parent.
            rect.SetParent(parent, false);
        }

        return rect;
    }

    /// <summary>
    /// A picture surface. A picture with borders is sliced, so its edges stay intact at any size.
    /// </summary>
    internal static Image Paint(RectTransform rect, Sprite sprite, Color color, bool catchesPointer = false)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        // A sprite with any non-zero border is drawn nine-sliced; no sprite, or a sprite with no
        // border, is drawn plain.
        image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        image.color = color;
        // Pictures ignore the pointer unless asked, so they do not block clicks meant for what
        // lies behind them.
        image.raycastTarget = catchesPointer;
        return image;
    }

    /// <summary>
    /// A layer: picture, anchored over the rect it is given. Layout may give it to the parent by not counting it.
    /// </summary>
    internal static Image Layer(string name, Transform parent, Sprite sprite, Color color)
    {
        RectTransform rect = Node(name, parent);
        Fill(rect);
        // Excluded from the parent's layout group, so a background layer does not take a slot in a
        // row or column.
        rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        return Paint(rect, sprite, color);
    }

    internal static void Fill(RectTransform rect, float inset = 0f)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // An inset of 3 gives offsets (3,3) and (-3,-3): a 3-unit margin on every side of the
        // parent.
        rect.offsetMin = new Vector2(inset, inset);
        rect.offsetMax = new Vector2(-inset, -inset);
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, float size, Color color, bool bold,
        TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
    {
        TextMeshProUGUI text = Node(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        if (Art.Font != null)
        {
            text.font = Art.Font;
        }

        if (Marks.Sheet != null)
        {
            text.spriteAsset = Marks.Sheet;
        }

        text.fontSize = size;
        text.color = color;
        text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        text.alignment = align;
        // Text stays on one line and ends in an ellipsis when too long. It is not a pointer
        // target, and rich text is on so that mark tags render.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.richText = true;
        text.raycastTarget = false;
        text.extraPadding = true;
        return text;
    }

    /// <summary>
    /// Top to bottom, packed from the top, each child filling the width.
    /// </summary>
    internal static VerticalLayoutGroup Column(RectTransform rect, float spacing, RectOffset padding = null)
    {
        VerticalLayoutGroup group = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        group.padding = padding ?? new RectOffset();
        // The group sets each child's width and height from its layout sizes; widths stretch to
        // the column, and heights stay at preferred.
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;
        group.childAlignment = TextAnchor.UpperLeft;
        return group;
    }

    /// <summary>
    /// Left to right, centred, each child at its own size unless it asks to be wider.
    /// </summary>
    internal static HorizontalLayoutGroup Row(RectTransform rect, float spacing, RectOffset padding = null,
        TextAnchor align = TextAnchor.MiddleLeft)
    {
        HorizontalLayoutGroup group = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = spacing;
        group.padding = padding ?? new RectOffset();
        group.childControlWidth = true;
        group.childControlHeight = true;
        // Unlike Column, spare width goes only to children with a flexible width, such as one
        // given flexWidth through Size.
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        group.childAlignment = align;
        return group;
    }

    /// <summary>
    /// A negative argument leaves that setting untouched, so Size(part, height: 30) changes only
    /// the height. An existing LayoutElement is reused, including one that already marks the part
    /// as ignored by layout.
    /// </summary>
    internal static LayoutElement Size(Component part, float width = -1f, float height = -1f, float flexWidth = -1f)
    {
        LayoutElement element = part.GetComponent<LayoutElement>();
        if (element == null)
        {
            element = part.gameObject.AddComponent<LayoutElement>();
        }

        if (width >= 0f)
        {
            // Setting min as well as preferred stops the layout from shrinking the part below the
            // asked size.
            element.minWidth = width;
            element.preferredWidth = width;
        }

        if (height >= 0f)
        {
            element.minHeight = height;
            element.preferredHeight = height;
        }

        if (flexWidth >= 0f)
        {
            element.flexibleWidth = flexWidth;
        }

        return element;
    }

    /// <summary>
    /// Arguments follow RectOffset's order: left, right, top, bottom.
    /// </summary>
    internal static RectOffset Pad(int left, int right, int top, int bottom) => new(left, right, top, bottom);
}
