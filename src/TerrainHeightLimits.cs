using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HoeCam;

/// <summary>
/// Routes the single final value clamp in LevelTerrain/RaiseTerrain through
/// TerrainHeightPolicy.EditClamp. Outside an active Hoe Cam edit the vanilla clamp applies.
/// </summary>
internal static class TerrainHeightLimits
{
    private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, string helper)
    {
        MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp),
            new[] { typeof(float), typeof(float), typeof(float) });
        MethodInfo replacement = AccessTools.Method(typeof(TerrainHeightPolicy), helper);
        var result = new List<CodeInstruction>();
        int found = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(clamp))
            {
                // The helper keeps the (value, min, max) signature, so only the call target
                // changes and the stack layout stays the same.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                found++;
            }
            result.Add(instruction);
        }
        // Zero or several clamps means the method body no longer matches, so patching throws
        // instead of rewriting the wrong call.
        if (found != 1)
            throw new InvalidOperationException($"Unsupported terrain clamp layout: {helper} found {found} clamps.");
        return result;
    }

    [HarmonyPatch(typeof(TerrainComp), "LevelTerrain")]
    private static class Level
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => Rewrite(instructions, nameof(TerrainHeightPolicy.EditClamp));
    }

    [HarmonyPatch(typeof(TerrainComp), "RaiseTerrain")]
    private static class Raise
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => Rewrite(instructions, nameof(TerrainHeightPolicy.EditClamp));
    }
}

/// <summary>
/// Thread-local guard for Valheim's final value clamp in LevelTerrain/RaiseTerrain.
/// Outside an Enter/Exit scope the original clamp applies. Inside it the value passes
/// through unclamped, and only a NaN/Infinity value falls back to zero.
/// </summary>
internal static class TerrainHeightPolicy
{
    /// <summary>
    /// Thread-static so a scope on one thread never lifts the clamp for terrain edits on another
    /// thread.
    /// </summary>
    [ThreadStatic] private static int depth;

    internal static void Enter()
    {
        depth++;
    }

    internal static void Exit()
    {
        // Floored at zero so an extra Exit cannot leave a negative depth that would swallow a
        // later Enter.
        depth = Math.Max(0, depth - 1);
    }

    internal static float EditClamp(float value, float minimum, float maximum)
    {
        // Same result as the vanilla clamp for finite values, e.g. value 12, range 0..8 gives 8.
        if (depth <= 0) return Math.Max(minimum, Math.Min(maximum, value));
        return FiniteValue(value, minimum, maximum);
    }

    internal static float FiniteValue(float value, float minimum, float maximum)
        => float.IsNaN(value) || float.IsInfinity(value)
            ? 0f
            : value;
}
