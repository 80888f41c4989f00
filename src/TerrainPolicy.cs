/*
 * Pure rules for scroll steps, edit range and raise/lower amounts, taking only plain numbers.
 */
using System;

namespace HoeCam;

/// <summary>Small pure policies so Valheim-independent terrain tests execute exact deployed logic.</summary>
internal static class TerrainPolicy
{
    internal static int ScrollStep(float value) => float.IsNaN(value) || value == 0f ? 0 : value > 0f ? 1 : -1;

    /// <summary>
    /// Example: distance 3, radius 2, reach 5 passes; NaN or negative distance, radius outside 1 to
    /// 6, or 3 + 2 &gt; reach fails.
    /// </summary>
    internal static bool InRange(float distance, float radius, float reach)
        => !float.IsNaN(distance) && distance >= 0f && radius >= 1f && radius <= 6f &&
           distance + radius <= reach;

    internal static float Delta(int mode, float step)
    {
        // NaN becomes 0.5; other steps clamp to 0.25 to 1.
        step = float.IsNaN(step) ? 0.5f :
            Math.Min(1f, Math.Max(0.25f, step));
        return mode == 1 ? step : mode == 2 ? -step : 0f;
    }
}
