/*
 * Hides the local player's own renderers and lights, plus objects spawned by its status effects,
 * and remembers each one's original state so it can be put back. Hide is built to be called
 * repeatedly: each call rescans, hides anything new, and restores anything that has dropped out
 * since the previous call. Restore puts everything back and forgets the owner. Hide calls Restore
 * itself when the player changes or is not a component. Anything under the given camera's
 * transform is left visible.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HoeCam
{
    internal static class LocalPlayerVisuals
    {
        /// <summary>
        /// Maps each hidden renderer to its forceRenderingOff value from the first time it was
        /// seen. The first value recorded wins, so later scans never overwrite it with true.
        /// </summary>
        private static readonly Dictionary<Renderer, bool> Renderers = new Dictionary<Renderer, bool>();
        private static readonly Dictionary<Light, bool> Lights = new Dictionary<Light, bool>();
        /// <summary>
        /// Filled during one Hide call with everything that call touched. Entries in Renderers or
        /// Lights that are missing here get restored and dropped.
        /// </summary>
        private static readonly HashSet<Renderer> SeenRenderers = new HashSet<Renderer>();
        private static readonly HashSet<Light> SeenLights = new HashSet<Light>();
        /// <summary>
        /// Reused buffers, so repeated scans fill the same lists instead of allocating new ones.
        /// </summary>
        private static readonly List<Renderer> RendererScan = new List<Renderer>();
        private static readonly List<Light> LightScan = new List<Light>();
        private static readonly List<Renderer> RetiredRenderers = new List<Renderer>();
        private static readonly List<Light> RetiredLights = new List<Light>();
        /// <summary>
        /// Caches the m_startEffectInstances field for each status effect type, including null when
        /// no class in the chain has it, so the base-class walk runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo> EffectFields =
            new Dictionary<Type, FieldInfo>();
        private static Component _owner;
        /// <summary>
        /// Limits the reflection warning to a single log line.
        /// </summary>
        private static bool _warned;

        internal static int RendererCount => Renderers.Count;

        private static void Scan(GameObject root, Camera camera)
        {
            if (!root) return;
            RendererScan.Clear();
            LightScan.Clear();
            root.GetComponentsInChildren(true, RendererScan);
            root.GetComponentsInChildren(true, LightScan);

            // Skipping children of the camera keeps a camera parented under the player, and
            // anything attached to it, visible.
            foreach (var renderer in RendererScan)
                if (renderer &&
                    (!camera || !renderer.transform.IsChildOf(camera.transform)))
                {
                    SeenRenderers.Add(renderer);
                    if (!Renderers.ContainsKey(renderer))
                        Renderers.Add(renderer, renderer.forceRenderingOff);
                    renderer.forceRenderingOff = true;
                }

            foreach (var light in LightScan)
                if (light &&
                    (!camera || !light.transform.IsChildOf(camera.transform)))
                {
                    SeenLights.Add(light);
                    if (!Lights.ContainsKey(light))
                        Lights.Add(light, light.enabled);
                    light.enabled = false;
                }
        }

        internal static void Hide(object player, Camera camera)
        {
            var playerComponent = player as Component;
            if (!playerComponent)
            {
                Restore();
                return;
            }
            // A different player means the stored originals belong to another object, so they are
            // restored before the new owner is tracked.
            if (!ReferenceEquals(_owner, playerComponent))
            {
                Restore();
                _owner = playerComponent;
            }
            SeenRenderers.Clear();
            SeenLights.Clear();
            Scan(playerComponent.gameObject, camera);

            try
            {
                // Status effects are reached by reflection. A failure here only skips effect
                // visuals, while the player's own parts, already scanned, stay hidden.
                var getSem = player.GetType().GetMethod("GetSEMan",
                    BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                var seMan = getSem?.Invoke(player, null);
                var getList = seMan == null ? null :
                    seMan.GetType().GetMethod("GetStatusEffects", Type.EmptyTypes);
                if (getList != null)
                    foreach (var effect in (System.Collections.IEnumerable)getList.Invoke(seMan, null))
                    {
                        if (effect == null) continue;
                        var type = effect.GetType();
                        if (!EffectFields.TryGetValue(type, out var field))
                        {
                            // DeclaredOnly together with the walk up BaseType finds the field even
                            // when a base class declares it privately.
                            for (var walk = type; walk != null && field == null; walk = walk.BaseType)
                                field = walk.GetField("m_startEffectInstances",
                                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.DeclaredOnly);
                            EffectFields.Add(type, field);
                        }
                        var effects = field == null ? null : field.GetValue(effect) as System.Collections.IEnumerable;
                        if (effects != null)
                            foreach (var instance in effects)
                                Scan(instance as GameObject, camera);
                    }
            }
            catch (Exception error)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("Hoe Cam effect visibility: " + error.Message);
                }
            }

            // Retiring happens only after both the player and effect scans, so an object seen
            // through either one stays hidden. Keys whose objects were destroyed are dropped here
            // too.
            RetiredRenderers.Clear();
            RetiredLights.Clear();
            foreach (var original in Renderers)
            {
                if (!original.Key || !SeenRenderers.Contains(original.Key))
                {
                    if (original.Key) original.Key.forceRenderingOff = original.Value;
                    RetiredRenderers.Add(original.Key);
                }
            }
            foreach (var original in Lights)
            {
                if (!original.Key || !SeenLights.Contains(original.Key))
                {
                    if (original.Key) original.Key.enabled = original.Value;
                    RetiredLights.Add(original.Key);
                }
            }
            // Removal is deferred because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var renderer in RetiredRenderers) Renderers.Remove(renderer);
            foreach (var light in RetiredLights) Lights.Remove(light);
        }

        /// <summary>
        /// Destroyed objects are skipped. All state is cleared, so the next Hide starts fresh with
        /// a new owner.
        /// </summary>
        internal static void Restore()
        {
            foreach (var original in Renderers)
                if (original.Key) original.Key.forceRenderingOff = original.Value;
            foreach (var original in Lights)
                if (original.Key) original.Key.enabled = original.Value;
            Renderers.Clear();
            Lights.Clear();
            SeenRenderers.Clear();
            SeenLights.Clear();
            RendererScan.Clear();
            LightScan.Clear();
            RetiredRenderers.Clear();
            RetiredLights.Clear();
            _owner = null;
        }
    }
}
