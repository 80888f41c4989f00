// Stand-in for the game's player, input, camera and interface (assembly_valheim), which can't be
// had here. Each method does the game's part plainly from the input that the host sets, so that
// what a patch of the plug-in stops can be seen stopped: Player.Update moves and turns the body,
// GameCamera places the camera behind it, InventoryGui.Show opens, HotkeyBar reads its buttons.
// Methods that the plug-in patches are kept from being inlined into their callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public interface IDoodadController { }

public class Character : MonoBehaviour
{
    public Action<float, Character> m_onDamaged;
    public float m_health = 100f;
    protected float m_velocityY;

    public bool IsDead() => m_health <= 0f;
    /// <summary>
    /// Always false here, whereas the game's Character reports swimming while the body is in water.
    /// </summary>
    public bool IsSwimming() => false;
    public bool IsOnGround() => m_velocityY <= 0f && transform.position.y <= GroundHeight() + 0.05f;
    protected float GroundHeight() => Heightmap.GetHeight(transform.position, out float height) ? height : 0f;

    /// <summary>Takes the damage, tells the listeners, shakes the camera and rumbles the gamepad.</summary>
    public void Damage(float damage)
    {
        m_health -= damage;
        m_onDamaged?.Invoke(damage, null);
        if (GameCamera.instance) GameCamera.instance.AddShake(damage / 10f);
        ZInput.instance?.SetGamepadRumble(1f);
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Transform m_eye;
    public bool m_autoRun;
    public float m_maxPlaceDistance = 8f;
    public bool m_teleporting, m_inCutscene, m_attached;
    public ItemDrop.ItemData m_rightItem;
    public int m_guardianPowerUses, m_placedPieces;
    public readonly SEMan m_seman = new SEMan();
    private GameObject m_placementGhost;
    private readonly Inventory m_inventory = new Inventory();
    private Vector3 m_moveDir;
    private bool m_jump, m_run;
    private float m_lookYaw, m_lookPitch;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    /// <summary>
    /// Always null here, whereas the game returns the controller of whatever the player is
    /// operating while attached.
    /// </summary>
    public IDoodadController GetDoodadController() => null;
    /// <summary>
    /// Always false here, whereas the game reports whether the no-placement-cost cheat is on.
    /// </summary>
    public bool NoCostCheat() => false;
    public Inventory GetInventory() => m_inventory;
    public SEMan GetSEMan() => m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.unscaledDeltaTime;
        bool take = TakeInput();
        Gamepad pad = Gamepad.current;
        Vector3 move = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + (pad != null ? pad.leftStick.x : 0f), 0f,
            (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) + (pad != null ? pad.leftStick.y : 0f));
        SetControls(Quaternion.Euler(0f, m_lookYaw, 0f) * move, ZInput.GetButton("Attack"), ZInput.GetButton("Attack"), false, false, false, false,
            ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
        SetMouseLook(ZInput.GetMouseDelta() * PlayerController.m_mouseSens + (pad != null ? new Vector2(pad.rightStick.x, -pad.rightStick.y) * 3f : Vector2.zero));
        if (take && ZInput.GetButtonDown("Use")) Interact();
        if (ZInput.GetButtonDown("GP") || ZInput.GetButtonDown("JoyGP")) StartGuardianPower();
        UpdatePlacement(take, dt);

        // Movement: walk along the controls, jump, fall back to the ground.
        if (m_jump && IsOnGround()) m_velocityY = 6f;
        m_velocityY -= 20f * dt;
        Vector3 position = transform.position + m_moveDir * ((m_run ? 7f : 4f) * dt) + Vector3.up * (m_velocityY * dt);
        transform.position = position;
        float ground = GroundHeight();
        if (position.y <= ground) { transform.position = new Vector3(position.x, ground, position.z); m_velocityY = 0f; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_jump = jump; m_run = run;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -60f, 80f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
    }

    public void StopMovement() { m_moveDir = Vector3.zero; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !InventoryGui.IsVisible() && !Menu.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StartGuardianPower() { m_guardianPowerUses++; }

    /// <summary>With a building tool, shows the placement ghost; the attack button places a piece.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (m_rightItem?.m_shared.m_buildPieces == null) { if (m_placementGhost) m_placementGhost.SetActive(false); return; }
        if (!m_placementGhost) { m_placementGhost = new GameObject("PlacementGhost"); m_placementGhost.AddComponent<Renderer>(); }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = transform.position + transform.forward * 3f;
        if (takeInput && ZInput.GetButtonDown("Attack")) m_placedPieces++;
    }

    private void Interact()
    {
        foreach (Container container in FindObjectsByType<Container>(FindObjectsSortMode.None))
            if (Vector3.Distance(container.transform.position, transform.position) < 3f) { container.Interact(this); return; }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name;
            public PieceTable m_buildPieces;
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources;
    public string FreeBuildKey() => "nobuildcost";

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_upgraderResource;
        /// <summary>
        /// qualityLevel is ignored, whereas the game's requirement gives m_amount only at quality 1
        /// and a per-level amount above it.
        /// </summary>
        public int GetAmount(int qualityLevel) => m_amount;
    }
}

public class Inventory
{
    private readonly Dictionary<string, int> items = new Dictionary<string, int>();
    public int CountItems(string name) => items.TryGetValue(name, out int count) ? count : 0;
    public void RemoveItem(string name, int amount) => items[name] = Math.Max(0, CountItems(name) - amount);
}

/// <summary>What the body wears; m_helmetItemInstance is the head item's visual.</summary>
public class VisEquipment : MonoBehaviour
{
    public GameObject m_helmetItemInstance;
}

public class StatusEffect
{
    public string m_name;
    public List<GameObject> m_startEffectInstances = new List<GameObject>();
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public static class PlayerController
{
    public static float m_mouseSens = 1f, m_switchMouseSens = 1f, m_gamepadSens = 1f;
    public static bool m_invertMouse, m_invertCameraX, m_invertCameraY;
}

/// <summary>Buttons by the game's names, read from the keyboard, mouse and gamepad state of this frame.</summary>
public class ZInput
{
    public static ZInput instance;
    public static bool m_gamepadActive;
    public float m_rumble;

    private static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Run", KeyCode.LeftShift },
        { "Use", KeyCode.E }, { "GP", KeyCode.F }, { "Attack", KeyCode.Mouse0 }
    };

    private static bool Read(string name, Func<KeyCode, bool> key, Func<ButtonControl, bool> button)
    {
        if (Keys.TryGetValue(name, out KeyCode code)) return key(code);
        Gamepad pad = Gamepad.current;
        if (pad == null) return false;
        if (name == "JoyGP") return pad.leftStickButton.isPressed && pad.rightStickButton.isPressed && (button(pad.leftStickButton) || button(pad.rightStickButton));
        var control = name == "JoyLStick" || name == "JoyCrouch" ? pad.leftStickButton : name == "JoyRStick" ? pad.rightStickButton
            : name == "JoyButtonY" || name == "JoyInventory" ? pad.buttonNorth : name == "JoyJump" ? pad.buttonSouth
            : name == "JoyMenu" || name == "JoyStart" ? pad.startButton : name == "JoyHotbarLeft" ? pad.dpad.left
            : name == "JoyHotbarRight" ? pad.dpad.right : name == "JoyHotbarUse" ? pad.dpad.down : null;
        return control != null && button(control);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Read(name, Input.GetKey, b => b.isPressed);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Read(name, Input.GetKeyDown, b => b.wasPressedThisFrame);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Read(name, Input.GetKeyUp, b => b.wasReleasedThisFrame);
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetKey(KeyCode.Mouse0 + button);
    public static Vector2 GetMouseDelta() => Input.mouseDelta;
    public static float GetMouseScrollWheel() => Input.mouseScroll;
    public static bool IsGamepadActive() => m_gamepadActive && Gamepad.current != null;
    public static bool IsMouseActive() => !IsGamepadActive();
    public static bool IsGamepadMouseActive() => false;
    public static float GetJoyLeftStickX() => Gamepad.current?.leftStick.x ?? 0f;
    public static float GetJoyLeftStickY() => -(Gamepad.current?.leftStick.y ?? 0f);
    public static float GetJoyRightStickX() => Gamepad.current?.rightStick.x ?? 0f;
    public static float GetJoyRightStickY() => -(Gamepad.current?.rightStick.y ?? 0f);

    public void SetGamepadRumble(float strength) => InternalSetGamepadRumble(strength);
    public static void StopGamepadRumble() { if (instance != null) instance.m_rumble = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalSetGamepadRumble(float strength) { m_rumble = strength; }
}

/// <summary>Places the camera behind the player's eye, shaken by damage.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool m_freeFlyActive;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    private float m_shakeIntensity;

    private void Awake() { instance = this; }
    public static bool InFreeFly() => m_freeFlyActive;
    public void AddShake(float intensity) { m_shakeIntensity = Mathf.Max(m_shakeIntensity, intensity); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        Quaternion rotation = player.m_eye.rotation;
        Vector3 shake = Vector3.up * (m_shakeIntensity * (UnityEngine.Random.value - 0.5f));
        transform.SetPositionAndRotation(player.m_eye.position - rotation * Vector3.forward * m_distance + shake, rotation);
        m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - dt);
    }
}

public class Container : MonoBehaviour
{
    public void Interact(Player player) { InventoryGui.instance.Show(this, 1); }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    private bool m_visible;

    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup) { m_visible = true; m_currentContainer = container; }
    public void Hide() { m_visible = false; m_currentContainer = null; }
}

public class Menu : MonoBehaviour
{
    private static Menu instance;
    private bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() => instance && instance.m_visible;
    /// <summary>Escape closes an open inventory, or else opens and closes the menu.</summary>
    private void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyMenu")) return;
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        else m_visible = !m_visible;
    }
}

/// <summary>The hotbar: the gamepad's hotbar buttons select and use its slots.</summary>
public class HotkeyBar : MonoBehaviour
{
    public int m_selected, m_used, m_iconUpdates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = (m_selected + 7) % 8;
        if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = (m_selected + 1) % 8;
        if (ZInput.GetButtonDown("JoyHotbarUse")) m_used++;
        UpdateIcons(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateIcons(Player player) { m_iconUpdates++; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool silent = false, bool replace = false) =>
        Debug.Log("MessageHud: " + text);
}

/// <summary>
/// From here down every check is fixed: chat, text viewer, console, text input, store, map, popups,
/// piece selection, radial menu and barber never count as open, and the game never pauses. In the
/// game these reflect the actual interface state.
/// </summary>
public class Chat : MonoBehaviour { public static Chat instance; public bool HasFocus() => false; }
public class TextViewer : MonoBehaviour { public static TextViewer instance; public bool IsVisible() => false; }
public class ZNet : MonoBehaviour { public static ZNet instance; }
public class CameraEffects : MonoBehaviour { public static CameraEffects instance; private void Awake() { instance = this; } }
public class AudioMan : MonoBehaviour { public static AudioMan instance; private void Awake() { instance = this; } }
public static class Console { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
public static class UnifiedPopup { public static bool IsVisible() => false; }
public static class Hud { public static bool IsPieceSelectionVisible() => false; public static bool InRadial() => false; }
public static class PlayerCustomizaton { public static bool IsBarberGuiVisible() => false; }
public static class Game { public static bool IsPaused() => false; }
public static class Utils { public static Camera GetMainCamera() => Camera.main; }
