// Stand-in for Unity's engine services (UnityEngine.CoreModule, IMGUI, physics and rendering
// modules), which can't be had here. The example host moves Time, sets Input and focus, renders the
// main camera (raising Camera.onPreCull/onPostRender) and calls OnGUI on a Repaint event; GUI keeps
// what Label and Button draw so the host can print it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        /// <summary>
        /// This always equals unscaledDeltaTime here; Unity's deltaTime is scaled by
        /// Time.timeScale.
        /// </summary>
        public static float deltaTime => unscaledDeltaTime;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isFocused { get; set; } = true;
        public static bool isBatchMode { get; set; }
        public static string unityVersion => "2022.3.62f1 (stand-in)";
        internal static void Log(object message, LogType type)
        {
            // The stack trace passed to handlers is always empty here, while Unity fills it
            // according to its stack-trace settings.
            if (logMessageReceived != null) logMessageReceived(message?.ToString(), "", type);
            else System.Console.WriteLine(message);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogWarning(object message) => Application.Log(message, LogType.Warning);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>A linear congruential generator whose whole state can be saved and put back.</summary>
    public static class Random
    {
        public struct State { internal uint seed; }
        public static State state { get; set; } = new State { seed = 1 };
        /// <summary>
        /// The top 24 bits of the new seed are divided by 2^24, so the value lies in [0, 1) and
        /// never reaches 1, unlike Unity, whose Random.value includes 1.
        /// </summary>
        public static float value { get { uint seed = state.seed * 1664525u + 1013904223u; state = new State { seed = seed }; return (seed >> 8) / 16777216f; } }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0, Mouse1, Mouse2
    }

    /// <summary>The keyboard and mouse state of this frame, as the host sets it.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        public static Vector2 mouseDelta { get; private set; }
        public static float mouseScroll { get; private set; }
        public static void SetFrame(IEnumerable<KeyCode> keys, Vector2 mouse, float scroll)
        {
            before = held; held = new HashSet<KeyCode>(keys); mouseDelta = mouse; mouseScroll = scroll;
        }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && before.Contains(key);
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static event CameraCallback onPreCull;
        public static event CameraCallback onPostRender;
        public static Camera main { get; set; }
        public float fieldOfView = 65f;
        public float nearClipPlane = 0.3f;

        /// <summary>Renders the scene: every renderer records whether it was drawn.</summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            // Every enabled renderer that is not forced off counts as visible, whatever the camera
            // faces, while Unity culls against the view.
            foreach (Renderer renderer in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                renderer.isVisible = renderer.enabled && !renderer.forceRenderingOff;
            onPostRender?.Invoke(this);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Material sharedMaterial;
        public bool isVisible { get; internal set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace, loop;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    public class Collider : Component { public bool enabled = true; }
    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Sprite : Object { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Only "Sprites/Default" is found here and any other name gives null, while Unity finds
        /// any shader included in the build.
        /// </summary>
        public static Shader Find(string name) => name == "Sprites/Default" ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = false)
        {
            // mipChain is ignored here, so no mip levels are kept.
            this.width = width; this.height = height; format = textureFormat; pixels = new Color[width * height];
        }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
        public TextureFormat format { get; }
        public bool isReadable => true;
        /// <summary>
        /// Coordinates outside the texture throw here, while Unity clamps or repeats them according
        /// to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "character", "piece", "terrain" };
        public static int NameToLayer(string name) => Array.IndexOf(Layers, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | 1 << i);
    }

    public static class Physics
    {
        /// <summary>Ground height under a point, for the layer "terrain"; the game's terrain registers it.</summary>
        public delegate bool HeightSampler(Vector3 point, out float height);
        public static HeightSampler terrain;

        /// <summary>A plain march along the ray, refined by halving, against the terrain heights.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hit = default;
            // Only the registered terrain sampler can be hit, never colliders, and the query
            // argument is ignored; a ray that starts below the ground hits at distance 0.
            if (terrain == null || (layerMask & 1 << LayerMask.NameToLayer("terrain")) == 0) return false;
            direction = direction.normalized;
            float previous = 0f;
            // Stepping 0.25 m at a time can pass over ground features narrower than a step.
            for (float t = 0f; t <= maxDistance; t += 0.25f)
            {
                if (Below(origin + direction * t))
                {
                    float low = previous, high = t;
                    for (int i = 0; i < 20; i++) { float mid = (low + high) * 0.5f; if (Below(origin + direction * mid)) high = mid; else low = mid; }
                    hit.distance = high; hit.point = origin + direction * high;
                    return true;
                }
                previous = t;
            }
            return false;
        }
        private static bool Below(Vector3 point) => terrain(point, out float height) && point.y <= height;
        /// <summary>
        /// This does nothing here, because Raycast reads the terrain sampler directly instead of a
        /// physics scene.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum EventType { MouseDown, MouseUp, Layout = 8, Repaint = 7 }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
    }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; }
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; alignment = other.alignment; normal.textColor = other.normal.textColor; }
        public int fontSize = 13;
        public FontStyle fontStyle;
        public bool wordWrap;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
        /// <summary>Line height 1.25 × font size; a wrapped line holds width / (0.5 × font size) characters.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // The height comes from this fixed rule here, not from font metrics as in Unity.
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = content.text.Split('\n').Sum(line => wordWrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
            return lines * fontSize * 1.25f;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    /// <summary>Immediate-mode GUI. What Label and Button draw is kept in Drawn until the host clears it.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static readonly List<string> Drawn = new List<string>();
        /// <summary>The start of a button label that the host clicks on the next Repaint.</summary>
        public static string Click;

        /// <summary>
        /// Nothing is drawn here; only the text is recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// A click is decided only by the label's prefix, whatever the position or event type,
        /// while Unity returns true when the mouse is released over the button.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Drawn.Add("[" + text + "]");
            if (Click == null || !text.StartsWith(Click, StringComparison.Ordinal)) return false;
            Click = null;
            return true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
