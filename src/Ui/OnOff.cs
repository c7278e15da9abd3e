/*
 * Builds a 42×22 switch with a track, a lit layer, a rim and a 14-unit knob. A single Motion value
 * from 0 (off) to 1 (on) drives all of them through Show. A click flips the state with a spring
 * animation, then reports the new state to the callback. Set changes the state from code, with or
 * without animation.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>A switch that lights up green when it is on.</summary>
internal sealed class OnOff
{
    internal readonly RectTransform Rect;
    internal readonly Tap Tap;

    readonly Image _lit;
    readonly Image _rim;
    readonly RectTransform _knob;
    readonly Image _knobFace;
    readonly Image _glow;
    readonly Motion _slide;
    bool _on;

    internal OnOff(Transform parent, Action<bool> changed)
    {
        Rect = Make.Node("Switch", parent);
        Make.Size(Rect, 42f, 22f, -1f);
        Make.Paint(Rect, Art.Box(11f, 0f), Palette.TrackOff, true);
        _lit = Make.Layer("Lit", Rect, Art.Box(11f, 0f), Color.white);
        SideBlend afterglow = _lit.gameObject.AddComponent<SideBlend>();
        afterglow.Set(Palette.Alpha(Palette.Green, 0.25f), Palette.Alpha(Palette.Teal, 0.35f));
        _rim = Make.Layer("Rim", Rect, Art.Box(11f, 1.5f), Palette.TrackEdge);

        _knob = Make.Node("Knob", Rect);
        _knob.anchorMin = _knob.anchorMax = new Vector2(0f, 0.5f);
        // The anchor is at the left middle, so Show's x offset is measured from the track's left
        // edge.
        _knob.sizeDelta = new Vector2(14f, 14f);
        _glow = Make.Paint(Make.Node("Glow", _knob), Art.Glow, Color.clear, false);
        _glow.rectTransform.sizeDelta = new Vector2(34f, 34f);
        _knobFace = Make.Paint(Make.Node("Face", _knob), Art.Dot, Palette.KnobOff, false);
        Make.Fill(_knobFace.rectTransform, 0f);

        Tap = Rect.gameObject.AddComponent<Tap>();
        Tap.Click = () => { Set(!_on, true); changed?.Invoke(_on); };
        _slide = new Motion(Show);
        // Shows the off look at once, with no animation.
        _slide.Jump(0f);
    }

    /// <summary>Whether the switch is on.</summary>
    internal bool On => _on;

    internal bool Clickable { set => Tap.Enabled = value; }

    internal void Set(bool on, bool animate)
    {
        // If the state is unchanged, an unanimated call only redraws the current end, and an
        // animated call does nothing. Otherwise the state is stored, then animated or snapped.
        if (on == _on && !animate) { _slide.Jump(on ? 1f : 0f); return; }
        if (on == _on) return;
        _on = on;
        if (animate) _slide.Play(_slide.Value, on ? 1f : 0f, 0.35f, Curve.Spring);
        else _slide.Jump(on ? 1f : 0f);
    }

    void Show(float k)
    {
        // The colours use k clamped to 0..1, while the knob uses raw k. A curve value past either
        // end moves the knob beyond its stop, but no colour goes out of range.
        float lit = Mathf.Clamp01(k);
        // The knob centre is at 11 when off and 31 when on. With a radius of 7, that leaves 4
        // units to each end of the 42-wide track.
        _knob.anchoredPosition = new Vector2(11f + 20f * k, 0f);
        _lit.color = new Color(1f, 1f, 1f, lit);
        _rim.color = Color.Lerp(Palette.TrackEdge, Palette.Alpha(Palette.Teal, 0.7f), lit);
        _knobFace.color = Color.Lerp(Palette.KnobOff, Palette.KnobOn, lit);
        _glow.color = Palette.Alpha(Palette.Green, 0.85f * lit);
    }
}
