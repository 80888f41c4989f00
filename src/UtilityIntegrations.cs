/*
 * Helpers for ground-raising and terrain-painting strokes. BrushCost works out and charges the
 * stone a raise stroke needs. StrokeWindow picks the rectangle of heightmap samples that a stroke
 * touches. PatchPacking merges equal-height cells into squares. TerrainPaintBatch and
 * TileBoundsOptimization install Harmony patches: one batches paint-mask texture writes, one reads
 * a map's transform once per modifier pass, and one holds back delayed border rebuilds for maps
 * being edited. TerrainStats and the paint batcher keep static counters and log summaries of them.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HoeCam
{
    /// <summary>
    /// Stone charge for one stroke; the default value (Amount 0, no bag) means the stroke is free.
    /// </summary>
    internal struct BrushCost
    {
        internal Inventory Bag;
        internal string Item;
        internal int Amount;

        /// <summary>
        /// A zero amount passes even with no bag; a positive amount needs a bag holding at least
        /// that many of Item.
        /// </summary>
        internal bool Enough() => Amount == 0 || Bag != null && Bag.CountItems(Item) >= Amount;
        /// <summary>
        /// A positive Amount only comes from Quote, which assigns Bag in the same statement that
        /// adds to Amount.
        /// </summary>
        internal void Pay() { if (Amount > 0) Bag.RemoveItem(Item, Amount); }
        /// <summary>
        /// Returns true when the stroke may go ahead, with cost holding whatever must later be
        /// paid; returns false with a message otherwise. Disabled charging, lowering and the
        /// no-cost cheat are free. Otherwise the cost comes from the first "raise_v2" prefab in the
        /// held tool's piece table, and that prefab is free when its free-build global key is set.
        /// </summary>
        internal static bool Quote(Player player, bool enabled, bool raising, out BrushCost cost, out string problem)
        {
            cost = default;
            problem = null;
            if (!enabled || !raising) return true;
            if (!player) { problem = "Player inventory unavailable"; return false; }
            if (player.NoCostCheat()) return true;
            PieceTable table = player.RightItem?.m_shared?.m_buildPieces;
            // Only the first prefab with the matching name is examined; a break or an empty table
            // falls through to the "recipe unavailable" failure.
            if (table && table.m_pieces != null)
                foreach (GameObject prefab in table.m_pieces)
                {
                    if (!prefab || prefab.name != "raise_v2") continue;
                    Piece piece = prefab.GetComponent<Piece>();
                    if (!piece || !ZoneSystem.instance) break;
                    if (ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return true;
                    if (piece.m_resources == null) break;
                    foreach (Piece.Requirement requirement in piece.m_resources)
                    {
                        // A requirement counts as stone by prefab name or item token, and
                        // upgrade-only resources are skipped. Negative amounts clamp to 0, and
                        // checked throws on overflow instead of wrapping. Example: requirements of
                        // 5 and 3 stone give Amount 8.
                        if (requirement?.m_resItem && !requirement.m_upgraderResource && requirement.m_resItem.m_itemData is { m_shared: { } item } &&
                            (requirement.m_resItem.gameObject.name == "Stone" || item.m_name == "$item_stone")) { cost.Bag = player.GetInventory(); cost.Item = item.m_name; cost.Amount = checked(cost.Amount + Math.Max(0, requirement.GetAmount(0))); }
                    }
                    // With no stone requirement, Amount stays 0 and Enough() is true, so the
                    // stroke is free.
                    if (cost.Enough()) return true;
                    problem = $"Need {cost.Amount} stone in your inventory to raise ground"; return false;
                }
            problem = "Raise Ground recipe unavailable; no stone or terrain changed"; return false;
        }
    }

    /// <summary>
    /// Row-major rectangle inside a square tile whose sample rows are Pitch = width + 1 long.
    /// </summary>
    internal struct StrokeWindow
    {
        internal int Left, Top, Width, Rows, Pitch;
        internal int Count => Width * Rows;
        /// <summary>
        /// Example: Left 2, Top 3, Width 4, Pitch 65, slot 5 gives row 3 + 1 and column 2 + 1, so
        /// index 4 * 65 + 3 = 263.
        /// </summary>
        internal int Index(int slot) => (Top + slot / Width) * Pitch + Left + slot % Width;
        /// <summary>
        /// Bounding box of the points (x, z) and (mx, mz), grown by radius + 1 and clamped to
        /// 0..width inclusive; full covers the whole tile. Example: width 64, x 10, mx 12, radius 2
        /// gives left 7, right 15, Width 9.
        /// </summary>
        internal static StrokeWindow Create(int width, int x, int z, int mx, int mz, int radius, bool full)
        {
            if (width <= 0 || width > 4096 || radius < 0) throw new InvalidOperationException("Unsupported terrain tile");
            int left = full ? 0 : Math.Max(0, Math.Min(x, mx) - radius - 1), top = full ? 0 : Math.Max(0, Math.Min(z, mz) - radius - 1),
                right = full ? width : Math.Min(width, Math.Max(x, mx) + radius + 1), bottom = full ? width : Math.Min(width, Math.Max(z, mz) + radius + 1);
            // If both points lie far outside the tile, right can fall below left; Math.Max then
            // yields an empty window with Count 0.
            return new StrokeWindow { Left = left, Top = top, Width = Math.Max(0, right - left + 1), Rows = Math.Max(0, bottom - top + 1), Pitch = width + 1 };
        }
    }

    internal static class PatchPacking
    {
        /// <summary>
        /// x goes in the high 32 bits and z as unsigned in the low bits, so a negative z cannot
        /// overwrite x. Sorted keys therefore order by x, then by z read as unsigned.
        /// </summary>
        internal static long Key(int x, int z) => (long)x << 32 | (uint)z;
        internal static int X(long k) => (int)(k >> 32);
        internal static int Z(long k) => (int)k;
        internal struct Square { internal int X, Z, R; internal float Y; internal Square(int x, int z, int r, float y) { X = x; Z = z; R = r; Y = y; } }
        /// <summary>
        /// Greedily covers cells of exactly equal height with squares of side 2r+1 centred on a
        /// cell, trying the largest radius first. The start radius is capped at 6, at maxRadius,
        /// and at what the cell count could fill: 25 cells give (5 - 1) / 2 = 2. Covered cells
        /// leave the copy, so squares never overlap, and the caller's dictionary is untouched.
        /// </summary>
        internal static List<Square> Pack(Dictionary<long, float> cells, int maxRadius)
        {
            var rest = new Dictionary<long, float>(cells); var keys = new List<long>(rest.Keys); keys.Sort(); var result = new List<Square>();
            for (int r = Math.Min(Math.Min(6, maxRadius), (int)(Math.Sqrt(rest.Count) - 1.0) / 2); r >= 1; r--)
                foreach (long k in keys)
                {
                    if (!rest.TryGetValue(k, out _)) continue;
                    int x = X(k), z = Z(k); float y = rest[k];
                    // Checking the four corners first rejects most candidates before the full
                    // scan.
                    if (!Same(rest, x - r, z - r, y) || !Same(rest, x + r, z + r, y) || !Same(rest, x + r, z - r, y) || !Same(rest, x - r, z + r, y)) continue;
                    bool fits = true;
                    for (int dz = -r; dz <= r && fits; dz++) for (int dx = -r; dx <= r; dx++) if (!Same(rest, x + dx, z + dz, y)) { fits = false; break; }
                    if (!fits) continue;
                    result.Add(new Square(x, z, r, y));
                    for (int dz = -r; dz <= r; dz++) for (int dx = -r; dx <= r; dx++) rest.Remove(Key(x + dx, z + dz));
                }
            // Cells that no square covers become radius-0 squares, in sorted key order; with
            // maxRadius below 1 every cell ends up here.
            foreach (long k in keys) if (rest.TryGetValue(k, out float y)) result.Add(new Square(X(k), Z(k), 0, y));
            return result;
        }
        /// <summary>
        /// Heights compare with exact float equality.
        /// </summary>
        static bool Same(Dictionary<long, float> d, int x, int z, float y) => d.TryGetValue(Key(x, z), out float v) && v == y;
    }

    internal static class TerrainPaintBatch
    {
        /// <summary>
        /// Set by Rewrite so that Install can report whether the patch took effect.
        /// </summary>
        internal static bool Matched;
        internal static ConfigEntry<bool> Enabled;
        internal static ManualLogSource Log;
        /// <summary>
        /// Per-thread buffers indexed by run length. Runs never exceed pitch, and pitch is at most
        /// 129, so 130 slots suffice.
        /// </summary>
        [ThreadStatic] static Color[][] buffers;
        /// <summary>
        /// next is the Stopwatch timestamp of the next summary; the other fields add up between
        /// summaries.
        /// </summary>
        static long next, points, calls, tiles;

        /// <summary>
        /// Folds opcode variants into one spelling so they match the shape text: ldloc.2 and
        /// ldloc.s both become "ldloc", and br.s becomes "br".
        /// </summary>
        static string Shape(OpCode c) => c == OpCodes.Ldelem ? "ldelem" :
            c == OpCodes.Ldloc_S || c == OpCodes.Ldloc || c == OpCodes.Ldloc_0 || c == OpCodes.Ldloc_1 || c == OpCodes.Ldloc_2 || c == OpCodes.Ldloc_3 ? "ldloc" :
            c == OpCodes.Stloc_S || c == OpCodes.Stloc || c == OpCodes.Stloc_0 || c == OpCodes.Stloc_1 || c == OpCodes.Stloc_2 || c == OpCodes.Stloc_3 ? "stloc" :
            c.Name.EndsWith(".s", StringComparison.Ordinal) ? c.Name.Substring(0, c.Name.Length - 2) : c.Name;
        static int[] Indices(string s)
        {
            string[] p = s.Split(' ');
            var r = new int[p.Length];
            for (int i = 0; i < r.Length; i++) r[i] = int.Parse(p[i]);
            return r;
        }
        /// <summary>
        /// Local index from the operand, or from the digit suffix of forms like stloc.1; -1 when
        /// none is found.
        /// </summary>
        static int Slot(CodeInstruction c)
        {
            if (c.operand is LocalVariableInfo info) return info.LocalIndex;
            // Harmony normally represents Ldloc_S as LocalBuilder; tolerate integer operands for robustness.
            if (c.operand is int value) return value;
            if (c.operand is byte narrow) return narrow;
            string n = c.opcode.Name; return n.Length > 2 && int.TryParse(n.Substring(n.Length - 1), out int i) ? i : -1;
        }
        /// <summary>
        /// Transpiler that accepts the method only if its last 40 instructions form a two-level
        /// loop calling SetPixel(col, row, m_paintMask[i]) wherever m_modifiedPaint[i] is set, with
        /// i = row * local0 + col. Every local slot, branch target and field is checked. It then
        /// inserts ahead of the loop a call to TryApply(arg1, m_modifiedPaint, m_paintMask,
        /// local0), which jumps straight to the final ret when TryApply returns true.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            Matched = false;
            var list = new List<CodeInstruction>(instructions);
            string[] shape = "ldc.i4.0 stloc br ldc.i4.0 stloc br ldloc ldloc mul ldloc add stloc ldarg.0 ldfld ldloc ldelem.u1 brfalse ldarg.1 ldloc ldloc ldarg.0 ldfld ldloc ldelem callvirt ldloc ldc.i4.1 add stloc ldloc ldloc blt ldloc ldc.i4.1 add stloc ldloc ldloc blt ret".Split(' ');
            int start = list.Count - shape.Length;
            // The tail must be preceded by at least one instruction.
            if (start < 1) return list;
            for (int i = 0; i < shape.Length; i++) if (Shape(list[start + i].opcode) != shape[i] || list[start + i].blocks.Count != 0) return list;
            int[] reads = Indices("1 4 6 7 9 11 14 18 19 22 25 28 29 30 32 35 36 37");
            int x = Slot(list[start + 1]), tile = Slot(list[start + 4]), zero = Slot(list[start + 7]), z = Slot(list[start + 11]);
            // The counter slot must be local 0 because the injected code loads Ldloc_0 as the
            // pitch.
            if (x < 0 || tile < 0 || zero != 0 || z < 0 || x == tile || x == zero || x == z || tile == zero || tile == z || zero == z) return list;
            var expected = new[] { x, tile, x, zero, tile, z, z, tile, x, z, tile, tile, tile, zero, x, x, x, zero };
            for (int i = 0; i < reads.Length; i++) if (Slot(list[start + reads[i]]) != expected[i]) return list;
            // Pairs each branch with the instruction whose label it must target, so both loop
            // jumps and the skip over unmodified samples go where the shape expects.
            int[] labels = Indices("2 5 16 31 38"), branches = Indices("36 29 25 6 3");
            for (int i = 0; i < labels.Length; i++)
                if (list[start + labels[i]].operand is not Label label || !list[start + branches[i]].labels.Contains(label)) return list;
            var dirty = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint");
            var mask = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
            if (!Equals(list[start + 13].operand, dirty) || !Equals(list[start + 21].operand, mask) || !Equals(list[start + 23].operand, typeof(Color)) ||
                !list[start + 24].Calls(AccessTools.DeclaredMethod(typeof(Texture2D), nameof(Texture2D.SetPixel), new[] { typeof(int), typeof(int), typeof(Color) })))
                return list;
            var exit = generator.DefineLabel();
            list[list.Count - 1].labels.Add(exit);
            // Labels on the loop's first instruction move to the injected call, so any jump into
            // the loop now runs TryApply first.
            var inject = new CodeInstruction(OpCodes.Ldarg_1) { labels = new List<Label>(list[start].labels) }; list[start].labels.Clear();
            list.InsertRange(start, new[]
            {
                inject, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, dirty), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, mask),
                new CodeInstruction(OpCodes.Ldloc_0), new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(TerrainPaintBatch), nameof(TryApply))),
                new CodeInstruction(OpCodes.Brtrue, exit)
            });
            Matched = true;
            return list;
        }
        /// <summary>
        /// Writes only modified samples, grouped into runs along each row: runs shorter than 4 use
        /// SetPixel, longer runs use one SetPixels from a reused buffer. Example: modified columns
        /// 2..7 and 10 take one SetPixels of 6 and one SetPixel, 2 calls for 7 points. A false
        /// return leaves the original loop to run.
        /// </summary>
        internal static bool TryApply(Texture2D texture, bool[] modified, Color[] colors, int pitch)
        {
            // Requires a readable square RGBA32 texture whose size equals pitch, and arrays of
            // pitch * pitch entries.
            if (Enabled == null || !Enabled.Value || pitch < 1 || pitch > 129 || modified == null || colors == null || modified.Length != checked(pitch * pitch) ||
                colors.Length != modified.Length || !texture || texture.width != pitch || texture.height != pitch || !texture.isReadable || texture.format != TextureFormat.RGBA32) return false;
            long localCalls = 0, localPoints = 0;
            try
            {
                for (int z = 0; z < pitch; z++)
                {
                    int row = z * pitch;
                    for (int x = 0; x < pitch;)
                    {
                        while (x < pitch && !modified[row + x]) x++;
                        int begin = x;
                        while (x < pitch && modified[row + x]) x++;
                        int run = x - begin;
                        // A zero run only happens once x has reached pitch, so continue ends the
                        // row.
                        if (run == 0) continue;
                        localPoints += run;
                        if (run < 4) { for (int o = begin; o < x; o++) texture.SetPixel(o, z, colors[row + o]); localCalls += run; }
                        else
                        {
                            if (buffers == null) buffers = new Color[130][];
                            Color[] chunk = buffers[run] ?? (buffers[run] = new Color[run]);
                            Array.Copy(colors, checked(row + begin), chunk, 0, run);
                            texture.SetPixels(begin, z, run, 1, chunk); localCalls++;
                        }
                    }
                }
            }
            catch (Exception) { return false; } // Let the game's original path finish this stroke.
            // Counts only tiles where batching saved calls.
            if (localPoints > localCalls)
            {
                tiles++; calls += localCalls; points += localPoints;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                // The first counted tile only arms the 30-second timer; after that a summary is
                // logged at most every 30 seconds and the counters reset.
                if (next == 0) next = now + 30 * System.Diagnostics.Stopwatch.Frequency;
                else if (now >= next && Log != null)
                {
                    Log.LogInfo($"[HoeCam terrain paint] dense_tiles={tiles} painted_samples={points} texture_writes={calls} writes_avoided={points - calls}");
                    next = now + 30 * System.Diagnostics.Stopwatch.Frequency;
                    tiles = calls = points = 0;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Per-stroke counters that Flush logs and then clears; Flush logs nothing when no stroke was
    /// recorded.
    /// </summary>
    internal static class TerrainStats
    {
        internal static int attempts, changed, noops, failed, tiles, candidates, created, retired, samples;
        internal static double peak;
        /// <summary>
        /// start is a Stopwatch timestamp; peak keeps the longest stroke in milliseconds, so
        /// Frequency / 200 elapsed ticks gives 5.
        /// </summary>
        internal static void Record(long start, bool ok, bool dirty, int saves, int need, int made, int removed, int examined)
        {
            // Each attempt lands in exactly one of failed, changed or unchanged.
            attempts++; if (!ok) failed++; else if (dirty) changed++; else noops++;
            tiles += saves; candidates += need; created += made; retired += removed; samples += examined;
            peak = Math.Max(peak, (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }
        internal static void Flush(ManualLogSource log)
        {
            if (attempts == 0) return;
            log.LogInfo($"[HoeCam terrain] strokes={attempts} changed={changed} unchanged={noops} failed={failed} tiles_saved={tiles} baseline_points={candidates} carriers_created={created} old_singles_retired={retired} rollback_samples={samples} max_edit_ms={peak.ToString("F2", CultureInfo.InvariantCulture)}");
            attempts = changed = noops = failed = tiles = candidates = created = retired = samples = 0; peak = 0;
        }
    }

    internal static class TileBoundsOptimization
    {
        /// <summary>
        /// Per-thread scope of the ApplyModifiers call that is running; nested calls restore the
        /// outer scope on exit.
        /// </summary>
        [ThreadStatic] static Scope active;
        /// <summary>
        /// Any exception stops the remaining patches and is logged as a warning. The paint
        /// transpiler is applied first, so Matched is already set when it is reported.
        /// Priority.Last makes it see other transpilers' output.
        /// </summary>
        internal static void Install(Harmony harmony, ManualLogSource log)
        {
            try
            {
                var paint = AccessTools.DeclaredMethod(typeof(TerrainComp), "ApplyToHeightmap");
                if (paint != null) harmony.Patch(paint, transpiler: new HarmonyMethod(typeof(TerrainPaintBatch), nameof(TerrainPaintBatch.Rewrite)) { priority = Priority.Last });
                log.LogInfo("Terrain paint batching: " + (TerrainPaintBatch.Matched ? "native paint loop matched" : "using original game path (layout not matched)"));
                var apply = AccessTools.DeclaredMethod(typeof(Heightmap), "ApplyModifiers", Type.EmptyTypes);
                var vs = AccessTools.DeclaredMethod(typeof(Heightmap), "TerrainVSModifier", new[] { typeof(TerrainModifier) });
                if (apply != null && vs != null)
                {
                    harmony.Patch(apply, prefix: Hook(nameof(Enter)), finalizer: Hook(nameof(Leave)));
                    harmony.Patch(vs, transpiler: Hook(nameof(CacheMapTransform)));
                }
                // Only the first declared method whose name has this prefix is patched.
                foreach (var declared in AccessTools.GetDeclaredMethods(typeof(TerrainComp)))
                    if (declared.Name.StartsWith("<PaintCleared>g__spread|", StringComparison.Ordinal))
                    {
                        harmony.Patch(declared, transpiler: Hook(nameof(RouteBorderRequest)));
                        break;
                    }
            }
            catch (Exception e) { log.LogWarning("Optional terrain rebuild optimization unavailable: " + e.Message); }
        }
        static HarmonyMethod Hook(string name) => new HarmonyMethod(typeof(TileBoundsOptimization), name);
        internal struct Scope { internal Heightmap Map; internal Vector3 Position; internal bool Sampled; }
        /// <summary>
        /// Keeps the outer scope in __state and starts a fresh, unsampled scope. Leave is a
        /// finalizer, so it restores the outer scope even when ApplyModifiers throws.
        /// </summary>
        static void Enter(Heightmap __instance, out Scope __state) { __state = active; active = new Scope { Map = __instance }; }
        static void Leave(Scope __state) { active = __state; }
        /// <summary>
        /// For the map in the active scope, the position is read once per scope and then reused;
        /// any other map is read live.
        /// </summary>
        static Vector3 MapPosition(Heightmap map)
        {
            if (!ReferenceEquals(map, active.Map)) return map.transform.position;
            // The callee never mutates the map, so the exact transform position is stable for the active stroke.
            if (!active.Sampled) { active.Position = map.transform.position; active.Sampled = true; }
            return active.Position;
        }
        /// <summary>
        /// When exactly one "ldarg.0; get_transform; get_position" sequence exists, the transform
        /// call becomes a call to MapPosition and the position getter a nop. The stack still goes
        /// from Heightmap to Vector3. With several matches, or labels or blocks on the getter, the
        /// method is left unchanged.
        /// </summary>
        static IEnumerable<CodeInstruction> CacheMapTransform(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var transform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
            var position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
            int at = -1, found = 0;
            for (int i = 1; i + 1 < list.Count; i++)
                if (list[i - 1].opcode == OpCodes.Ldarg_0 && list[i].Calls(transform) && list[i + 1].Calls(position)) { at = i; found++; }
            if (found == 1 && list[at + 1].labels.Count == 0 && list[at + 1].blocks.Count == 0)
            {
                list[at].opcode = OpCodes.Call; list[at].operand = AccessTools.DeclaredMethod(typeof(TileBoundsOptimization), nameof(MapPosition));
                list[at + 1].opcode = OpCodes.Nop; list[at + 1].operand = null;
            }
            return list;
        }
        /// <summary>
        /// Poke(int, bool) on an instance and the static RequestBorderRebuild(map, int, bool) take
        /// the same stack, so only the call target changes; this happens only when a single Poke
        /// call is found.
        /// </summary>
        static IEnumerable<CodeInstruction> RouteBorderRequest(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var poke = AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.Poke), new[] { typeof(int), typeof(bool) });
            int count = 0, at = 0;
            for (int i = 0; i < list.Count; i++) if (list[i].Calls(poke)) { at = i; count++; }
            if (count == 1) { list[at].opcode = OpCodes.Call; list[at].operand = AccessTools.DeclaredMethod(typeof(TileBoundsOptimization), nameof(RequestBorderRebuild)); }
            return list;
        }
        /// <summary>
        /// Drops delay-1 requests for any map listed in NativeTerrainBaseline.EditingPaintMaps,
        /// compared by reference; all other requests go through to Poke.
        /// </summary>
        static void RequestBorderRebuild(Heightmap map, int delay, bool paintOnly)
        {
            var edited = NativeTerrainBaseline.EditingPaintMaps;
            if (delay == 1 && edited != null) foreach (var candidate in edited) if (ReferenceEquals(candidate, map)) return;
            map.Poke(delay, paintOnly);
        }
    }
}
