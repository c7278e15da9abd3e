/*
 * Evaluates cubic Bezier timing curves from (0,0) to (1,1), shaped by two inner control points,
 * for easing animations. At maps a time between 0 and 1 to a value, and times outside that range
 * are clamped to the ends. The static instances are shared presets used by Motion.
 */
using UnityEngine;

namespace KingFishersIslandTools.Ui;

/// <summary>
/// A timing curve, by its two inner control points.
///
/// Each axis is its own cubic that runs from 0 to 1. The time axis is solved for the given time by a few
/// Newton steps, and the value is read from the other axis at that point.
/// </summary>
internal sealed class Curve
{
    private readonly float _x1, _y1, _x2, _y2;

    internal Curve(float x1, float y1, float x2, float y2)
    {
        _x1 = x1;
        _y1 = y1;
        _x2 = x2;
        _y2 = y2;
    }

    internal float At(float t)
    {
        if (t <= 0f)
        {
            return 0f;
        }

        if (t >= 1f)
        {
            return 1f;
        }

        // Example for EaseIn at t = 0.5: x(0.5) - t = 0.1575 and the slope is 1.185, so s moves
        // from 0.5 to about 0.367.
        float s = t;
        for (int i = 0; i < 6; i++)
        {
            float x = Bezier(s, _x1, _x2) - t;
            float dx = Slope(s, _x1, _x2);
            // Stops early once within 0.0001 of t, or where the slope is too flat to divide by.
            if (Mathf.Abs(x) < 0.0001f || Mathf.Abs(dx) < 1e-6f)
            {
                break;
            }

            s = Mathf.Clamp01(s - x / dx);
        }

        return Bezier(s, _y1, _y2);
    }

    static float Bezier(float s, float a, float b)
    {
        float o = 1f - s;
        return 3f * o * o * s * a + 3f * o * s * s * b + s * s * s;
    }

    static float Slope(float s, float a, float b)
    {
        float o = 1f - s;
        return 3f * o * o * a + 6f * o * s * (b - a) + 3f * s * s * (1f - b);
    }

    /// <summary>
    /// A y1 above 1 makes Spring overshoot: where s reaches 0.7, its value is about 1.02.
    /// </summary>
    internal static readonly Curve Spring = new(0.25f, 1.26f, 0.5f, 1f);
    internal static readonly Curve Ease = new(0.25f, 0.1f, 0.25f, 1f);
    internal static readonly Curve EaseOut = new(0f, 0f, 0.58f, 1f);
    internal static readonly Curve EaseIn = new(0.42f, 0f, 1f, 1f);
    internal static readonly Curve Linear = new(0f, 0f, 1f, 1f);
}
