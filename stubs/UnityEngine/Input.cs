// Stand-in for the Unity engine: legacy Input, touches, the on-screen keyboard and the Input System, fed by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        Mouse0 = 323, Mouse1, Mouse2,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> live = new HashSet<KeyCode>(), pendingDown = new HashSet<KeyCode>();
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static readonly List<Touch> liveTouches = new List<Touch>();
        static Touch[] frameTouches = new Touch[0];

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static int touchCount => frameTouches.Length;
        public static Touch GetTouch(int index) => frameTouches[index];
        public static bool simulateMouseWithTouches { get; set; } = true;

        internal static void BeginFrame()
        {
            held = new HashSet<KeyCode>(live);
            down = new HashSet<KeyCode>(pendingDown);
            pendingDown.Clear();
            frameTouches = liveTouches.ToArray();
        }

        // Ended and canceled touches leave after their frame; the others stand still until moved.
        internal static void EndFrame()
        {
            liveTouches.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            for (int i = 0; i < liveTouches.Count; i++)
            {
                Touch t = liveTouches[i];
                t.phase = TouchPhase.Stationary;
                liveTouches[i] = t;
            }
        }

        internal static void Reset()
        {
            live.Clear(); pendingDown.Clear(); held.Clear(); down.Clear();
            liveTouches.Clear(); frameTouches = new Touch[0];
            simulateMouseWithTouches = true;
        }
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        internal static TouchScreenKeyboard open;
        bool shown;
        int limit;
        string content;

        public static bool isSupported => Application.platform == RuntimePlatform.IPhonePlayer
            || Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.tvOS;
        public static bool hideInput { get; set; }
        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default,
            bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0)
        {
            if (open != null && open.shown) open.Close(Status.LostFocus);
            open = new TouchScreenKeyboard { content = text ?? "", limit = characterLimit, shown = true, status = Status.Visible };
            return open;
        }
        public string text
        {
            get => content;
            set => content = limit > 0 && value != null && value.Length > limit ? value.Substring(0, limit) : value ?? "";
        }
        public Status status { get; private set; }
        public bool active
        {
            get => shown;
            set { if (!value && shown) Close(Status.LostFocus); else if (value) shown = true; }
        }
        internal void Close(Status how)
        {
            shown = false;
            if (status == Status.Visible) status = how;
            if (open == this) open = null;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T>
    {
        readonly T[] items;
        public ReadOnlyArray(T[] array) { items = array ?? new T[0]; }
        public int Count => items?.Length ?? 0;
        public T this[int index] => items[index];
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Utilities;

    public class InputControl { }

    // A button the host presses and releases between frames.
    public class ButtonControl : InputControl
    {
        bool held;
        public virtual bool isPressed => held;
        internal void Set(bool pressed) => held = pressed;
    }

    public class KeyControl : ButtonControl
    {
        readonly KeyCode key;
        public KeyControl(KeyCode code) { key = code; }
        /// <summary>
        /// Reads the legacy Input key state, whereas Unity's Input System keeps a keyboard state of
        /// its own.
        /// </summary>
        public override bool isPressed => Input.GetKey(key);
    }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();
    }

    public class InputDevice : InputControl
    {
        public bool added { get; internal set; } = true;
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        internal static readonly Mouse device = new Mouse();
        // No mouse on phones and TV boxes: the HUD takes its touch path there.
        public static Mouse current => Application.isMobilePlatform || Application.platform == RuntimePlatform.tvOS ? null : device;
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
    }

    public class Keyboard : InputDevice
    {
        internal static readonly Keyboard device = new Keyboard();
        public static Keyboard current => Application.isMobilePlatform || Application.platform == RuntimePlatform.tvOS ? null : device;
        public KeyControl aKey { get; } = new KeyControl(KeyCode.A);
        public KeyControl dKey { get; } = new KeyControl(KeyCode.D);
    }

    public class Gamepad : InputDevice
    {
        internal static readonly Gamepad device = new Gamepad();
        /// <summary>
        /// Unlike Unity, which lists only connected gamepads and can leave current null, this
        /// always holds the one device, so a gamepad always seems present.
        /// </summary>
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(new[] { device });
        public static Gamepad current => device;
        public StickControl leftStick { get; } = new StickControl();
        public DpadControl dpad { get; } = new DpadControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.tvOS
{
    // The Apple TV remote's setting: while true the system takes Back (Menu) and goes to the home screen.
    public static class Remote
    {
        public static bool allowExitToHome { get; set; }
    }
}
