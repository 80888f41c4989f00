/*
 * Stops the hotbar from reacting while the hoe camera owns the local player's controls. The
 * HotkeyBar update is swapped for an icon refresh. The three gamepad hotbar buttons read as not
 * pressed from the ZInput down, held and up queries.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace HoeCam
{
    internal static class HotbarInputGuard
    {
        internal static bool OwnsInput()
        {
            var plugin = HoeCamera.Instance;
            return plugin && plugin.ControlsOwned(Player.m_localPlayer);
        }

        internal static bool IsHotbarButton(string name) =>
            name == "JoyHotbarLeft" || name == "JoyHotbarRight" || name == "JoyHotbarUse";

        /// <summary>
        /// Bound once to the private UpdateIcons method, so the skipped Update still keeps the
        /// icons current.
        /// </summary>
        private static readonly Action<HotkeyBar, Player> RefreshIcons =
            (Action<HotkeyBar, Player>)Delegate.CreateDelegate(typeof(Action<HotkeyBar, Player>),
                AccessTools.Method(typeof(HotkeyBar), "UpdateIcons", new[] { typeof(Player) }));

        [HarmonyPatch(typeof(HotkeyBar), "Update")]
        private static class GuardHotbarInput
        {
            /// <summary>
            /// Returning false cancels the original Update, which leaves only the icon refresh
            /// while controls are owned.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(HotkeyBar __instance)
            {
                if (!OwnsInput()) return true;
                RefreshIcons(__instance, Player.m_localPlayer);
                return false;
            }
        }

        [HarmonyPatch]
        private static class GuardHotbarButtons
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (var name in new[] { nameof(ZInput.GetButtonDown), nameof(ZInput.GetButton), nameof(ZInput.GetButtonUp) })
                    yield return AccessTools.Method(typeof(ZInput), name, new[] { typeof(string) });
            }

            /// <summary>
            /// Runs last, so a true result set by any earlier postfix is still cleared. Only a true
            /// result for a hotbar button is changed.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(string __0, ref bool __result)
            {
                if (__result && IsHotbarButton(__0) && OwnsInput()) __result = false;
            }
        }
    }
}
