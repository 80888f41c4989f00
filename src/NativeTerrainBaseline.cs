/*
 * Performs one terrain brush stroke on one or more loaded heightmap tiles, and moves any large
 * height change into a separately networked terrain-leveling carrier. EditStroke snapshots a
 * window of each tile's delta arrays into a Tile and checks that border vertices are loaded on
 * every tile that shares them. It then runs the game's own terrain operation through reflection
 * and collects the vertices whose summed delta now exceeds ±8 into blocks. For each block it
 * spawns a LocationProxy carrier whose TerrainModifier levels those vertices, zeroes their deltas,
 * saves and pays for the stroke, and retires the carriers it replaced. Any failure before the save
 * restores the snapshots and destroys the carriers it created. EnsureTemplate must find a usable
 * location prefab before SpawnBlock can run, and the result stays cached per ZoneSystem instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HoeCam
{
    internal static class NativeTerrainBaseline
    {
        /// <summary>
        /// ZDO flag set on carriers that level a single vertex. Nearby uses it to recognise them,
        /// and MarkerFor picks it when the half-width is 0.
        /// </summary>
        internal const string Marker = "HoeCam.NativeBaseline.v1";
        /// <summary>
        /// Per-thread nesting count. SpawnBlock raises it while instantiating a carrier and lowers
        /// it in finally, so it is nonzero only during that call.
        /// </summary>
        [ThreadStatic] internal static int CreatingCarrier;
        /// <summary>
        /// Level radius given to single-vertex carriers. Nearby treats a carrier as Single only
        /// when its m_levelRadius equals this value exactly.
        /// </summary>
        private const float SingleVertexRadius = -0.001f;
        /// <summary>
        /// Reflected members of TerrainComp, ZoneSystem and TerrainModifier. Edit and Save are
        /// checked for null at the start of each stroke, GetLocation in EnsureTemplate and
        /// SortPending before any carrier spawns.
        /// </summary>
        private static readonly MethodInfo Edit = AccessTools.Method(typeof(TerrainComp), "InternalDoOperation");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(TerrainComp), "Save");
        private static readonly MethodInfo GetLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(int) });
        private static readonly FieldInfo Levels = AccessTools.Field(typeof(TerrainComp), "m_levelDelta");
        private static readonly FieldInfo Smooth = AccessTools.Field(typeof(TerrainComp), "m_smoothDelta");
        /// <summary>
        /// Location names tried in order by EnsureTemplate. The first one whose prefab passes
        /// IsPureProxy becomes the carrier template.
        /// </summary>
        private static readonly string[] CandidateNames = new string[]
        {
            "WoodHouse1", "WoodHouse2", "WoodHouse3", "WoodHouse4", "WoodHouse5", "WoodHouse6", "WoodHouse7", "WoodHouse8",
            "WoodHouse9", "WoodHouse10", "AbandonedLogCabin02", "AbandonedLogCabin03", "DevHouse1", "DevHouse2",
            "StoneHouse1", "StoneHouse2", "StoneHouse3", "StoneHouse4", "StoneHouse5"
        };
        private static readonly FieldInfo SortPending = AccessTools.Field(typeof(TerrainModifier), "s_needsSorting");
        private static readonly FieldInfo HeightFlags = AccessTools.Field(typeof(TerrainComp), "m_modifiedHeight");
        private static readonly FieldInfo PaintFlags = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
        private static readonly FieldInfo Colors = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        private static readonly FieldInfo Ops = AccessTools.Field(typeof(TerrainComp), "m_operations");
        private static readonly FieldInfo LastPoint = AccessTools.Field(typeof(TerrainComp), "m_lastOpPoint");
        private static readonly FieldInfo LastRadius = AccessTools.Field(typeof(TerrainComp), "m_lastOpRadius");
        /// <summary>
        /// Template cache. It is reset whenever ZoneSystem.instance changes, and searched stops the
        /// candidate search from repeating after it has failed once.
        /// </summary>
        private static ZoneSystem selectedWorld;
        private static string locationName;
        private static Vector3 modifierOffset;
        private static float levelOffset;
        private static bool searched;
        /// <summary>
        /// Last failure message. Warnings are logged only when a message differs from this one, and
        /// a successful commit clears it.
        /// </summary>
        private static string lastError;

        /// <summary>
        /// Runs a stroke with a default BrushCost and drops the changed result.
        /// </summary>
        internal static bool Apply(List<Heightmap> maps, List<TerrainComp> compilers, Vector3 point, TerrainOp.Settings settings, out string failure)
        {
            bool changed;
            return EditStroke(maps, compilers, point, settings, default(BrushCost), out changed, out failure);
        }

        /// <summary>
        /// True only for finite values below 1,000,000 in magnitude that equal their int
        /// truncation. For example, 136f passes and 136.5f fails.
        /// </summary>
        private static bool Whole(float v) { return !float.IsNaN(v) && !float.IsInfinity(v) && Math.Abs(v) < 1000000f && v == (int)v; }

        /// <summary>
        /// A non-zero half-width gets the group marker, and zero gets the single-vertex marker.
        /// </summary>
        private static string MarkerFor(int r) { return r != 0 ? GroupMarker : Marker; }

        internal const string GroupMarker = "HoeCam.NativePatch.v2";
        /// <summary>
        /// Holds the stroke's map list only while the native operation runs. Afterwards it goes
        /// back to its previous value, which is null unless a stroke is nested.
        /// </summary>
        internal static List<Heightmap> EditingPaintMaps;

        /// <summary>
        /// Per-tile rollback state. L, S, H, P and C point at the component's live arrays, and the
        /// Old arrays copy only the cells of the stroke window, indexed by window position i.
        /// </summary>
        private sealed class Tile
        {
            internal Heightmap Map;
            internal TerrainComp Comp;
            internal Vector3 Origin;
            internal StrokeWindow Win;
            internal float[] L, S, OldL, OldS;
            internal bool[] H, P, OldH, OldP;
            internal Color[] C, OldC;
            internal int Op;
            internal Vector3 Last;
            internal float Radius;
            internal bool HeightDirty, PaintDirty, CarrierDirty;

            /// <summary>
            /// Throws instead of snapshotting when the scale is not positive and finite, or when
            /// any live array length differs from Pitch squared. The window is sized from the brush
            /// radius in vertices, for example ceil(3.5 / 1) = 4.
            /// </summary>
            internal Tile(Heightmap map, TerrainComp comp, Vector3 pt, float rad, bool multi)
            {
                Map = map; Comp = comp; Origin = map.transform.position;
                if (!(map.m_scale > 0f) || float.IsInfinity(map.m_scale)) throw new InvalidOperationException("Unsupported terrain grid");
                int x, y; map.WorldToVertex(pt, out x, out y);
                int mx, my; map.WorldToVertexMask(pt, out mx, out my);
                Win = StrokeWindow.Create(map.m_width, x, y, mx, my, (int)Math.Ceiling(rad / map.m_scale), multi);
                L = (float[])Levels.GetValue(comp); S = (float[])Smooth.GetValue(comp);
                H = (bool[])HeightFlags.GetValue(comp); P = (bool[])PaintFlags.GetValue(comp); C = (Color[])Colors.GetValue(comp);
                int cellCount = Win.Pitch * Win.Pitch;
                if (L == null || L.Length != cellCount || S == null || S.Length != cellCount || H == null || H.Length != cellCount || P == null || P.Length != cellCount || C == null || C.Length != cellCount)
                    throw new InvalidOperationException("Terrain array layout is not ready");
                // The operation counter and last-operation point and radius are saved so that a
                // stroke can be undone, or a no-op stroke can leave them untouched.
                Op = (int)Ops.GetValue(comp); Last = (Vector3)LastPoint.GetValue(comp); Radius = (float)LastRadius.GetValue(comp);
                int n = Win.Count;
                OldL = new float[n]; OldS = new float[n]; OldH = new bool[n]; OldP = new bool[n]; OldC = new Color[n];
                for (int i = 0; i < n; i++) { int p = Win.Index(i); OldL[i] = L[p]; OldS[i] = S[p]; OldH[i] = H[p]; OldP[i] = P[p]; OldC[i] = C[p]; }
            }

            /// <summary>
            /// Puts back only the reflected operation metadata, leaving the array contents as they
            /// are.
            /// </summary>
            internal void RestoreMetadata() { Ops.SetValue(Comp, Op); LastPoint.SetValue(Comp, Last); LastRadius.SetValue(Comp, Radius); }

            /// <summary>
            /// Writes every snapshotted window cell back into the live arrays, then restores the
            /// metadata.
            /// </summary>
            internal void Restore()
            {
                for (int i = 0; i < Win.Count; i++) { int p = Win.Index(i); L[p] = OldL[i]; S[p] = OldS[i]; H[p] = OldH[i]; P[p] = OldP[i]; C[p] = OldC[i]; }
                RestoreMetadata();
            }

            /// <summary>
            /// Sets HeightDirty if any window cell's level or smooth delta changed. Where neither
            /// changed, the height-modified flag is reset to its old value, so the native operation
            /// cannot leave a cell marked modified without a real change. Any change to the paint
            /// flag or colour sets PaintDirty.
            /// </summary>
            internal void Compare()
            {
                HeightDirty = PaintDirty = false;
                for (int i = 0; i < Win.Count; i++)
                {
                    int p = Win.Index(i);
                    if (L[p] != OldL[i] || S[p] != OldS[i]) HeightDirty = true; else H[p] = OldH[i];
                    if (P[p] != OldP[i] || !C[p].Equals(OldC[i])) PaintDirty = true;
                }
            }
        }

        /// <summary>
        /// Returns true on success, including when nothing changed, and false with a message in
        /// failure otherwise. changed is true only after a commit. Before commitStarted every error
        /// is fully rolled back, but after it only the heightmaps are poked.
        /// </summary>
        internal static bool EditStroke(List<Heightmap> maps, List<TerrainComp> comps, Vector3 pt, TerrainOp.Settings settings, BrushCost cost, out bool changed, out string failure)
        {
            // Counters reported to TerrainStats in finally, whatever the outcome.
            long start = System.Diagnostics.Stopwatch.GetTimestamp(); int savedTiles = 0, baselinePoints = 0, carriers = 0, removed = 0, rollbackSamples = 0; bool succeeded = false;
            changed = false; failure = null;
            List<Tile> tiles = new List<Tile>(maps.Count);
            List<ZNetView> created = new List<ZNetView>();
            // Carriers that are replaced by new ones and destroyed only after the save.
            HashSet<ZNetView> retiredSet = new HashSet<ZNetView>(); bool commitStarted = false;
            try
            {
                if (Edit == null || Save == null || maps.Count == 0 || maps.Count != comps.Count) throw new InvalidOperationException("Terrain is not ready");
                // Brush radius must lie in [1, 6]. The negated comparisons also reject a NaN
                // radius.
                float radius = settings.GetRadius(); if (!(radius >= 1f) || !(radius <= 6f) || float.IsNaN(pt.y) || float.IsInfinity(pt.y)) throw new InvalidOperationException("Invalid terrain brush");
                for (int i = 0; i < maps.Count; i++)
                {
                    // Each tile must be owned locally and have no pending rebuild before anything
                    // is snapshotted.
                    if (!comps[i].IsOwner() || maps[i].HaveQueuedRebuild()) throw new InvalidOperationException("Waiting for synchronized terrain");
                    // Tiles are built in map order, so a Tile exception mid-list leaves the
                    // earlier tiles in the list for the catch to restore.
                    Tile t = new Tile(maps[i], comps[i], pt, radius, maps.Count > 1); tiles.Add(t);
                    rollbackSamples += t.Win.Count;
                }
                // Seam checks run on all tiles before any edit is applied.
                foreach (Tile t in tiles) CheckSeams(t, tiles, pt, radius);
                List<Heightmap> prevPaint = EditingPaintMaps; EditingPaintMaps = maps;
                // The native operation runs on every tile inside TerrainHeightPolicy Enter and
                // Exit, with EditingPaintMaps swapped in. Both are undone in finally even when the
                // invocation throws.
                try { TerrainHeightPolicy.Enter(); try { foreach (Tile t in tiles) Edit.Invoke(t.Comp, new object[] { pt, Vector3.zero, settings }); } finally { TerrainHeightPolicy.Exit(); } }
                finally { EditingPaintMaps = prevPaint; }

                Dictionary<Vector2, Existing> occupied = new Dictionary<Vector2, Existing>(); List<Existing> nearby = null;
                // Nearby is only gathered early for level strokes, because occupied single-vertex
                // carriers decide which cells a level stroke must re-carry.
                if (settings.m_level) nearby = Nearby(pt, radius, occupied);

                Dictionary<Vector2, Cell> grid = new Dictionary<Vector2, Cell>();
                foreach (Tile t in tiles)
                {
                    // cx, cy is the brush centre in this tile's vertex grid, and bound is the
                    // brush radius in vertices, used for the circular test below.
                    int cx, cy; t.Map.WorldToVertex(pt, out cx, out cy); float bound = radius / t.Map.m_scale; int width = t.Map.m_width;
                    for (int i = 0; i < t.Win.Count; i++)
                    {
                        // Window index p is decoded into grid x and y using the pitch. For
                        // example, with pitch 65, p 2610 gives x 10 and y 40.
                        int p = t.Win.Index(i), x = p % t.Win.Pitch, y = p / t.Win.Pitch;
                        bool patch = t.L[p] != t.OldL[i] || t.S[p] != t.OldS[i];
                        float cur = t.L[p] + t.S[p], old = t.OldL[i] + t.OldS[i];
                        // A changed cell whose previous total delta was already beyond ±8.001
                        // cannot be rebased here, so the stroke is cancelled.
                        if (patch && Math.Abs(old) > 8.001f) throw new InvalidOperationException("Old unlimited edit here: restore this area with 0.1.5 first");
                        // A changed cell whose new total delta is beyond ±8 must move into a
                        // carrier.
                        bool need = patch && Math.Abs(cur) > 8f;
                        // In a level stroke, vertices inside the brush circle are also considered
                        // when single-vertex carriers exist nearby.
                        bool levelUpdate = settings.m_level && occupied.Count > 0 && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= bound * bound;
                        if (!need && !levelUpdate) continue;
                        // World XZ of the vertex, with the tile origin at the grid centre. For
                        // example, origin x 128, width 64, scale 1 and x 40 give 128 + (40 − 32) =
                        // 136.
                        Vector2 key = new Vector2(t.Origin.x + (x - width / 2) * t.Map.m_scale, t.Origin.z + (y - width / 2) * t.Map.m_scale);
                        // A level-only cell is kept only if a single-vertex carrier already sits
                        // at exactly this position.
                        if (!need && !occupied.ContainsKey(key)) continue;
                        // World height is the sampled height plus the change in total delta made
                        // by this stroke.
                        float h = t.Origin.y + t.Map.GetHeight(x, y) + (cur - old); if (float.IsNaN(h) || float.IsInfinity(h)) throw new InvalidOperationException("Invalid terrain height");
                        // Heights within 1e-4 of the brush height snap to it, so that the copies
                        // on different tiles agree exactly.
                        if (settings.m_level && Math.Abs(h - pt.y) <= 1e-4f) h = pt.y;
                        // The same world vertex seen from several tiles becomes one Cell. Its
                        // copies must agree within 1e-4, or the stroke is cancelled.
                        Cell c; if (!grid.TryGetValue(key, out c)) { c = new Cell { World = new Vector3(key.x, h, key.y) }; grid.Add(key, c); }
                        else if (Math.Abs(c.World.y - h) > 1e-4f) throw new InvalidOperationException("Terrain border is still syncing");
                        c.Sites.Add(new Site(t, p));
                        c.Need |= need;
                        // Unit stays true only when every copy is on a scale-1 grid at integer
                        // world coordinates, which is what PatchPacking keys need.
                        c.Unit &= t.Map.m_scale == 1f && Whole(key.x) && Whole(key.y);
                        // Expected tile count for this vertex. An edge vertex (x or y equal to 0
                        // or width) is shared by 2 tiles and a corner by 4. For example, x 0 and y
                        // width give 2 × 2 = 4.
                        c.Copies = Math.Max(c.Copies, (x == 0 || x == width ? 2 : 1) * (y == 0 || y == width ? 2 : 1));
                    }
                }

                Dictionary<long, float> unit = new Dictionary<long, float>(); List<Block> blocks = new List<Block>();
                foreach (Cell c in grid.Values)
                {
                    // A cell with fewer sites than copies is incomplete. It is skipped if only a
                    // level update touched it, and cancels the stroke if a carrier is needed.
                    if (c.Sites.Count != c.Copies) { if (c.Need) throw new InvalidOperationException("Load both sides of the terrain border first"); continue; }
                    // Level cells on the unit grid go to PatchPacking so they can share square
                    // carriers. Other cells that need a carrier each get a one-cell block.
                    if (settings.m_level && c.Unit) unit[PatchPacking.Key((int)c.World.x, (int)c.World.z)] = c.World.y;
                    else if (c.Need) { Block b = new Block { Center = c }; b.Cells.Add(c); blocks.Add(b); }
                }
                // Each packed square is centred on s.X, s.Z with half-width s.R, at most 6, and
                // covers (2R+1)² cells. A one-cell square with no over-limit delta needs no
                // carrier.
                foreach (PatchPacking.Square s in PatchPacking.Pack(unit, 6))
                {
                    Cell c = grid[new Vector2(s.X, s.Z)]; if (s.R == 0 && !c.Need) continue;
                    Block b = new Block { Center = c, R = s.R };
                    for (int dz = -s.R; dz <= s.R; dz++) for (int dx = -s.R; dx <= s.R; dx++) b.Cells.Add(grid[new Vector2(s.X + dx, s.Z + dz)]);
                    blocks.Add(b);
                }

                if (blocks.Count > 0)
                {
                    // Nearby may not have run yet for non-level strokes.
                    if (nearby == null) nearby = Nearby(pt, radius, occupied);
                    // The static sort flag must exist before anything spawns, because it is set
                    // once the carriers exist.
                    if (SortPending == null || SortPending.FieldType != typeof(bool) || !SortPending.IsStatic) throw new InvalidOperationException("Native terrain ordering unavailable");
                    EnsureTemplate(); if (selectedWorld.ShouldDelayProxyLocationSpawning(locationName.GetStableHashCode())) throw new InvalidOperationException("Loading native terrain carrier — try again");
                    // Each new block's sort order starts at 1,000,000 and rises above every
                    // existing own carrier that covers any of its cells.
                    foreach (Block b in blocks) foreach (Cell c in b.Cells)
                    {
                        baselinePoints++;
                        foreach (Existing old in nearby)
                        {
                            // Clearance around an existing modifier is its radius times 1.415 plus
                            // 1. For example, radius 2 gives about 3.83.
                            float dx = old.Pos.x - c.World.x, dz = old.Pos.z - c.World.z; float lim = Math.Max(0f, old.Radius) * 1.415f + 1f;
                            // Player level or smooth modifiers, and unrecognised modifiers at
                            // order 1,000,000 or above, block the stroke when they are near any
                            // block cell.
                            if ((old.Legacy || old.ForeignOrder) && dx * dx + dz * dz <= lim * lim) throw new InvalidOperationException("Another terrain modifier here prevents safe rebasing");
                            if ((old.Single || old.Group) && Covered(old, c.World, c.Sites[0].T.Map.m_scale))
                            {
                                if (old.Order == int.MaxValue) throw new InvalidOperationException("Terrain baseline ordering exhausted");
                                b.Order = Math.Max(b.Order, old.Order + 1);
                                // Single-vertex carriers under a block are always replaced. A
                                // group carrier is replaced only when the new block has the same
                                // centre and half-width.
                                if (old.Single || (old.Group && b.R > 0 && old.Radius == b.R && old.Pos.x == b.Center.World.x && old.Pos.z == b.Center.World.z)) retiredSet.Add(old.View);
                            }
                        }
                    }
                    // Every carrier to be retired must pass VerifyOldProxy and be owned locally
                    // before any new carrier spawns.
                    foreach (ZNetView v in retiredSet) { VerifyOldProxy(v); if (!v.IsOwner()) v.ClaimOwnership(); if (!v.IsOwner()) throw new InvalidOperationException("Waiting for terrain baseline ownership"); }
                    foreach (Block b in blocks) { created.Add(SpawnBlock(b.Center.World, b.Order, b.R)); carriers++; }
                    // Marks TerrainModifier instances for re-sorting so that the new orders take
                    // effect. After that, the carried cells' deltas are zeroed on every tile copy.
                    SortPending.SetValue(null, true);
                    // Commit the new underlying surface only after its baseline is networked/ordered.
                    foreach (Block b in blocks) foreach (Cell c in b.Cells) foreach (Site s in c.Sites) { s.T.L[s.I] = s.T.S[s.I] = 0f; s.T.CarrierDirty = true; }
                }
                // A tile that ends up with no height or paint change gets its operation metadata
                // restored. Ownership is checked again because the native call and the spawns
                // happen between the two checks.
                bool dirty = false; foreach (Tile t in tiles) { t.Compare(); if (!t.HeightDirty && !t.PaintDirty) t.RestoreMetadata(); dirty |= t.HeightDirty || t.PaintDirty || t.CarrierDirty; if (!t.Comp.IsOwner()) throw new InvalidOperationException("Terrain ownership changed — try again"); }
                foreach (ZNetView v in retiredSet) if (!v || !v.IsValid() || !v.IsOwner()) throw new InvalidOperationException("Terrain baseline ownership changed — try again");
                // Nothing changed, so it returns success without saving, paying or poking.
                if (!dirty) { succeeded = true; return true; }
                // Cost is checked only after the edit is fully prepared, so a shortfall still
                // rolls everything back.
                if (!cost.Enough()) throw new InvalidOperationException("Not enough stone in inventory; terrain unchanged");
                // From here on, failures cannot be rolled back.
                commitStarted = true;
                // Only tiles whose arrays changed are saved. The old carriers are destroyed after
                // the save and payment.
                foreach (Tile t in tiles) if (t.HeightDirty || t.PaintDirty) { Save.Invoke(t.Comp, new object[] { false }); savedTiles++; }
                cost.Pay();
                foreach (ZNetView v in retiredSet) { v.Destroy(); removed++; }
                // The second Poke argument is true only for a tile whose change is paint alone.
                foreach (Tile t in tiles) if (t.HeightDirty || t.PaintDirty || t.CarrierDirty) t.Map.Poke(1, !t.HeightDirty && !t.CarrierDirty);
                if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(pt, radius);
                changed = succeeded = true; lastError = null; return true;
            }
            catch (Exception e)
            {
                // Before commit, snapshots are restored and the locally owned carriers created by
                // this stroke are destroyed. After commit, every tile is only poked.
                if (!commitStarted) { foreach (Tile t in tiles) t.Restore(); foreach (ZNetView z in created) if (z && z.IsValid() && z.IsOwner()) z.Destroy(); }
                else foreach (Tile t in tiles) t.Map.Poke(1, false);
                // Reflection wraps errors thrown by the invoked game methods, so the inner
                // exception's message is reported.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                failure = commitStarted ? "Terrain save failed — stop editing and check log" : inner.Message;
                // A repeated identical failure is not logged again.
                if (lastError != failure) { lastError = failure; Debug.LogWarning("[HoeCam] Terrain stroke " + (commitStarted ? "commit failed: " : "cancelled: ") + inner); }
                return false;
            }
            finally { TerrainStats.Record(start, succeeded, changed, savedTiles, baselinePoints, carriers, removed, rollbackSamples); }
        }

        /// <summary>
        /// Accepts only a valid LocationProxy with no other valid networked child, no enabled
        /// renderer or collider, and exactly one TerrainModifier. Anything else throws, and the
        /// carrier stays in place.
        /// </summary>
        private static void VerifyOldProxy(ZNetView v)
        {
            if (!v || !v.IsValid() || !v.GetComponent<LocationProxy>()) throw new InvalidOperationException("Terrain carrier changed; try again");
            GameObject o = v.gameObject; ZNetView[] views = o.GetComponentsInChildren<ZNetView>();
            foreach (ZNetView z in views) if (z != v && z.IsValid()) throw new InvalidOperationException("Terrain carrier has another networked object; left unchanged");
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>()) if (r.enabled) throw new InvalidOperationException("Terrain carrier contains visible geometry; left unchanged");
            foreach (Collider c in o.GetComponentsInChildren<Collider>()) if (c.enabled) throw new InvalidOperationException("Terrain carrier contains collision; left unchanged");
            if (o.GetComponentsInChildren<TerrainModifier>().Length != 1) throw new InvalidOperationException("Unexpected terrain carrier; left unchanged");
        }

        private static void CheckSeams(Tile t, List<Tile> all, Vector3 pt, float rad)
        {
            // The brush is checked around both the vertex and the mask coordinates, each expanded
            // by hx vertices.
            int x, y; t.Map.WorldToVertex(pt, out x, out y); int mx, my; t.Map.WorldToVertexMask(pt, out mx, out my);
            int width = t.Map.m_width; int hx = (int)Math.Ceiling(rad / t.Map.m_scale);
            // If the window lies strictly inside the tile, no shared border vertex is touched.
            if (x - hx > 0 && x + hx < width && y - hx > 0 && y + hx < width && mx - hx > 0 && mx + hx < width && my - hx > 0 && my + hx < width) return;
            // The window is clamped to [0, width], because border vertices sit at 0 and at width.
            int minX = Math.Max(0, Math.Min(x, mx) - hx), maxX = Math.Min(width, Math.Max(x, mx) + hx), minY = Math.Max(0, Math.Min(y, my) - hx), maxY = Math.Min(width, Math.Max(y, my) + hx);
            for (int vy = minY; vy <= maxY; vy++) for (int vx = minX; vx <= maxX; vx++)
            {
                // Only vertices on an edge (2 owners) or a corner (4 owners) are checked.
                int owners = (vx == 0 || vx == width ? 2 : 1) * (vy == 0 || vy == width ? 2 : 1); if (owners == 1) continue;
                Vector3 v = t.Origin + new Vector3((vx - width / 2) * t.Map.m_scale, 0f, (vy - width / 2) * t.Map.m_scale); int count = 0;
                // Counts loaded tiles of the same width and scale that contain this vertex. The
                // count must match the owner count.
                foreach (Tile o in all) if (o.Map.IsPointInside(v, 0f) && o.Map.m_width == width && o.Map.m_scale == t.Map.m_scale) count++;
                if (count != owners) throw new InvalidOperationException("Load both sides of the terrain border before editing");
            }
        }

        private struct Site { internal Tile T; internal int I; internal Site(Tile t, int i) { T = t; I = i; } }
        /// <summary>
        /// Unit and Copies start at true and 1 and are narrowed or raised by each site added.
        /// </summary>
        private sealed class Cell { internal Vector3 World; internal bool Need, Unit = true; internal int Copies = 1; internal readonly List<Site> Sites = new List<Site>(); }
        private sealed class Existing { internal Vector3 Pos; internal float Radius; internal int Order; internal bool Single, Group, Legacy, ForeignOrder; internal ZNetView View; }
        /// <summary>
        /// Order starts at 1,000,000, the lowest order a carrier gets. R is the half-width, 0 for a
        /// one-cell block.
        /// </summary>
        private sealed class Block { internal Cell Center; internal int R, Order = 1000000; internal List<Cell> Cells = new List<Cell>(); }

        /// <summary>
        /// A single-vertex carrier covers a point within 0.01 on both axes. A group carrier covers
        /// a square whose radius is rounded up to whole grid steps, for example radius 2.5 at scale
        /// 1 gives a reach of 3.01.
        /// </summary>
        private static bool Covered(Existing e, Vector3 p, float scale)
        {
            if (e.Single) return Math.Abs(e.Pos.x - p.x) < 0.01f && Math.Abs(e.Pos.z - p.z) < 0.01f;
            float reach = (float)Math.Ceiling(Math.Max(0f, e.Radius) / scale) * scale + 0.01f;
            return Math.Abs(e.Pos.x - p.x) <= reach && Math.Abs(e.Pos.z - p.z) <= reach;
        }

        /// <summary>
        /// Lists enabled modifiers that may interact with a stroke and adds own single-vertex
        /// carriers to singles, keyed by XZ. Any non-finite modifier radius cancels the stroke.
        /// </summary>
        private static List<Existing> Nearby(Vector3 pt, float radius, Dictionary<Vector2, Existing> singles)
        {
            List<Existing> result = new List<Existing>();
            foreach (TerrainModifier t in TerrainModifier.GetAllInstances())
            {
                if (!t || !t.enabled) continue;
                float bound = t.GetRadius(); if (float.IsNaN(bound) || float.IsInfinity(bound)) throw new InvalidOperationException("Unknown terrain modifier bounds");
                // Square box filter of brush radius plus modifier radius times 1.415 plus 3.
                Vector3 p = t.transform.position; float limit = radius + Math.Max(0f, bound) * 1.415f + 3f;
                if (Math.Abs(p.x - pt.x) > limit || Math.Abs(p.z - pt.z) > limit) continue;
                ZNetView view = t.GetComponentInParent<ZNetView>();
                ZDO z = view && view.IsValid() ? view.GetZDO() : null;
                bool single = z != null && z.GetBool(Marker, false), group = z != null && z.GetBool(GroupMarker, false);
                // Modifiers that are not own carriers, not player-made and ordered below 1,000,000
                // can be ignored.
                if (!single && !group && !t.m_playerModifiction && t.m_sortOrder < 1000000) continue;
                // An own carrier is strict only when its ZDO and component fields match what
                // SpawnBlock writes: square leveling only, no player flag, no compiler, and
                // smoothing and painting disabled through negative radii.
                bool strict = (single || group) && z.GetBool("HasFieldsTerrainModifier", false) && z.GetBool("HasFieldsLocation", false) && view.GetComponent<LocationProxy>() && t.m_level && t.m_square && !t.m_playerModifiction && !t.m_useTerrainCompiler && (!t.m_smooth || t.m_smoothRadius < 0f) && (!t.m_paintCleared || t.m_paintRadius < 0f);
                // Markers alone are not enough. A carrier that fails the strict checks or has both
                // markers counts as ForeignOrder when ordered at 1,000,000 or above.
                Existing e = new Existing { Pos = p, Radius = bound, Order = t.m_sortOrder, Single = strict && single && !group && t.m_levelRadius == SingleVertexRadius, Group = strict && group && !single && t.m_levelRadius > 0f, Legacy = t.m_playerModifiction && (t.m_level || t.m_smooth), ForeignOrder = (!strict || (!single && !group)) && !t.m_playerModifiction && t.m_sortOrder >= 1000000, View = view };
                if (e.Single) singles[new Vector2(p.x, p.z)] = e; result.Add(e);
            }
            return result;
        }

        /// <summary>
        /// Throws when no template can be found. After one failed search in a world, later calls
        /// throw without searching again.
        /// </summary>
        private static void EnsureTemplate()
        {
            // A new ZoneSystem instance invalidates the cached template.
            if (selectedWorld != ZoneSystem.instance) { selectedWorld = ZoneSystem.instance; searched = false; locationName = null; }
            if (locationName != null) return;
            if (!selectedWorld || !selectedWorld.m_locationProxyPrefab) throw new InvalidOperationException("World terrain assets not ready");
            if (!searched)
            {
                searched = true;
                foreach (string name in CandidateNames)
                {
                    if (GetLocation == null) throw new MissingMethodException("Native location lookup unavailable");
                    // Candidate locations are looked up by stable name hash, and those that are
                    // missing or lack a valid prefab reference are skipped.
                    ZoneSystem.ZoneLocation loc = (ZoneSystem.ZoneLocation)GetLocation.Invoke(selectedWorld, new object[] { name.GetStableHashCode() });
                    if (loc == null || !loc.m_prefab.IsValid) continue;
                    // The prefab asset is loaded only for inspection and released in finally,
                    // including on continue.
                    loc.m_prefab.Load();
                    try
                    {
                        GameObject prefab = loc.m_prefab.Asset; TerrainModifier modifier;
                        if (!IsPureProxy(prefab, out modifier)) continue;
                        // Stores the modifier's offset from the prefab root in the prefab's
                        // unrotated frame, plus its level offset. SpawnBlock uses both to place
                        // the modifier exactly on a point.
                        locationName = name; modifierOffset = Quaternion.Inverse(prefab.transform.rotation) * (modifier.transform.position - prefab.transform.position); levelOffset = modifier.m_levelOffset;
                        Debug.Log("[HoeCam] Native baseline carrier: " + name + " (vanilla LocationProxy; no building objects spawned).");
                    }
                    finally { loc.m_prefab.Release(); }
                    return;
                }
            }
            throw new InvalidOperationException("No compatible vanilla terrain carrier — check HoeCam log");
        }

        /// <summary>
        /// Accepts a unit-scale prefab whose only non-Transform components are a plain root
        /// Location without interior or generator, and exactly one enabled, active, non-player,
        /// non-compiler TerrainModifier.
        /// </summary>
        private static bool IsPureProxy(GameObject prefab, out TerrainModifier modifier)
        {
            modifier = null;
            if (!prefab || prefab.transform.localScale != Vector3.one) return false;
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (!c) return false;
                // Components under a ZNetView and Transforms are not examined.
                if (c.GetComponentInParent<ZNetView>(true) || c is Transform) continue;
                Location location = c as Location;
                if (location)
                {
                    if (location.gameObject != prefab || location.m_hasInterior || location.m_generator || location.m_interiorPrefab) return false;
                    continue;
                }
                TerrainModifier t = c as TerrainModifier;
                if (!t)
                {
                    // Unknown decoration cannot be guaranteed to be invisible, non-colliding or free of random setup.
                    return false;
                }
                // A second modifier, or a disabled, player or compiler modifier, rejects the
                // prefab.
                if (modifier || !t.enabled || t.m_playerModifiction || t.m_useTerrainCompiler) return false;
                // Every object between the modifier and the root must be active itself.
                for (Transform p = t.transform; p != prefab.transform; p = p.parent)
                    if (!p.gameObject.activeSelf) return false;
                modifier = t;
            }
            return modifier != null;
        }

        private static ZNetView SpawnBlock(Vector3 point, int sortOrder, int halfWidth)
        {
            Vector3 anchor = point - modifierOffset - Vector3.up * levelOffset;
            // Random state is saved and restored in finally, so spawning the location does not
            // change the global random sequence.
            GameObject instance = null; UnityEngine.Random.State prior = UnityEngine.Random.state;
            CreatingCarrier++;
            try
            {
                instance = UnityEngine.Object.Instantiate(ZoneSystem.instance.m_locationProxyPrefab, anchor, Quaternion.identity);
                ZNetView view = instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Cannot create native terrain baseline");
                // Carriers must be persistent ZDOs to outlive the session.
                ZDO z = view.GetZDO(); if (!z.Persistent) throw new InvalidOperationException("Native terrain carrier is not persistent");
                z.Set(MarkerFor(halfWidth), true);
                // Half-width 0 uses the single-vertex radius, and any other half-width is used as
                // the level radius, for example 2 for a 5×5 block at scale 1.
                float radius = halfWidth == 0 ? SingleVertexRadius : halfWidth;
                z.Set("HasFields", true);
                z.Set("HasFieldsTerrainModifier", true);
                z.Set("TerrainModifier.m_level", true);
                z.Set("TerrainModifier.m_square", true);
                z.Set("TerrainModifier.m_sortOrder", sortOrder);
                z.Set("TerrainModifier.m_levelRadius", radius);
                // Negative smooth and paint radii are what Nearby and the checks below treat as
                // disabled.
                z.Set("TerrainModifier.m_smoothRadius", -1000f);
                z.Set("TerrainModifier.m_paintRadius", -1000f);
                // A baseline has no exterior pillow and must never reserve building space later.
                z.Set("HasFieldsLocation", true);
                // Large negative location radii mean the carrier claims no exterior or no-build
                // area.
                z.Set("Location.m_exteriorRadius", -1000000f);
                z.Set("Location.m_interiorRadius", -1000000f);
                z.Set("Location.m_noBuildRadiusOverride", -1000000f);

                LocationProxy proxy = instance.GetComponent<LocationProxy>();
                if (!proxy) throw new InvalidOperationException("Vanilla location proxy unavailable");
                // The proxy spawns the template location. LoadFields then applies the ZDO fields
                // written above to the spawned components.
                proxy.SetLocation(locationName, 1, true);
                view.LoadFields();
                TerrainModifier[] modifiers = instance.GetComponentsInChildren<TerrainModifier>();
                // The spawned modifier must show exactly the values written to the ZDO. Otherwise
                // the carrier is destroyed in the catch and the stroke fails with the observed
                // values.
                if (modifiers.Length != 1 || modifiers[0].m_playerModifiction || modifiers[0].m_levelRadius != radius || modifiers[0].m_sortOrder != sortOrder ||
                    modifiers[0].m_useTerrainCompiler || (modifiers[0].m_smooth && modifiers[0].m_smoothRadius >= 0) || (modifiers[0].m_paintCleared && modifiers[0].m_paintRadius >= 0) || !modifiers[0].m_square || !modifiers[0].m_level)
                    throw new InvalidOperationException("Native terrain carrier failed initialization: location=" + locationName + ", modifiers=" + modifiers.Length + (modifiers.Length == 1 ? ", player=" + modifiers[0].m_playerModifiction + ", radius=" + modifiers[0].m_levelRadius + ", square=" + modifiers[0].m_square + ", level=" + modifiers[0].m_level : " (location spawning may have been deferred)"));
                foreach (Renderer r in instance.GetComponentsInChildren<Renderer>()) if (r.enabled) throw new InvalidOperationException("Native terrain carrier contains visible geometry");
                foreach (Collider c in instance.GetComponentsInChildren<Collider>()) if (c.enabled) throw new InvalidOperationException("Native terrain carrier contains collision geometry");
                Vector3 errorOffset = modifiers[0].transform.position + Vector3.up * modifiers[0].m_levelOffset - point;
                if (errorOffset.sqrMagnitude > 1e-4f) throw new InvalidOperationException("Native terrain carrier is misaligned");
                return view;
            }
            catch
            {
                // A locally owned networked instance is destroyed through its ZNetView, and
                // anything else is destroyed as a plain object. The original exception is rethrown
                // either way.
                if (instance) { ZNetView v = instance.GetComponent<ZNetView>(); if (v && v.IsValid() && v.IsOwner()) v.Destroy(); else UnityEngine.Object.Destroy(instance); }
                throw;
            }
            finally { CreatingCarrier--; UnityEngine.Random.state = prior; }
        }
    }
}
