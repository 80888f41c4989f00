using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HoeCam;

/// <summary>
/// While the player wears a head item whose visual carries a Light (the circlet), one light under the
/// camera carries that light's settings, so the view stays lit while LocalPlayerVisuals keeps the
/// body's lights off. LocalPlayerVisuals leaves whatever is under the camera alone, for this.
/// </summary>
internal static class CircletCameraLight
{
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HeadVisual =
        AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
    private static Light _light;

    internal static void Update(Player player, Camera camera)
    {
        Light source = WornLight(player);
        if (!source || !camera)
        {
            Stop();
            return;
        }
        if (!_light || !_light.transform.IsChildOf(camera.transform))
        {
            Stop();
            GameObject holder = new GameObject("HoeCam_CircletLight");
            holder.transform.SetParent(camera.transform, false);
            _light = holder.AddComponent<Light>();
        }
        _light.type = source.type;
        _light.color = source.color;
        _light.intensity = source.intensity;
        _light.range = source.range;
    }

    private static Light WornLight(Player player)
    {
        VisEquipment visuals = player ? player.GetComponent<VisEquipment>() : null;
        GameObject head = visuals ? HeadVisual(visuals) : null;
        Light[] lights = head ? head.GetComponentsInChildren<Light>(true) : null;
        return lights != null && lights.Length > 0 ? lights[0] : null;
    }

    internal static void Stop()
    {
        if (_light) Object.Destroy(_light.gameObject);
        _light = null;
    }
}

/// <summary>
/// The mist step of StopCamera's cleanup. Nothing in this version hides mist for the feather cape,
/// so there is nothing to clear.
/// </summary>
internal static class FeatherCapeMist
{
    internal static void Clear()
    {
    }
}
