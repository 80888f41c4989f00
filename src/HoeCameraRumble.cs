/*
 * Keeps camera shake and gamepad rumble off while the hoe camera is active: Stop zeroes both at
 * once, and the patch blocks any later rumble request.
 */
using HarmonyLib;
using UnityEngine;

namespace HoeCam
{
    internal static class HoeCameraRumble
    {
        private static readonly AccessTools.FieldRef<GameCamera, float> Shake =
            AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");

        internal static void Stop()
        {
            if (GameCamera.instance)
                Shake(GameCamera.instance) = 0f;
            ZInput.StopGamepadRumble();
        }

        [HarmonyPatch(typeof(ZInput), "InternalSetGamepadRumble")]
        private static class SuppressFreeCameraRumble
        {
            /// <summary>
            /// Returning false skips the native rumble call, so rumble only goes through when there
            /// is no HoeCamera or it is inactive.
            /// </summary>
            private static bool Prefix() =>
                !HoeCamera.Instance || !HoeCamera.Instance.Active;
        }

    }
}
