/*
 * Gives a clipped view eased wheel scrolling of one content rect, plus a thumb that fades in while
 * the content travels. OnScroll turns each wheel event into a change of a target offset. Step,
 * given the elapsed time, eases the drawn offset toward that target, writes it to the content's
 * anchored y, and lets StepBar size, place and fade the thumb from the same offset. Build has to
 * run before Follow or Step, because both use the thumb it creates. ScrollPass lets a child
 * surface forward wheel events to the nearest SmoothScroll above it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// Every panel and list can move farther than it shows, and every one has to move
/// the same way. This is that one way: it sits on whatever the view clips, follows the
/// content it is given, and only moves it when there is actually something to reach.
///
/// A click is still a step - one notch, one small move - but the move eases in and
/// out instead of landing, and notches that arrive while it is still moving add to
/// where it is heading. There is no bar at rest; the thumb appears while it travels.
///
/// A list that does not fill its view has nothing to reach and does not move.
/// </summary>
internal sealed class SmoothScroll : MonoBehaviour, IScrollHandler
{
    const float Notch = 100f;
    const float Glide = 14f;
    const float Stretch = 70f;
    const float EdgeShare = 0.3f;
    const float SettleAfter = 0.14f;
    const float BarStays = 0.9f;
    const float BarFade = 0.35f;
    const float BarWidth = 4f;
    const float BarInset = 3f;
    const float ShortestBar = 24f;
    const float SquashedBar = 14f;

    RectTransform _view;
    RectTransform _content;
    RectTransform _bar;
    Image _barFace;

    /// <summary>
    /// _target is where the offset is heading and _shown is where it is drawn; while overscrolled,
    /// both may leave the range 0 to Max by up to Stretch.
    /// </summary>
    float _target;
    float _shown;
    /// <summary>
    /// Starts above SettleAfter, so the settle check can act from the first Step.
    /// </summary>
    float _sinceWheel = 1f;
    float _barLeft;
    float _barAlpha;
    bool _moving;

    internal void Build()
    {
        _view = (RectTransform)transform;

        _bar = Make.Node("Bar", _view);
        // Left out of any layout group on the view, so the thumb is placed only by its own
        // top-right anchors.
        _bar.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        _bar.anchorMin = _bar.anchorMax = new Vector2(1f, 1f);
        _bar.pivot = new Vector2(1f, 1f);
        _barFace = Make.Paint(_bar, Art.Box(2f, 0f), Palette.ScrollBar);
        _bar.gameObject.SetActive(false);
    }

    /// <summary>
    /// Resets to the top of the new content with no thumb showing, and writes offset zero at once
    /// rather than waiting for Step.
    /// </summary>
    internal void Follow(RectTransform content)
    {
        _content = content;
        _target = 0f;
        _shown = 0f;
        _moving = false;
        _barLeft = 0f;
        _barAlpha = 0f;
        _bar.gameObject.SetActive(false);
        Apply();
    }

    /// <summary>
    /// How far the content can move: content 500 high in a 300 view gives 200, and content shorter
    /// than the view gives 0.
    /// </summary>
    float Max => _content == null
        ? 0f
        : Mathf.Max(0f, _content.rect.height - _view.rect.height);

    public void OnScroll(PointerEventData data)
    {
        float max = Max;
        // Half a unit of room or less counts as nothing to reach, so the wheel is ignored.
        if (max <= 0.5f)
        {
            return;
        }

        BaseInputModule module = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
        // When an input module is present, its conversion to ticks is used; otherwise the raw
        // delta is used. A tick of 1 gives a change of -100.
        float ticks = module != null ? module.ConvertPointerEventScrollDeltaToTicks(data.scrollDelta).y : data.scrollDelta.y;
        float change = -ticks * Notch;

        // Pushing on past an end moves only part of a notch.
        if (_target < 0f && change < 0f || _target > max && change > 0f)
        {
            change *= EdgeShare;
        }

        // Example: a target at -10 with a change of -100 gets -30 after the edge share, and the
        // clamp keeps the target no lower than -70.
        _target = Mathf.Clamp(_target + change, -Stretch, max + Stretch);
        _sinceWheel = 0f;
        // Each wheel event restarts the thumb's visible time.
        _barLeft = BarStays;
        _moving = true;
    }

    internal void Step(float delta)
    {
        if (_content == null)
        {
            return;
        }

        float max = Max;
        _sinceWheel += delta;

        // A mouse that stops paging should not stop on the very bottom of a stretch.
        if (_sinceWheel > SettleAfter)
        {
            float settled = Mathf.Clamp(_target, 0f, max);
            if (settled != _target)
            {
                _target = settled;
                _moving = true;
            }
        }

        if (_moving)
        {
            // The easing does not depend on frame rate: at 1/60 s per frame, 1 - e^(-14/60) ≈
            // 0.208 of the remaining gap is closed.
            _shown += (_target - _shown) * (1f - Mathf.Exp(-delta * Glide));
            // Within 0.05 units the offset snaps and stops, so Apply is no longer called each
            // frame once it is at rest.
            if (Mathf.Abs(_target - _shown) < 0.05f)
            {
                _shown = _target;
                _moving = false;
            }

            Apply();
        }

        StepBar(delta, max);
    }

    void Apply()
    {
        if (_content != null)
        {
            _content.anchoredPosition = new Vector2(_content.anchoredPosition.x, _shown);
        }
    }

    void StepBar(float delta, float max)
    {
        if (_barLeft > 0f)
        {
            _barLeft -= delta;
        }

        // The thumb aims to be fully visible while its 0.9 s runs and there is room to scroll, and
        // hidden otherwise.
        float goal = _barLeft > 0f && max > 0.5f ? 1f : 0f;
        // Nothing is done when the thumb is already faded out, or when it is fully shown with the
        // content at rest. A shown thumb is only moved while the content moves.
        if (_barAlpha == goal && (goal == 0f || !_moving))
        {
            return;
        }

        // The alpha changes by 1/0.35 per second, so a full fade in or out takes 0.35 s.
        _barAlpha = Mathf.MoveTowards(_barAlpha, goal, delta / BarFade);
        // Requiring max above 0.5 also keeps the division by max below away from zero.
        bool shown = _barAlpha > 0f && max > 0.5f;
        if (_bar.gameObject.activeSelf != shown)
        {
            _bar.gameObject.SetActive(shown);
        }

        if (!shown)
        {
            return;
        }

        float viewHeight = _view.rect.height;
        // Thumb length is the view's share of the content: a view of 300 with max 200 gives
        // 300*300/500 = 180, and very long content is held at 24.
        float length = Mathf.Max(ShortestBar, viewHeight * viewHeight / (max + viewHeight));

        // It squashes against whichever end the content has been pulled past, and comes back once it lets go.
        float over = _shown < 0f ? -_shown : _shown > max ? _shown - max : 0f;
        float size = Mathf.Max(SquashedBar, length - over);
        // Example: shown at 100 of max 200, a 180 thumb in a 300 view sits 0.5 * 120 = 60 down
        // from the top. Pulled to -40, it shrinks to 140 and stays at the top.
        float along = Mathf.Clamp(_shown, 0f, max) / max * (viewHeight - size);

        _bar.sizeDelta = new Vector2(BarWidth, size);
        _bar.anchoredPosition = new Vector2(-BarInset, -along);
        _barFace.color = Palette.Alpha(Palette.ScrollBar, Palette.ScrollBar.a * _barAlpha);
    }
}

/// <summary>
/// The same scrolling, for a surface that does not own its own view - it hands the wheel to the nearest scroller above it.
/// </summary>
internal sealed class ScrollPass : MonoBehaviour, IScrollHandler
{
    /// <summary>
    /// GetComponentInParent also checks this object itself; if no scroller is found, the event is
    /// dropped.
    /// </summary>
    public void OnScroll(PointerEventData data)
    {
        SmoothScroll scrollbar = GetComponentInParent<SmoothScroll>();
        if (scrollbar != null)
        {
            scrollbar.OnScroll(data);
        }
    }
}
