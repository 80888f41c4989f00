using System;

namespace HoeCam;

/// <summary>Pure camera rules, free of Unity and game types, so tests run the exact deployed logic.</summary>
internal static class CameraMath
{
    /// <summary>A NaN or infinite value gives the fallback; any other is held to min..max.</summary>
    internal static float Clamp(float value, float fallback, float min, float max)
        => float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Min(max, Math.Max(min, value));

    /// <summary>
    /// The base value is held to minimum..25 and the multiplier to 1..2, as their settings are (NaN
    /// falls back to the defaults 25 and 2), then multiplied and doubled: 25 x 2 x 2 = 100 metres.
    /// </summary>
    internal static float HoeCameraRange(float value, float minimum, float multiplier)
        => Clamp(value, 25f, minimum, 25f) * Clamp(multiplier, 2f, 1f, 2f) * 2f;

    /// <summary>
    /// The stick chord may toggle when the setting is on, the window is focused and the player may
    /// toggle; a menu blocks it unless the camera is already active, as for the keyboard.
    /// </summary>
    internal static bool ControllerToggleEligible(bool enabled, bool focused, bool menuBlocked, bool active, bool canToggle)
        => enabled && focused && canToggle && (active || !menuBlocked);

    /// <summary>NaN components count as 0; a vector longer than 1 is scaled to length 1, a shorter one is kept.</summary>
    internal static void NormalizeInput(ref float a, ref float b, ref float c)
    {
        if (float.IsNaN(a)) a = 0f;
        if (float.IsNaN(b)) b = 0f;
        if (float.IsNaN(c)) c = 0f;
        float length = (float)Math.Sqrt(a * a + b * b + c * c);
        if (length <= 1f) return;
        a /= length; b /= length; c /= length;
    }

    /// <summary>
    /// Forward runs along the view (yaw 0 faces +Z, a positive pitch looks down), right along the
    /// horizontal right of the yaw and up along world up; the three are added.
    /// </summary>
    internal static MovementVector ViewRelativeMovement(float yaw, float pitch, float right, float up, float forward)
    {
        double y = yaw * Math.PI / 180.0, p = pitch * Math.PI / 180.0;
        return new MovementVector(
            (float)(Math.Sin(y) * Math.Cos(p) * forward + Math.Cos(y) * right),
            (float)(-Math.Sin(p) * forward) + up,
            (float)(Math.Cos(y) * Math.Cos(p) * forward - Math.Sin(y) * right));
    }

    /// <summary>An offset farther than the radius is pulled back onto the sphere along its own direction.</summary>
    internal static void ClampToSphere(ref float x, ref float y, ref float z, float radius)
    {
        float length = (float)Math.Sqrt(x * x + y * y + z * z);
        if (!(length > radius)) return;
        float scale = radius / length;
        x *= scale; y *= scale; z *= scale;
    }
}

internal readonly struct MovementVector
{
    internal readonly float X, Y, Z;
    internal MovementVector(float x, float y, float z) { X = x; Y = y; Z = z; }
}
