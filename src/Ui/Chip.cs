/*
 * Builds a clickable pill: a tinted rim, a back that is clear at rest, and a label, all in one
 * tone. Its Tap drives three effects. Hover tints the back to 18% of the tone. Pressing starts a
 * half-second flash, going from solid tone with an Ink label back to the resting look, and a quick
 * shrink to 94%. Tone and Enabled reapply these colours, and Tips shows Tip while the pointer is
 * over the chip.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KingFishersIslandTools.Ui;

/// <summary>A small pill: a box with a soft tint and a glowing word.</summary>
internal sealed class Chip
{
    internal readonly RectTransform Rect;
    internal readonly TextMeshProUGUI Label;
    internal readonly Tap Tap;
    /// <summary>
    /// Read again on each hover, so it can change after the chip is built.
    /// </summary>
    internal string Tip;

    const float Height = 24f;
    const int Padding = 10;

    readonly Image _back;
    readonly Image _rim;
    readonly CanvasGroup _fade;
    readonly Motion _flash;
    readonly Motion _press;
    Color _tone;
    bool _enabled = true;

    internal Chip(Transform parent, Color tone, Action click)
    {
        Rect = Make.Node("Chip", parent);
        Make.Row(Rect, 0f, Make.Pad(Padding, Padding, 0, 0), TextAnchor.MiddleCenter);
        Make.Size(Rect, -1f, Height, -1f);
        _fade = Rect.gameObject.AddComponent<CanvasGroup>();

        _back = Make.Paint(Rect, Art.Box(7f, 0f), Color.clear, true);
        _rim = Make.Layer("Rim", Rect, Art.Box(7f, 1.5f), tone);
        Label = Make.Text("Label", Rect, 11.5f, tone, true, TextAlignmentOptions.Center);
        Label.characterSpacing = 1.7f;

        Tap = Rect.gameObject.AddComponent<Tap>();
        // Each Motion calls its method with an eased progress value, which drives the colours or
        // the scale.
        _flash = new Motion(Show);
        _press = new Motion(Press);
        Tap.Enter = () =>
        {
            // While the flash runs, Show owns the back and label colours, so hover and leave leave
            // them alone.
            if (_enabled && !_flash.Running) _back.color = Palette.Alpha(_tone, 0.18f);
            Tips.Hover(Rect, Tip);
        };
        Tap.Leave = () =>
        {
            if (!_flash.Running) _back.color = Color.clear;
            _press.Play(_press.Value, 0f, 0.12f, Curve.Ease);
            Tips.Away(Rect);
        };
        // Pressing starts both the shrink and the flash. Up and Leave both let the scale spring
        // back.
        Tap.Down = () => { _press.Play(_press.Value, 1f, 0.12f, Curve.Ease); _flash.Play(0f, 1f, 0.5f, Curve.EaseOut); };
        Tap.Up = () => _press.Play(_press.Value, 0f, 0.12f, Curve.Ease);
        // The tip is cleared before the click action runs.
        Tap.Click = () => { Tips.Away(Rect); click?.Invoke(); };
        // Set last, because the setter reads _rim, Label, _back, Tap and _flash, and all of them
        // must exist by then.
        Tone = tone;
    }

    internal Color Tone
    {
        get => _tone;
        set
        {
            _tone = value;
            _rim.color = value;
            if (!_flash.Running)
            {
                Label.color = value;
                _back.color = Tap.Hovered && _enabled ? Palette.Alpha(value, 0.18f) : Color.clear;
            }
        }
    }

    internal bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            Tap.Enabled = value;
            // A disabled chip drops to 35% opacity and cannot be tapped.
            _fade.alpha = value ? 1f : 0.35f;
            if (!value) _back.color = Color.clear;
        }
    }

    internal bool Shown
    {
        get => Rect.gameObject.activeSelf;
        set { if (Rect.gameObject.activeSelf != value) Rect.gameObject.SetActive(value); }
    }

    internal void Say(string text) => Label.text = text;

    /// <summary>
    /// Example: a label 40 units wide gives 60.
    /// </summary>
    internal float Width => Label.GetPreferredValues(Label.text).x + Padding * 2;

    internal float MinWidth { set => Make.Size(Rect, -1f, -1f, -1f).minWidth = value; }

    internal void Flash() => _flash.Play(0f, 1f, 0.5f, Curve.EaseOut);

    void Show(float k)
    {
        // Fades the flash color back to where the chip rests, hovered or not.
        float rest = Tap != null && Tap.Hovered && _enabled ? 0.18f : 0f;
        // At k = 0 the back is the solid tone and the label is Ink. At k = 0.5 on a hovered chip,
        // the back's alpha is 0.59 and the label is halfway to the tone.
        _back.color = Palette.Alpha(_tone, Mathf.Lerp(1f, rest, k));
        Label.color = Color.Lerp(Palette.Ink, _tone, k);
    }

    /// <summary>
    /// k = 0 gives full size and k = 1 gives 94%.
    /// </summary>
    void Press(float k) { float s = Mathf.Lerp(1f, 0.94f, k); Rect.localScale = new Vector3(s, s, 1f); }
}
