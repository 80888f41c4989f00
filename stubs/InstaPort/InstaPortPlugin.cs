// Stand-in for the optional InstaPort plug-in ("com.easymods.instaport"), which can't be had here.
// It stages new location proxies: LocationPreparation.Enter runs as a proxy is created, before its
// ZDO holds a location, and sets Scope to it; while Scope is that proxy, its location is not spawned.
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;

namespace InstaPort
{
    [BepInPlugin("com.easymods.instaport", "InstaPort (stand-in)", "1.0.0")]
    public sealed class InstaPortPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Info.Metadata.GUID);
            harmony.Patch(AccessTools.Method(typeof(LocationProxy), "Awake"), postfix: new HarmonyMethod(typeof(InstaPortPlugin), nameof(AfterProxyAwake)));
            harmony.Patch(AccessTools.Method(typeof(LocationProxy), nameof(LocationProxy.SpawnLocation)), prefix: new HarmonyMethod(typeof(InstaPortPlugin), nameof(BeforeSpawn)));
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        private static void AfterProxyAwake(LocationProxy __instance) => LocationPreparation.Enter(__instance);

        private static bool BeforeSpawn(LocationProxy __instance, ref bool __result)
        {
            if (LocationPreparation.Scope != __instance) return true;
            __result = false;
            return false;
        }
    }

    public static class LocationPreparation
    {
        public static LocationProxy Scope;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Enter(LocationProxy proxy)
        {
            Scope = proxy;
            return true;
        }
    }
}
