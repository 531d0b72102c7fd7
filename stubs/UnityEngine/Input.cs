// Stand-in of Unity's Input System devices: the host sets keys, buttons and the pointer (EngineHost) before a frame;
// isPressed / wasPressedThisFrame / wasReleasedThisFrame follow from the previous frame.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        internal bool down;
        private bool downLastFrame;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void BeginFrame()
        {
            isPressed = down;
            wasPressedThisFrame = down && !downLastFrame;
            wasReleasedThisFrame = !down && downLastFrame;
            downLastFrame = down;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null here, unlike the Input System, where Keyboard.current is null while no
        /// keyboard is connected; Mouse.current below behaves the same way.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>
        /// The stub keyboard has only these six keys.
        /// </summary>
        public KeyControl aKey { get; } = new KeyControl();
        public KeyControl dKey { get; } = new KeyControl();
        public KeyControl leftArrowKey { get; } = new KeyControl();
        public KeyControl rightArrowKey { get; } = new KeyControl();
        public KeyControl spaceKey { get; } = new KeyControl();
        public KeyControl rKey { get; } = new KeyControl();

        internal IEnumerable<(string name, KeyControl key)> Keys()
        {
            yield return ("a", aKey);
            yield return ("d", dKey);
            yield return ("left", leftArrowKey);
            yield return ("right", rightArrowKey);
            yield return ("space", spaceKey);
            yield return ("r", rKey);
        }
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
    }
}

namespace UnityEngine
{
    internal static class InputState
    {
        internal static void BeginFrame()
        {
            foreach (var (_, key) in Keyboard.current.Keys()) key.BeginFrame();
            Mouse.current.leftButton.BeginFrame();
            Mouse.current.rightButton.BeginFrame();
        }

        internal static void Reset()
        {
            foreach (var (_, key) in Keyboard.current.Keys()) key.down = false;
            Mouse.current.leftButton.down = false;
            Mouse.current.rightButton.down = false;
            BeginFrame();
            BeginFrame();
            Mouse.current.position.value = Vector2.zero;
        }

        /// <summary>Sets a key by its host name (a, d, left, right, space, r); false for an unknown name.</summary>
        internal static bool SetKey(string name, bool down)
        {
            foreach (var (keyName, key) in Keyboard.current.Keys())
            {
                if (keyName == name) { key.down = down; return true; }
            }
            return false;
        }
    }

}
