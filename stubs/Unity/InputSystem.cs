// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the current gamepad, whose
// buttons and sticks the example host sets each frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public sealed class Gamepad
    {
        public static Gamepad current { get; set; }
        public ButtonControl leftStickButton { get; } = new ButtonControl();
        public ButtonControl rightStickButton { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public DpadControl dpad { get; } = new DpadControl();
        /// <summary>
        /// Plain Vector2 fields here; in the Input System the sticks are StickControl objects read
        /// with ReadValue().
        /// </summary>
        public Vector2 leftStick, rightStick;

        /// <summary>Sets the buttons held this frame by name (LS, RS, Y, PadA, Start, RT, DpadLeft …) and the sticks.</summary>
        public void SetFrame(ICollection<string> held, Vector2 left, Vector2 right)
        {
            leftStickButton.Set(held.Contains("LS")); rightStickButton.Set(held.Contains("RS"));
            buttonNorth.Set(held.Contains("Y")); buttonSouth.Set(held.Contains("PadA")); startButton.Set(held.Contains("Start"));
            rightTrigger.Set(held.Contains("RT"));
            dpad.left.Set(held.Contains("DpadLeft")); dpad.right.Set(held.Contains("DpadRight"));
            dpad.up.Set(held.Contains("DpadUp")); dpad.down.Set(held.Contains("DpadDown"));
            leftStick = left; rightStick = right;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        /// <summary>
        /// Edges change only on Set, so without a new SetFrame they persist, unlike the Input
        /// System, which clears them on the next update.
        /// </summary>
        public void Set(bool pressed) { wasPressedThisFrame = pressed && !isPressed; wasReleasedThisFrame = !pressed && isPressed; isPressed = pressed; }
    }

    public sealed class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
    }
}
