using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace HoeCam.Example;

/// <summary>
/// Plays the BepInEx loader and the game's frame loop on the stand-ins: builds a small world, loads
/// the plug-ins as the loader does, then runs frames from an input script and prints what happens.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Each frame advances the clock by this much, so a script line of 30 frames covers one second
    /// of unscaled time.
    /// </summary>
    public const float FrameTime = 1f / 30f;
    /// <summary>
    /// Every printed line in order, each prefixed by its frame number, for checking after a run.
    /// </summary>
    public readonly List<string> Lines = new List<string>();
    public readonly string ConfigFolder;
    public HoeCamera Plugin { get; }
    public Player Player { get; private set; }
    public Camera Camera { get; private set; }
    public Camera SkyCamera { get; private set; }
    public Container Chest { get; private set; }
    public HotkeyBar Hotbar { get; private set; }
    public EnvMan Environment { get; private set; }
    public List<Renderer> Mist { get; } = new List<Renderer>();
    public ItemDrop.ItemData Hoe { get; private set; }
    public ItemDrop.ItemData Hammer { get; private set; }
    private readonly Action<string> output;
    /// <summary>
    /// Text of the last HUD printed; Step logs the HUD only when a frame draws something different,
    /// so a steady HUD shows up once.
    /// </summary>
    private string hud = "";
    /// <summary>
    /// Mirrors Application.isFocused so SetFocus notifies behaviours only when focus actually
    /// changes.
    /// </summary>
    private bool focused = true;

    public Host(string configFolder = null, bool buildCamera = false, bool instaPort = false, bool batchMode = false, Action<string> output = null)
    {
        this.output = output;
        // Dropping objects left by an earlier host keeps the finds in Step and State limited to
        // this world.
        GameObject.UnloadScene();
        Time.frameCount = 0; Time.unscaledTime = 0f; Time.unscaledDeltaTime = FrameTime;
        Application.isFocused = true; Application.isBatchMode = batchMode;
        Chainloader.PluginInfos.Clear();
        ZInput.instance = new ZInput(); ZInput.m_gamepadActive = false; Gamepad.current = null;
        GameCamera.m_freeFlyActive = false;
        Input.SetFrame(new KeyCode[0], Vector2.zero, 0f); Input.SetFrame(new KeyCode[0], Vector2.zero, 0f);
        GUI.Click = null;
        // Routes Debug.Log output, including what ManualLogSource writes, into Lines. The event is
        // static, so Dispose must remove the handler, or a later host would also print through
        // this one.
        Application.logMessageReceived += OnLog;
        // A fresh folder per host keeps one run's saved .cfg from being read by the next, while
        // passing a folder lets a run reuse earlier settings. It is set before any plug-in exists
        // because the BaseUnityPlugin constructor builds its .cfg path from Paths.ConfigPath.
        ConfigFolder = Paths.ConfigPath = configFolder ?? Path.Combine(Path.GetTempPath(), "hoecam-" + Guid.NewGuid().ToString("N"), "BepInEx", "config");
        Directory.CreateDirectory(ConfigFolder);
        Print("BepInEx config folder: " + ConfigFolder);
        BuildWorld();
        // The optional plug-ins are created before HoeCamera, so their entries are already in
        // Chainloader.PluginInfos when it is created.
        if (instaPort) LoadInstaPort();
        if (buildCamera) LoadBuildCamera();
        Plugin = Load<HoeCamera>();
    }

    /// <summary>As the loader does: a GameObject with the plug-in added, its PluginInfo in the table.</summary>
    public T Load<T>() where T : BaseUnityPlugin, new()
    {
        // AddComponent constructs the plug-in, and the BaseUnityPlugin constructor fills Info and
        // Config.
        T plugin = new GameObject(typeof(T).Name).AddComponent<T>();
        // Keyed by the GUID from BepInPlugin, so loading the same plug-in twice replaces its entry
        // rather than adding a second one.
        Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
        return plugin;
    }
    // Kept apart so that the optional plug-ins' assemblies load only when they are asked for.
    [MethodImpl(MethodImplOptions.NoInlining)] private void LoadInstaPort() => Load<InstaPort.InstaPortPlugin>();
    [MethodImpl(MethodImplOptions.NoInlining)] private void LoadBuildCamera() => Load<ValheimBuildCamera.BuildCameraPlugin>();

    /// <summary>
    /// The position is set after parenting with worldPositionStays false, so it is a world position
    /// whatever the parent; for example, the Body renderer made at the player's position ends at
    /// local zero.
    /// </summary>
    private static T Make<T>(string name, Vector3 position, Transform parent = null) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.SetParent(parent, false);
        gameObject.transform.position = position;
        return gameObject.AddComponent<T>();
    }

    private void BuildWorld()
    {
        // 2 x 2 terrain tiles of 64 m around the origin, flat at height 0.
        foreach (float x in new[] { -32f, 32f }) foreach (float z in new[] { -32f, 32f }) Make<Heightmap>("Heightmap", new Vector3(x, 0f, z));
        // A house location that a location proxy can carry: a root Location, one level modifier, and
        // networked pieces that the proxy leaves to the zone.
        var house = new GameObject("WoodHouse1", true);
        house.AddComponent<Location>();
        var flatten = new GameObject("Flatten", true);
        flatten.transform.SetParent(house.transform, false);
        flatten.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        TerrainModifier modifier = flatten.AddComponent<TerrainModifier>();
        modifier.m_level = true; modifier.m_levelRadius = 6f; modifier.m_levelOffset = 0.2f; modifier.m_sortOrder = 5;
        var pieces = new GameObject("Pieces", true);
        pieces.transform.SetParent(house.transform, false);
        pieces.AddComponent<ZNetView>(); pieces.AddComponent<Renderer>(); pieces.AddComponent<Collider>();
        var proxy = new GameObject("LocationProxy", true);
        proxy.AddComponent<ZNetView>(); proxy.AddComponent<LocationProxy>();
        // The zone system gets the proxy prefab and a location entry that names the house prefab
        // "WoodHouse1" through a soft reference.
        ZoneSystem zones = Make<ZoneSystem>("ZoneSystem", Vector3.zero);
        zones.m_locationProxyPrefab = proxy;
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "WoodHouse1", m_prefab = new SoftReference<GameObject>(house) });

        // Type.GetType returns null when a name does not resolve in assembly_valheim. Each of
        // these managers sets its static instance in Awake, which InventoryGui.IsVisible,
        // Menu.IsVisible and Container.Interact depend on.
        foreach (string name in new[] { "InventoryGui", "Menu", "MessageHud", "CameraEffects", "AudioMan" })
            new GameObject(name).AddComponent(Type.GetType(name + ", assembly_valheim"));
        Hotbar = Make<HotkeyBar>("HotkeyBar", Vector3.zero);
        Environment = Make<EnvMan>("EnvMan", Vector3.zero);
        Environment.m_environments.Add(new EnvSetup { m_name = "Clear" });
        Environment.m_environments.Add(new EnvSetup { m_name = "Mistlands", m_fogDensityDay = 0.05f, m_fogDensityEvening = 0.08f });
        // Index 1 is the Mistlands setup, so the world starts in the foggy environment; State
        // prints m_appliedEnv, not this field.
        Environment.m_currentEnv = Environment.m_environments[1];
        // Each mist emitter type gets a child "Particles" whose renderer is kept in Mist, so State
        // can report whether any mist is drawn.
        foreach (Type type in new[] { typeof(ParticleMist), typeof(MistEmitter), typeof(DistantFogEmitter) })
        {
            var emitter = new GameObject(type.Name); emitter.AddComponent(type);
            var particles = new GameObject("Particles"); particles.transform.SetParent(emitter.transform, false);
            particles.AddComponent<ParticleSystem>(); Mist.Add(particles.AddComponent<ParticleSystemRenderer>());
        }

        // The local player on flat ground, the hoe in the right hand, the hammer in the inventory.
        Player = Make<Player>("Player", new Vector3(-16f, 0f, -16f));
        Player.m_eye = new GameObject("EyePos").transform;
        // The eye sits 1.6 m above the feet, and GameCamera puts the camera 4 m behind it along
        // the eye's forward. With the player at (-16, 0, -16), yaw 0 and pitch 0, the camera lands
        // at (-16, 1.6, -20).
        Player.m_eye.SetParent(Player.transform, false); Player.m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        Player.gameObject.AddComponent<VisEquipment>();
        // Both renderers are children of the player, so State's bodyRenderers counts them.
        Make<Renderer>("Body", Player.transform.position, Player.transform);
        Make<Renderer>("RightHand", Player.transform.position + new Vector3(0.4f, 1f, 0f), Player.transform);
        // Player.Update returns at once for any player but this one, and GameCamera follows only
        // this one.
        Player.m_localPlayer = Player;
        // Both tools carry a piece table, so holding either one makes Player show the placement
        // ghost.
        Hoe = Tool("Hoe", "$item_hoe"); Hammer = Tool("Hammer", "$item_hammer");
        Player.m_rightItem = Hoe;
        var rested = new StatusEffect { m_name = "Rested" };
        rested.m_startEffectInstances.Add(Make<ParticleSystemRenderer>("vfx_Rested", Player.transform.position).gameObject);
        Player.GetSEMan().m_statusEffects.Add(rested);

        GameCamera gameCamera = Make<GameCamera>("Main Camera", Vector3.zero);
        Camera = Camera.main = gameCamera.gameObject.AddComponent<Camera>();
        SkyCamera = gameCamera.m_skyCamera = Make<Camera>("SkyCamera", Vector3.zero, gameCamera.transform);
        // Two metres from the player, inside the 3 m reach of Player.Interact, so pressing E while
        // the player stands still opens it.
        Chest = Make<Container>("Chest", Player.transform.position + new Vector3(2f, 0f, 0f));
        Make<PrivateArea>("Ward", new Vector3(-16f, 0f, 8f)).m_radius = 6f;
        Location noBuild = Make<Location>("Dolmen", new Vector3(20f, 0f, -16f));
        noBuild.m_noBuild = true; noBuild.m_exteriorRadius = 6f;
    }

    private ItemDrop.ItemData Tool(string name, string token)
    {
        var pieces = new GameObject(name + "PieceTable", true).AddComponent<PieceTable>();
        // The nested m_shared initializer sets fields on the SharedData that the item already
        // creates rather than replacing it.
        return new ItemDrop.ItemData { m_dropPrefab = new GameObject(name, true), m_shared = { m_name = token, m_buildPieces = pieces } };
    }

    /// <summary>Runs an input script: each line is a number of frames and what is held or done during them.</summary>
    public void Run(string script)
    {
        // Trim also drops a trailing '\r', so scripts with Windows line endings parse; blank lines
        // and lines starting with '#' are skipped.
        foreach (string raw in script.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The first token is the frame count, read with the invariant culture, and int.Parse
            // throws if it is not a whole number. For "30 W mouse=2,0", W is held and the mouse
            // moves (2, 0) on each of 30 frames.
            Frames(int.Parse(tokens[0], CultureInfo.InvariantCulture), tokens.Skip(1).ToArray());
            Print(State());
        }
    }

    /// <summary>Runs frames with these keys, buttons and states held; events happen on the first frame.</summary>
    public void Frames(int count, params string[] tokens)
    {
        var keys = new List<KeyCode>();
        var buttons = new List<string>();
        Vector2 mouse = Vector2.zero, left = Vector2.zero, right = Vector2.zero;
        float wheel = 0f;
        foreach (string token in tokens)
        {
            string[] pair = token.Split(new[] { '=' }, 2);
            string value = pair.Length > 1 ? pair[1] : null;
            // A value token written without "=" leaves value null, and Number then throws.
            float Number(int i) => float.Parse(value.Split(',')[i], CultureInfo.InvariantCulture);
            switch (pair[0])
            {
                case "mouse": mouse = new Vector2(Number(0), Number(1)); break;
                case "wheel": wheel = Number(0); break;
                case "LX": left.x = Number(0); break;
                case "LY": left.y = Number(0); break;
                case "RX": right.x = Number(0); break;
                case "RY": right.y = Number(0); break;
                // The gamepad is made once and kept for later lines. "keyboard" only clears
                // m_gamepadActive, so Gamepad.current stays set and Player still adds its sticks.
                case "pad": Gamepad.current = Gamepad.current ?? new Gamepad(); ZInput.m_gamepadActive = true; break;
                case "keyboard": ZInput.m_gamepadActive = false; break;
                case "LS": case "RS": case "Y": case "PadA": case "RT": case "Start":
                case "DpadLeft": case "DpadRight": case "DpadUp": case "DpadDown": buttons.Add(pair[0]); break;
                default:
                    // Any token without "=" that names a KeyCode, in any letter case, is held.
                    // Tokens starting with a digit are refused because Enum.TryParse also accepts
                    // numeric strings, so number-row keys must be written as Alpha1 and so on.
                    if (value == null && Enum.TryParse(pair[0], true, out KeyCode key) && !char.IsDigit(pair[0][0])) keys.Add(key);
                    break;
            }
        }
        // These are exact, case-sensitive matches, and the states below are set again every frame,
        // so they last only for this script line.
        bool Has(string name) => tokens.Contains(name);
        for (int frame = 0; frame < count; frame++)
        {
            Time.frameCount++; Time.unscaledTime += FrameTime; Time.unscaledDeltaTime = FrameTime;
            Input.SetFrame(keys, mouse, wheel);
            Gamepad.current?.SetFrame(buttons, left, right);
            if (Player) { Player.m_teleporting = Has("teleport"); Player.m_inCutscene = Has("cutscene"); Player.m_attached = Has("attached"); }
            GameCamera.m_freeFlyActive = Has("freefly");
            PlayerController.m_invertMouse = PlayerController.m_invertCameraY = Has("invert");
            SetFocus(!Has("unfocused"));
            // Events fire once, after the frame's input and states are set and before Step, so
            // "chest" opens the inventory before that frame's Update runs.
            if (frame == 0) foreach (string token in tokens) Event(token);
            Step();
        }
    }

    private void SetFocus(bool value)
    {
        // Holding "unfocused" over many frames therefore sends OnApplicationFocus once, on the
        // first of them.
        if (focused == value) return;
        focused = Application.isFocused = value;
        foreach (MonoBehaviour behaviour in Behaviours()) behaviour.SendMessage("OnApplicationFocus", value);
    }

    /// <summary>What the game itself does to the player, and edits a person makes.</summary>
    private void Event(string token)
    {
        string[] pair = token.Split(new[] { '=' }, 2);
        string value = pair.Length > 1 ? pair[1] : null;
        switch (pair[0])
        {
            case "damage": Player.Damage(float.Parse(value, CultureInfo.InvariantCulture)); break;
            // The damage is one more than the remaining health: from 100 it is 101, leaving -1, so
            // IsDead is true.
            case "die": Player.Damage(Player.m_health + 1f); break;
            // Any value other than hoe or hammer empties the hand, which hides the placement
            // ghost.
            case "equip": Player.m_rightItem = value == "hoe" ? Hoe : value == "hammer" ? Hammer : null; break;
            case "chest": Chest.Interact(Player); break;
            case "disable": Plugin.enabled = false; break;
            case "enable": Plugin.enabled = true; break;
            // Tokens are split on spaces, so underscores stand in for spaces: click=A_B clicks "A
            // B".
            case "click": GUI.Click = value.Replace('_', ' '); break;
            // Only the file changes here; bound entries keep their values until ConfigFile.Reload
            // reads the file again.
            case "cfg": EditConfig(value); break;
            case "probe":
                string[] at = value.Split(',');
                var point = new Vector3(float.Parse(at[0], CultureInfo.InvariantCulture), 0f, float.Parse(at[1], CultureInfo.InvariantCulture));
                Print("ground at " + point + " = " + (Heightmap.GetHeight(point, out float height) ? height.ToString("0.00", CultureInfo.InvariantCulture) : "none"));
                break;
            case "circlet":
                var visuals = Player.GetComponent<VisEquipment>();
                // The old head visual is destroyed first, so repeated "circlet=on" leaves a single
                // light, and any value other than "on" just removes it.
                if (visuals.m_helmetItemInstance) Object.Destroy(visuals.m_helmetItemInstance);
                visuals.m_helmetItemInstance = null;
                if (value != "on") break;
                // Parented to the eye at its position, so the light follows the head.
                Light light = Make<Light>("HelmetCirclet", Player.m_eye.position, Player.m_eye);
                light.color = new Color(1f, 0.9f, 0.7f); light.intensity = 1.5f; light.range = 12f;
                light.gameObject.AddComponent<Renderer>();
                visuals.m_helmetItemInstance = light.gameObject;
                break;
        }
    }

    /// <summary>Changes "Key = value" under [Section] in the plug-in's .cfg file, as a person would.</summary>
    public void EditConfig(string edit)
    {
        // The edit is "Section.Key=value": the section ends at the first '.', the key is the rest,
        // and the value stops at the next '='. "General.Radius=4" turns the line "Radius = …"
        // under [General] into "Radius = 4". Without a '.', IndexOf gives -1 and Substring throws.
        string[] parts = edit.Split('=');
        string section = parts[0].Substring(0, parts[0].IndexOf('.')), key = parts[0].Substring(parts[0].IndexOf('.') + 1);
        string path = Plugin.Config.ConfigFilePath, current = "";
        // current is updated inside the lambda, which works because ToArray runs the Select once,
        // top to bottom. Only lines starting with "Key =", the form that ConfigFile.Save writes,
        // are replaced.
        var lines = File.ReadAllLines(path).Select(line =>
        {
            if (line.StartsWith("[")) current = line.Trim('[', ']');
            return current == section && line.StartsWith(key + " =") ? key + " = " + parts[1] : line;
        }).ToArray();
        File.WriteAllLines(path, lines);
    }

    private static readonly Dictionary<Type, int> ExecutionOrder = new Dictionary<Type, int>();
    /// <summary>
    /// Reads DefaultExecutionOrder once per type and caches it; types without the attribute get 0.
    /// </summary>
    private static int Order(Type type)
    {
        if (!ExecutionOrder.TryGetValue(type, out int order))
            ExecutionOrder[type] = order = (type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() as DefaultExecutionOrder)?.order ?? 0;
        return order;
    }
    private static List<MonoBehaviour> Behaviours() =>
        Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OrderBy(b => Order(b.GetType())).ToList();

    /// <summary>One frame in Unity's order: Update, LateUpdate, the main camera's render, then OnGUI on Repaint.</summary>
    private void Step()
    {
        // The list is taken once per frame, so all three passes see the same list, and an object
        // added during Update first gets Update on the next frame.
        List<MonoBehaviour> behaviours = Behaviours();
        // isActiveAndEnabled is checked at each call, so a behaviour disabled during Update misses
        // the later passes of the same frame.
        foreach (MonoBehaviour behaviour in behaviours) if (behaviour.isActiveAndEnabled) behaviour.SendMessage("Update");
        foreach (MonoBehaviour behaviour in behaviours) if (behaviour.isActiveAndEnabled) behaviour.SendMessage("LateUpdate");
        // Only Camera.main is rendered; the sky camera is only reported.
        if (Camera.main) Camera.main.Render();
        // Drawn is cleared before the OnGUI pass and the event type is set to Repaint, so Drawn
        // holds just this frame's labels.
        GUI.Drawn.Clear();
        UnityEngine.Event.current.type = EventType.Repaint;
        foreach (MonoBehaviour behaviour in behaviours) if (behaviour.isActiveAndEnabled) behaviour.SendMessage("OnGUI");
        // Entries are joined with " | " and newlines are turned into " / " so the HUD fits on one
        // log line.
        string drawn = string.Join(" | ", GUI.Drawn).Replace("\n", " / ");
        if (drawn != hud) { hud = drawn; Print("HUD: " + (drawn.Length == 0 ? "(none)" : drawn)); }
    }

    /// <summary>
    /// Reads a private HoeCamera field by name; AccessTools.Field gives null for a missing field,
    /// and GetValue on that null then throws.
    /// </summary>
    private T Private<T>(string field) => (T)AccessTools.Field(typeof(HoeCamera), field).GetValue(Plugin);
    public bool Active => Plugin && Plugin.Active;
    public string BrushMode => Private<object>("_mode").ToString();
    public string Status => Private<string>("_terrainStatus");
    public Vector3 Aim => Private<Vector3>("_terrainPoint");
    public bool HasAim => Private<bool>("_hasTerrain");
    public GameObject Ghost => AccessTools.Field(typeof(Player), "m_placementGhost").GetValue(Player) as GameObject;
    public LineRenderer Ring => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).FirstOrDefault(r => r.name == "HoeCam_BrushPreview");
    public Light CameraLight => Camera ? Camera.GetComponentsInChildren<Light>().FirstOrDefault() : null;
    /// <summary>
    /// Gives NaN where no heightmap covers the point, so a missing ground can't be mistaken for
    /// height 0.
    /// </summary>
    public static float Ground(float x, float z) => Heightmap.GetHeight(new Vector3(x, 0f, z), out float height) ? height : float.NaN;

    public string State()
    {
        string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        string P(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
        Transform view = Camera ? Camera.transform : null;
        Vector3 angles = view ? view.rotation.eulerAngles : Vector3.zero;
        string state = "[frame " + Time.frameCount + "] camera=" + (Active ? "on" : "off");
        // eulerAngles.x lies in [0, 360), so a value above 180 is shifted down: looking up 10
        // degrees reads 350 and prints -10.00.
        if (view) state += " pos=" + P(view.position) + " yaw=" + F(angles.y) + " pitch=" + F(angles.x > 180f ? angles.x - 360f : angles.x) + " fov=" + F(Camera.fieldOfView) + " near=" + F(Camera.nearClipPlane) + " skyfov=" + F(SkyCamera.fieldOfView);
        if (Player) state += " body=" + P(Player.transform.position) + " reach=" + F(Player.m_maxPlaceDistance);
        // The type pattern also fails when the field holds null, and the brush part is then left
        // out.
        if (Plugin && Private<ConfigEntry<float>>("_brushRadius") is ConfigEntry<float> radius)
        {
            LineRenderer ring = Ring;
            state += " brush=" + BrushMode + " r=" + F(radius.Value) + " status=\"" + Status + "\"";
            if (Active && HasAim) state += " aim=" + P(Aim) + " ground=" + F(Ground(Aim.x, Aim.z));
            // Green when the ring's start colour has more green than red, red otherwise, and off
            // when there is no enabled ring.
            state += " ring=" + (ring && ring.enabled ? (ring.startColor.g > ring.startColor.r ? "green" : "red") : "off");
        }
        if (Player)
        {
            Renderer[] renderers = Player.GetComponentsInChildren<Renderer>(true);
            // Inactive children are counted too, so the total stays fixed while the visible count
            // changes.
            state += " bodyRenderers=" + renderers.Count(r => r.isVisible) + "/" + renderers.Length + " ghost=" + (Ghost && Ghost.activeSelf ? "on" : "off") + " placed=" + Player.m_placedPieces;
        }
        state += " inventory=" + (InventoryGui.IsVisible() ? "open" : "closed") + " hotbar=" + Hotbar.m_selected + "/" + Hotbar.m_used + " gp=" + (Player ? Player.m_guardianPowerUses : 0) + " rumble=" + F(ZInput.instance.m_rumble);
        state += " cameraLight=" + (CameraLight ? "on" : "off") + " env=" + (Environment.m_appliedEnv?.m_name ?? "-") + "@" + F(Environment.m_appliedDayFraction) + " mist=" + (Mist.Any(r => r.isVisible) ? "drawn" : "hidden");
        return state;
    }

    /// <summary>
    /// Only the message text is kept; the stack trace and log type are dropped.
    /// </summary>
    private void OnLog(string condition, string stackTrace, LogType type) => Print(condition);
    private void Print(string line)
    {
        line = "[" + Time.frameCount + "] " + line;
        Lines.Add(line);
        output?.Invoke(line);
    }

    /// <summary>The game closes: every object is disabled and destroyed, plug-ins included.</summary>
    public void Dispose()
    {
        GameObject.UnloadScene();
        Application.logMessageReceived -= OnLog;
        Physics.terrain = null;
    }
}
