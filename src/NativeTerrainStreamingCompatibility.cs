using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HoeCam;

/// <summary>
/// InstaPort's new-zone staging defers spawns only until the local player
/// enters another zone. Saved compact terrain (or its large scenery) might be
/// beyond that seam, so brief bounds that include a baseline must spawn now.
/// NativeTerrainBaseline therefore fails closed if a creation would defer.
/// </summary>
internal static class NativeTerrainStreamingCompatibility
{
    private static System.Reflection.FieldInfo? stagingScope;

    internal static void Install(Harmony harmony, ManualLogSource log)
    {
        Type? staging = AccessTools.TypeByName("InstaPort.LocationPreparation");
        if (staging == null) return; // Stock behavior, or InstaPort without new-zone staging.
        var enter = AccessTools.DeclaredMethod(staging, "Enter", new[] { typeof(LocationProxy) });
        var scopeField = AccessTools.DeclaredField(staging, "Scope");
        // Every shape check must pass before patching, because the prefix writes Scope
        // reflectively and a mismatched signature would fail at runtime.
        if (enter == null || !enter.IsStatic || enter.ReturnType != typeof(bool) ||
            scopeField == null || !scopeField.IsStatic ||
            scopeField.FieldType != typeof(LocationProxy))
        {
            log.LogWarning("InstaPort terrain-carrier compatibility unavailable: staging API changed. Baseline edits retain validation and will cancel if deferred.");
            return;
        }
        stagingScope = scopeField;
        harmony.Patch(enter, prefix: new HarmonyMethod(typeof(NativeTerrainStreamingCompatibility),
            nameof(BeforeEnter)));
        log.LogInfo("InstaPort compatibility: new Hoe Cam terrain edits spawn immediately; saved terrain carriers and scenery stay streamed.");
    }

    /// <summary>
    /// Harmony prefix on the staging Enter; returning true runs the original, false skips it and
    /// uses __result.
    /// </summary>
    private static bool BeforeEnter(LocationProxy __0, ref bool __result)
    {
        if (!__0) return true;
        var view = __0.GetComponent<ZNetView>();
        var zdo = view ? view.GetZDO() : null;
        // Spawns immediately only when the policy says so for this baseline flag, an active
        // carrier creation, and a zero location hash; any other proxy keeps InstaPort's staging.
        if (zdo == null || !CarrierStreamingPolicy.RequiresImmediateSpawn(
                zdo.GetBool(NativeTerrainBaseline.Marker),
                NativeTerrainBaseline.CreatingCarrier > 0,
                zdo.GetInt(ZDOVars.s_location) == 0))
            return true;
        // Skip InstaPort's deferral, while leaving the always-on port active.
        stagingScope!.SetValue(null, null);
        __result = true;
        return false;
    }
}

/// <summary>
/// Pure rule for BeforeEnter: only a proxy that Hoe Cam is creating right now, whose ZDO holds no
/// location yet and that is not a saved baseline carrier, spawns at once. Any other proxy keeps
/// InstaPort's staging.
/// </summary>
internal static class CarrierStreamingPolicy
{
    internal static bool RequiresImmediateSpawn(bool savedBaseline, bool creatingCarrier, bool noLocation)
        => creatingCarrier && noLocation && !savedBaseline;
}
