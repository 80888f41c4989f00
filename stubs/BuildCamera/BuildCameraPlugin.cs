// Stand-in for the optional other build camera plug-in ("valheim.buildcamera"), which can't be had
// here: F9 starts and stops its camera while the right hand holds a building tool, F10 toggles its
// own clear view. It has the members that Hoe Cam's compatibility code reaches by reflection.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ValheimBuildCamera
{
    [BepInPlugin("valheim.buildcamera", "Build Camera (stand-in)", "1.0.0")]
    public sealed class BuildCameraPlugin : BaseUnityPlugin
    {
        private bool active;
        public bool Active => active && this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsBuildTool(ItemDrop.ItemData item) => item?.m_shared?.m_buildPieces != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCamera(Player player)
        {
            if (!player || !IsBuildTool(player.RightItem)) return;
            active = true;
            Logger.LogInfo("Build camera ON");
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F9))
            {
                if (active) { active = false; Logger.LogInfo("Build camera OFF"); }
                else StartCamera(Player.m_localPlayer);
            }
            if (Input.GetKeyDown(KeyCode.F10)) ClearBuildingView.Toggle();
        }
    }

    /// <summary>The other plug-in's own clear view: only its on/off state.</summary>
    public static class ClearBuildingView
    {
        public static bool Enabled { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Toggle() { Enabled = !Enabled; Debug.Log("Build camera clear view " + (Enabled ? "ON" : "OFF")); }

        public static void Stop() { Enabled = false; }
    }
}
