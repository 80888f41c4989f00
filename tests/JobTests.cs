using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using HoeCam.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HoeCam.Tests;

/// <summary>One test a job of shared/JOBS.md, through the plug-in loaded and driven by the example host.</summary>
public class JobTests
{
    /// <summary>
    /// Matches a substring of any logged line, so a message counts even when more text follows it.
    /// </summary>
    internal static bool Said(Host host, string text) => host.Lines.Any(line => line.Contains(text));

    /// <summary>F6 with the hoe, then past the 0.2 s of suppression and the 0.25 s before the first stroke.</summary>
    internal static void Enter(Host host)
    {
        host.Frames(2);
        host.Frames(1, "F6");
        host.Frames(10);
        Assert.True(host.Active);
    }

    /// <summary>
    /// Each stroke is one frame with Mouse0 held and ten without, so every click is a fresh press
    /// and counts as its own stroke.
    /// </summary>
    internal static void Strokes(Host host, int count)
    {
        for (int i = 0; i < count; i++) { host.Frames(1, "Mouse0"); host.Frames(10); }
    }

    /// <summary>HeightStep 1 m, camera 18 m higher looking straight down, Raise mode.</summary>
    internal static void RaiseFromAbove(Host host)
    {
        // The edit takes effect only after F12 reloads the file, as J7 shows with MoveSpeed.
        host.EditConfig("Terrain.HeightStep=1");
        host.Frames(1, "F12");
        Enter(host);
        // The reset pose pitches 50° down (J6), and a mouse y of −40 adds 40°, giving 90°; J4
        // shows the same sign, with −5 turning 50° into 55°.
        host.Frames(1, "mouse=0,-40");
        host.Frames(90, "Space");
        // Alpha2 picks Raise; the HUD in J11 shows Flatten on entry, and J9 uses Alpha3 to lower.
        host.Frames(1, "Alpha2");
    }

    /// <summary>
    /// Checks load alone, before any frame is stepped: the version line, the default toggle key in
    /// the written config, the diagnostics file and a Harmony prefix on Player.SetControls.
    /// </summary>
    [Fact]
    public void J1_LoadBindsSettingsPatchesAndWritesDiagnostics()
    {
        using var host = new Host();
        Assert.True(Said(host, "Hoe Cam 0.1.11 loaded"));
        Assert.Contains("ToggleKey = F6", File.ReadAllText(Path.Combine(host.ConfigFolder, "valheim.hoecam.cfg")));
        Assert.Contains("Ready=True", File.ReadAllText(Path.Combine(host.ConfigFolder, "valheim.hoecam.diagnostics.txt")));
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.SetControls))).Prefixes);
    }

    [Fact]
    public void J2_KeyboardTogglesWithAHoeAndRefusesOtherwise()
    {
        using var host = new Host();
        Enter(host);
        Assert.True(Said(host, "Hoe camera ON"));
        host.Frames(1, "F6"); host.Frames(1);
        Assert.False(host.Active);
        Assert.True(Said(host, "Hoe camera OFF: Toggled off."));
        host.Frames(10);
        // Space lifts the player off the ground, so the F6 in the next frame is refused; the 30
        // frames after come before the free-fly refusal is checked.
        host.Frames(1, "Space"); host.Frames(1, "F6");
        Assert.True(Said(host, "Stand on solid ground to enter the hoe camera."));
        host.Frames(30);
        host.Frames(1, "F6", "freefly");
        Assert.True(Said(host, "Return to the normal game camera first."));
        // Without a hoe equipped, F6 must neither start the camera nor log anything, which the
        // unchanged line count shows.
        host.Frames(2, "equip=none");
        int lines = host.Lines.Count;
        host.Frames(2, "F6");
        Assert.False(host.Active);
        Assert.Equal(lines, host.Lines.Count);
    }

    [Fact]
    public void J3_StickChordTogglesOncePerHold()
    {
        using var host = new Host();
        host.Frames(2, "pad");
        host.Frames(3, "LS", "RS");
        Assert.True(host.Active);
        // Twenty more frames of the same hold must not toggle again; the chord counts anew only
        // after both sticks are released for two frames, and then it turns the camera off.
        host.Frames(20, "LS", "RS");
        Assert.True(host.Active);
        host.Frames(2);
        host.Frames(2, "LS", "RS");
        Assert.False(host.Active);
        // With the stick toggle turned off in the file and reloaded by F12, the same chord leaves
        // the camera off.
        host.EditConfig("Controls.ControllerStickToggle=false");
        host.Frames(2, "F12");
        host.Frames(3, "LS", "RS");
        Assert.False(host.Active);
    }

    [Fact]
    public void J4_FlyingFollowsTheInputInsideTheSphere()
    {
        using var host = new Host();
        Enter(host);
        Vector3 start = host.Camera.transform.position;
        host.Frames(15, "W");
        Assert.True(host.Camera.transform.position.z > start.z + 1.5f);
        host.Frames(1, "mouse=10,-5");
        // From the 50° reset pitch, a mouse move of (10, −5) gives yaw 10° and pitch 55°.
        Assert.Equal(10f, host.Camera.transform.eulerAngles.y, 2);
        Assert.Equal(55f, host.Camera.transform.eulerAngles.x, 2);
        host.Frames(10, "PageUp");
        Assert.True(host.Camera.fieldOfView < 45f);
        float y = host.Camera.transform.position.y;
        host.Frames(10, "Space");
        Assert.True(host.Camera.transform.position.y > y + 1f);
        host.Frames(300, "W", "LeftShift");
        // Three hundred frames of running forward must end no more than 100 m, plus 0.01 for
        // rounding, from a point 1 m above the player's spot at (−16, 0, −16) checked in J5.
        Assert.True(Vector3.Distance(host.Camera.transform.position, new Vector3(-16f, 1f, -16f)) <= 100.01f);
    }

    [Fact]
    public void J5_TheBodyStaysAndItsInputIsBlockedUntilExit()
    {
        using var host = new Host();
        // Damage ends the session by default (J8), so ExitOnDamage is turned off and reloaded to
        // keep the camera on while the blocked inputs are tried.
        host.EditConfig("Safety.ExitOnDamage=false");
        host.Frames(1, "F12");
        Enter(host);
        Quaternion look = host.Player.m_eye.rotation;
        host.Frames(10, "W", "mouse=5,0");
        // The checks after the exit show that chest and F open the inventory and use the guardian
        // power in normal play; here neither may take effect.
        host.Frames(1, "chest"); host.Frames(1, "E"); host.Frames(1, "F"); host.Frames(1, "Mouse0"); host.Frames(1, "damage=1");
        host.Frames(1, "pad", "DpadLeft");
        Assert.False(ZInput.GetButton("JoyHotbarLeft"));
        Assert.Equal(new Vector3(-16f, 0f, -16f), host.Player.transform.position);
        Assert.Equal(look, host.Player.m_eye.rotation);
        Assert.False(InventoryGui.IsVisible());
        // The sum is zero only if no guardian power was used, no piece was placed and the hotbar
        // selection stayed at 0.
        Assert.Equal(0, host.Player.m_guardianPowerUses + host.Player.m_placedPieces + host.Hotbar.m_selected);
        Assert.Equal(0f, ZInput.instance.m_rumble);
        Assert.False(host.Ghost.activeSelf);
        // The keyboard token switches input back from the pad before F6 is pressed.
        host.Frames(1, "keyboard", "F6"); host.Frames(10);
        host.Frames(1, "F"); host.Frames(1, "chest");
        Assert.Equal(1, host.Player.m_guardianPowerUses);
        Assert.True(InventoryGui.IsVisible());
        Assert.True(host.Ghost.activeSelf);
    }

    [Fact]
    public void J6_ResetViewReturnsToTheStartPoseAndF11MovesToF7()
    {
        string folder = Path.Combine(Path.GetTempPath(), "hoecam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The file is written before the Host is made, so the plug-in loads with F11 as the reset
        // key and must rewrite it to F7; J14 uses F11 for the clear view.
        File.WriteAllText(Path.Combine(folder, "valheim.hoecam.cfg"), "[Controls]\nResetViewKey = F11\n");
        using var host = new Host(folder);
        Assert.Contains("ResetViewKey = F7", File.ReadAllText(Path.Combine(folder, "valheim.hoecam.cfg")));
        Enter(host);
        Vector3 start = host.Camera.transform.position;
        host.Frames(10, "W", "mouse=3,2");
        host.Frames(1, "F7");
        // Assert.Equal goes through Vector3.Equals, which compares the floats exactly, so the
        // reset must restore the start position exactly.
        Assert.Equal(start, host.Camera.transform.position);
        Assert.Equal(50f, host.Camera.transform.eulerAngles.x, 2);
    }

    [Fact]
    public void J7_F12WritesTheReportLeavesAndReloadsTheFile()
    {
        using var host = new Host();
        Enter(host);
        // The new speed is written while the camera is on; F12 ends the session, logs "F12 before
        // reload" to the diagnostics file and reloads.
        host.EditConfig("Camera.MoveSpeed=12");
        host.Frames(1, "F12");
        Assert.False(host.Active);
        Assert.Contains("Reason: F12 before reload", File.ReadAllText(Path.Combine(host.ConfigFolder, "valheim.hoecam.diagnostics.txt")));
        host.Frames(1);
        Enter(host);
        Vector3 start = host.Camera.transform.position;
        host.Frames(15, "W");
        // At 12 m/s, 6 m over 15 frames means those frames cover 0.5 s, 1/30 s each; one decimal
        // place allows about 0.05 m either way.
        Assert.Equal(6f, Vector3.Distance(start, host.Camera.transform.position), 1);
    }

    /// <summary>
    /// Each row gives the input token or state change that ends the session and the reason logged
    /// after "Hoe Cam stopped: "; every row then expects the same restored values.
    /// </summary>
    [Theory]
    [InlineData("damage=5", "You took damage")]
    [InlineData("dead", "Player died")]
    [InlineData("equip=hammer", "Hoe unequipped")]
    [InlineData("teleport", "Player changed activity")]
    [InlineData("cutscene", "Player changed activity")]
    [InlineData("attached", "Player changed activity")]
    [InlineData("Escape", "Escape")]
    [InlineData("Start", "Escape")]
    [InlineData("unfocused", "Focus lost")]
    [InlineData("disable", "Plugin disabled")]
    [InlineData("disabled in config", "Disabled in configuration")]
    [InlineData("new camera", "Camera changed")]
    [InlineData("new player", "Player changed")]
    public void J8_AutomaticExitsRestoreEverything(string cause, string reason)
    {
        using var host = new Host();
        Renderer body = host.Player.GetComponentsInChildren<Renderer>()[0];
        Enter(host);
        // The circlet goes on during the session, so every exit also has a camera light to remove.
        host.Frames(10, "circlet=on");
        // For these four causes the change is made just before the frame, and the cause string is
        // still sent as that frame's input.
        if (cause == "dead") host.Player.m_health = 0f;
        if (cause == "disabled in config") ((BepInEx.Configuration.ConfigEntry<bool>)AccessTools.Field(typeof(HoeCamera), "_enabled").GetValue(host.Plugin)).Value = false;
        if (cause == "new camera") GameCamera.instance = new GameObject("Other Camera").AddComponent<GameCamera>();
        if (cause == "new player") Player.m_localPlayer = new GameObject("Other Player").AddComponent<Player>();
        // Start is a pad button, so the pad token goes in the same frame.
        host.Frames(1, cause == "Start" ? new[] { "pad", "Start" } : new[] { cause });
        Assert.False(host.Active);
        Assert.True(Said(host, "Hoe Cam stopped: " + reason));
        Assert.Equal(65f, host.Camera.fieldOfView);
        Assert.Equal(0.3f, host.Camera.nearClipPlane);
        Assert.Equal(65f, host.SkyCamera.fieldOfView);
        Assert.Equal(8f, host.Player.m_maxPlaceDistance);
        Assert.False(body.forceRenderingOff);
        Assert.Null(host.CameraLight);
        Assert.True(host.Ghost.activeSelf);
    }

    [Fact]
    public void J9_RaiseLowerFlattenAndTheRefusals()
    {
        using var host = new Host();
        Enter(host);
        host.Frames(1, "Alpha2");
        Strokes(host, 3);
        // Three Raise strokes at the default step put the aimed ground at 1.5 m, so one step is
        // 0.5 m; one Lower stroke then brings it to 1 m.
        Assert.Equal(1.5f, Host.Ground(-16f, -10.16f), 3);
        host.Frames(1, "Alpha3");
        Strokes(host, 1);
        Assert.Equal(1f, Host.Ground(-16f, -10.16f), 3);
        host.Frames(1, "wheel=1");
        // One wheel notch grows the brush radius from the 3 m shown on the HUD (J11) to 4 and
        // saves it to the config file.
        Assert.Contains("BrushRadius = 4", File.ReadAllText(host.Plugin.Config.ConfigFilePath));
        host.Frames(1, "Alpha1"); host.Frames(1, "R");
        host.Frames(30, "D");
        Strokes(host, 1);
        Assert.Equal(Host.Ground(-16f, -10.16f), Host.Ground(host.Aim.x, host.Aim.z), 3);
        // A positive mouse y lowers the pitch, so the aim reaches farther, onto protected ground,
        // where a stroke must leave the height exactly unchanged.
        host.Frames(1, "mouse=0,25");
        host.Frames(5);
        Assert.Equal("Protected area — terrain locked", host.Status);
        float ground = Host.Ground(host.Aim.x, host.Aim.z);
        Strokes(host, 1);
        Assert.Equal(ground, Host.Ground(host.Aim.x, host.Aim.z));
        // With BuildReach 5 and a range multiplier of 1, the same aim lies beyond reach, and that
        // status is shown instead.
        host.EditConfig("Building.BuildReach=5");
        host.EditConfig("Camera.FreeCameraRangeMultiplier=1");
        host.Frames(1, "F12");
        Enter(host);
        host.Frames(1, "mouse=0,25"); host.Frames(5);
        Assert.Equal("Outside hoe camera reach", host.Status);
    }

    [Fact]
    public void J10_TwentyOneMetreRaisesStandOnHiddenCarriers()
    {
        using var host = new Host();
        RaiseFromAbove(host);
        Strokes(host, 20);
        // Twenty 1 m raises give 20 m, yet every stored level delta must stay within 8 m, and
        // LocationProxy objects must exist.
        Assert.Equal(20f, Host.Ground(-16f, -17f), 3);
        Assert.NotEmpty(Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None));
        Assert.All(Object.FindObjectsByType<TerrainComp>(FindObjectsSortMode.None).SelectMany(c => (float[])AccessTools.Field(typeof(TerrainComp), "m_levelDelta").GetValue(c)),
            delta => Assert.True(Math.Abs(delta) <= 8f));
        // After the exit, every heightmap within 100 m of the origin is poked and given two
        // frames, and the 20 m must remain.
        host.Frames(1, "F6");
        var maps = new System.Collections.Generic.List<Heightmap>();
        Heightmap.FindHeightmap(Vector3.zero, 100f, maps);
        foreach (Heightmap map in maps) map.Poke(0, false);
        host.Frames(2);
        Assert.Equal(20f, Host.Ground(-16f, -17f), 3);
    }

    [Fact]
    public void J11_TheRingShowsWhereStrokesAreAllowedAndTheHudTells()
    {
        using var host = new Host();
        Enter(host);
        // The ring has more green than red where strokes are allowed and more red than green over
        // protected ground.
        Assert.True(host.Ring.enabled && host.Ring.startColor.g > host.Ring.startColor.r);
        Assert.True(Said(host, "HOE CAM  ·  Flatten | Brush radius: 3 m"));
        host.Frames(1, "mouse=0,25"); host.Frames(5);
        Assert.True(host.Ring.startColor.r > host.Ring.startColor.g);
        Assert.True(Said(host, "Protected area — terrain locked"));
    }

    [Fact]
    public void J12_OwnCharacterAndEffectsHiddenThenEachRestored()
    {
        using var host = new Host();
        Renderer[] body = host.Player.GetComponentsInChildren<Renderer>();
        Renderer effect = (Renderer)host.Player.GetSEMan().GetStatusEffects()[0].m_startEffectInstances[0].GetComponent<ParticleSystemRenderer>();
        // A renderer hidden before entry must stay hidden after exit, so only what the camera hid
        // is shown again.
        body[1].forceRenderingOff = true;
        Enter(host);
        Assert.True(body.All(r => r.forceRenderingOff) && effect.forceRenderingOff);
        host.Frames(1, "F6");
        Assert.False(body[0].forceRenderingOff || effect.forceRenderingOff);
        Assert.True(body[1].forceRenderingOff);
    }

    [Fact]
    public void J13_TheCircletLightGoesWithTheCamera()
    {
        using var host = new Host();
        Enter(host);
        host.Frames(10, "circlet=on");
        // While the camera is on, the circlet light sits on the camera with a 12 m range and the
        // player's own light is off; after F6 the camera light is gone and the player's light is
        // on again.
        Assert.Equal(12f, host.CameraLight.range);
        Assert.False(host.Player.GetComponentsInChildren<Light>()[0].enabled);
        host.Frames(1, "F6");
        Assert.Null(host.CameraLight);
        Assert.True(host.Player.GetComponentsInChildren<Light>()[0].enabled);
    }

    [Fact]
    public void J14_ClearBuildingViewIsLocalNoonWithoutMistUntilExit()
    {
        using var host = new Host();
        Enter(host);
        // F11 applies the Clear environment at day fraction 0.5 with the mist renderers hidden; F6
        // brings back Mistlands and the mist.
        host.Frames(2, "F11");
        Assert.Equal("Clear", host.Environment.m_appliedEnv.m_name);
        Assert.Equal(0.5f, host.Environment.m_appliedDayFraction);
        Assert.All(host.Mist, r => Assert.False(r.isVisible));
        host.Frames(1, "F6");
        Assert.Equal("Mistlands", host.Environment.m_appliedEnv.m_name);
        Assert.All(host.Mist, r => Assert.True(r.isVisible));
        Enter(host);
        // On the pad, holding LS and pressing Y gives the same view, and the held LS must not
        // reach the game as JoyLStick.
        host.Frames(1, "pad", "LS");
        host.Frames(1, "LS", "Y");
        Assert.False(ZInput.GetButton("JoyLStick"));
        Assert.Equal("Clear", host.Environment.m_appliedEnv.m_name);
    }

    [Fact]
    public void J15_TheOtherBuildCameraLeavesTheHoeAlone()
    {
        using var host = new Host(buildCamera: true);
        var other = (ValheimBuildCamera.BuildCameraPlugin)Chainloader.PluginInfos["valheim.buildcamera"].Instance;
        // The other plug-in must not count the hoe as its build tool, so F9 with the hoe does
        // nothing until a hammer is equipped.
        Assert.False(other.IsBuildTool(host.Hoe));
        host.Frames(1, "F9");
        Assert.False(other.Active);
        host.Frames(1, "equip=hammer"); host.Frames(1, "F9");
        Assert.True(other.Active);
        // While the hammer camera is on, F6 with the hoe is refused; F9 turns that camera off
        // before entering.
        host.Frames(1, "equip=hoe"); host.Frames(1, "F6");
        Assert.False(host.Active);
        Assert.True(Said(host, "Exit the hammer build camera first."));
        host.Frames(1, "F9");
        Enter(host);
        host.Frames(2, "F11");
        host.Frames(2, "F10");
        Assert.Equal("Mistlands", host.Environment.m_appliedEnv.m_name);
    }

    [Fact]
    public void J16_WithInstaPortNewCarriersSpawnAtOnce()
    {
        using var host = new Host(instaPort: true);
        RaiseFromAbove(host);
        Strokes(host, 10);
        // Ten 1 m raises must reach 10 m with InstaPort loaded, and the plug-in logs that it
        // detected it.
        Assert.Equal(10f, Host.Ground(-16f, -17f), 3);
        Assert.True(Said(host, "InstaPort compatibility"));
    }

    [Fact]
    public void J17_PaintBatchingAndStrokeStatistics()
    {
        using var host = new Host();
        Assert.True(Said(host, "Terrain paint batching: native paint loop matched"));
        Enter(host);
        Strokes(host, 1);
        Heightmap tile = Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None).First(m => m.IsPointInside(host.Aim, 0f));
        tile.WorldToVertex(host.Aim, out int x, out int y);
        // After one stroke, the vertex under the aim has full red in its tile's paint mask; the
        // stroke counts are logged on exit.
        Assert.Equal(1f, tile.m_paintMask.GetPixel(x, y).r);
        host.Frames(1, "F6");
        Assert.True(Said(host, "[HoeCam terrain] strokes=1 changed=1"));
    }

    [Fact]
    public void J18_ControllerSticksMoveAndTurnTheCamera()
    {
        using var host = new Host();
        host.Frames(2, "pad");
        host.Frames(2, "LS", "RS");
        host.Frames(10);
        Vector3 start = host.Camera.transform.position;
        // Full forward on the left stick and full right on the right stick for 10 frames must move
        // the camera more than 1 m along +z and turn it past 30° of yaw.
        host.Frames(10, "LY=1", "RX=1");
        Assert.True(host.Camera.transform.position.z > start.z + 1f);
        Assert.True(host.Camera.transform.eulerAngles.y > 30f);
    }
}
