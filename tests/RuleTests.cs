/*
 * Pins down the camera and terrain rules that the jobs depend on, in two groups. Most tests call
 * pure static helpers directly with edge inputs such as NaN, infinity, zero, negatives and
 * repeated frames. The last few start a `Host` and then inspect Harmony patch owners, config
 * files, terrain arrays and status text. The startup test adds its own Harmony patch to
 * `HoeCamera` and always removes it in `finally`, so that later tests start from an unpatched
 * plugin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HoeCam.Example;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;
using Object = UnityEngine.Object;

namespace HoeCam.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void TerrainPolicy_ScrollReachAndStep()
    {
        // `ScrollStep` yields only -1, 0 or 1 by the sign of the delta, and NaN counts as zero.
        Assert.Equal(new[] { 0, 1, -1, 0 }, new[] { float.NaN, 0.1f, -3f, 0f }.Select(TerrainPolicy.ScrollStep));
        // Seven is within reach when the bound is 10 but out of reach when it is 9.5, with the
        // same second argument of 3.
        Assert.True(TerrainPolicy.InRange(7f, 3f, 10f));
        Assert.False(TerrainPolicy.InRange(7f, 3f, 9.5f));
        // NaN and negative distances are always out of range, and so is a distance that falls
        // below a larger second argument.
        Assert.False(TerrainPolicy.InRange(float.NaN, 3f, 100f));
        Assert.False(TerrainPolicy.InRange(-1f, 3f, 100f));
        Assert.False(TerrainPolicy.InRange(1f, 6.5f, 100f));
        // The expected values are 1 for (1, 3), -0.5 for (2, NaN), 0.25 for (1, 0.1) and 0
        // whenever the first argument is 0.
        Assert.Equal(new[] { 1f, -0.5f, 0.25f, 0f }, new[] { TerrainPolicy.Delta(1, 3f), TerrainPolicy.Delta(2, float.NaN), TerrainPolicy.Delta(1, 0.1f), TerrainPolicy.Delta(0, 1f) });
    }

    [Fact]
    public void CameraMath_ClampRangeAndEligibility()
    {
        // A non-finite value falls back to the second argument rather than to a bound, even for
        // +infinity; a finite 90 is clamped to the 75 maximum.
        Assert.Equal(50f, CameraMath.Clamp(float.NaN, 50f, 20f, 75f));
        Assert.Equal(45f, CameraMath.Clamp(float.PositiveInfinity, 45f, 25f, 75f));
        Assert.Equal(75f, CameraMath.Clamp(90f, 50f, 20f, 75f));
        // Every case here lands between 16 and 100: NaN and oversized inputs give 100, and (1, 8,
        // 1) gives 16.
        Assert.Equal(100f, CameraMath.HoeCameraRange(25f, 8f, 2f));
        Assert.Equal(100f, CameraMath.HoeCameraRange(float.NaN, 8f, float.NaN));
        Assert.Equal(100f, CameraMath.HoeCameraRange(400f, 8f, 9f));
        Assert.Equal(16f, CameraMath.HoeCameraRange(1f, 8f, 1f));
        // Only the all-true case is eligible; turning off the fourth flag alone is enough to
        // refuse.
        Assert.True(CameraMath.ControllerToggleEligible(true, true, true, true, true));
        Assert.False(CameraMath.ControllerToggleEligible(true, true, true, false, true));
        Assert.False(CameraMath.ControllerToggleEligible(false, true, false, false, true));
        Assert.False(CameraMath.ControllerToggleEligible(true, false, false, false, true));
        Assert.False(CameraMath.ControllerToggleEligible(true, true, false, false, false));
    }

    [Fact]
    public void CameraMath_MovementAndSphere()
    {
        // A 3-4-0 input has length 5, so it is scaled down to unit length, giving 0.6, 0.8, 0.
        float a = 3f, b = 4f, c = 0f;
        CameraMath.NormalizeInput(ref a, ref b, ref c);
        Assert.Equal((0.6f, 0.8f, 0f), (a, b, c));
        // A NaN component becomes 0, and the remaining 0.3/0.4 vector has length 0.5, so it is not
        // scaled up.
        a = 0.3f; b = float.NaN; c = 0.4f;
        CameraMath.NormalizeInput(ref a, ref b, ref c);
        Assert.Equal((0.3f, 0f, 0.4f), (a, b, c));
        // Compares each movement component to four decimal places, because the trigonometry leaves
        // small float errors.
        void Moves(float yaw, float pitch, float right, float up, float forward, float x, float y, float z)
        {
            MovementVector m = CameraMath.ViewRelativeMovement(yaw, pitch, right, up, forward);
            Assert.Equal(x, m.X, 4); Assert.Equal(y, m.Y, 4); Assert.Equal(z, m.Z, 4);
        }
        // Yaw 90 turns forward from +Z to +X, and pitch 90 points forward straight down.
        Moves(0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f);
        Moves(90f, 0f, 0f, 0f, 1f, 1f, 0f, 0f);
        Moves(0f, 90f, 0f, 0f, 1f, 0f, -1f, 0f);
        // At yaw 90 and pitch 45, right maps to -Z while up stays world +Y, so pitch does not tilt
        // the up axis.
        Moves(90f, 45f, 1f, 1f, 0f, 0f, 1f, -1f);
        // The point 30, 40 lies 50 units out, so it is pulled back along the same direction to 6,
        // 8. A point already inside the 20-unit sphere is left as it is.
        float x = 30f, y = 40f, z = 0f;
        CameraMath.ClampToSphere(ref x, ref y, ref z, 10f);
        Assert.Equal((6f, 8f, 0f), (x, y, z));
        CameraMath.ClampToSphere(ref x, ref y, ref z, 20f);
        Assert.Equal((6f, 8f, 0f), (x, y, z));
    }

    [Fact]
    public void CameraToggleInput_BlockedPressWaitsThenDrops()
    {
        // A key press that arrives while toggling is blocked does not toggle; it is held as
        // pending.
        var input = new CameraToggleInput();
        Assert.False(input.Step(1, true, false, false, false, false, 0.03f));
        Assert.True(input.HasPendingKeyboard);
        // The pending press fires on the first frame that allows it, then clears.
        Assert.True(input.Step(2, false, true, false, false, false, 0.03f));
        Assert.False(input.HasPendingKeyboard);
        input.Step(3, true, false, false, false, false, 0.03f);
        // Six 0.1-second frames without permission let the pending press expire, so a later
        // allowed frame does nothing.
        for (int frame = 4; frame < 10; frame++) input.Step(frame, false, false, false, false, false, 0.1f);
        Assert.False(input.HasPendingKeyboard);
        Assert.False(input.Step(10, false, true, false, false, false, 0.03f));
        input.Step(11, true, false, false, false, false, 0.03f);
        // `CancelPending` drops a waiting press just as expiry does.
        input.CancelPending();
        Assert.False(input.Step(12, false, true, false, false, false, 0.03f));
        // Toggling is once per frame number: repeating frame 13 returns false.
        Assert.True(input.Step(13, true, true, false, false, false, 0.03f));
        Assert.False(input.Step(13, true, true, false, false, false, 0.03f));
    }

    [Fact]
    public void CameraToggleInput_ChordOncePerHoldAndNotWhenAlreadyHeld()
    {
        var input = new CameraToggleInput();
        // The key flags stay false here, so only the left/right chord and eligibility drive the
        // result.
        bool Chord(int frame, bool left, bool right, bool eligible = true) => input.Step(frame, false, false, left, right, eligible, 0.03f);
        // A chord that is already held on the first frame seen does not toggle; both buttons must
        // be released first.
        Assert.False(Chord(1, true, true));
        Chord(2, false, false);
        Assert.True(Chord(3, true, true));
        Assert.False(Chord(4, true, true));
        // Letting go of just one button does not re-arm the chord.
        Assert.False(Chord(5, true, false));
        Assert.False(Chord(6, true, true));
        Chord(7, false, false);
        // A chord pressed while ineligible is used up, so becoming eligible mid-hold still gives
        // no toggle.
        Chord(8, true, true, false);
        Assert.False(Chord(9, true, true));
        Chord(10, false, false);
        // `Reset(true)` treats the chord as held, so a full release is needed before it can fire
        // again.
        input.Reset(true);
        Assert.False(Chord(11, true, true));
        Chord(12, false, false);
        Assert.True(Chord(13, true, true));
    }

    [Fact]
    public void ClearViewInput_KeyOrFreshChordWhileAllowed()
    {
        var input = new ClearViewInput();
        // As with the toggle chord, a chord held at the start or across `Step` calls fires at most
        // once per press.
        Assert.False(input.Step(true, false, true));
        Assert.False(input.Step(true, false, false));
        Assert.True(input.Step(true, false, true));
        Assert.False(input.Step(true, false, true));
        input.Step(true, false, false);
        // A key press while not allowed does nothing.
        Assert.False(input.Step(false, true, true));
        // When permission returns, the chord is still held from before, so it does not count as
        // fresh.
        Assert.False(input.Step(true, false, true));
        // The key fires whenever it is allowed, even while the chord is still held.
        Assert.True(input.Step(true, true, true));
        input.Step(true, false, false);
        // After `Reset` a held chord again needs a release first.
        input.Reset();
        Assert.False(input.Step(true, false, true));
    }

    /// <summary>
    /// These are fixtures for `Bind`'s overload choice: a plain float getter, a bool-default one
    /// beside all-default ints, an all-default one beside a `ref` overload, and only unusable
    /// shapes.
    /// </summary>
    private static class Plain { public static float GetX() => 1f; public static float GetX(bool blocked) => 2f; }
    private static class BoolDefault { public static float GetX(bool blocked = true) => blocked ? 3f : 4f; public static float GetX(int a = 5, int b = 6) => a + b; }
    private static class Defaults { public static float GetX(int a = 7) => a; public static float GetX(ref int a) => 0f; }
    private static class WrongType { public static int GetX() => 1; public static float GetX(int required) => 8f; }

    [Fact]
    public void StickInput_BindPrefersPlainThenBoolThenDefaultsAndWarns()
    {
        var warnings = new List<string>();
        // Result 3 shows that the bool overload beats the int-default one and is called with its
        // default `true`. Result 7 shows that the default 7 is used and the `ref` overload is
        // skipped.
        Assert.Equal(1f, StickInput.Bind(typeof(Plain), "GetX", warnings.Add)());
        Assert.Equal(3f, StickInput.Bind(typeof(BoolDefault), "GetX", warnings.Add)());
        Assert.Equal(7f, StickInput.Bind(typeof(Defaults), "GetX", warnings.Add)());
        Assert.Empty(warnings);
        // With no usable overload, `Bind` still returns a delegate that yields 0, and it reports
        // exactly one warning.
        Assert.Equal(0f, StickInput.Bind(typeof(WrongType), "GetX", warnings.Add)());
        Assert.Contains("unsupported controller axis GetX", Assert.Single(warnings));
    }

    [Fact]
    public void TerrainHeightPolicy_LiftsTheClampOnlyInsideAScope()
    {
        // Outside a scope the value is clamped to the bounds; inside one it passes through, except
        // that NaN and -infinity become 0.
        Assert.Equal(8f, TerrainHeightPolicy.EditClamp(12f, -8f, 8f));
        // Scopes nest by count, so two `Enter`s and one `Exit` still leave the clamp lifted.
        TerrainHeightPolicy.Enter(); TerrainHeightPolicy.Enter(); TerrainHeightPolicy.Exit();
        Assert.Equal(12f, TerrainHeightPolicy.EditClamp(12f, -8f, 8f));
        Assert.Equal(0f, TerrainHeightPolicy.EditClamp(float.NaN, -8f, 8f));
        Assert.Equal(0f, TerrainHeightPolicy.EditClamp(float.NegativeInfinity, -8f, 8f));
        // The extra `Exit` does not leave a debt, because a single `Enter` afterwards lifts the
        // clamp again.
        TerrainHeightPolicy.Exit(); TerrainHeightPolicy.Exit();
        Assert.Equal(-8f, TerrainHeightPolicy.EditClamp(-12f, -8f, 8f));
        TerrainHeightPolicy.Enter();
        Assert.Equal(-12f, TerrainHeightPolicy.EditClamp(-12f, -8f, 8f));
        TerrainHeightPolicy.Exit();
    }

    [Fact]
    public void TerrainHeightLimits_RewritesExactlyOneClamp()
    {
        // `Rewrite` is private, so it is fetched by reflection; reflection wraps its exceptions in
        // `TargetInvocationException`.
        MethodInfo rewrite = AccessTools.Method(typeof(TerrainHeightLimits), "Rewrite");
        MethodInfo clamp = AccessTools.Method(typeof(Mathf), nameof(Mathf.Clamp), new[] { typeof(float), typeof(float), typeof(float) });
        List<CodeInstruction> Body(int clamps) => Enumerable.Range(0, clamps).Select(_ => new CodeInstruction(OpCodes.Call, clamp)).Append(new CodeInstruction(OpCodes.Ret)).ToList();
        // With exactly one `Mathf.Clamp(float,float,float)` call, that call is redirected to the
        // named `TerrainHeightPolicy` method. Zero or two matches throw
        // `InvalidOperationException`.
        var rewritten = (IEnumerable<CodeInstruction>)rewrite.Invoke(null, new object[] { Body(1), "EditClamp" });
        Assert.Equal(AccessTools.Method(typeof(TerrainHeightPolicy), "EditClamp"), rewritten.First().operand);
        foreach (int clamps in new[] { 0, 2 })
            Assert.IsType<InvalidOperationException>(Assert.Throws<TargetInvocationException>(() => rewrite.Invoke(null, new object[] { Body(clamps), "EditClamp" })).InnerException);
    }

    [Fact]
    public void StrokeWindow_CoversBothPointsInsideTheTile()
    {
        // The window spans both points plus radius+1: x from 7 to 14 gives a width of 8, and z
        // from 7 to 13 gives 7 rows. Pitch is 65, one more than the tile size.
        StrokeWindow window = StrokeWindow.Create(64, 10, 10, 11, 10, 2, false);
        Assert.Equal((7, 7, 8, 7, 65), (window.Left, window.Top, window.Width, window.Rows, window.Pitch));
        // Window cell 10 is row 1, column 2, so it maps to (7+1)*65 + 7 + 2 in the tile array.
        Assert.Equal(8 * 65 + 7 + 2, window.Index(10));
        // Near the corner the window is cut to 0..64: x from 0 to 5 and z from 59 to 64.
        window = StrokeWindow.Create(64, 1, 63, 1, 63, 3, false);
        Assert.Equal((0, 59, 6, 6), (window.Left, window.Top, window.Width, window.Rows));
        // The last flag set to true takes the whole 65 by 65 vertex grid.
        Assert.Equal(65 * 65, StrokeWindow.Create(64, 5, 5, 5, 5, 1, true).Count);
        // A zero size or a negative radius is rejected.
        Assert.Throws<InvalidOperationException>(() => StrokeWindow.Create(0, 0, 0, 0, 0, 1, false));
        Assert.Throws<InvalidOperationException>(() => StrokeWindow.Create(64, 0, 0, 0, 0, -1, false));
    }

    [Fact]
    public void PatchPacking_LargestEqualSquaresFirstWithNegativeKeys()
    {
        // `Key` packs x and z into one `long`, and `X`/`Z` recover both, including negatives.
        Assert.Equal((1, -1), (PatchPacking.X(PatchPacking.Key(1, -1)), PatchPacking.Z(PatchPacking.Key(1, -1))));
        Assert.Equal((-3, -4), (PatchPacking.X(PatchPacking.Key(-3, -4)), PatchPacking.Z(PatchPacking.Key(-3, -4))));
        var cells = new Dictionary<long, float>();
        // A 5 by 5 block of equal height centred on (-2, -3) packs as one radius-2 square. The
        // stray cell at (1, -3) becomes a radius-0 square.
        for (int x = -4; x <= 0; x++) for (int z = -5; z <= -1; z++) cells[PatchPacking.Key(x, z)] = 3f;
        cells[PatchPacking.Key(1, -3)] = 3f;
        List<PatchPacking.Square> squares = PatchPacking.Pack(cells, 6);
        Assert.Equal((-2, -3, 2), (squares[0].X, squares[0].Z, squares[0].R));
        Assert.Equal((1, -3, 0), (squares[1].X, squares[1].Z, squares[1].R));
        Assert.Equal(2, squares.Count);
        // The second argument caps the radius.
        Assert.All(PatchPacking.Pack(cells, 1), s => Assert.True(s.R <= 1));
        // Changing the centre height breaks the equal-height square, so no radius-2 square
        // remains.
        cells[PatchPacking.Key(-2, -3)] = 3.5f;
        Assert.DoesNotContain(PatchPacking.Pack(cells, 6), s => s.R == 2);
    }

    [Fact]
    public void CarrierStreamingPolicy_OnlyNewCarriersSpawnAtOnce()
    {
        // An immediate spawn is needed only when the first flag is false and the other two are
        // true.
        Assert.True(CarrierStreamingPolicy.RequiresImmediateSpawn(false, true, true));
        Assert.False(CarrierStreamingPolicy.RequiresImmediateSpawn(true, true, true));
        Assert.False(CarrierStreamingPolicy.RequiresImmediateSpawn(false, false, true));
        Assert.False(CarrierStreamingPolicy.RequiresImmediateSpawn(false, true, false));
    }

    [Fact]
    public void EditStroke_ACancelledStrokeChangesNothing()
    {
        using var host = new Host(instaPort: true);
        // Removes `HoeCamera`'s prefix on `LocationPreparation.Enter`, so that the next stroke
        // cannot prepare locations.
        new Harmony("test.instaport").Unpatch(AccessTools.Method(AccessTools.TypeByName("InstaPort.LocationPreparation"), "Enter"), HarmonyPatchType.Prefix, HoeCamera.PluginId);
        JobTests.RaiseFromAbove(host);
        JobTests.Strokes(host, 8);
        Assert.Equal(8f, Host.Ground(-16f, -17f), 3);
        FieldInfo levels = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        TerrainComp[] compilers = Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None);
        // Each array is cloned, so the snapshot cannot follow later writes.
        float[][] before = compilers.Select(c => (float[])((float[])levels.GetValue(c)).Clone()).ToArray();
        // Without the hook the stroke is cancelled: its status message appears, the height stays
        // at 8, the level arrays are unchanged and no location proxy is left.
        JobTests.Strokes(host, 1);
        Assert.Contains("location spawning may have been deferred", host.Status);
        Assert.Equal(8f, Host.Ground(-16f, -17f), 3);
        Assert.Equal(before, compilers.Select(c => (float[])levels.GetValue(c)));
        Assert.Empty(Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None));
    }

    /// <summary>
    /// Used as a prefix, this makes the patched startup step fail.
    /// </summary>
    private static void Throw() => throw new MissingMethodException("Player", "Update");

    [Theory]
    [InlineData("ValidateHooks")]
    [InlineData("ConfigureTerrain")]
    public void StartupFailure_LeavesThePluginInactiveWithNoPatch(string failing)
    {
        var harmony = new Harmony("test.startup");
        // Makes either startup step throw, so the plugin's startup fails.
        harmony.Patch(AccessTools.Method(typeof(HoeCamera), failing), prefix: new HarmonyMethod(typeof(RuleTests), nameof(Throw)));
        try
        {
            using var host = new Host();
            Assert.True(JobTests.Said(host, "could not install its game hooks and remains inactive"));
            // After the failure no method keeps a patch owned by the plugin, and the diagnostics
            // file records the failed state.
            Assert.DoesNotContain(HoeCamera.PluginId, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
            Assert.Contains("Ready=False; failed=True", File.ReadAllText(Path.Combine(host.ConfigFolder, "valheim.hoecam.diagnostics.txt")));
            // Pressing F6 for two frames still leaves the camera inactive.
            host.Frames(2, "F6");
            Assert.False(host.Active);
        }
        finally { harmony.UnpatchAll("test.startup"); }
    }

    [Fact]
    public void BatchMode_BindsAndPatchesNothing()
    {
        // In batch mode no instance exists, no config file is written and no patch is installed.
        using var host = new Host(batchMode: true);
        Assert.Null(HoeCamera.Instance);
        Assert.False(File.Exists(Path.Combine(host.ConfigFolder, "valheim.hoecam.cfg")));
        Assert.DoesNotContain(HoeCamera.PluginId, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        host.Frames(2, "F6");
        Assert.False(host.Active);
    }
}
