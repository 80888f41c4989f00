/*
 * Lets a native terrain edit keep height beyond the 8 m delta limit by moving large deltas off the
 * terrain compilers. They go onto persistent, invisible location-proxy carriers, each holding one
 * square level modifier. Apply snapshots every compiler, runs the native edit, and groups the
 * changed vertices by world x/z across heightmap borders. Where a total delta exceeds 7.5, it
 * checks that both border sides are loaded, picks a carrier prefab through EnsureTemplate and
 * spawns one carrier per point with Create. It then zeroes those vertices and saves. Any failure
 * before saving restores the snapshots and removes the new carriers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HoeCam
{
    internal static class NativeTerrainBaseline
    {
        /// <summary>
        /// ZDO flag marking carriers made here. Apply uses it to find an earlier carrier at the
        /// same point, which the new one supersedes.
        /// </summary>
        internal const string Marker = "HoeCam.NativeBaseline.v1";
        /// <summary>
        /// Nonzero on this thread while Create is running. It is a counter, so nested increments
        /// still balance.
        /// </summary>
        [ThreadStatic] internal static int CreatingCarrier;
        /// <summary>
        /// A negative level radius. It is written to the carrier's ZDO and checked again after
        /// LoadFields to confirm the modifier picked up the stored values.
        /// </summary>
        private const float SingleVertexRadius = -0.001f;
        private static readonly MethodInfo Edit = AccessTools.Method(typeof(TerrainComp), "InternalDoOperation");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly MethodInfo GetLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) });
        private static readonly FieldInfo Levels = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo Smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        private static readonly string[] SnapshotFields = {
            "m_levelDelta", "m_smoothDelta", "m_modifiedHeight", "m_modifiedPaint",
            "m_paintMask", "m_operations", "m_lastOpPoint", "m_lastOpRadius"
        };
        /// <summary>
        /// Location names tried in order by EnsureTemplate. The first one that passes IsPureProxy
        /// becomes the carrier.
        /// </summary>
        private static readonly string[] CandidateNames = {
            "WoodHouse1", "WoodHouse2", "WoodHouse3", "WoodHouse4", "WoodHouse5", "WoodHouse6",
            "WoodHouse7", "WoodHouse8", "WoodHouse9", "WoodHouse10",
            "AbandonedLogCabin02", "AbandonedLogCabin03",
            "DevHouse1", "DevHouse2", "StoneHouse1", "StoneHouse2", "StoneHouse3",
            "StoneHouse4", "StoneHouse5"
        };
        /// <summary>
        /// Cached carrier choice, reset whenever ZoneSystem.instance changes. Once searched is set,
        /// a failed search is not repeated for that world.
        /// </summary>
        private static ZoneSystem selectedWorld;
        private static string locationName;
        private static Vector3 modifierOffset;
        private static float levelOffset;
        private static bool searched;
        private static string lastError;

        /// <summary>
        /// Holds a compiler's state from before the edit. Values keeps cloned arrays, and OldLevel
        /// and OldSmooth point at those clones. Level and Smooth point at the arrays the compiler
        /// held at snapshot time, so in-place changes from the native edit show up in them.
        /// </summary>
        private sealed class Snapshot
        {
            internal TerrainComp Compiler;
            internal Heightmap Map;
            internal readonly Dictionary<FieldInfo, object> Values =
                new Dictionary<FieldInfo, object>();
            internal float[] OldLevel, OldSmooth, Level, Smooth;

            internal Snapshot(TerrainComp compiler, Heightmap map)
            {
                Compiler = compiler;
                Map = map;
                foreach (var name in SnapshotFields)
                {
                    var field = AccessTools.Field(typeof(TerrainComp), name);
                    if (field == null) throw new MissingFieldException("TerrainComp", name);
                    var value = field.GetValue(compiler);
                    // Arrays are cloned so later in-place edits cannot change the saved copy. A
                    // missing field throws before any edit is made.
                    Values.Add(field, value is Array ? ((Array)value).Clone() : value);
                }
                OldLevel = (float[])Values[Levels]; OldSmooth = (float[])Values[NativeTerrainBaseline.Smooth];
                Level = (float[])Levels.GetValue(compiler); Smooth = (float[])NativeTerrainBaseline.Smooth.GetValue(compiler);
            }

            /// <summary>
            /// Arrays are copied back into whatever arrays the compiler holds now, in place. Other
            /// fields are reassigned.
            /// </summary>
            internal void Restore()
            {
                foreach (var entry in Values)
                    if (entry.Value is Array) Array.Copy((Array)entry.Value,
                        (Array)entry.Key.GetValue(Compiler), ((Array)entry.Value).Length);
                    else entry.Key.SetValue(Compiler, entry.Value);
            }
        }

        /// <summary>
        /// One changed vertex: its snapshot, plus its index into that compiler's level and smooth
        /// arrays.
        /// </summary>
        private sealed class Node { internal Snapshot Snapshot; internal int Index; }
        /// <summary>
        /// All vertices, across compilers, that share one world x/z position. SortOrder starts at
        /// 1000000 and is raised above any earlier carrier at that point.
        /// </summary>
        private sealed class Baseline {
            internal Vector3 Point;
            internal readonly List<Node> Nodes = new List<Node>();
            internal readonly List<ZNetView> Previous = new List<ZNetView>();
            internal bool Required;
            internal int SortOrder = 1000000;
        }

        /// <summary>
        /// maps[i] must be the heightmap for compilers[i]. Returns true after a saved edit. On
        /// false, failure holds a message for the user, and the edit was rolled back unless saving
        /// itself failed.
        /// </summary>
        internal static bool Apply(List<Heightmap> maps, List<TerrainComp> compilers,
            Vector3 point, TerrainOp.Settings settings, out string failure)
        {
            failure = null;
            var snapshots = new List<Snapshot>();
            var created = new List<ZNetView>();
            bool committed = false;
            try
            {
                if (Edit == null || Save == null) throw new MissingMethodException("Native terrain save/edit API unavailable");
                // Every compiler must be owned before anything changes, so an ownership failure
                // here leaves nothing to undo.
                for (int i = 0; i < compilers.Count; i++)
                {
                    if (!compilers[i].IsOwner()) throw new InvalidOperationException("Waiting for terrain ownership");
                    snapshots.Add(new Snapshot(compilers[i], maps[i]));
                }
                // The native edit runs between TerrainHeightPolicy.Enter and Exit. Exit runs even
                // if one invocation throws.
                TerrainHeightPolicy.Enter();
                try { foreach (var s in snapshots) Edit.Invoke(s.Compiler, new object[] { point, Vector3.zero, settings }); }
                finally { TerrainHeightPolicy.Exit(); }

                var byPoint = new Dictionary<Vector2, Baseline>();
                foreach (var s in snapshots)
                {
                    var map = s.Map;
                    int verticesPerSide = map.m_width + 1;
                    // Worked index: with m_width 64 there are 65 vertices per side. So i = 130
                    // gives x = 0, z = 2, and the world x is offset by (0 - 32) * m_scale because
                    // m_width / 2 is integer division.
                    for (int i = 0; i < s.Level.Length; i++)
                    {
                        if (s.Level[i] == s.OldLevel[i] && s.Smooth[i] == s.OldSmooth[i]) continue;
                        float amount = s.Level[i] + s.Smooth[i];
                        float oldAmount = s.OldLevel[i] + s.OldSmooth[i];
                        int x = i % verticesPerSide, z = i / verticesPerSide;
                        Vector3 worldPoint = map.transform.position +
                            new Vector3((x - map.m_width / 2) * map.m_scale,
                                map.GetHeight(x, z), (z - map.m_width / 2) * map.m_scale);
                        // Vanilla limits edits to 8 m; a snapshot behind that
                        // limit would subtract terrain that never existed.
                        if (Math.Abs(oldAmount) > 8.001f)
                            throw new InvalidOperationException(
                                "Old unlimited edit here: restore this area with 0.1.5 first");
                        // Adds only this edit's change to the height read from the heightmap. For
                        // example, oldAmount 3 and amount 9 lift the point by 6.
                        worldPoint.y += amount - oldAmount;
                        if (float.IsNaN(worldPoint.y) || float.IsInfinity(worldPoint.y))
                            throw new InvalidOperationException("Invalid terrain height");
                        // Border vertices of neighbouring heightmaps produce the same x/z key.
                        // Their heights must agree within 0.01, or the edit is refused as still
                        // syncing.
                        var key = new Vector2(worldPoint.x, worldPoint.z);
                        if (!byPoint.TryGetValue(key, out var baseline))
                        { baseline = new Baseline { Point = worldPoint }; byPoint.Add(key, baseline); }
                        else if (Math.Abs(baseline.Point.y - worldPoint.y) > 0.01f)
                            throw new InvalidOperationException("Terrain border is still syncing — try again");
                        // A point needs a carrier when any of its vertices ends with an absolute
                        // total delta above 7.5. For example, amounts 7 and 7.6 at one border
                        // point mark it required.
                        baseline.Required |= Math.Abs(amount) > 7.5f;
                        baseline.Nodes.Add(new Node { Snapshot = s, Index = i });
                    }
                }
                var needed = new List<Baseline>();
                foreach (var baseline in byPoint.Values) if (baseline.Required) needed.Add(baseline);
                if (needed.Count > 0)
                {
                    foreach (var baseline in needed)
                        foreach (var node in baseline.Nodes)
                        {
                            // An edge vertex is shared with one neighbour and a corner vertex with
                            // three, so a border point needs 2 or 4 nodes. Fewer means a
                            // neighbouring heightmap is not loaded.
                            int width = node.Snapshot.Map.m_width;
                            int verticesPerSide = width + 1;
                            int x = node.Index % verticesPerSide, z = node.Index / verticesPerSide;
                            int expectedSamples = (x == 0 || x == width ? 2 : 1) *
                                (z == 0 || z == width ? 2 : 1);
                            if (baseline.Nodes.Count < expectedSamples)
                                throw new InvalidOperationException(
                                    "Load both sides of the terrain border before editing");
                        }
                    EnsureTemplate();
                    // Refuses while the zone system would delay spawning the chosen carrier
                    // location.
                    if (selectedWorld.ShouldDelayProxyLocationSpawning(
                        locationName.GetStableHashCode()))
                        throw new InvalidOperationException(
                            "Loading native terrain carrier — try again");
                    var contained = new List<TerrainModifier>(TerrainModifier.GetAllInstances());
                    foreach (var baseline in needed)
                    {
                        // An earlier carrier of ours within 0.01 m of the point is superseded. Its
                        // ownership is claimed, the new sort order is set one above it, and it is
                        // destroyed after saving. Any other player level or smooth modifier whose
                        // reach covers the point blocks the edit. Reach is radius times 1.415 plus
                        // 1, so radius 4 reaches 6.66.
                        foreach (var modifier in contained)
                        {
                            if (!modifier || !modifier.enabled) continue;
                            var view = modifier.GetComponentInParent<ZNetView>();
                            bool ours = view && view.IsValid() && view.GetZDO().GetBool(Marker, false);
                            float distance = Vector2.Distance(
                                new Vector2(modifier.transform.position.x, modifier.transform.position.z),
                                new Vector2(baseline.Point.x, baseline.Point.z));
                            if (ours && distance < 0.01f)
                            {
                                if (!view.IsOwner()) view.ClaimOwnership();
                                if (!view.IsOwner())
                                    throw new InvalidOperationException(
                                        "Waiting for terrain baseline ownership");
                                // Adding one to int.MaxValue would overflow to a negative order.
                                if (modifier.m_sortOrder == int.MaxValue)
                                    throw new InvalidOperationException(
                                        "Terrain baseline ordering exhausted");
                                baseline.SortOrder = Math.Max(
                                    baseline.SortOrder, modifier.m_sortOrder + 1);
                                baseline.Previous.Add(view);
                            }
                            else if (modifier.m_playerModifiction &&
                                (modifier.m_level || modifier.m_smooth) &&
                                distance <= Math.Max(0f, modifier.GetRadius()) * 1.415f + 1f)
                                throw new InvalidOperationException(
                                    "Legacy terrain modifier here prevents shared unlimited editing");
                        }
                    }
                    // Carriers are created only after every check above has passed. If Create
                    // throws partway, the created list holds exactly the carriers the catch must
                    // remove.
                    foreach (var baseline in needed)
                        created.Add(Create(baseline.Point, baseline.SortOrder));
                }
                // Ownership is rechecked just before the commit. A throw here still rolls
                // everything back.
                foreach (var s in snapshots)
                    if (!s.Compiler.IsOwner())
                        throw new InvalidOperationException("Terrain ownership changed — try again");
                foreach (var baseline in needed)
                    foreach (var old in baseline.Previous)
                        if (!old.IsOwner())
                            throw new InvalidOperationException(
                                "Terrain baseline ownership changed — try again");
                // Every node of a required point is zeroed, including both sides of a border, so
                // its delta now lives only in the new carrier.
                foreach (var baseline in needed)
                    foreach (var node in baseline.Nodes)
                    { node.Snapshot.Level[node.Index] = 0f; node.Snapshot.Smooth[node.Index] = 0f; }
                // Set before Save, because from here the snapshots can no longer undo the change.
                // The catch then only pokes the heightmaps and reports a save failure.
                committed = true;
                foreach (var s in snapshots) Save.Invoke(s.Compiler, new object[] { false });
                // Superseded carriers are destroyed only after the compilers have been saved.
                foreach (var baseline in needed)
                    foreach (var old in baseline.Previous)
                        old.Destroy();
                // Heightmaps are poked and grass within the operation's radius is reset, so the
                // visible terrain follows the saved change.
                foreach (var s in snapshots) s.Map.Poke(1, false);
                if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(point, settings.GetRadius());
                lastError = null;
                return true;
            }
            catch (Exception error)
            {
                // Before the commit, snapshots are restored, and only new carriers that are still
                // valid and owned are destroyed.
                if (!committed)
                {
                    foreach (var s in snapshots) s.Restore();
                    foreach (var n in created)
                        if (n && n.IsValid() && n.IsOwner()) n.Destroy();
                }
                else foreach (var s in snapshots) s.Map.Poke(1, false);
                // Reflection wraps errors in TargetInvocationException, so the inner message is
                // the one shown to the user.
                var inner = error is TargetInvocationException && error.InnerException != null
                    ? error.InnerException : error;
                failure = committed
                    ? "Terrain save failed — stop editing and check log"
                    : inner.Message;
                // The same error is logged once, until a different error occurs or an edit
                // succeeds and clears lastError.
                if (lastError != error.ToString())
                {
                    lastError = error.ToString();
                    Debug.LogWarning("[HoeCam] Native terrain edit " +
                        (committed ? "commit failed: " : "cancelled: ") + error);
                }
                return false;
            }
        }

        private static void EnsureTemplate()
        {
            // A new world invalidates the cached carrier and allows a fresh search.
            if (selectedWorld != ZoneSystem.instance)
            { selectedWorld = ZoneSystem.instance; searched = false; locationName = null; }
            if (locationName != null) return;
            if (!selectedWorld || !selectedWorld.m_locationProxyPrefab) throw new InvalidOperationException("World terrain assets not ready");
            // The search runs once per world. If it finds nothing, later calls throw without
            // searching again.
            if (!searched)
            {
                searched = true;
                foreach (var name in CandidateNames)
                {
                    if (GetLocation == null) throw new MissingMethodException("Native location lookup unavailable");
                    var location = (ZoneSystem.ZoneLocation)GetLocation.Invoke(
                        selectedWorld, new object[] { name.GetStableHashCode() });
                    // Each candidate prefab is loaded only for inspection and released in finally.
                    // A rejected candidate reaches finally through continue, so only an accepted
                    // one reaches break.
                    if (location == null || !location.m_prefab.IsValid) continue;
                    location.m_prefab.Load();
                    try
                    {
                        var prefab = location.m_prefab.Asset;
                        TerrainModifier modifier;
                        if (!IsPureProxy(prefab, out modifier)) continue;
                        locationName = name;
                        // The modifier's offset is stored in the prefab's local space so Create
                        // can place the proxy with the modifier on the target point. For example,
                        // a modifier 2 m above the root with m_levelOffset 0.5 gives a spawn point
                        // 2.5 m below the target.
                        modifierOffset = Quaternion.Inverse(prefab.transform.rotation) *
                            (modifier.transform.position - prefab.transform.position);
                        levelOffset = modifier.m_levelOffset;
                        Debug.Log("[HoeCam] Native baseline carrier: " + name +
                            " (vanilla LocationProxy; no building objects spawned).");
                    }
                    finally { location.m_prefab.Release(); }
                    break;
                }
            }
            if (locationName == null)
                throw new InvalidOperationException("No compatible vanilla terrain carrier — check HoeCam log");
        }

        /// <summary>
        /// Accepts only an unscaled prefab. Apart from components under a ZNetView, every component
        /// must be a Transform, the root Location with no interior or generator, or the one enabled
        /// TerrainModifier that is not a player modifier, does not use the terrain compiler, and
        /// has an all-active path to the root.
        /// </summary>
        private static bool IsPureProxy(GameObject prefab, out TerrainModifier modifier)
        {
            modifier = null;
            if (!prefab || prefab.transform.localScale != Vector3.one) return false;
            var components = prefab.GetComponentsInChildren<Component>(true);
            foreach (var component in components)
            {
                // A null component, such as a missing script, rejects the prefab.
                if (!component) return false;
                if (component.GetComponentInParent<ZNetView>(true) ||
                    component is Transform) continue;
                var location = component as Location;
                if (location)
                {
                    if (location.gameObject != prefab || location.m_hasInterior ||
                        location.m_generator || location.m_interiorPrefab) return false;
                    continue;
                }
                var terrain = component as TerrainModifier;
                // A second TerrainModifier is also rejected, because modifier is already set.
                if (!terrain || modifier || !terrain.enabled || terrain.m_playerModifiction ||
                    terrain.m_useTerrainCompiler) return false;
                // Inactive vanilla proxies stop TerrainModifier.OnEnable.
                for (var walk = terrain.transform; walk != prefab.transform; walk = walk.parent)
                    if (!walk.gameObject.activeSelf) return false;
                modifier = terrain;
            }
            return modifier != null;
        }

        private static ZNetView Create(Vector3 point, int sortOrder)
        {
            // Spawning at the offset-corrected point puts the modifier, plus its level offset, on
            // the target point. The alignment check below enforces this within 0.01 m.
            var legacyPoint = point - modifierOffset - Vector3.up * levelOffset;
            GameObject obj = null;
            // Random state is saved here and restored in finally, so spawning the carrier leaves
            // the game's random sequence unchanged.
            var state = UnityEngine.Random.state;
            CreatingCarrier++;
            try
            {
                obj = UnityEngine.Object.Instantiate(
                    ZoneSystem.instance.m_locationProxyPrefab, legacyPoint, Quaternion.identity);
                var view = obj.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner())
                    throw new InvalidOperationException("Cannot create native terrain baseline");
                var zdo = view.GetZDO();
                if (!zdo.Persistent)
                    throw new InvalidOperationException("Native terrain carrier is not persistent");
                // These ZDO values reach the components through LoadFields below. The values are:
                // a level, square modifier with the given sort order and the negative level
                // radius, with smooth, paint and location radii pushed far negative.
                zdo.Set(Marker, true);
                zdo.Set("HasFields", true);
                zdo.Set("HasFieldsTerrainModifier", true);
                zdo.Set("TerrainModifier.m_level", true);
                zdo.Set("TerrainModifier.m_square", true);
                zdo.Set("TerrainModifier.m_sortOrder", sortOrder);
                zdo.Set("TerrainModifier.m_levelRadius", SingleVertexRadius);
                zdo.Set("TerrainModifier.m_smoothRadius", -1000f);
                zdo.Set("TerrainModifier.m_paintRadius", -1000f);
                zdo.Set("HasFieldsLocation", true);
                // Keep vanilla's proxy/building distance checks away from this
                // terrain-only carrier as well.
                zdo.Set("Location.m_exteriorRadius", -1e6f);
                zdo.Set("Location.m_interiorRadius", -1e6f);
                zdo.Set("Location.m_noBuildRadiusOverride", -1e6f);
                // Do not allocate the bundled building objects and triggers.
                var proxy = obj.GetComponent<LocationProxy>();
                if (!proxy) throw new InvalidOperationException("Vanilla location proxy unavailable");
                proxy.SetLocation(locationName, 1, true);
                // When called from ZoneSystem.CreateLocationProxy, Instantiate has
                // already deserialized an incomplete ZDO before we can set
                // HasFields.
                view.LoadFields();
                // Exactly one modifier must carry the values written above. Otherwise the carrier
                // is discarded and the error details what was found.
                var modifiers = obj.GetComponentsInChildren<TerrainModifier>();
                if (modifiers.Length != 1 || modifiers[0].m_playerModifiction ||
                    modifiers[0].m_levelRadius != SingleVertexRadius ||
                    !modifiers[0].m_square || !modifiers[0].m_level)
                {
                    throw new InvalidOperationException("Native terrain carrier failed initialization: location=" +
                        locationName + ", modifiers=" + modifiers.Length +
                        (modifiers.Length == 1 ? ", player=" + modifiers[0].m_playerModifiction +
                            ", radius=" + modifiers[0].m_levelRadius +
                            ", square=" + modifiers[0].m_square +
                            ", level=" + modifiers[0].m_level : " (location spawning may have been deferred)"));
                }
                // Any enabled renderer or collider rejects the carrier, so it stays invisible and
                // non-solid.
                foreach (var renderer in obj.GetComponentsInChildren<Renderer>())
                    if (renderer.enabled) throw new InvalidOperationException("Native terrain carrier contains visible geometry");
                foreach (var collider in obj.GetComponentsInChildren<Collider>())
                    if (collider.enabled) throw new InvalidOperationException("Native terrain carrier contains collision geometry");
                var offset = modifiers[0].transform.position +
                    Vector3.up * modifiers[0].m_levelOffset - point;
                if (offset.sqrMagnitude > 0.0001f)
                    throw new InvalidOperationException("Native terrain carrier is misaligned");
                return view;
            }
            catch
            {
                // A half-built carrier is removed through its ZNetView when it is owned, or
                // otherwise as a plain object. The error is then rethrown to Apply.
                if (obj)
                {
                    var view = obj.GetComponent<ZNetView>();
                    if (view && view.IsValid() && view.IsOwner()) view.Destroy();
                    else UnityEngine.Object.Destroy(obj);
                }
                throw;
            }
            finally
            {
                // Decremented in finally, so the counter balances even when creation throws.
                CreatingCarrier--;
                UnityEngine.Random.state = state;
            }
        }
    }
}
