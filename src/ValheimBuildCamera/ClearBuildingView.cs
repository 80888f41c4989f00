/*
 * Switches the build camera to a local clear midday and hides mist, while recording the real
 * environment so it can be restored. The SetEnv prefix records each natural environment and swaps
 * in a fog-free copy of the Clear preset. Its transpiler routes the sun's day fraction through
 * VisualFraction. The render callbacks hide collected mist renderers only while the main camera
 * renders. Tick runs the key and the controller chord through ClearViewInput once per frame, and
 * Initialize must run first to bind config and callbacks. A process-wide lease plus a Toggle
 * prefix stop a second copy of this class from showing its view at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.InputSystem;
using UnityEngine;

namespace ValheimBuildCamera {

/// <summary>Deterministic edge detector for the clear-view key and controller chord.</summary>
public sealed class ClearViewInput {
    /// <summary>
    /// True only after a frame without the chord, so a held chord fires once and must be released
    /// before it can fire again.
    /// </summary>
    private bool armed;
    /// <summary>
    /// Example: chord false, true, true over three frames fires on the second only, since that
    /// frame clears armed. keyDown fires without arming. A disallowed frame disarms, so a chord
    /// already held when input becomes allowed does not fire.
    /// </summary>
    public bool Step(bool allowed, bool keyDown, bool chord) {
        if (!allowed) { armed = false; return false; }
        bool gestureDown = chord && armed;
        armed = !chord;
        return keyDown || gestureDown;
    }
    public void Reset() => armed = false;
}

/// <summary>
/// Local presentation-only clear sky + mist suppression for the Build Cam.
/// It keeps Valheim's real time and weather systems running, renders a private
/// clear-midday lighting environment, and makes current mist emitters invisible
/// only during this camera's rendering. Nothing networked or saved is changed.
/// </summary>
public static class ClearBuildingView {
    /// <summary>Build Cam owns BepInEx lifecycle so this remains safe if loaded alone.</summary>
    public static void Initialize(BaseUnityPlugin plugin) {
        owner = plugin;
        key = plugin.Config.Bind("Controls", "ClearBuildingViewKey", new KeyboardShortcut(KeyCode.F11),
            "While free build camera is active, toggle local sunny noon and hide weather fog/Mistlands mist. Real time/weather keep running. Restores on camera exit.");
        controller = plugin.Config.Bind("Controls", "ClearBuildingViewController", true,
            "Hold left stick click and press Y (L3 + Triangle) in free build camera to toggle clear midday lighting and mist removal.");
        // Unsubscribing first keeps a repeated Initialize from registering the render callbacks
        // twice; removing a handler that is not attached does nothing.
        Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera;
        Camera.onPreCull += BeforeCamera; Camera.onPostRender += AfterCamera;
    }

    public static void Tick(bool active, bool menuBlocked) {
        // Any failure stops clear view and restores mist; Warn logs only the first exception.
        try { TickCore(active, menuBlocked); } catch (Exception error) { Stop(); Warn(error); }
    }
    private static void TickCore(bool active, bool menuBlocked) {
        // Cached for the render callbacks and the capture prefixes, which run outside Tick.
        cameraActive = active; blocked = menuBlocked;
        if (!active) { Stop(); return; }
        // Later calls in the same frame return here, so one key press cannot be stepped twice.
        if (inputFrame == Time.frameCount) return;
        inputFrame = Time.frameCount;
        EnsureBuildCameraCompatibility();
        // Undoes any hiding left by a render that never reached AfterCamera.
        RestoreMist();
        bool allowed = !blocked && Application.isFocused && owner && owner.isActiveAndEnabled;
        bool chord = ChordHeld();
        // Keeps capturing for 0.15 s after the chord, so the buttons' release is also withheld
        // from the game (see CaptureChord).
        if (allowed && chord) captureUntil = Time.unscaledTime + 0.15f;
        if (input.Step(allowed, allowed && key != null && key.Value.IsDown(), chord)) Toggle();
    }
    private static bool ChordHeld() {
        if (controller == null || !controller.Value) return false;
        Gamepad pad = Gamepad.current;
        return pad != null && pad.leftStickButton.isPressed && pad.buttonNorth.isPressed;
    }

    private static void Toggle() {
        try {
            if (enabled) {
                enabled = false;
                RestoreMist();
                RefreshNatural();
            } else {
                EnvMan env = EnvMan.instance;
                if (!env || !PrepareClear(env)) { Notify("Clear building view unavailable: clear weather preset was not found."); return; }
                // Before taking the shared lease, runs the release action stored by another owner
                // so that copy turns its view off first.
                object previousRelease; if (!OwnsLease && lease.TryGetValue("release", out previousRelease)) ((Action)previousRelease)();
                // Set only when another build camera plugin ships its own copy of this class; its
                // Stop runs so only one view is on.
                if (externalStop != null) externalStop.Invoke(null, null);
                // Stores this copy's token and its Stop, so another copy can end this view the
                // same way.
                lease["owner"] = token; lease["release"] = new Action(Stop);
                enabled = true;
                // Collects mist emitters that already exist; later ones are added by the Update
                // postfixes.
                foreach (ParticleMist particles in UnityEngine.Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None)) Observe(particles);
                foreach (MistEmitter emitter in UnityEngine.Object.FindObjectsByType<MistEmitter>(FindObjectsSortMode.None)) Observe(emitter);
                foreach (DistantFogEmitter emitter in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None)) Observe(emitter);
                RefreshNatural();
            }
            // Only the turn-off path releases the lease; after turning on, enabled is true and the
            // lease stays held.
            if (!enabled && OwnsLease) { lease.Remove("owner"); lease.Remove("release"); }
            Notify(enabled ? "Clear building view ON: sunny noon, mist hidden (only you)." : "Clear building view OFF: normal weather and time restored.");
        } catch (Exception exception) { Stop(); Warn(exception); }
    }

    private static bool PrepareClear(EnvMan env) {
        // A new EnvMan instance drops both cached environments, so neither is reused with a
        // different manager.
        if (manager != env) { manager = env; clear = null; natural = null; }
        if (clear != null) return true;
        // Case-insensitive lookup of the preset named Clear; without it, clear view cannot turn
        // on.
        EnvSetup source = env.m_environments.Find(value => string.Equals(value.m_name, "Clear", StringComparison.OrdinalIgnoreCase));
        if (source == null) return false;
        clear = source.Clone();
        // Sun remains the vanilla day arc; every Valheim weather/mist effect is zero.
        clear.m_fogDensityDay = clear.m_fogDensityNight = clear.m_fogDensityMorning = clear.m_fogDensityEvening = 0;
        clear.m_psystems = null; clear.m_envObject = null; clear.m_rainCloudAlpha = 0;
        return true;
    }

    private static void RefreshNatural() {
        // Reapplies the last natural environment and intensities recorded by the SetEnv prefix.
        // This happens only for the same EnvMan that is current, and only while the main camera,
        // CameraEffects and AudioMan exist.
        if (manager && manager == EnvMan.instance && natural != null && Utils.GetMainCamera() && CameraEffects.instance && AudioMan.instance) {
            ApplyEnvironment(manager, natural, naturalDay, naturalNight, naturalMorning, naturalEvening, 0f);
        }
    }
    public static void Stop() {
        // Notes whether the view was on before clearing state, so the natural environment is
        // reapplied only then. A second call finds nothing to undo.
        bool activeView = enabled; enabled = cameraActive = false; captureUntil = 0f; input.Reset();
        if (OwnsLease) { lease.Remove("owner"); lease.Remove("release"); }
        RestoreMist(); observed.Clear(); mist.Clear();
        if (activeView) try { RefreshNatural(); } catch (Exception exception) { Warn(exception); }
    }
    /// <summary>
    /// Also detaches the render callbacks and removes the compatibility patch, so Initialize is
    /// needed before further use.
    /// </summary>
    public static void Shutdown() { Stop(); Camera.onPreCull -= BeforeCamera; Camera.onPostRender -= AfterCamera; owner = null; manager = null; natural = clear = null; buttonStyle = null;
        if (externalHarmony != null) externalHarmony.UnpatchSelf(); externalHarmony = null; externalStop = null; }
    /// <summary>
    /// True while the chord is held or within 0.15 s of its release, under the same focus and menu
    /// conditions as CaptureChord.
    /// </summary>
    public static bool Capturing => cameraActive && !blocked && Application.isFocused && (ChordHeld() || Time.unscaledTime < captureUntil);
    /// <summary>Move a reset key still on F11, which clear view now uses, to F7 while preserving custom remaps.</summary>
    public static void MigrateReset(ConfigEntry<KeyboardShortcut> reset) {
        // Only an unmodified F11 is moved; F11 with modifiers or any other key is kept.
        if (reset != null && reset.Value.MainKey == KeyCode.F11 && !reset.Value.Modifiers.Any()) reset.Value = new KeyboardShortcut(KeyCode.F7);
    }

    private static void EnsureBuildCameraCompatibility() {
        // Returns early once the patch exists, with no owner, when the plugin with this ID is
        // absent, or when that plugin is this one. If Toggle or Stop is missing, nothing is stored
        // in externalHarmony, so the check repeats on later frames.
        if (externalHarmony != null || !owner || !Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out PluginInfo info) || ReferenceEquals(info.Instance, owner)) return;
        Type type = info.Instance.GetType().Assembly.GetType("ValheimBuildCamera.ClearBuildingView");
        // A null type or this very class means there is no separate copy to coordinate with.
        if (type == null || type == typeof(ClearBuildingView)) return;
        MethodInfo toggle = AccessTools.Method(type, "Toggle");
        externalStop = AccessTools.Method(type, "Stop");
        if (toggle == null || externalStop == null) return;
        externalHarmony = new Harmony(owner.Info.Metadata.GUID + ".clearview.compat");
        externalHarmony.Patch(toggle, prefix: new HarmonyMethod(typeof(ClearBuildingView), nameof(BeforeBuildCameraToggle)));
    }
    /// <summary>
    /// Turning the other plugin's view on or off first shuts this view down, so both are never on
    /// together.
    /// </summary>
    private static void BeforeBuildCameraToggle() { if (enabled) Stop(); }
    /// <summary>
    /// Losing focus drops arming, the capture window and any hidden renderers; enabled itself stays
    /// unchanged.
    /// </summary>
    public static void FocusChanged(bool focused) { if (!focused) { input.Reset(); captureUntil = 0f; RestoreMist(); } }

    public static void Draw(bool active, bool menuBlocked) {
        if (!active || menuBlocked || !Application.isFocused || key == null) return;
        if (buttonStyle == null) {
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            buttonStyle.normal.textColor = new Color(1f, 0.86f, 0.55f);
        }
        Matrix4x4 previous = GUI.matrix;
        try {
            // Layout is in 1080-line units. Scale is at least 0.65: a 720-line screen gives 0.667,
            // and 1440 lines give 1.333.
            float scale = Mathf.Max(0.65f, Screen.height / 1080f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));
            string shortcut = ZInput.IsGamepadActive() && controller.Value ? "LS click + Y" : key.Value.ToString();
            string label = "Clear building view: " + (enabled ? "ON" : "OFF") + "   [" + shortcut + "]";
            // Centered in scaled units: at scale 1 on a 1920 width, x = (1920 - 440) / 2 = 740.
            if (GUI.Button(new Rect((Screen.width / scale - 440f) * 0.5f, 76f, 440f, 34f), label, buttonStyle)) Toggle();
        } finally { GUI.matrix = previous; }
    }

    private static readonly System.Action<EnvMan, EnvSetup, float, float, float, float, float> ApplyEnvironment =
        AccessTools.MethodDelegate<System.Action<EnvMan, EnvSetup, float, float, float, float, float>>(
            AccessTools.Method(typeof(EnvMan), "SetEnv"));
    /// <summary>
    /// Emitters already scanned, so the per-frame Update postfixes search children only once per
    /// emitter until Stop clears the set.
    /// </summary>
    private static readonly HashSet<Component> observed = new HashSet<Component>();
    private static readonly HashSet<Renderer> mist = new HashSet<Renderer>();
    /// <summary>
    /// Each renderer hidden for the current render, mapped to its earlier forceRenderingOff, so
    /// restoring leaves renderers that were already off still off.
    /// </summary>
    private static readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
    private static readonly FieldInfo LocalMistParticles = AccessTools.Field(typeof(MistEmitter), "m_psystem");
    private static readonly FieldInfo DistantMistParticles = AccessTools.Field(typeof(DistantFogEmitter), "m_psystems");

    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    private static class VisualEnvironment {
        private static void Prefix(EnvMan __instance, ref EnvSetup env, ref float dayInt,
            ref float nightInt, ref float morningInt, ref float eveningInt) {
            // Records the natural environment and intensities on every SetEnv while the build
            // camera is active, for RefreshNatural. Only when the view is active does it
            // substitute the clear preset at full day intensity.
            if (!ClearBuildingView.owner || !ClearBuildingView.cameraActive) return;
            // Another copy holds the lease, so that copy handles substitution and this one leaves
            // SetEnv untouched.
            if (ClearBuildingView.lease.ContainsKey("owner") && !ClearBuildingView.OwnsLease) return;
            if (ClearBuildingView.manager != __instance) { ClearBuildingView.manager = __instance; ClearBuildingView.clear = null; }
            ClearBuildingView.natural = env; ClearBuildingView.naturalDay = dayInt; ClearBuildingView.naturalNight = nightInt;
            ClearBuildingView.naturalMorning = morningInt; ClearBuildingView.naturalEvening = eveningInt;
            if (!ClearBuildingView.Active || !ClearBuildingView.PrepareClear(__instance)) return;
            env = ClearBuildingView.clear; dayInt = 1f; nightInt = morningInt = eveningInt = 0f;
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            // Inserts a VisualFraction call after the single load of m_smoothDayFraction, so the
            // loaded value becomes 0.5 while the view is active. Any other count throws and the
            // patch fails.
            FieldInfo fraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
            int count = 0;
            foreach (CodeInstruction instruction in instructions) { yield return instruction;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, fraction)) {
                    count++;
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(ClearBuildingView), nameof(VisualFraction)));
                }
            }
            if (count != 1) throw new InvalidOperationException($"Expected one visual sun-angle day fraction in EnvMan.SetEnv; found {count}");
        }
    }

    [HarmonyPatch(typeof(ParticleMist), "Update")]
    private static class TrackMist { private static void Postfix(ParticleMist __instance) => ClearBuildingView.Observe(__instance); }
    [HarmonyPatch(typeof(MistEmitter), "Update")]
    private static class TrackLocalFog { private static void Postfix(MistEmitter __instance) => ClearBuildingView.Observe(__instance); }
    [HarmonyPatch(typeof(DistantFogEmitter), "Update")]
    private static class TrackDistantFog { private static void Postfix(DistantFogEmitter __instance) => ClearBuildingView.Observe(__instance); }

    private static void Observe(Component component) {
        // Collects only while the view is active, and scans each emitter once.
        if (!Active || !component || !observed.Add(component)) return;
        // Includes inactive children, so particle renderers that switch on later are already
        // listed.
        foreach (ParticleSystemRenderer renderer in component.GetComponentsInChildren<ParticleSystemRenderer>(true)) mist.Add(renderer);
        if (component is MistEmitter && LocalMistParticles != null) AddParticles(LocalMistParticles.GetValue(component) as ParticleSystem);
        // Also takes the renderers of the particle systems held in the emitters' private fields,
        // which may lie outside their child hierarchy.
        if (component is DistantFogEmitter && DistantMistParticles != null && DistantMistParticles.GetValue(component) is ParticleSystem[] particles)
            foreach (ParticleSystem particle in particles) AddParticles(particle);
    }
    private static void AddParticles(ParticleSystem particles) { ParticleSystemRenderer renderer = particles ? particles.GetComponent<ParticleSystemRenderer>() : null; if (renderer) mist.Add(renderer); }

    private static void BeforeCamera(Camera camera) {
        // Only the main camera hides mist; other cameras still draw it.
        if (!Active || camera != Utils.GetMainCamera()) return;
        // Restores leftovers first, so hidden never saves a forced true as a renderer's original
        // state.
        RestoreMist(); renderingCamera = camera;
        foreach (Renderer renderer in mist) if (renderer) { hidden[renderer] = renderer.forceRenderingOff; renderer.forceRenderingOff = true; }
    }
    /// <summary>
    /// Restores after the hiding camera finishes, so mist is visible again between renders.
    /// </summary>
    private static void AfterCamera(Camera camera) { if (camera == renderingCamera) RestoreMist(); }
    private static void RestoreMist() {
        foreach (var item in hidden) if (item.Key) item.Key.forceRenderingOff = item.Value;
        hidden.Clear(); renderingCamera = null;
    }
    private static void Notify(string message) { if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true); }
    private static void Warn(Exception error) { if (!warned && owner) { warned = true; Debug.LogWarning("Free Build Cam clear view: " + error); } }
    /// <summary>
    /// 0.5 replaces the sun's day fraction only when clear view is active and a clear preset is
    /// prepared.
    /// </summary>
    public static float VisualFraction(float naturalFraction) => Active && clear != null ? 0.5f : naturalFraction;

    private static readonly ClearViewInput input = new ClearViewInput();
    /// <summary>
    /// Starts at -1 so the first Tick, even on frame 0, processes input.
    /// </summary>
    private static int inputFrame = -1;
    private static BaseUnityPlugin owner;
    private static ConfigEntry<KeyboardShortcut> key;
    private static ConfigEntry<bool> controller;
    private static bool enabled;
    private static bool cameraActive;
    private static bool blocked;
    private static bool warned;
    private static float captureUntil;
    private static EnvMan manager;
    private static EnvSetup clear;
    private static EnvSetup natural;
    private static float naturalDay, naturalNight, naturalMorning, naturalEvening;
    private static Camera renderingCamera;
    private static GUIStyle buttonStyle;
    private static Harmony externalHarmony;
    private static MethodInfo externalStop;
    /// <summary>
    /// Identity of this copy of the class; the shared lease compares owners by reference.
    /// </summary>
    private static readonly object token = new object();
    private static Dictionary<string, object> SharedLease() {
        // Stores one dictionary in AppDomain data under a fixed key, so every copy of this class
        // in the process, even from another assembly, shares it.
        var value = AppDomain.CurrentDomain.GetData("Jalrovo.CameraClearView.Lease.v1") as Dictionary<string, object>;
        if (value == null) { value = new Dictionary<string, object>(); AppDomain.CurrentDomain.SetData("Jalrovo.CameraClearView.Lease.v1", value); }
        return value;
    }
    private static readonly Dictionary<string, object> lease = SharedLease();
    private static bool OwnsLease { get { object value; return lease.TryGetValue("owner", out value) && ReferenceEquals(value, token); } }

    /// <summary>
    /// Gates hiding, collecting and environment substitution: the toggle is on, the build camera is
    /// active, the plugin is enabled and a local player exists.
    /// </summary>
    private static bool Active => enabled && cameraActive && owner && owner.isActiveAndEnabled && Player.m_localPlayer;

    /// <summary>Hide the chord's buttons from Valheim while it is held and briefly afterwards.</summary>
    private static class CaptureChord {
        /// <summary>
        /// Reports not-pressed and skips the game's read for the five chord-related button names
        /// while the chord is held or within its 0.15 s tail. Any other name, or capture not
        /// applying, runs the original.
        /// </summary>
        internal static bool Prefix(string name, ref bool __result) {
            if (!cameraActive || blocked || !Application.isFocused || !owner || !owner.isActiveAndEnabled || controller == null || !controller.Value) return true;
            if (name != "JoyLStick" && name != "JoyButtonY" && name != "JoyInventory" && name != "JoyCrouch" && name != "JoyRun") return true;
            if (!ChordHeld() && Time.unscaledTime >= captureUntil) return true;
            __result = false; return false;
        }
    }
    /// <summary>
    /// The same rule covers held, pressed and released reads, so the game sees no edge from the
    /// chord either way.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
    private static class CaptureHeld { private static bool Prefix(string name, ref bool __result) => CaptureChord.Prefix(name, ref __result); }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    private static class CaptureDown { private static bool Prefix(string name, ref bool __result) => CaptureChord.Prefix(name, ref __result); }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
    private static class CaptureUp { private static bool Prefix(string name, ref bool __result) => CaptureChord.Prefix(name, ref __result); }
}
}
