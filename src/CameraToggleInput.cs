namespace HoeCam;

/// <summary>
/// Decides when the keyboard key or the stick chord toggles the camera, at most once a frame. A key
/// pressed while a menu blocks it waits a short time for an allowed step. The chord toggles once per
/// hold: both sticks must be seen released before it toggles again, and a chord already held when it
/// became eligible does not toggle.
/// </summary>
internal sealed class CameraToggleInput
{
    /// <summary>How long a blocked key press waits, e.g. for a menu closing on the same key.</summary>
    private const float PendingSeconds = 0.5f;
    private bool _pending;
    private float _pendingAge;
    private bool _armed;
    private int _toggleFrame = int.MinValue;

    internal bool HasPendingKeyboard => _pending;

    internal bool Step(int frame, bool keyboardToggle, bool keyboardAllowed, bool leftStick, bool rightStick,
        bool controllerEligible, float deltaTime)
    {
        bool keyboard = false;
        if (keyboardToggle)
        {
            keyboard = keyboardAllowed;
            _pending = !keyboardAllowed;
            _pendingAge = 0f;
        }
        else if (_pending)
        {
            _pendingAge += deltaTime;
            if (_pendingAge > PendingSeconds) _pending = false;
            else if (keyboardAllowed) { keyboard = true; _pending = false; }
        }

        // Both sticks released arms the chord in any step; a stick held while not eligible disarms it.
        if (!leftStick && !rightStick) _armed = true;
        else if (!controllerEligible) _armed = false;
        bool chord = controllerEligible && leftStick && rightStick && _armed;
        if (chord) _armed = false;

        if (!(keyboard || chord) || frame == _toggleFrame) return false;
        _toggleFrame = frame;
        return true;
    }

    internal void CancelPending() => _pending = false;

    /// <summary>Drops a waiting press and the chord state; with requireRelease the chord must be seen released first.</summary>
    internal void Reset(bool requireRelease)
    {
        _pending = false;
        _armed = !requireRelease;
    }
}
