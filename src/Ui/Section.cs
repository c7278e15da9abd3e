/*
 * Builds a titled group as a vertical column. On top is a heading row: a bold uppercase title, a
 * teal count that starts hidden, and a thin teal line whose colour fades between two ends. Below
 * it sits the Inner column. Callers add their rows to Inner rather than to Rect, so the heading
 * always stays first.
 */
using TMPro;
using UnityEngine;

namespace KingFishersIslandTools.Ui;

/// <summary>A heading and the rows under it. The rows live under <see cref="Inner"/>, so a
/// section with nothing in it still shows its heading.</summary>
internal sealed class Section
{
    internal readonly RectTransform Rect;
    internal readonly RectTransform Inner;
    internal readonly TextMeshProUGUI Title;
    internal readonly TextMeshProUGUI Count;

    internal Section(Transform parent, string name)
    {
        Rect = Make.Node(name, parent);
        Make.Column(Rect, 0f, null);

        RectTransform head = Make.Node("Heading", Rect);
        Make.Row(head, 8f, Make.Pad(0, 0, 8, 6), TextAnchor.MiddleLeft);
        Title = Make.Text("Title", head, 11.5f, Palette.Heading, true);
        Title.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        Title.characterSpacing = 10.4f;
        Title.overflowMode = TextOverflowModes.Overflow;
        Count = Make.Text("Count", head, 11.5f, Palette.Teal, true);
        Count.overflowMode = TextOverflowModes.Overflow;
        // Hidden until a caller turns it on.
        Count.gameObject.SetActive(false);

        RectTransform line = Make.Node("Line", head);
        // A minimum width of zero lets the line shrink away when the title and count take up the
        // whole row.
        Make.Size(line, -1f, 1f, 1f).minWidth = 0f;
        SideBlend flush = Make.Paint(line, null, Color.white, false).gameObject.AddComponent<SideBlend>();
        // Blends teal at 35% opacity into fully transparent teal across the line.
        flush.Set(Palette.Alpha(Palette.Teal, 0.35f), new Color(Palette.Teal.r, Palette.Teal.g, Palette.Teal.b, 0f));

        Inner = Make.Node("Inner", Rect);
        Make.Column(Inner, 0f, null);
    }
}
