/*
 * Reports the first child's preferred height scaled by Open as the group's height, while the child
 * itself is always laid out at its full preferred height. With Open below 1, the lower part of the
 * child extends past the group's rect. Horizontally, the child is placed at Shift with the group's
 * full width.
 */
#nullable disable
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// The room a vertical disclosure takes: its one member's height times Open, so
/// animating Open between 0 and 1 folds the member in and out.
///
/// Width passes straight through: the member gets the group's full width,
/// offset by Shift.
/// </summary>
internal sealed class FoldBody : LayoutGroup
{
    private float _open = 1f;
    internal float Open
    {
        get { return _open; }
        // Only negative values are clamped. SetDirty queues a layout rebuild, so each animation
        // step reflows the parents.
        set { _open = Mathf.Max(0f, value); SetDirty(); }
    }

    // Horizontal offset of the member within the group.
    private float _shift;
    internal float Shift
    {
        get { return _shift; }
        set { _shift = value; SetDirty(); }
    }

    public override void CalculateLayoutInputHorizontal()
    {
        base.CalculateLayoutInputHorizontal();
        float width = rectChildren.Count > 0
            ? LayoutUtility.GetPreferredWidth(rectChildren[0]) : 0f;
        // Minimum width 0 and preferred width equal to the child's, with no flexible width.
        SetLayoutInputForAxis(0f, width, -1f, 0);
    }

    public override void CalculateLayoutInputVertical()
    {
        float height = rectChildren.Count > 0
            ? LayoutUtility.GetPreferredHeight(rectChildren[0]) * _open : 0f;
        SetLayoutInputForAxis(height, height, -1f, 1);
    }

    public override void SetLayoutHorizontal()
    {
        if (rectChildren.Count > 0)
        {
            SetChildAlongAxis(rectChildren[0], 0, _shift, rectTransform.rect.width);
        }
    }

    public override void SetLayoutVertical()
    {
        if (rectChildren.Count > 0)
        {
            // The child keeps its full height at the top of the group; only the room the group
            // reports shrinks.
            SetChildAlongAxis(rectChildren[0], 1, 0f, LayoutUtility.GetPreferredHeight(rectChildren[0]));
        }
    }
}
