/*
 * Turns pointer events on a UI surface into optional callbacks and a Hovered flag. Down and Click
 * fire only for the left button and only while Enabled is set. Up fires for the left button
 * whatever Enabled is. Enter and Leave fire for every pointer, and each handler only sets the flag
 * and forwards the event.
 */
using System;
using UnityEngine.EventSystems;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// A surface that reports its own hand rather than leaving every caller guessing.
///
/// This one cannot cost a click: it never stops the event, so what was pressed - and moved over - carries on
/// beneath it exactly as it would without it.
/// </summary>
internal sealed class Tap : UnityEngine.MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    /// <summary>
    /// Gates only Down and Click; hover tracking, Enter, Leave and Up keep working while it is
    /// false.
    /// </summary>
    internal bool Enabled = true;

    internal Action Click;
    internal Action Enter;
    internal Action Leave;
    internal Action Down;
    internal Action Up;

    /// <summary>
    /// Set on enter, and cleared on exit or in OnDisable.
    /// </summary>
    internal bool Hovered { get; private set; }

    public void OnPointerEnter(PointerEventData data)
    {
        Hovered = true;
        Enter?.Invoke();
    }

    public void OnPointerExit(PointerEventData data)
    {
        Hovered = false;
        Leave?.Invoke();
    }

    // A surface switched off while hovered never receives its exit, so it reports one itself.
    void OnDisable()
    {
        if (Hovered)
        {
            Hovered = false;
            Leave?.Invoke();
        }
    }

    public void OnPointerDown(PointerEventData data)
    {
        if (Enabled && data.button == PointerEventData.InputButton.Left)
        {
            Down?.Invoke();
        }
    }

    public void OnPointerUp(PointerEventData data)
    {
        if (data.button == PointerEventData.InputButton.Left)
        {
            Up?.Invoke();
        }
    }

    public void OnPointerClick(PointerEventData data)
    {
        if (Enabled && data.button == PointerEventData.InputButton.Left)
        {
            Click?.Invoke();
        }
    }
}
