// Stand-in for the game's terrain (assembly_valheim): heightmap tiles of (width+1)² vertices whose
// height is the base height, then the enabled level modifiers in sort order, then the terrain
// compiler's level and smooth deltas. The compiler levels, raises and paints with the game's ±8 m
// clamp; a Poke queues a rebuild that the next frame carries out. The method bodies keep the code
// shapes that the plug-in's transpilers look for (see shared/STANDIN.md); this assembly is built
// with optimisation on so that they stay as written.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    /// <summary>The generated ground, local to the tile; the host fills it.</summary>
    public float[] m_baseHeights;
    public Texture2D m_paintMask;
    private float[] m_levelBase;
    private List<float> m_heights;
    private int m_rebuildFrame = -1;

    private void Awake()
    {
        int count = (m_width + 1) * (m_width + 1);
        m_baseHeights = m_baseHeights ?? new float[count];
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
        s_heightmaps.Add(this);
        Physics.terrain = GetHeight;
        ApplyModifiers();
    }
    private void OnDestroy() { s_heightmaps.Remove(this); }
    private void Update() { if (m_rebuildFrame >= 0 && Time.frameCount >= m_rebuildFrame) { m_rebuildFrame = -1; ApplyModifiers(); } }

    public void Poke(int delay, bool paintOnly) { if (m_rebuildFrame < 0) m_rebuildFrame = Time.frameCount + 1; }
    public bool HaveQueuedRebuild() => m_rebuildFrame >= 0;
    public static bool HaveQueuedRebuild(Vector3 point, float radius) => s_heightmaps.Any(map => map.Touches(point, radius) && map.HaveQueuedRebuild());
    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) => heightmaps.AddRange(s_heightmaps.Where(map => map.Touches(point, radius)));
    private bool Touches(Vector3 point, float radius) => IsPointInside(point, -radius);

    public bool IsPointInside(Vector3 point, float radius)
    {
        float half = m_width * m_scale * 0.5f - radius;
        Vector3 origin = transform.position;
        return point.x >= origin.x - half && point.x <= origin.x + half && point.z >= origin.z - half && point.z <= origin.z + half;
    }

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale) + m_width / 2;
    }

    public Vector3 VertexToWorld(int x, int y) => transform.position + new Vector3((x - m_width / 2) * m_scale, 0f, (y - m_width / 2) * m_scale);
    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];
    internal float GetLevelBase(int x, int y) => m_levelBase[y * (m_width + 1) + x];

    /// <summary>The ground height at a world point, between the four vertices around it.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        Heightmap map = s_heightmaps.FirstOrDefault(m => m.IsPointInside(worldPos, 0f));
        if (!map) return false;
        Vector3 local = worldPos - map.transform.position;
        float fx = Mathf.Clamp(local.x / map.m_scale + map.m_width / 2, 0f, map.m_width - 0.001f), fy = Mathf.Clamp(local.z / map.m_scale + map.m_width / 2, 0f, map.m_width - 0.001f);
        int x = (int)fx, y = (int)fy; fx -= x; fy -= y;
        float bottom = map.GetHeight(x, y) * (1f - fx) + map.GetHeight(x + 1, y) * fx, top = map.GetHeight(x, y + 1) * (1f - fx) + map.GetHeight(x + 1, y + 1) * fx;
        height = map.transform.position.y + bottom * (1f - fy) + top * fy;
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler) return compiler;
        var owner = new GameObject("_TerrainCompiler");
        owner.transform.position = transform.position;
        owner.AddComponent<ZNetView>();
        compiler = owner.AddComponent<TerrainComp>();
        compiler.Initialize(this);
        return compiler;
    }

    /// <summary>Rebuilds the heights: base, then level modifiers in sort order, then the compiler.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyModifiers()
    {
        m_heights = new List<float>(m_baseHeights);
        // Only the leveling of each modifier is applied here; its smoothing and its cleared paint
        // are skipped, while the game applies all three.
        foreach (TerrainModifier modifier in TerrainModifier.GetAllInstances())
            if (modifier.enabled && modifier.m_level && TerrainVSModifier(modifier)) LevelToModifier(modifier);
        m_levelBase = m_heights.ToArray();
        TerrainComp compiler = TerrainComp.FindTerrainCompiler(transform.position);
        if (compiler) compiler.ApplyToHeightmap(m_paintMask, m_heights);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TerrainVSModifier(TerrainModifier modifier)
    {
        Vector3 origin = transform.position, position = modifier.transform.position;
        float reach = m_width * m_scale * 0.5f + Math.Max(0f, modifier.GetRadius()) + m_scale;
        return Math.Abs(position.x - origin.x) <= reach && Math.Abs(position.z - origin.z) <= reach;
    }

    private void LevelToModifier(TerrainModifier modifier)
    {
        Vector3 position = modifier.transform.position;
        WorldToVertex(position, out int cx, out int cy);
        int r = (int)Math.Ceiling(Math.Max(0f, modifier.m_levelRadius) / m_scale);
        float level = position.y + modifier.m_levelOffset - transform.position.y;
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_width, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_width, cx + r); x++)
                if (modifier.m_square || (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_heights[y * (m_width + 1) + x] = level;
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    private static bool s_needsSorting;
    public bool m_level, m_smooth, m_square = true, m_paintCleared, m_playerModifiction, m_useTerrainCompiler;
    public float m_levelRadius = 2f, m_levelOffset, m_smoothRadius = 2f, m_paintRadius = 2f;
    public int m_sortOrder;

    private void Awake() { s_instances.Add(this); s_needsSorting = true; PokeHeightmaps(); }
    private void OnDestroy() { s_instances.Remove(this); PokeHeightmaps(); }
    private void PokeHeightmaps()
    {
        var maps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, Math.Max(0f, GetRadius()) + 1f, maps);
        foreach (Heightmap map in maps) map.Poke(0, false);
    }

    public static List<TerrainModifier> GetAllInstances()
    {
        if (s_needsSorting) { var sorted = s_instances.OrderBy(m => m.m_sortOrder).ToList(); s_instances.Clear(); s_instances.AddRange(sorted); s_needsSorting = false; }
        return s_instances;
    }

    public float GetRadius()
    {
        float radius = m_level ? m_levelRadius : 0f;
        if (m_smooth) radius = Math.Max(radius, m_smoothRadius);
        if (m_paintCleared) radius = Math.Max(radius, m_paintRadius);
        return radius;
    }
}

public class TerrainOp
{
    public class Settings
    {
        public bool m_level, m_raise, m_smooth, m_paintCleared, m_square, m_halfOffset, m_paintHeightCheck, m_rotation, m_sides;
        public float m_levelRadius, m_levelOffset, m_raiseRadius, m_raiseDelta, m_raisePower, m_smoothRadius, m_paintRadius, m_paintStrength;
        public TerrainModifier.PaintType m_paintType;

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = Math.Max(radius, m_levelRadius);
            if (m_raise) radius = Math.Max(radius, m_raiseRadius);
            if (m_smooth) radius = Math.Max(radius, m_smoothRadius);
            if (m_paintCleared) radius = Math.Max(radius, m_paintRadius);
            return radius;
        }
    }
}

/// <summary>One tile's terrain edits, held in its networked object and applied over the heightmap.</summary>
public class TerrainComp : MonoBehaviour
{
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();
    private Heightmap m_hmap;
    private ZNetView m_nview;
    private int m_width;
    private bool m_initialized;
    private float[] m_levelDelta, m_smoothDelta;
    private bool[] m_modifiedHeight, m_modifiedPaint;
    private Color[] m_paintMask;
    private int m_operations, m_lastDataRevision = -1;
    private Vector3 m_lastOpPoint;
    private float m_lastOpRadius;

    private void Awake() { m_nview = GetComponent<ZNetView>(); s_instances.Add(this); }
    private void OnDestroy() { s_instances.Remove(this); }

    internal void Initialize(Heightmap map)
    {
        m_hmap = map; m_width = map.m_width;
        int count = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[count]; m_smoothDelta = new float[count];
        m_modifiedHeight = new bool[count]; m_modifiedPaint = new bool[count]; m_paintMask = new Color[count];
        m_initialized = true;
        CheckLoad();
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point) => s_instances.FirstOrDefault(c => c.m_hmap && c.m_hmap.transform.position == point);
    public bool IsOwner() => m_nview.IsOwner();

    private void CheckLoad()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastDataRevision || !(zdo.Get("TCData") is object[] data)) return;
        m_lastDataRevision = zdo.DataRevision;
        m_operations = (int)data[0]; m_lastOpPoint = (Vector3)data[1]; m_lastOpRadius = (float)data[2];
        m_levelDelta = (float[])((float[])data[3]).Clone(); m_smoothDelta = (float[])((float[])data[4]).Clone();
        m_modifiedHeight = (bool[])((bool[])data[5]).Clone(); m_modifiedPaint = (bool[])((bool[])data[6]).Clone(); m_paintMask = (Color[])((Color[])data[7]).Clone();
        m_hmap.Poke(0, false);
    }

    private void Save(bool force)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("TCData", new object[] { m_operations, m_lastOpPoint, m_lastOpRadius, m_levelDelta.Clone(), m_smoothDelta.Clone(), m_modifiedHeight.Clone(), m_modifiedPaint.Clone(), m_paintMask.Clone() });
        m_lastDataRevision = zdo.DataRevision;
    }

    public void DoOperation(Vector3 pos, Vector3 direction, TerrainOp.Settings modifier)
    {
        // A caller that does not own the object changes nothing here, while the game sends the
        // operation on to the owner.
        if (IsOwner()) { InternalDoOperation(pos, direction, modifier); Save(false); m_hmap.Poke(0, false); }
    }

    private void InternalDoOperation(Vector3 pos, Vector3 direction, TerrainOp.Settings modifier)
    {
        // m_smooth is never acted on here, and raising adds the same delta at every vertex in the
        // radius, ignoring m_raisePower, while the game smooths and lets a raise fall off toward
        // the edge.
        if (modifier.m_level) LevelTerrain(pos + Vector3.up * modifier.m_levelOffset, modifier.m_levelRadius, modifier.m_square);
        if (modifier.m_raise) RaiseTerrain(pos, modifier.m_raiseRadius, modifier.m_raiseDelta, modifier.m_square);
        if (modifier.m_paintCleared) PaintCleared(pos, modifier.m_paintRadius, modifier.m_paintType);
        m_operations++; m_lastOpPoint = pos; m_lastOpRadius = modifier.GetRadius();
    }

    /// <summary>The vertices of this tile within the radius of a world point.</summary>
    private IEnumerable<int> Vertices(Vector3 point, float radius, bool square)
    {
        for (int y = 0; y <= m_width; y++)
            for (int x = 0; x <= m_width; x++)
            {
                Vector3 vertex = m_hmap.VertexToWorld(x, y);
                float dx = vertex.x - point.x, dz = vertex.z - point.z;
                if (square ? Math.Abs(dx) <= radius && Math.Abs(dz) <= radius : dx * dx + dz * dz <= radius * radius) yield return y * (m_width + 1) + x;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LevelTerrain(Vector3 worldPos, float radius, bool square)
    {
        float level = worldPos.y - m_hmap.transform.position.y;
        foreach (int i in Vertices(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(level - m_hmap.GetLevelBase(i % (m_width + 1), i / (m_width + 1)), -8f, 8f);
            m_smoothDelta[i] = 0f;
            m_modifiedHeight[i] = true;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RaiseTerrain(Vector3 worldPos, float radius, float delta, bool square)
    {
        foreach (int i in Vertices(worldPos, radius, square))
        {
            m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i] + delta, -8f, 8f) - m_smoothDelta[i];
            m_modifiedHeight[i] = true;
        }
    }

    /// <summary>Paints the cleared area; a painted border vertex asks the neighbour tile to rebuild its edge.</summary>
    private void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType)
    {
        // Only Dirt gets its own colour here: Cultivate and Paved paint the same as Reset, and
        // strength and height check are ignored, while the game keeps a separate colour for each
        // type and blends by strength.
        Color color = paintType == TerrainModifier.PaintType.Dirt ? new Color(1f, 0f, 0f, 1f) : new Color(0f, 0f, 0f, 1f);
        foreach (int i in Vertices(worldPos, radius, false))
        {
            m_modifiedPaint[i] = true;
            m_paintMask[i] = color;
            int x = i % (m_width + 1), y = i / (m_width + 1);
            if (x == 0 || y == 0 || x == m_width || y == m_width) spread(m_hmap.VertexToWorld(x, y));
        }

        void spread(Vector3 vertex)
        {
            var maps = new List<Heightmap>();
            Heightmap.FindHeightmap(vertex, 0f, maps);
            foreach (Heightmap map in maps)
                if (map != m_hmap) map.Poke(1, true);
        }
    }

    /// <summary>Adds the edits to the rebuilt heights, then paints the modified samples (the game's paint loop last).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyToHeightmap(Texture2D clearedMask, List<float> heights)
    {
        int num = m_width + 1;
        for (int n = 0; n < num * num; n++)
            if (m_modifiedHeight[n]) heights[n] += m_levelDelta[n] + m_smoothDelta[n];
        for (int i = 0; i < num; i++)
            for (int j = 0; j < num; j++)
            {
                int k = i * num + j;
                if (m_modifiedPaint[k]) clearedMask.SetPixel(j, i, m_paintMask[k]);
            }
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    /// <summary>
    /// This does nothing here, while the game regenerates the grass in that area.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

/// <summary>A ward: building and terrain edits within its radius are refused.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    /// <summary>
    /// Every ward refuses here, whoever asks and whether or not it is enabled, and flash and
    /// wardCheck are ignored, while the game lets the ward's owner and permitted players through.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !FindObjectsByType<PrivateArea>(FindObjectsSortMode.None).Any(ward => Vector3.Distance(ward.transform.position, point) < ward.m_radius + radius);
}
