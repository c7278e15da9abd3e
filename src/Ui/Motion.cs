/*
 * Runs a value from one number to another over a set time along a Curve, handing each new value to
 * a callback. Motions holds the motions that are running. Play starts or restarts a motion,
 * applies the start value at once and registers it. Motions.Advance, given the elapsed time, steps
 * each motion and drops those that finish. A finished motion applies its end value and then fires
 * its optional callback once; a callback may play it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// One change over time: the thing that makes a control spring open or ease into place.
///
/// It drives a callback each frame rather than writing to anything itself, so one motion drives a changed
/// size, a changed opacity, or a changed angle - whatever the caller's callback applies. The caller keeps the
/// motion and may jump it.
///
/// Motions advance from one place - Motions - and progress is capped at the end, so a long frame cannot fling
/// a value past it.
/// </summary>
internal sealed class Motion
{
    private readonly Action<float> _apply;
    private Curve _curve;
    private float _from;
    private float _to;
    private float _length;
    private float _time;
    private Action _then;

    internal Motion(Action<float> apply)
    {
        _apply = apply;
    }

    internal bool Running { get; private set; }
    internal float Value { get; private set; }

    internal void Play(float from, float to, float seconds, Curve curve, Action then = null)
    {
        _from = from;
        _to = to;
        // A zero or negative length is raised to a tiny one, so the first Step finishes the motion
        // instead of dividing by zero.
        _length = Mathf.Max(0.0001f, seconds);
        _time = 0f;
        _curve = curve;
        _then = then;
        Value = from;
        Running = true;
        _apply(from);
        Motions.Track(this);
    }

    /// <summary>
    /// Stops without firing the completion callback; the motion leaves the list on the next
    /// Advance, when Step returns false.
    /// </summary>
    internal void Jump(float value)
    {
        Running = false;
        Value = value;
        _apply(value);
    }

    internal bool Step(float delta)
    {
        if (!Running)
        {
            return false;
        }

        _time += delta;
        float about = Mathf.Clamp01(_time / _length);
        // LerpUnclamped lets an overshooting curve such as Spring carry the value past the target
        // partway through. At the end the curve gives exactly 1, so the final value is exactly the
        // target.
        Value = Mathf.LerpUnclamped(_from, _to, _curve.At(about));
        _apply(Value);

        if (about < 1f)
        {
            return true;
        }

        Running = false;
        // The callback is cleared before it runs, so it fires once. A callback that plays the
        // motion again leaves it running, and so still listed.
        Action done = _then;
        _then = null;
        done?.Invoke();
        return Running;
    }
}

/// <summary>
/// The motions still running, and the one place they are wound forward.
/// </summary>
internal static class Motions
{
    private static readonly List<Motion> Active = new(32);

    internal static void Track(Motion motion)
    {
        // A motion replayed while still running is not added a second time.
        if (!Active.Contains(motion))
        {
            Active.Add(motion);
        }
    }

    internal static void Advance(float delta)
    {
        // Walks backwards so that removals do not skip entries; the count check covers callbacks
        // that shrink the list partway through the walk.
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            if (i < Active.Count && !Active[i].Step(delta))
            {
                Active.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Finishes every motion at once; one that a callback plays again keeps running and stays listed.
    /// </summary>
    internal static void FinishAll()
    {
        for (int i = Active.Count - 1; i >= 0; i--)
        {
            if (i < Active.Count)
            {
                // Advances each motion by a thousand seconds, which brings any motion of that
                // length or less to its end value and its callback.
                Active[i].Step(1000f);
            }
        }

        Active.RemoveAll(motion => !motion.Running);
    }
}
