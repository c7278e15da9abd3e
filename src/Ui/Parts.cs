/*
 * Small Unity UI helpers. Grip turns left-button drags and double clicks into callbacks, SizeWatch
 * forwards size changes, and FlowRow and ColumnFlow are layout groups. Both groups follow Unity's
 * layout order: horizontal inputs, then vertical inputs, then SetLayoutHorizontal and
 * SetLayoutVertical. Their vertical input is measured against the width the group already has.
 * FlowRow wraps chips into lines greedily. ColumnFlow cuts runs of children into columns with a
 * balanced split found by dynamic programming over prefix sums, reusing arrays that only grow.
 */
#nullable disable
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// Panel grip, built on the event system's drag and click handler interfaces.
/// Only left-button drags count; the offset reported while dragging is measured
/// from the press point. A double click without a drag has its own callback, and
/// disabling the grip mid-drag ends the drag as if it were released.
/// </summary>
internal sealed class Grip : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
{
    internal Action Picked;                    // drag started
    internal Action<Vector2> Moved;            // drag: offset from the press point
    internal Action Dropped;                   // drag ended or grip disabled
    internal Action DoubleClicked;             // double click without a drag

    /// <summary>
    /// Set only by a left-button drag start. It gates Moved and Dropped, so Dropped fires once per
    /// drag.
    /// </summary>
    private bool _held;

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        _held = true;
        Picked?.Invoke();
    }

    public void OnDrag(PointerEventData data)
    {
        if (_held && data.button == PointerEventData.InputButton.Left)
        {
            // Screen-pixel offset from where the press began. A press at (100, 200) with the
            // pointer now at (130, 190) reports (30, -10).
            Moved?.Invoke(data.position - data.pressPosition);
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left)
        {
            Let();
        }
    }

    public void OnPointerClick(PointerEventData data)
    {
        // clickCount is the event system's count of quick successive clicks. The dragging check
        // excludes a click that ends a drag.
        if (data.button == PointerEventData.InputButton.Left && data.clickCount == 2 && !data.dragging)
        {
            DoubleClicked?.Invoke();
        }
    }

    /// <summary>
    /// A grip disabled or destroyed mid-drag still reports Dropped. Clearing _held then keeps a
    /// later OnEndDrag from reporting it twice.
    /// </summary>
    private void OnDisable() => Let();

    private void Let()
    {
        if (_held)
        {
            _held = false;
            Dropped?.Invoke();
        }
    }
}

/// <summary>
/// Tells its owner the instant its rect changes.
/// </summary>
internal sealed class SizeWatch : UIBehaviour
{
    internal Action Changed;

    /// <summary>
    /// Unity calls this when the RectTransform's size changes; the callback passes no arguments, so
    /// handlers read the new rect themselves.
    /// </summary>
    protected override void OnRectTransformDimensionsChange() => Changed?.Invoke();
}

/// <summary>
/// A row of chips that fills its width and wraps rather than overflowing.
///
/// The horizontal input reports the widest chip as the minimum and all chips on
/// one line as the preferred width. Rows wrap greedily at the available width;
/// the vertical input is the height the wrapped lines take.
/// </summary>
internal sealed class FlowRow : LayoutGroup
{
    // Space between chips, both across a line and between lines.
    internal float Gap = 6f;
    // Widest a chip may run. A filter row has bounded labels, but a message line
    // can be one unbroken string and would otherwise take the whole column.
    internal float MaxItem = 150f;

    public override void CalculateLayoutInputHorizontal()
    {
        // The base call rebuilds rectChildren from the active children, and Arrange relies on that
        // list.
        base.CalculateLayoutInputHorizontal();
        float widest = 0f;
        float line = 0f;
        for (int i = 0; i < rectChildren.Count; i++)
        {
            // Example with Gap 6 and chips preferring 80, 200 and 60: the widths become 80, 150
            // and 60, so the minimum is 150 and the preferred width is 80 + 6 + 150 + 6 + 60 =
            // 302, plus padding.
            float w = Mathf.Min(LayoutUtility.GetPreferredWidth(rectChildren[i]), MaxItem);
            widest = Mathf.Max(widest, w);
            line += w + (i > 0 ? Gap : 0f);
        }
        SetLayoutInputForAxis(padding.horizontal + widest, padding.horizontal + line, -1f, 0);
    }

    public override void CalculateLayoutInputVertical()
    {
        // Measures without placing, using the width already given to the group, so the reported
        // height follows the current wrapping.
        float height = Arrange(place: false);
        SetLayoutInputForAxis(height, height, -1f, 1);
    }

    /// <summary>
    /// Both axes place both dimensions, because a child's line and position depend on the widths
    /// before it.
    /// </summary>
    public override void SetLayoutHorizontal() => Arrange(place: true);
    public override void SetLayoutVertical() => Arrange(place: true);

    private float Arrange(bool place)
    {
        int count = rectChildren.Count;
        if (count == 0)
        {
            return 0f;
        }
        float avail = Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);
        float x = 0f;
        float y = 0f;
        float lineHeight = 0f;
        for (int i = 0; i < count; i++)
        {
            RectTransform child = rectChildren[i];
            // Also capped at the line width, so a chip never runs past the group's inner edge.
            float w = Mathf.Min(Mathf.Min(LayoutUtility.GetPreferredWidth(child), MaxItem), avail);
            float h = LayoutUtility.GetPreferredHeight(child);
            // Wraps only when the line already holds a chip, so a chip as wide as the line still
            // gets a line of its own. Example: with 200 available and three 80-wide chips at Gap
            // 6, the third would end at 252 and moves down by the line height plus 6.
            if (x > 0f && x + w > avail + 0.01f)
            {
                x = 0f;
                y += lineHeight + Gap;
                lineHeight = 0f;
            }
            if (place)
            {
                SetChildAlongAxis(child, 0, padding.left + x, w);
                SetChildAlongAxis(child, 1, padding.top + y, h);
            }
            x += w + Gap;
            lineHeight = Mathf.Max(lineHeight, h);
        }
        // The last line's height has not yet been added to y, so it is added here.
        return padding.vertical + y + lineHeight;
    }
}

/// <summary>
/// Children dealt into as many columns as the width holds (each at least Narrowest
/// wide), balanced so the tallest column is as short as possible. A child marked
/// with Spread takes the full width on its own and splits the children around it
/// into separate runs.
/// </summary>
internal sealed class ColumnFlow : LayoutGroup
{
    // The narrowest a column may get: how many fit from here is driven by width.
    internal float Narrowest = 428f;
    internal float Gap = 20f;

    public override void CalculateLayoutInputHorizontal()
    {
        base.CalculateLayoutInputHorizontal();
        // Asks for nothing beyond padding: the column count follows whatever width the parent
        // gives.
        SetLayoutInputForAxis(padding.horizontal, padding.horizontal, -1f, axis: 0);
    }

    public override void CalculateLayoutInputVertical()
    {
        float height = Arrange(place: false);
        SetLayoutInputForAxis(height, height, -1f, axis: 1);
    }

    // Each run of columns is sized to the width it has; a spread child gets all of it.
    public override void SetLayoutHorizontal()
    {
        float room = Room;
        int i = 0;
        while (i < rectChildren.Count)
        {
            if (Spreads(rectChildren[i]))
            {
                SetChildAlongAxis(rectChildren[i], 0, padding.left, room);
                i++;
                continue;
            }
            int edge = RunEnd(i);
            // Children get their column width before the vertical pass, so the preferred heights
            // PlaceRun reads are measured at that width.
            float side = ColumnWidth(room, Columns(room, edge - i));
            for (int j = i; j < edge; j++)
            {
                // Every run child starts at the left edge here; PlaceRun moves each one to its
                // column's x during SetLayoutVertical.
                SetChildAlongAxis(rectChildren[j], 0, padding.left, side);
            }
            i = edge;
        }
    }

    public override void SetLayoutVertical() => Arrange(place: true);

    // The inner width, padding taken off.
    private float Room => Mathf.Max(0f, rectTransform.rect.width - padding.horizontal);

    private static bool Spreads(RectTransform child)
        => child.GetComponent<Spread>() != null;

    // Index just past the run of non-spread children starting at `start`.
    private int RunEnd(int start)
    {
        int end = start;
        while (end < rectChildren.Count && !Spreads(rectChildren[end]))
        {
            end++;
        }
        return end;
    }

    // Most columns whose sides are still wide enough, never more than the run has parts.
    private int Columns(float room, int parts)
    {
        // Example: room 900 with Narrowest 428 and Gap 20 gives floor(920 / 448) = 2 columns of
        // (900 - 20) / 2 = 440. Room 400 gives 0, which is raised to one column.
        int fit = Mathf.Max(1, Mathf.FloorToInt((room + Gap) / (Narrowest + Gap)));
        return Mathf.Max(1, Mathf.Min(fit, parts));
    }

    private float ColumnWidth(float room, int columns)
        => columns > 1 ? (room - Gap * (columns - 1)) / columns : room;

    private float Arrange(bool place)
    {
        float room = Room;
        float top = padding.top;
        int i = 0;
        while (i < rectChildren.Count)
        {
            RectTransform whole = rectChildren[i];
            if (Spreads(whole))
            {
                float own = LayoutUtility.GetPreferredHeight(whole);
                if (place)
                {
                    SetChildAlongAxis(whole, 0, padding.left, room);
                    SetChildAlongAxis(whole, 1, top, own);
                }
                top += own;
                i++;
                continue;
            }
            int edge = RunEnd(i);
            top += PlaceRun(i, edge, room, top, place);
            i = edge;
        }
        // Top already includes padding.top, so only the bottom padding is added.
        return top + padding.bottom;
    }

    // Deals one run into columns, in order, and returns the tallest column's height.
    private float PlaceRun(int start, int end, float room, float top, bool place)
    {
        // A run always holds at least one part, since it starts at a non-spread child.
        int count = end - start;
        int columns = Columns(room, count);
        float columnWidth = ColumnWidth(room, columns);
        Grow(count, columns);
        _sums[0] = 0f;
        for (int i = 0; i < count; i++)
        {
            _heights[i] = LayoutUtility.GetPreferredHeight(rectChildren[start + i]);
            // _sums[i] is the total height of the first i parts, so any column's height is a
            // difference of two sums.
            _sums[i + 1] = _sums[i] + _heights[i];
        }
        Split(count, columns);
        float tall = 0f;
        for (int c = 0; c < columns; c++)
        {
            int first = _firstOf[c];
            int past = c + 1 < columns ? _firstOf[c + 1] : count;
            float x = padding.left + c * (columnWidth + Gap);
            float y = top;
            for (int i = first; i < past; i++)
            {
                if (place)
                {
                    RectTransform child = rectChildren[start + i];
                    SetChildAlongAxis(child, 0, x, columnWidth);
                    SetChildAlongAxis(child, 1, y, _heights[i]);
                }
                y += _heights[i];
            }
            tall = Mathf.Max(tall, y - top);
        }
        return tall;
    }

    // Sums with prefix sums; cost[k][p] best tallest column over parts[0..p)
    // dealt into k + 1 columns, and the cut that achieves it. Strict
    // improvement only, so equal balance keeps the earlier split.
    private void Split(int count, int columns)
    {
        int width = count + 1;
        for (int p = 0; p <= count; p++)
        {
            // Row 0 is one column holding parts 0..p, whose height is simply their sum.
            _cost[p] = _sums[p];
            _cut[p] = 0;
        }
        for (int k = 1; k < columns; k++)
        {
            for (int p = 0; p <= count; p++)
            {
                float best = float.MaxValue;
                int keep = k;
                // Starting t at k leaves at least one part for each earlier column; t below p
                // leaves at least one for the last. Example: heights 3, 1, 1, 1 in two columns
                // give t = 1 as the best (3 against 3), so the first column holds the tall part
                // alone.
                for (int t = k; t < p; t++)
                {
                    float tall = Mathf.Max(_cost[(k - 1) * width + t], _sums[p] - _sums[t]);
                    if (tall < best - 0.01f)
                    {
                        best = tall;
                        keep = t;
                    }
                }
                _cost[k * width + p] = best;
                _cut[k * width + p] = keep;
            }
        }
        int edge = count;
        // Walks back from the last column, each stored cut giving the first part of that column
        // and the end of the one before it.
        for (int c = columns - 1; c >= 1; c--)
        {
            int at = _cut[c * width + edge];
            _firstOf[c] = at;
            edge = at;
        }
        _firstOf[0] = 0;
    }

    private void Grow(int parts, int columns)
    {
        if (_heights.Length < parts)
        {
            _heights = new float[parts * 2];
            _sums = new float[parts * 2 + 1];
            _firstOf = new int[parts * 2];
        }
        // The cost and cut tables hold one row of count + 1 entries per column.
        int table = (parts + 1) * columns;
        if (_cost.Length < table)
        {
            _cost = new float[table * 2];
            _cut = new int[table * 2];
        }
        if (_firstOf.Length < columns)
        {
            // _firstOf needs one slot per column.
            _firstOf = new int[columns * 2];
        }
    }

    // One run's part heights, their running sum, and the dealing table and cut.
    // All five grow to the largest run seen: nothing allocated per rearrange.
    private float[] _heights = new float[8];
    private float[] _sums = new float[9];
    private float[] _cost = new float[64];
    private int[] _cut = new int[64];
    private int[] _firstOf = new int[8];
}

/// <summary>
/// Marks a child that ColumnFlow gives the full width to, on its own line.
/// </summary>
internal sealed class Spread : MonoBehaviour
{
}
