/*
 * Adds a detached, free-flying camera for shaping terrain with the hoe. While the camera is
 * active, the player's body is pinned where it entered, and the game camera is posed from this
 * plugin's own position, rotation and field of view. Mouse or trigger strokes raise, lower or
 * flatten the ground inside a reach limit around the body. Tick runs once per frame, from Update
 * or a Player.Update prefix: it reads the toggle key or stick-click chord, starts or stops the
 * camera, then moves the camera and drives the brush, while LateUpdate and the GameCamera patches
 * re-apply the pose afterwards. StartCamera saves camera, reach and placement-ghost state, and
 * each exit path (toggle, escape, damage, focus loss, disable, error) restores it through
 * StopCamera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace HoeCam
{
    /// <summary>
    /// BepInProcess limits loading to the named game executable. The soft dependencies order this
    /// plugin after those plugins when they are installed without requiring them.
    /// DefaultExecutionOrder(1000) makes Unity run this component's Update and LateUpdate after
    /// scripts with a lower order.
    /// </summary>
    [BepInPlugin(PluginId, "Hoe Cam", PluginVersion)]
    [BepInProcess("valheim.exe")]
    [BepInDependency("valheim.buildcamera", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.easymods.instaport", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(1000)]
    public sealed class HoeCamera : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, for UnpatchSelf, and as the prefix of the
        /// diagnostics file name.
        /// </summary>
        public const string PluginId = "valheim.hoecam";
        public const string PluginVersion = "0.1.11";

        // Scripts whose Update/LateUpdate run earlier call this fallback once per frame.
        private int _tickFrame = -1;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object. Every
        /// static patch reads it and behaves as if no camera exists when it is null, which includes
        /// batch mode, where Awake returns before setting it.
        /// </summary>
        internal static HoeCamera Instance;

        /// <summary>
        /// Bound in Awake. The brush settings _brushRadius and _heightStep are bound later by
        /// ConfigureTerrain, once the terrain reflection handles are confirmed.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<bool> _controllerToggle;
        private ConfigEntry<bool> _hidePlayer;
        private ConfigEntry<bool> _showIndicator;
        private ConfigEntry<bool> _exitOnDamage;
        private ConfigEntry<KeyboardShortcut> _toggleKey;
        private ConfigEntry<KeyboardShortcut> _resetKey;
        private ConfigEntry<KeyboardShortcut> _reportKey;
        private ConfigEntry<float> _speed;
        private ConfigEntry<float> _fastMultiplier;
        private ConfigEntry<float> _radius;
        private ConfigEntry<float> _reach;
        private ConfigEntry<float> _rangeMultiplier;
        private ConfigEntry<float> _startPitch;
        private ConfigEntry<float> _startFov;

        private Harmony _harmony;
        /// <summary>
        /// _ready becomes true only after every hook installs. _failed is set by an install or
        /// runtime error and makes Tick return early until the F12 reload clears it.
        /// </summary>
        private bool _ready;
        private bool _active;
        private bool _failed;
        /// <summary>
        /// True while both stick buttons are held and the chord is eligible, even before the camera
        /// is active. The input patches treat this like an active session, so the held chord never
        /// reaches the character.
        /// </summary>
        private bool _chordHeld;
        /// <summary>
        /// Stepped on each polled frame with the keyboard and stick states. Its Step result is the
        /// only trigger for starting or stopping the camera in Tick.
        /// </summary>
        private readonly CameraToggleInput _toggleInput = new CameraToggleInput();
        private Player _player;
        private GameCamera _gameCamera;
        private Camera _camera;
        private Camera _skyCamera;
        /// <summary>
        /// _position and _rotation are the pose written onto the game camera each frame.
        /// _bodyOrigin is where the body is held, and it is the centre for both the camera clamp
        /// and the terrain reach.
        /// </summary>
        private Vector3 _position;
        private Vector3 _bodyOrigin;
        /// <summary>
        /// Snapshot taken in StartCamera and written back by StopCamera: camera pose, field of
        /// view, near clip, sky camera field of view and build reach.
        /// </summary>
        private Vector3 _savedCameraPosition;
        private Quaternion _savedCameraRotation;
        private Quaternion _rotation;
        private float _yaw;
        /// <summary>
        /// Throttles CircletCameraLight updates to every 0.25 s. StopCamera resets it to 0 so the
        /// next session checks on its first LateUpdate.
        /// </summary>
        private float _nextCircletCheck;
        private float _pitch;
        private float _fov;
        private float _savedFov;
        private float _savedSkyFov;
        private float _savedNearClip;
        private float _savedReach;
        /// <summary>
        /// The reach written onto the player. StopCamera only restores _savedReach if the player's
        /// value still equals this, so a value changed by other code during the session is left
        /// alone.
        /// </summary>
        private float _appliedReach;
        private string _lastExit = "Not activated yet";
        /// <summary>
        /// Unscaled time until which input stays owned and camera movement and terrain are skipped.
        /// It is set 0.2 s ahead on entry, on reset, and after some exits.
        /// </summary>
        private float _suppressUntil;
        private float _nextRendererScan;
        /// <summary>
        /// Near clip used while active: the smaller of the saved value and 0.1.
        /// </summary>
        private float _activeNearClip;
        private string _indicatorText;

        /// <summary>
        /// Private game members reached by reflection. ConfigureTerrain throws if any is null,
        /// which aborts Awake's install and leaves the plugin inactive.
        /// </summary>
        private static readonly FieldInfo GhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo TerrainInitialized = AccessTools.Field(typeof(TerrainComp), "m_initialized");
        private static readonly MethodInfo TerrainLoad = AccessTools.Method(typeof(TerrainComp), "CheckLoad");
        private static readonly MethodInfo TerrainApply = AccessTools.Method(typeof(TerrainComp), "DoOperation", new[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
        /// <summary>
        /// The numeric order matters: the d-pad cycles modes with modulo 3 arithmetic, and
        /// TerrainPolicy.Delta receives the mode as an int.
        /// </summary>
        private enum BrushMode { Flatten, Raise, Lower }
        private BrushMode _mode;
        private ConfigEntry<float> _brushRadius;
        private ConfigEntry<float> _heightStep;
        /// <summary>
        /// _heightLocked holds a chosen flatten height. _terrainArmed starts false in StartTerrain
        /// and becomes true once the apply button is seen released, so a button already held on
        /// entry cannot stroke.
        /// </summary>
        private bool _heightLocked;
        private bool _terrainArmed;
        private bool _hasTerrain;
        private float _flatHeight;
        /// <summary>
        /// _nextStroke spaces strokes 0.3 s apart, and _nextBrushDraw redraws the ring every 0.08
        /// s. _statusUntil keeps a one-off status message visible until it expires.
        /// </summary>
        private float _nextStroke;
        private float _nextBrushDraw;
        private float _statusUntil;
        private string _terrainStatus = "Aim at the ground";
        private Vector3 _terrainPoint;
        private LineRenderer _brushRing;
        private Material _brushMaterial;
        private GameObject _savedGhost;
        private bool _ghostWasActive;
        private GUIStyle _hudTitle;
        private GUIStyle _hudText;
        /// <summary>
        /// Reused buffers for the heightmaps and terrain compilers a stroke touches. They are
        /// cleared at the start of each ApplyTerrain and in StopTerrain.
        /// </summary>
        private readonly List<Heightmap> _terrainMaps = new List<Heightmap>();
        private readonly List<TerrainComp> _terrainCompilers = new List<TerrainComp>();

        /// <summary>
        /// Confirms that each game method the patches target exists with the exact parameter list.
        /// A missing one throws MissingMethodException, which Awake catches: it unpatches and
        /// leaves the plugin inactive rather than running with partial hooks.
        /// </summary>
        private static void ValidateHooks()
        {
            Require(typeof(Player), "Update");
            Require(typeof(HotkeyBar), "Update");
            Require(typeof(HotkeyBar), "UpdateIcons", typeof(Player));
            Require(typeof(ZInput), "GetButtonDown", typeof(string));
            Require(typeof(ZInput), "GetButton", typeof(string));
            Require(typeof(ZInput), "GetButtonUp", typeof(string));
            Require(typeof(ParticleMist), "Update");
            Require(typeof(InventoryGui), "Show", typeof(Container), typeof(int));
            Require(typeof(Player), "SetControls", typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool));
            Require(typeof(Player), "SetMouseLook", typeof(Vector2));
            Require(typeof(Player), "TakeInput");
            Require(typeof(Player), "StartGuardianPower");
            Require(typeof(GameCamera), "UpdateCamera", typeof(float));
            Require(typeof(GameCamera), "LateUpdate");
            Require(typeof(Player), "UpdatePlacement", typeof(bool), typeof(float));
        }

        /// <summary>
        /// DeclaredMethod only matches methods declared on the type itself, not inherited ones, so
        /// a method moved to a base class also fails the check.
        /// </summary>
        private static void Require(Type type, string name, params Type[] arguments)
        {
            if (AccessTools.DeclaredMethod(type, name, arguments) == null)
                throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Gate used by every patch. isActiveAndEnabled is false once the component or its object
        /// is disabled, so a disabled plugin stops intercepting the game even before OnDisable
        /// cleanup finishes.
        /// </summary>
        internal bool HooksEnabled { get { return _ready && !_failed && isActiveAndEnabled; } }
        internal bool Active { get { return HooksEnabled && _active; } }
        /// <summary>
        /// Radius of the sphere the camera may move in and the base of the terrain raycast length.
        /// CameraMath.HoeCameraRange is given the configured base, 8 and the range multiplier.
        /// </summary>
        private float EffectiveCameraRadius
        {
            get { return CameraMath.HoeCameraRange(_radius.Value, 8f, _rangeMultiplier.Value); }
        }
        /// <summary>
        /// Distance from the body that the whole brush must fit within. It is built the same way as
        /// the camera radius, with 5 as the second argument.
        /// </summary>
        private float EffectiveBuildReach
        {
            get { return CameraMath.HoeCameraRange(_reach.Value, 5f, _rangeMultiplier.Value); }
        }

        /// <summary>
        /// Relies on Unity's overloaded bool conversion, so a destroyed player counts as not local.
        /// </summary>
        internal bool IsLocal(Player player)
        {
            return player && player == Player.m_localPlayer;
        }

        /// <summary>
        /// True while active, while the chord is held, or during the suppression window. This keeps
        /// the press that toggles the camera from also acting on the character, for example as a
        /// jump or crouch.
        /// </summary>
        internal bool ControlsOwned(Player player)
        {
            return HooksEnabled && IsLocal(player) && (_active || _chordHeld || Time.unscaledTime < _suppressUntil);
        }

        /// <summary>
        /// In headless batch mode this returns before binding settings or setting Instance. That
        /// leaves _ready false, so Tick and every patch do nothing.
        /// </summary>
        private void Awake()
        {
            if (Application.isBatchMode)
                return;
            Instance = this;

            _enabled = Config.Bind("General", "Enabled", true, "Enable the hoe camera on this client.");
            _toggleKey = Config.Bind("Controls", "ToggleKey", new KeyboardShortcut(KeyCode.F6), "Enter/leave hoe camera with a hoe equipped.");
            _resetKey = Config.Bind("Controls", "ResetViewKey", new KeyboardShortcut(KeyCode.F7), "Reset the active camera to its initial angled view.");
            _reportKey = Config.Bind("Controls", "ReloadAndReportKey", new KeyboardShortcut(KeyCode.F12), "Write camera diagnostics, exit camera mode, and reload configuration. Separate from Larger HUD's F8.");
            _controllerToggle = Config.Bind("Controls", "ControllerStickToggle", true, "Press both stick buttons together to enter/leave. A hoe is needed to enter, but not to leave. Release both before toggling again.");
            _hidePlayer = Config.Bind("View", "HideLocalPlayer", true, "Hide your character's renderers on your own screen while active. Your body remains in the world.");
            _showIndicator = Config.Bind("View", "ShowIndicator", true, "Show the top-left terrain controls and status while the hoe camera is active.");
            _exitOnDamage = Config.Bind("Safety", "ExitOnDamage", true, "Exit immediately when the physical player takes damage. Set false only if you deliberately want environmental damage to be tolerated; death still exits.");
            _speed = FloatSetting("Camera", "MoveSpeed", 6f, 1f, 15f, "Camera movement in metres per second.");
            _fastMultiplier = FloatSetting("Camera", "FastMultiplier", 2f, 1f, 3f, "Hold your Run control for faster camera movement.");
            _radius = FloatSetting("Camera", "CameraRadius", 25f, 8f, 25f, "Base camera radius in metres, multiplied by FreeCameraRangeMultiplier. Hoe Cam doubles the result: default 25 x 2 x 2 = 100 metres around the stationary body. Existing base settings are retained.");
            _reach = FloatSetting("Building", "BuildReach", 25f, 5f, 25f, "Terrain reach from the stationary player, multiplied by FreeCameraRangeMultiplier and then doubled by Hoe Cam (100m by default). The entire brush must fit inside this distance.");
            _rangeMultiplier = FloatSetting("Camera", "FreeCameraRangeMultiplier", 2f, 1f, 2f, "Multiply both base camera radius and active build reach. The default multiplier is 2. Set 1 for a smaller working area. Does not affect normal player building reach.");
            _startPitch = FloatSetting("View", "StartingPitch", 50f, 20f, 75f, "Downward angle when entering/resetting the camera. Mouse/right stick can adjust it afterward.");
            _startFov = FloatSetting("View", "FieldOfView", 45f, 25f, 75f, "Starting perspective field of view. Page Up/Down zoom while active; mouse wheel changes brush size.");

            // Hooks install in order: input helper, method checks, Harmony patches, then
            // compatibility and terrain setup, any of which can throw. _ready is set only after
            // all of them succeed.
            try
            {
                StickInput.Initialize(typeof(ZInput), message => Logger.LogWarning(message));
                ValidateHooks();
                _harmony = new Harmony(PluginId);
                ValheimBuildCamera.ClearBuildingView.Initialize(this);
                ValheimBuildCamera.ClearBuildingView.MigrateReset(_resetKey);
                _harmony.PatchAll(typeof(HoeCamera).Assembly);
                TerrainPaintBatch.Enabled = _enabled;
                TerrainPaintBatch.Log = Logger;
                TileBoundsOptimization.Install(_harmony, Logger);
                NativeTerrainStreamingCompatibility.Install(_harmony, Logger);
                InstallBuildCameraCompatibility();
                ConfigureTerrain();
                _ready = true;
                RefreshIndicatorText();
                Logger.LogInfo("Hoe Cam " + PluginVersion + " loaded. F6 toggle; F7 reset; F11 clear view; F12 report/reload.");
            }
            catch (Exception error)
            {
                _ready = false;
                _failed = true;
                // Removes whatever patches were applied before the failure, so no half-installed
                // hooks stay active.
                if (_harmony != null)
                    _harmony.UnpatchSelf();
                Logger.LogError("Hoe Cam could not install its game hooks and remains inactive. " + error);
            }
            // Written whether or not installation succeeded, so the file records the startup
            // outcome.
            WriteDiagnostics("Startup");
        }

        /// <summary>
        /// AcceptableValueRange makes BepInEx keep loaded and assigned values within min and max.
        /// </summary>
        private ConfigEntry<float> FloatSetting(string section, string key, float value, float min, float max, string text)
        {
            return Config.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// Ordinary per-frame entry point. Tick's frame guard makes the later of this call and the
        /// Player.Update prefix a no-op.
        /// </summary>
        private void Update()
        {
            Tick();
        }

        // Polling runs ahead of Player.Update; the Update patch also covers installs with modified script order.
        internal void Tick()
        {
            // Runs before the once-per-frame guard, so it runs on each call, and only while the
            // camera is active.
            TickClearBuildingView();
            // For example, if the Player.Update prefix calls Tick on frame 100, _tickFrame becomes
            // 100 and the later Update call on frame 100 returns here.
            if (!_ready || !isActiveAndEnabled || _tickFrame == Time.frameCount)
                return;
            _tickFrame = Time.frameCount;

            try
            {
                // The report key is checked before the _failed test, making it the only path that
                // clears _failed. It writes a report, stops the camera, reloads the config,
                // rebuilds the indicator text and tries again.
                if (Application.isFocused && _reportKey.Value.IsDown())
                {
                    WriteDiagnostics("F12 before reload");
                    ResetInput();
                    StopCamera("Configuration reload", false);
                    Config.Reload();
                    RefreshIndicatorText();
                    _failed = false;
                    Notify("Hoe camera settings reloaded; diagnostic report saved.");
                    return;
                }
                if (_failed)
                    return;
                if (!_enabled.Value)
                {
                    // Called on every frame while disabled. StopCamera's restore part returns at
                    // once when already inactive, while its brush and helper cleanup repeats.
                    StopCamera("Disabled in configuration", false);
                    ResetInput();
                    return;
                }
                Player player = Player.m_localPlayer;
                // Covers the main menu, loading and logout, when no local player or input system
                // exists.
                if (!player || ZInput.instance == null)
                {
                    StopCamera("Player/input changed", false);
                    ResetInput();
                    return;
                }
                // Only clears pending input here. Stopping on focus loss is handled by
                // OnApplicationFocus.
                if (!Application.isFocused)
                {
                    ResetInput();
                    return;
                }

                // F6 is also checked directly, alongside the configured key. A press only counts
                // when leaving, or when a hoe is in the right hand for entering.
                bool keyboardToggle = (_toggleKey.Value.IsDown() || ZInput.GetKeyDown(KeyCode.F6))
                    && (_active || HasBuildingTool(player));
                bool leftStick = false;
                bool rightStick = false;
                if (_controllerToggle.Value)
                    ReadControllerSticks(out leftStick, out rightStick);
                // Fast path while idle with no input. The toggle helper is still stepped with
                // every input false and the chord flag cleared, then nothing else runs.
                if (!_active && !keyboardToggle && !_toggleInput.HasPendingKeyboard && !leftStick && !rightStick)
                {
                    _toggleInput.Step(Time.frameCount, false, false, false, false, false, Time.unscaledDeltaTime);
                    _chordHeld = false;
                    return;
                }
                bool blocked = MenuBlocksCamera();
                // Leaving needs no hoe, so the tool test only applies when not active.
                bool controllerEligible = CameraMath.ControllerToggleEligible(_controllerToggle.Value, true, blocked,
                    _active, _active || HasBuildingTool(player));
                _chordHeld = controllerEligible && leftStick && rightStick;
                // Keyboard toggles pass when active or when no menu blocks, so an open menu can
                // still be closed out of the camera but cannot start it.
                if (_toggleInput.Step(Time.frameCount, keyboardToggle, _active || !blocked, leftStick, rightStick,
                    controllerEligible, Time.unscaledDeltaTime))
                {
                    // A toggle while a menu blocks and the camera is off is consumed without
                    // starting anything.
                    if (_active)
                        StopCamera("Toggled off", true);
                    else if (!blocked)
                        StartCamera(player);
                    return;
                }
                if (!_active)
                    return;
                // Re-checked every tick so that death, a tool swap, a camera swap or a changed
                // activity end the session before any movement.
                string invalidReason = InvalidActiveReason();
                if (invalidReason != null)
                {
                    StopCamera(invalidReason, true);
                    return;
                }

                // Re-pins the body before the exit checks, so even the frame that exits leaves it
                // at the anchor.
                KeepBodyAtAnchor();
                // Any of these ends the session. Menu.IsVisible covers a menu opened by the game
                // before this tick.
                if (Menu.IsVisible() || ZInput.GetKeyDown(KeyCode.Escape)
                    || ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyStart"))
                {
                    StopCamera("Escape", true);
                    return;
                }
                // Resetting adds a 0.2 s pause so the reset key press is not followed by movement
                // or a stroke.
                if (_resetKey.Value.IsDown() && !blocked)
                {
                    ResetView();
                    _suppressUntil = Time.unscaledTime + 0.2f;
                }
                // Movement and terrain both wait while a menu blocks, the chord is held, or
                // suppression runs. ApplyPose between them runs regardless, keeping the camera
                // fixed in place.
                if (!blocked && !_chordHeld && Time.unscaledTime >= _suppressUntil)
                    MoveCamera();
                ApplyPose();
                if (!blocked && !_chordHeld && Time.unscaledTime >= _suppressUntil)
                    TickTerrain();
                else
                    HideBrush();
            }
            catch (Exception error)
            {
                // Any exception stops the camera, restores state and sets _failed.
                Fail(error);
            }
        }

        /// <summary>
        /// Runs after most scripts because of the execution order attribute. It re-validates and
        /// re-applies body and pose after other LateUpdates, then does the throttled light and
        /// renderer work.
        /// </summary>
        private void LateUpdate()
        {
            if (!_active)
                return;
            try
            {
                // Rumble is stopped every frame while active, here and in ApplyPose.
                HoeCameraRumble.Stop();
                string invalidReason = InvalidActiveReason();
                if (invalidReason != null)
                {
                    StopCamera(invalidReason, true);
                    return;
                }
                KeepBodyAtAnchor();
                ApplyPose();
                // Circlet light and renderer hiding each run at most every 0.25 s of unscaled
                // time.
                if (Time.unscaledTime >= _nextCircletCheck)
                {
                    CircletCameraLight.Update(_player, _camera);
                    _nextCircletCheck = Time.unscaledTime + 0.25f;
                }
                // Turning HideLocalPlayer off mid-session restores the renderers on the next
                // LateUpdate.
                if (!_hidePlayer.Value)
                    RestoreRenderers();
                else if (_hidePlayer.Value && Time.unscaledTime >= _nextRendererScan)
                {
                    HideRenderers();
                    _nextRendererScan = Time.unscaledTime + 0.25f;
                }
            }
            catch (Exception error)
            {
                Fail(error);
            }
        }

        /// <summary>
        /// Only the right-hand item is checked.
        /// </summary>
        private static bool HasBuildingTool(Player player)
        {
            return IsBuildTool(player.RightItem);
        }

        /// <summary>
        /// Requires build pieces plus either a drop prefab named "Hoe" or the shared name token
        /// "$item_hoe". Other build tools, such as the hammer, fail this test. The same test gates
        /// the other camera plugin through the postfix below.
        /// </summary>
        private static bool IsBuildTool(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_buildPieces != null &&
                   (item.m_dropPrefab && item.m_dropPrefab.name == "Hoe" || item.m_shared.m_name == "$item_hoe");
        }

        /// <summary>
        /// Both sources are OR-ed together, so a press reported by either the semantic bindings or
        /// the raw gamepad counts.
        /// </summary>
        private static void ReadControllerSticks(out bool left, out bool right)
        {
            left = ZInput.GetButton("JoyLStick");
            right = ZInput.GetButton("JoyRStick");

            // Fallback for remappings or controllers that Valheim does not expose on these semantic names.
            try
            {
                Gamepad gamepad = Gamepad.current;
                if (gamepad == null)
                    return;
                left |= gamepad.leftStickButton.isPressed;
                right |= gamepad.rightStickButton.isPressed;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any open chat, console, text input, inventory, menu, store, map, popup, piece selection,
        /// radial, barber or pause screen blocks. A NullReferenceException, as when UI singletons
        /// are torn down, is treated as blocked.
        /// </summary>
        internal static bool MenuBlocksCamera()
        {
            try
            {
                return ((Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible()
                        || TextInput.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()
                        || StoreGui.IsVisible() || Minimap.IsOpen()
                        || (TextViewer.instance && TextViewer.instance.IsVisible())
                        || UnifiedPopup.IsVisible() || Hud.IsPieceSelectionVisible() || Hud.InRadial()
                        || PlayerCustomizaton.IsBarberGuiVisible()
                        || IsGamePausedSafe());
            }
            catch (NullReferenceException)
            {
                return true;
            }
        }

        /// <summary>
        /// Reports not paused when there is no network instance or local player, and when the pause
        /// query itself throws.
        /// </summary>
        private static bool IsGamePausedSafe()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null)
                return false;
            try
            {
                return Game.IsPaused();
            }
            catch (NullReferenceException)
            {
                // The client can briefly remain connected while its world targets have been destroyed.
                return false;
            }
        }

        /// <summary>
        /// The checks run in this order, and each failure notifies and returns before any state
        /// changes. Past them, _active is set before StartTerrain, which reads _player, and the
        /// body is frozen only after the snapshot is taken.
        /// </summary>
        private void StartCamera(Player local)
        {
            if (!local || !HasBuildingTool(local))
            {
                Notify("Equip your hoe first.");
                return;
            }
            // Entry needs a living, grounded, non-swimming player who is not teleporting, in a
            // cutscene, attached or steering a doodad.
            if (local.IsDead() || local.InCutscene() || local.IsTeleporting() || local.IsAttached() || local.GetDoodadController() != null || !local.IsOnGround() || local.IsSwimming())
            {
                Notify("Stand on solid ground to enter the hoe camera.");
                return;
            }
            if (!GameCamera.instance || GameCamera.InFreeFly())
            {
                Notify("Return to the normal game camera first.");
                return;
            }
            if (OtherBuildCameraActive())
            {
                Notify("Exit the hammer build camera first.");
                return;
            }

            // If the camera component is missing, _gameCamera is cleared again so no half-started
            // session remains.
            _gameCamera = GameCamera.instance;
            _camera = _gameCamera.GetComponent<Camera>();
            if (!_camera)
            {
                Notify("The game camera is not ready yet.");
                _gameCamera = null;
                return;
            }
            _skyCamera = _gameCamera.m_skyCamera;
            _player = local;
            _bodyOrigin = local.transform.position;
            _savedCameraPosition = _gameCamera.transform.position;
            _savedCameraRotation = _gameCamera.transform.rotation;
            _savedFov = _camera.fieldOfView;
            _savedNearClip = _camera.nearClipPlane;
            // For example, a saved near clip of 0.3 becomes 0.1, while 0.05 is kept.
            _activeNearClip = Mathf.Min(_savedNearClip, 0.1f);
            // Without a sky camera the main field of view is saved here instead. StopCamera only
            // writes it back if a sky camera exists.
            _savedSkyFov = _skyCamera ? _skyCamera.fieldOfView : _savedFov;
            _savedReach = local.m_maxPlaceDistance;
            _appliedReach = EffectiveBuildReach;
            _active = true;
            StartTerrain();

            local.m_autoRun = false;
            local.StopMovement();
            // All control inputs are sent as zero so the body stops responding before the
            // SetControls prefix takes over.
            local.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            local.m_maxPlaceDistance = _appliedReach;
            // Unsubscribed in StopCamera. Subscribing only here avoids a second handler on a
            // repeated start, because _active must be false to reach this point.
            local.m_onDamaged += OnPlayerDamaged;
            ResetView();
            if (_hidePlayer.Value)
                HideRenderers();
            // The 0.2 s window keeps the activating press from moving the camera or stroking. The
            // renderer rescan is delayed too, since HideRenderers has just run.
            _suppressUntil = Time.unscaledTime + 0.2f;
            _nextRendererScan = Time.unscaledTime + 0.25f;
            ApplyPose();
            Notify("Hoe camera ON. Jump: up; Crouch: down. F6 or press both stick clicks: exit.");
            WriteDiagnostics("Activated");
        }

        /// <summary>
        /// A squared drift above 0.0001 (1 cm) snaps the body back. Physics.SyncTransforms pushes
        /// the moved transform to the physics engine at once, instead of waiting for the next
        /// simulation step.
        /// </summary>
        private void KeepBodyAtAnchor()
        {
            if (!_player)
                return;
            if ((_player.transform.position - _bodyOrigin).sqrMagnitude > 0.0001f)
            {
                _player.transform.position = _bodyOrigin;
                Physics.SyncTransforms();
            }
            _player.StopMovement();
        }

        /// <summary>
        /// Returns the first matching reason, or null while the session may continue. The text
        /// becomes the exit message and _lastExit.
        /// </summary>
        private string InvalidActiveReason()
        {
            if (!_player || _player != Player.m_localPlayer)
                return "Player changed";
            if (!_gameCamera || GameCamera.instance != _gameCamera || !_camera)
                return "Camera changed";
            if (!HasBuildingTool(_player))
                return "Hoe unequipped";
            if (_player.IsDead())
                return "Player died";
            if (_player.InCutscene() || _player.IsTeleporting() || _player.IsAttached() || _player.GetDoodadController() != null)
                return "Player changed activity";
            return null;
        }

        /// <summary>
        /// Zero-damage hits are ignored. With ExitOnDamage off, death still ends the session
        /// through InvalidActiveReason.
        /// </summary>
        private void OnPlayerDamaged(float damage, Character attacker)
        {
            if (_active && _exitOnDamage.Value && damage > 0f)
                StopCamera("You took damage", true);
        }

        /// <summary>
        /// Yaw comes from the player's eye. The target is 5 m ahead at that yaw and 1 m above the
        /// body, and the camera sits 12 m back along the view ray. At a pitch of 50 that is about
        /// 9.2 m above the target and 7.7 m behind it, so about 2.7 m behind the body.
        /// </summary>
        private void ResetView()
        {
            _yaw = _player.m_eye.rotation.eulerAngles.y;
            _pitch = CameraMath.Clamp(_startPitch.Value, 50f, 20f, 75f);
            _fov = CameraMath.Clamp(_startFov.Value, 45f, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 target = _player.transform.position + Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * 5f + Vector3.up;
            _position = target - _rotation * Vector3.forward * 12f;
            ClampCameraPosition();
        }

        private void MoveCamera()
        {
            // Large frame gaps cannot teleport the camera: dt is limited, 0.05 being the upper
            // bound given to CameraMath.Clamp. The config reads below pass the same default,
            // minimum and maximum as their bindings.
            float dt = CameraMath.Clamp(Time.unscaledDeltaTime, 0f, 0f, 0.05f);
            Vector2 look = Vector2.zero;
            if (ZInput.IsMouseActive())
            {
                // Mouse delta is scaled by whichever sensitivity the game uses for the active
                // mouse source, and honours its invert setting.
                look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens);
                if (PlayerController.m_invertMouse)
                    look.y = -look.y;
            }
            else if (ZInput.IsGamepadActive())
            {
                // Stick look turns up to 110 degrees per second times the gamepad sensitivity,
                // using the game's per-axis invert flags.
                look = new Vector2(StickInput.RightStickX(), -StickInput.RightStickY()) * 110f * dt * PlayerController.m_gamepadSens;
                if (PlayerController.m_invertCameraX) look.x = -look.x;
                if (PlayerController.m_invertCameraY) look.y = -look.y;
            }
            _yaw = Mathf.Repeat(_yaw + look.x, 360f);
            // Yaw wraps into 0..360. Pitch stays between 80 degrees up and 85 degrees down.
            _pitch = Mathf.Clamp(_pitch - look.y, -80f, 85f);
            if (ZInput.GetKey(KeyCode.PageUp)) _fov -= 25f * dt;
            // The field of view changes 25 degrees per second while held, within 25..75. For
            // example, holding Page Up from 45 reaches 25 after 0.8 s.
            if (ZInput.GetKey(KeyCode.PageDown)) _fov += 25f * dt;
            _fov = Mathf.Clamp(_fov, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            // x is strafe, y is forward and z is vertical, each combining keys with the left
            // stick. The normalize and movement helpers receive them in x, z, y order.
            float x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + StickInput.LeftStickX();
            float y = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) - StickInput.LeftStickY();
            float z = (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f) - (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1f : 0f);
            CameraMath.NormalizeInput(ref x, ref z, ref y);
            float speed = CameraMath.Clamp(_speed.Value, 6f, 1f, 15f);
            if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"))
                speed *= CameraMath.Clamp(_fastMultiplier.Value, 2f, 1f, 3f);
            // Returns only after the rotation update, so looking still works when no movement key
            // is pressed.
            if (x == 0f && y == 0f && z == 0f)
                return;
            MovementVector movement = CameraMath.ViewRelativeMovement(_yaw, _pitch, x, z, y);
            float moveX = movement.X;
            float moveY = movement.Y;
            float moveZ = movement.Z;
            CameraMath.NormalizeInput(ref moveX, ref moveY, ref moveZ);
            // Speed is in metres per second. For example, 6 with Run and a multiplier of 2 moves
            // 12 m/s, or 0.2 m in a 1/60 s frame.
            _position += new Vector3(moveX, moveY, moveZ) * speed * dt;
            ClampCameraPosition();
        }

        /// <summary>
        /// Keeps the camera inside a sphere of EffectiveCameraRadius centred 1 m above the body's
        /// anchor. The offset is clamped and re-added to that centre.
        /// </summary>
        private void ClampCameraPosition()
        {
            Vector3 anchor = _bodyOrigin + Vector3.up;
            Vector3 offset = _position - anchor;
            float x = offset.x;
            float y = offset.y;
            float z = offset.z;
            CameraMath.ClampToSphere(ref x, ref y, ref z, EffectiveCameraRadius);
            _position = anchor + new Vector3(x, y, z);
        }

        /// <summary>
        /// Called from Tick, LateUpdate and both GameCamera patches, so the last writer in a frame
        /// still sets this pose. Each value is only written when it differs.
        /// </summary>
        internal void ApplyPose()
        {
            if (!_active || !_camera || !_gameCamera)
                return;
            HoeCameraRumble.Stop();
            Transform cam = _gameCamera.transform;
            if (!cam.position.Equals(_position) || !cam.rotation.Equals(_rotation))
                cam.SetPositionAndRotation(_position, _rotation);
            if (_camera.fieldOfView != _fov)
                _camera.fieldOfView = _fov;
            if (_camera.nearClipPlane != _activeNearClip)
                _camera.nearClipPlane = _activeNearClip;
            if (_skyCamera && _skyCamera.fieldOfView != _fov)
                _skyCamera.fieldOfView = _fov;
        }

        private void HideRenderers()
        {
            LocalPlayerVisuals.Hide(_player, _camera);
        }

        /// <summary>
        /// The brush, ghost, helper and pending-toggle cleanup runs on every call, even when
        /// already inactive. The restore part only runs for an active session.
        /// </summary>
        private void StopCamera(string reason, bool message)
        {
            ValheimBuildCamera.ClearBuildingView.Stop();
            _nextCircletCheck = 0f;
            StopTerrain();
            if (_active)
                HoeCameraRumble.Stop();
            CircletCameraLight.Stop();
            FeatherCapeMist.Clear();
            _toggleInput.CancelPending();
            if (!_active)
                return;

            _active = false;
            _lastExit = reason;
            try
            {
                if (_player)
                {
                    _player.m_onDamaged -= OnPlayerDamaged;
                    // The saved reach comes back only if the player's value still matches what
                    // this session applied.
                    if (Mathf.Approximately(_player.m_maxPlaceDistance, _appliedReach))
                        _player.m_maxPlaceDistance = _savedReach;
                }
            }
            catch (Exception error) { Logger.LogWarning("Build reach cleanup: " + error.Message); }
            RestoreRenderers();
            try
            {
                if (_camera)
                {
                    _camera.fieldOfView = _savedFov;
                    _camera.nearClipPlane = _savedNearClip;
                }
                if (_skyCamera)
                    _skyCamera.fieldOfView = _savedSkyFov;
                // The saved camera pose is written back only if the same local player is free,
                // stayed within 1 m of the anchor (squared distance below 1), and the same camera
                // is still current outside free fly. Otherwise the game camera places itself.
                if (_player && _player == Player.m_localPlayer && !_player.IsTeleporting() && !_player.InCutscene()
                    && !_player.IsAttached() && _player.GetDoodadController() == null
                    && (_player.transform.position - _bodyOrigin).sqrMagnitude < 1f && _gameCamera
                    && _gameCamera == GameCamera.instance && !GameCamera.InFreeFly())
                    _gameCamera.transform.SetPositionAndRotation(_savedCameraPosition, _savedCameraRotation);
            }
            catch (Exception error) { Logger.LogWarning("Camera cleanup: " + error.Message); }
            // References are dropped so the next session gathers them again.
            _player = null;
            _gameCamera = null;
            _camera = null;
            _skyCamera = null;
            // Toggle, escape and reload exits keep input owned for 0.2 s so the ending press is
            // not also handled by the character. Other exits clear the window.
            _suppressUntil = reason == "Toggled off" || reason == "Escape" || reason == "Configuration reload" ? Time.unscaledTime + 0.2f : 0f;
            if (message)
                Notify("Hoe camera OFF: " + reason + ".");
            Logger.LogInfo("Hoe Cam stopped: " + reason);
            TerrainStats.Flush(Logger);
        }

        private void RestoreRenderers()
        {
            LocalPlayerVisuals.Restore();
        }

        /// <summary>
        /// StopCamera runs before _failed is set, then input resets. Tick stays idle until the F12
        /// reload.
        /// </summary>
        internal void Fail(Exception error)
        {
            StopCamera("Stopped after an error", false);
            _failed = true;
            ResetInput();
            Logger.LogError("Hoe Cam stopped and restored its local changes. " + error);
            WriteDiagnostics("Error: " + error.GetType().Name + ": " + error.Message);
        }

        private static void Notify(string text)
        {
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// DrawClearBuildingView runs for every GUI event. The terrain HUD only draws on Repaint,
        /// while active, and when no menu blocks.
        /// </summary>
        private void OnGUI()
        {
            DrawClearBuildingView();
            if (Event.current.type != EventType.Repaint || !Active || MenuBlocksCamera())
                return;
            DrawTerrainHud();
        }

        /// <summary>
        /// Rebuilt at startup and on each reload, because it embeds the current toggle key and the
        /// controller setting.
        /// </summary>
        private void RefreshIndicatorText()
        {
            _indicatorText = "HOE CAM  |  " + _toggleKey.Value + (_controllerToggle.Value ? " / press both stick clicks to exit" : " to exit");
        }

        /// <summary>
        /// Clears the toggle helper, the chord flag and the suppression window together.
        /// </summary>
        private void ResetInput()
        {
            _toggleInput.Reset(true);
            _chordHeld = false;
            _suppressUntil = 0f;
        }

        /// <summary>
        /// Losing window focus always ends the session, whatever caused it.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            ValheimBuildCamera.ClearBuildingView.FocusChanged(focused);
            if (!focused)
            {
                StopCamera("Focus lost", false);
                ResetInput();
            }
        }

        private void OnDisable()
        {
            StopCamera("Plugin disabled", false);
            ResetInput();
        }

        /// <summary>
        /// Shuts down the clear-view helper, stops, then removes every patch this plugin's Harmony
        /// id applied.
        /// </summary>
        private void OnDestroy()
        {
            ValheimBuildCamera.ClearBuildingView.Shutdown();
            StopCamera("Plugin unloaded", false);
            ResetInput();
            if (_harmony != null)
                _harmony.UnpatchSelf();
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Each call overwrites a single file in the BepInEx config folder. The player section only
        /// appears during a session, since _player is cleared on stop. Write failures are logged as
        /// warnings only.
        /// </summary>
        private void WriteDiagnostics(string reason)
        {
            try
            {
                StringBuilder report = new StringBuilder();
                report.AppendLine("Hoe Cam " + PluginVersion + " - client diagnostics");
                report.AppendLine("Reason: " + reason);
                report.AppendLine("No player names, server addresses, chat, item descriptions or world coordinates included.");
                report.AppendLine("Unity=" + Application.unityVersion + "; screen=" + Screen.width + "x" + Screen.height);
                report.AppendLine("Ready=" + _ready + "; failed=" + _failed + "; active=" + _active + "; last exit=" + _lastExit);
                report.AppendLine("Effective camera radius=" + EffectiveCameraRadius + "; configured free-camera reach=" + EffectiveBuildReach + "; range multiplier=" + _rangeMultiplier.Value);
                report.AppendLine("Game assembly=" + typeof(Player).Assembly.GetName().Version + "; Harmony=" + typeof(Harmony).Assembly.GetName().Version);
                if (_player)
                {
                    report.AppendLine("Building tool=" + HasBuildingTool(_player) + "; grounded=" + _player.IsOnGround() + "; menu paused=" + MenuBlocksCamera());
                    // Formatted with the invariant culture so the decimal separator does not
                    // depend on the system locale.
                    report.AppendLine("Camera distance from body=" + Vector3.Distance(_position, _bodyOrigin).ToString("F2", CultureInfo.InvariantCulture));
                    report.AppendLine("Pitch=" + _pitch + "; FOV=" + _fov + "; temporary reach=" + _player.m_maxPlaceDistance + "; original reach=" + _savedReach);
                    report.AppendLine("Tracked local renderers=" + LocalPlayerVisuals.RendererCount);
                }
                report.AppendLine("Native terrain operations are sent without material, stamina or durability costs while Hoe Cam is active. Ward checks and native terrain height limits remain.");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, PluginId + ".diagnostics.txt"), report.ToString());
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not write hoe camera diagnostics: " + error.Message);
            }
        }

        /// <summary>
        /// Throwing here happens inside Awake's try, so missing terrain members abort installation
        /// like a missing hook.
        /// </summary>
        private void ConfigureTerrain()
        {
            if (TerrainApply == null || TerrainLoad == null || TerrainInitialized == null || GhostField == null)
                throw new MissingMethodException("Required native terrain/placement methods were not found.");
            _brushRadius = FloatSetting("Terrain", "BrushRadius", 3f, 1f, 6f, "Circular brush radius in metres.");
            _heightStep = FloatSetting("Terrain", "HeightStep", 0.5f, 0.25f, 1f, "Raise/lower amount per stroke. Uses native persistent terrain baselines beyond the vanilla height limit.");
        }

        /// <summary>
        /// Resets the brush state and adds a 0.25 s delay before the first stroke. It hides the
        /// player's native placement ghost, read through reflection, and records whether it was
        /// active so StopTerrain can restore it.
        /// </summary>
        private void StartTerrain()
        {
            _heightLocked = false;
            _terrainArmed = false;
            _hasTerrain = false;
            _statusUntil = 0f;
            _terrainStatus = "Aim at the ground";
            _nextStroke = Time.unscaledTime + 0.25f;
            _nextBrushDraw = 0f;
            _savedGhost = GhostField.GetValue(_player) as GameObject;
            _ghostWasActive = _savedGhost && _savedGhost.activeSelf;
            if (_savedGhost) _savedGhost.SetActive(false);
        }

        /// <summary>
        /// The ring and its material are destroyed, and DrawBrush recreates them on demand in the
        /// next session.
        /// </summary>
        private void StopTerrain()
        {
            HideBrush();
            if (_savedGhost) _savedGhost.SetActive(_ghostWasActive);
            _savedGhost = null;
            _hasTerrain = false;
            if (_brushRing) Destroy(_brushRing.gameObject);
            if (_brushMaterial) Destroy(_brushMaterial);
            _brushRing = null; _brushMaterial = null;
            _terrainMaps.Clear(); _terrainCompilers.Clear();
        }

        private void HideBrush()
        {
            if (_brushRing) _brushRing.enabled = false;
        }

        /// <summary>
        /// Skipped while ClearBuildingView is capturing input. Keys 1 to 3 pick a mode directly,
        /// and the d-pad cycles: +1 steps right, +2 modulo 3 steps left, so Flatten (0) goes left
        /// to Lower (2).
        /// </summary>
        private void TickTerrain()
        {
            if (ValheimBuildCamera.ClearBuildingView.Capturing)
                return;
            Gamepad gamepad = Gamepad.current;
            bool pad = ZInput.IsGamepadActive() && gamepad != null;
            if (ZInput.GetKeyDown(KeyCode.Alpha1)) _mode = BrushMode.Flatten;
            if (ZInput.GetKeyDown(KeyCode.Alpha2)) _mode = BrushMode.Raise;
            if (ZInput.GetKeyDown(KeyCode.Alpha3)) _mode = BrushMode.Lower;
            if (pad && gamepad.dpad.left.wasPressedThisFrame) _mode = (BrushMode)(((int)_mode + 2) % 3);
            if (pad && gamepad.dpad.right.wasPressedThisFrame) _mode = (BrushMode)(((int)_mode + 1) % 3);
            // On a gamepad, d-pad up and down give +1 or -1 a press. Otherwise
            // TerrainPolicy.ScrollStep converts the wheel. The result changes the saved radius
            // within 1..6 m.
            float wheel = pad
                ? (gamepad.dpad.up.wasPressedThisFrame ? 1f : 0f) - (gamepad.dpad.down.wasPressedThisFrame ? 1f : 0f)
                : TerrainPolicy.ScrollStep(ZInput.GetMouseScrollWheel());
            if (wheel != 0f) _brushRadius.Value = Mathf.Clamp(_brushRadius.Value + wheel, 1f, 6f);

            bool apply = pad ? gamepad.rightTrigger.isPressed : ZInput.GetMouseButton(0);
            if (!apply) _terrainArmed = true;

            RaycastHit hit;
            // Casts from the camera along its view, hitting only the terrain layer and ignoring
            // triggers. The length is twice the camera radius plus 10, so a 100 m radius casts 210
            // m.
            _hasTerrain = Physics.Raycast(_camera.transform.position, _camera.transform.forward, out hit,
                EffectiveCameraRadius * 2f + 10f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);
            if (!_hasTerrain)
            {
                _terrainStatus = "Aim at loaded ground";
                HideBrush();
                return;
            }
            _terrainPoint = hit.point;
            float radius = Mathf.Clamp(_brushRadius.Value, 1f, 6f);
            // TerrainPolicy.InRange judges the body-to-hit distance together with the brush radius
            // against the active build reach.
            bool inReach = TerrainPolicy.InRange(Vector3.Distance(_bodyOrigin, _terrainPoint), radius, EffectiveBuildReach);
            // Picking a height only works in Flatten mode and within reach. The message stays for
            // 2 s.
            if ((pad ? gamepad.buttonNorth.wasPressedThisFrame : ZInput.GetKeyDown(KeyCode.R)) && inReach && _mode == BrushMode.Flatten)
            {
                _flatHeight = _terrainPoint.y;
                _heightLocked = true;
                _terrainStatus = "Height chosen! Aim elsewhere and apply to flatten.";
                _statusUntil = Time.unscaledTime + 2f;
            }
            // Redrawn every 0.08 s. A timed status survives redraws unless the area turns
            // protected.
            if (Time.unscaledTime >= _nextBrushDraw)
            {
                _nextBrushDraw = Time.unscaledTime + 0.08f;
                bool allowed = inReach && TerrainAllowed(_terrainPoint, radius);
                DrawBrush(radius, allowed);
                if (!allowed || Time.unscaledTime >= _statusUntil)
                    _terrainStatus = !inReach ? "Outside hoe camera reach" : !allowed ? "Protected area — terrain locked"
                        : _mode == BrushMode.Flatten && !_heightLocked ? "First stroke sets the flatten height" : "Ready";
            }
            // Strokes repeat every 0.3 s while held, so holding for 3 s gives about 10. The timer
            // advances even when the stroke is then rejected for reach or protection.
            if (!apply || !_terrainArmed || Time.unscaledTime < _nextStroke) return;
            _nextStroke = Time.unscaledTime + 0.3f;
            if (!inReach || !TerrainAllowed(_terrainPoint, radius)) return;
            // Waits while a heightmap here still has a pending rebuild from an earlier stroke.
            if (Heightmap.HaveQueuedRebuild(_terrainPoint, radius)) { _terrainStatus = "Updating terrain"; return; }
            ApplyTerrain(radius);
        }

        /// <summary>
        /// Refuses if ward access fails for the whole brush circle, or if the centre or any of 8
        /// rim points spaced 45 degrees apart lies in a no-build location.
        /// </summary>
        private static bool TerrainAllowed(Vector3 point, float radius)
        {
            if (!PrivateArea.CheckAccess(point, radius, false, false)) return false;
            if (Location.IsInsideNoBuildLocation(point)) return false;
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                if (Location.IsInsideNoBuildLocation(point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius)) return false;
            }
            return true;
        }

        private void ApplyTerrain(float radius)
        {
            // A flatten operation may span a tile boundary. Load and lock every terrain compiler it touches first.
            if (!_heightLocked && _mode == BrushMode.Flatten) { _flatHeight = _terrainPoint.y; _heightLocked = true; }
            // Heightmaps are gathered within the brush radius plus 1 m. None, or more than 4, is
            // treated as not ready.
            _terrainMaps.Clear();
            _terrainCompilers.Clear();
            Heightmap.FindHeightmap(_terrainPoint, radius + 1f, _terrainMaps);
            if (_terrainMaps.Count == 0 || _terrainMaps.Count > 4) { _terrainStatus = "Terrain not ready"; return; }
            // Each touched heightmap must be rebuilt, have an initialized compiler and a valid
            // network view, and be owned locally. Any miss ends this stroke. The partly filled
            // lists are cleared by the next attempt.
            foreach (Heightmap heightmap in _terrainMaps)
            {
                if (!heightmap || heightmap.HaveQueuedRebuild()) { _terrainStatus = "Updating terrain"; return; }
                TerrainComp compiler = heightmap.GetAndCreateTerrainCompiler();
                if (!compiler || !(bool)TerrainInitialized.GetValue(compiler)) { _terrainStatus = "Terrain not ready"; return; }
                ZNetView netView = compiler.GetComponent<ZNetView>();
                if (!netView || !netView.IsValid()) return;
                TerrainLoad.Invoke(compiler, null);
                if (!netView.IsOwner()) netView.ClaimOwnership();
                if (!netView.IsOwner()) { _terrainStatus = "Waiting for terrain ownership"; return; }
                TerrainLoad.Invoke(compiler, null); // The server may have supplied the owner copy during ownership transfer.
                _terrainCompilers.Add(compiler);
            }
            // Flatten levels to the point's height and paints cleared dirt. Raise and Lower use
            // the raise path with a signed delta from TerrainPolicy.Delta. Both use a round brush
            // of the same radius without smoothing.
            var settings = new TerrainOp.Settings {
                m_level = _mode == BrushMode.Flatten, m_levelRadius = radius, m_levelOffset = 0f,
                m_raise = _mode != BrushMode.Flatten, m_raiseRadius = radius,
                m_raiseDelta = TerrainPolicy.Delta((int)_mode, _heightStep.Value), m_raisePower = 1f,
                m_square = false, m_halfOffset = false, m_smooth = false,
                m_paintCleared = _mode == BrushMode.Flatten, m_paintType = TerrainModifier.PaintType.Dirt,
                m_paintRadius = radius, m_paintStrength = 1f, m_paintHeightCheck = false,
                m_rotation = false, m_sides = false };
            // Flatten strokes use the locked height instead of the ground hit, so every stroke
            // flattens to the same level.
            Vector3 point = _terrainPoint;
            if (_mode == BrushMode.Flatten)
                point.y = _flatHeight;
            string failureReason;
            // NativeTerrainBaseline.Apply runs the operation across all gathered compilers. Its
            // failure reason is shown for 4 s.
            if (!NativeTerrainBaseline.Apply(_terrainMaps, _terrainCompilers, point, settings, out failureReason))
            {
                _terrainStatus = failureReason;
                _statusUntil = Time.unscaledTime + 4f;
                return;
            }
            _terrainStatus = "Terrain updated";
        }

        /// <summary>
        /// The ring is created lazily with the Sprites/Default shader, and nothing is drawn if that
        /// shader cannot be found. Its 48 points sit 7.5 degrees apart, follow the ground (or the
        /// locked flatten height), and are lifted 0.08 m. Green means allowed, red means blocked.
        /// </summary>
        private void DrawBrush(float radius, bool allowed)
        {
            if (!_brushRing)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader) return;
                _brushMaterial = new Material(shader);
                GameObject ring = new GameObject("HoeCam_BrushPreview");
                _brushRing = ring.AddComponent<LineRenderer>();
                _brushRing.sharedMaterial = _brushMaterial;
                _brushRing.useWorldSpace = true; _brushRing.loop = true; _brushRing.positionCount = 48;
                _brushRing.startWidth = _brushRing.endWidth = 0.045f;
                _brushRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _brushRing.receiveShadows = false;
            }
            Color color = allowed ? new Color(0.35f, 1f, 0.6f, 0.9f) : new Color(1f, 0.25f, 0.2f, 0.9f);
            _brushRing.startColor = _brushRing.endColor = color;
            for (int i = 0; i < 48; i++)
            {
                float angle = i * Mathf.PI * 2f / 48f;
                Vector3 point = _terrainPoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (_mode == BrushMode.Flatten && _heightLocked) point.y = _flatHeight;
                else { float height; if (Heightmap.GetHeight(point, out height)) point.y = height; }
                point.y += 0.08f;
                _brushRing.SetPosition(i, point);
            }
            _brushRing.enabled = true;
        }

        /// <summary>
        /// Styles are built lazily here because GUI.skin is only available inside OnGUI. Layout
        /// uses 1080-pixel reference units scaled by screen height within 0.7..2.5: 1440 gives
        /// 1.33, while 720 gives 0.67, raised to 0.7.
        /// </summary>
        private void DrawTerrainHud()
        {
            if (!_showIndicator.Value)
                return;
            if (_hudTitle == null)
            {
                _hudTitle = new GUIStyle(GUI.skin.label) { fontSize = 25, fontStyle = FontStyle.Bold };
                _hudTitle.normal.textColor = new Color(1f, 0.78f, 0.35f);
                _hudText = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
                _hudText.normal.textColor = Color.white;
            }
            bool pad = ZInput.IsGamepadActive();
            string apply = pad ? "RT" : "left mouse";
            string choose = pad ? "Y" : "R";
            string lesson = _mode == BrushMode.Flatten
                ? "1. Aim at ground with the height you want.\n2. Press " + choose + " to choose that height.\n3. Aim elsewhere. Hold " + apply + " to flatten."
                : "1. Aim at the ground you want to change.\n2. Hold " + apply + " to " + (_mode == BrushMode.Raise ? "raise" : "lower") + " the ground.\n3. Release to stop. Move your aim to continue.";
            if (_mode == BrushMode.Flatten) lesson += _heightLocked ? "\nHeight is locked until you press " + choose + " again." : "\nOr start flattening to use the first aimed height.";
            lesson += "\n\n" + _terrainStatus + "\n";
            lesson += pad
                ? "\nD-pad left/right: Flatten / Raise / Lower\nD-pad up: larger · D-pad down: smaller\nLeft stick: move camera · Right stick: look\nJump / Crouch: move camera up / down\nClick BOTH sticks: exit · Start: game menu"
                : "\n1: Flatten · 2: Raise · 3: Lower\nMouse wheel: brush size · F7: reset view\nWASD: move camera · Mouse: look\nJump / Crouch: move camera up / down\nF6: exit · Escape: game menu";
            // Wraps the instructions at the label width of 515 so the background panel below can
            // grow to fit them plus 90 units.
            float textHeight = _hudText.CalcHeight(new GUIContent(lesson), 515f);
            string sizeText = "Brush radius: " + _brushRadius.Value.ToString("0") + " m";
            if (_mode != BrushMode.Flatten) sizeText += " · Step: " + _heightStep.Value.ToString("0.00") + " m";
            // The previous matrix and colour are saved and restored afterwards, so later GUI
            // drawing is unaffected.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.color = new Color(0.07f, 0.09f, 0.11f, 0.94f);
            GUI.DrawTexture(new Rect(20f, 155f, 543f, textHeight + 90f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(34f, 165f, 515f, 34f), "HOE CAM  ·  " + _mode, _hudTitle);
            GUI.Label(new Rect(34f, 200f, 515f, 28f), sizeText, _hudText);
            GUI.Label(new Rect(34f, 235f, 515f, textHeight), lesson, _hudText);
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Does nothing unless the other build camera plugin is loaded. Otherwise it caches that
        /// plugin's instance and Active property, makes its IsBuildTool reject the hoe, and makes
        /// its StartCamera defer to Hoe Cam while the local player holds a hoe.
        /// </summary>
        private void InstallBuildCameraCompatibility()
        {
            PluginInfo other;
            if (!Chainloader.PluginInfos.TryGetValue("valheim.buildcamera", out other))
                return;
            _otherPlugin = other.Instance;
            Type otherType = other.Instance.GetType();
            _otherActive = AccessTools.Property(otherType, "Active");
            MethodInfo isBuildTool = AccessTools.Method(otherType, "IsBuildTool", new[] { typeof(ItemDrop.ItemData) });
            if (isBuildTool != null)
            {
                _harmony.Patch(isBuildTool, postfix: new HarmonyMethod(typeof(HoeCamera), "ExcludeHoeFromOtherCamera"));
            }
            else
            {
                Logger.LogWarning("Build camera compatibility gate unavailable; use separate keyboard toggles.");
            }
            MethodInfo otherStart = AccessTools.Method(otherType, "StartCamera", new[] { typeof(Player) });
            if (otherStart != null)
            {
                _harmony.Patch(otherStart, prefix: new HarmonyMethod(typeof(HoeCamera), "ReserveHoeKeyboardActivation"));
            }
        }

        /// <summary>
        /// __0 is Harmony's name for the patched method's first argument. The other plugin only
        /// loses the hoe while Hoe Cam is installed and enabled.
        /// </summary>
        private static void ExcludeHoeFromOtherCamera(ItemDrop.ItemData __0, ref bool __result)
        {
            if (Instance && Instance.HooksEnabled && Instance._enabled.Value && IsBuildTool(__0))
                __result = false;
        }

        /// <summary>
        /// Returning false skips the other plugin's StartCamera. That happens only for the local
        /// player holding a hoe while Hoe Cam is working and enabled.
        /// </summary>
        private static bool ReserveHoeKeyboardActivation(Player __0)
        {
            // Valheim's build state is window-wide. Keep the other mod instance and Hoe Cam chord from sharing the F6 event.
            return !Instance || !Instance.HooksEnabled || !Instance._enabled.Value
                || !__0 || !Instance.IsLocal(__0) || !HasBuildingTool(__0);
        }

        /// <summary>
        /// Set only when the other build camera plugin is present. They stay null otherwise, and
        /// OtherBuildCameraActive then returns false.
        /// </summary>
        private static object _otherPlugin;
        private static PropertyInfo _otherActive;

        /// <summary>
        /// Reads the other plugin's Active property through reflection. StartCamera refuses while
        /// it is true.
        /// </summary>
        private static bool OtherBuildCameraActive()
        {
            return _otherPlugin != null && _otherActive != null && (bool)_otherActive.GetValue(_otherPlugin, null);
        }

        /// <summary>
        /// ClearBuildingView is told the camera is active and whether a menu blocks it, each tick
        /// and each GUI event.
        /// </summary>
        private void TickClearBuildingView()
        {
            if (Active)
                ValheimBuildCamera.ClearBuildingView.Tick(true, MenuBlocksCamera());
        }

        private void DrawClearBuildingView()
        {
            if (Active)
                ValheimBuildCamera.ClearBuildingView.Draw(true, MenuBlocksCamera());
        }

        // Keep free flight from opening chests or other UIs requiring player input.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show), new[] {typeof(Container), typeof(int)})]
        private static class KeepInventoryClosedInHoeCamera
        {
            // Returning false skips InventoryGui.Show while a session is active.
            private static bool Prefix()
            {
                HoeCamera camera = Instance;
                return !camera || !camera.Active;
            }
        }

        /// <summary>
        /// Runs Tick just before the local player's Update. Camera input is then handled before the
        /// player reads its own, even when script order has been changed.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class BeforePlayerUpdate
        {
            private static void Prefix(Player __instance)
            {
                HoeCamera plugin = Instance;
                if (plugin && plugin.IsLocal(__instance))
                    plugin.Tick();
            }
        }

        /// <summary>
        /// Re-applies the pose after the game camera's own LateUpdate, but only for the camera
        /// captured at start.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class DetachedCameraLateUpdate
        {
            private static void Postfix(GameCamera __instance)
            {
                HoeCamera plugin = Instance;
                if (!plugin || !plugin.Active || __instance != plugin._gameCamera)
                    return;
                try { plugin.ApplyPose(); }
                catch (Exception error) { plugin.Fail(error); }
            }
        }

        /// <summary>
        /// Skips the game's camera update for the captured camera while active. On an error it
        /// fails the plugin and lets the original run, so the game camera keeps working.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) })]
        private static class DetachedCamera
        {
            private static bool Prefix(GameCamera __instance)
            {
                HoeCamera plugin = Instance;
                if (!plugin || !plugin.Active || __instance != plugin._gameCamera)
                    return true;
                try { plugin.ApplyPose(); return false; }
                catch (Exception error) { plugin.Fail(error); return true; }
            }
        }

        /// <summary>
        /// While ControlsOwned holds, every movement and action argument is zeroed before the game
        /// sees it. StopMovement runs only during an active session, not during the chord or
        /// suppression window.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class KeepBodyStill
        {
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                HoeCamera plugin = Instance;
                if (!plugin || !plugin.ControlsOwned(__instance))
                    return;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
                jump = crouch = run = autoRun = dodge = false;
                __instance.m_autoRun = false;
                if (plugin._active)
                    __instance.StopMovement();
            }
        }

        /// <summary>
        /// Skipping SetMouseLook keeps the character's facing unchanged while the camera looks
        /// around.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        private static class KeepBodyLook
        {
            private static bool Prefix(Player __instance)
            {
                HoeCamera plugin = Instance;
                return !plugin || !plugin.ControlsOwned(__instance);
            }
        }

        /// <summary>
        /// Forcing TakeInput to false stops the local player from acting on input during a session,
        /// while the chord is held, or within the suppression window.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class ProtectToggleAndDialogs
        {
            private static void Postfix(Player __instance, ref bool __result)
            {
                HoeCamera plugin = Instance;
                if (!plugin || !plugin.HooksEnabled || !plugin.IsLocal(__instance))
                    return;
                if (plugin._active || plugin._chordHeld || Time.unscaledTime < plugin._suppressUntil)
                    __result = false;
            }
        }

        /// <summary>
        /// Blocks the guardian power during a session or while the chord is held, but not during
        /// the short suppression window.
        /// </summary>
        [HarmonyPatch(typeof(Player), "StartGuardianPower")]
        private static class ProtectGuardianPowerChord
        {
            private static bool Prefix(Player __instance)
            {
                HoeCamera plugin = Instance;
                if (!plugin || !plugin.HooksEnabled || !plugin.IsLocal(__instance))
                    return true;
                return !plugin._active && !plugin._chordHeld;
            }
        }

        /// <summary>
        /// Skips the native hoe placement update for the local player during a session, so the
        /// game's own piece placement and ghost stay idle.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement", new[] { typeof(bool), typeof(float) })]
        private static class SuppressNativeHoePlacement
        {
            private static bool Prefix(Player __instance)
            {
                return !Instance || !Instance.Active || !Instance.IsLocal(__instance);
            }
        }
    }
}
