// Stand-in for the Unity engine: the host API that tests and the console player drive the game through.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    // One thing the GUI drew in a Repaint pass: kind (Label, Button, TextField, Box, Texture), text, texture name, screen rect.
    public sealed class DrawnItem
    {
        public DrawnItem(string kind, string text, string texture, Rect rect) { Kind = kind; Text = text; Texture = texture; Rect = rect; }
        public string Kind { get; }
        public string Text { get; }
        public string Texture { get; }
        public Rect Rect { get; }
        public override string ToString()
        {
            string where = string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0} x {3:0})", Rect.x, Rect.y, Rect.width, Rect.height);
            return Kind + (Text.Length > 0 ? " \"" + Text.Replace("\n", "\\n") + "\"" : "") + (Texture != null ? " [" + Texture + "]" : "") + " at " + where;
        }
    }

    public static class Player
    {
        static List<DrawnItem> drawing = new List<DrawnItem>(), drawn = new List<DrawnItem>();
        static readonly List<Event> events = new List<Event>();
        static bool quit, wentHome;
        // The mouse in GUI screen coordinates: origin top left, y down.
        internal static Vector2 mouse;

        public static string PrefsPath { get => PlayerPrefs.Path; set => PlayerPrefs.Path = value; }
        internal static void Record(DrawnItem item) => drawing.Add(item);

        public static void Reset()
        {
            Runtime.Clear();
            Input.Reset();
            Time.Reset();
            GUIUtility.Reset();
            GUI.skin = new GUISkin();
            PadState(Gamepad.current, false);
            Mouse.device.leftButton.Set(false); Mouse.device.rightButton.Set(false);
            drawing = new List<DrawnItem>(); drawn = new List<DrawnItem>();
            events.Clear();
            mouse = Vector2.zero;
            quit = wentHome = false;
            tvOS.Remote.allowExitToHome = false;
            PlayerPrefs.Path = null;
            // Platform, focus and screen size are plain settable values in this stub, reset here
            // to a Linux player in a 1440 by 900 window; in Unity they report the device and
            // window the game actually runs on.
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.isFocused = true;
            Application.quitRequested = false;
            Screen.width = 1440; Screen.height = 900;
            TouchScreenKeyboard.open = null;
            TouchScreenKeyboard.hideInput = false;
            AudioListener.volume = 1f;
        }

        static void PadState(Gamepad p, bool pressed)
        {
            foreach (ButtonControl b in new[] { p.buttonSouth, p.buttonEast, p.buttonWest, p.buttonNorth, p.startButton, p.selectButton,
                p.dpad.up, p.dpad.down, p.dpad.left, p.dpad.right }) b.Set(pressed);
            p.leftStick.value = Vector2.zero;
        }

        public static void SetPlatform(RuntimePlatform platform) => Application.platform = platform;

        // One frame: Start, Update, LateUpdate, then the GUI passes (Layout, queued input, Repaint), then pending destroys.
        public static void Frame(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            drawing = new List<DrawnItem>();
            List<Event> queued = events.ToList();
            events.Clear();
            Runtime.Frame(queued);
            drawn = drawing;
            Runtime.EndFrame();
            Input.EndFrame();
            if (Application.quitRequested && !quit) Quit();
        }

        public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Frame(dt); }

        public static void KeyDown(KeyCode key)
        {
            TouchScreenKeyboard k = TouchScreenKeyboard.open;
            if (k != null && k.active && (key == KeyCode.Return || key == KeyCode.KeypadEnter || key == KeyCode.Escape))
            {
                k.Close(key == KeyCode.Escape ? TouchScreenKeyboard.Status.Canceled : TouchScreenKeyboard.Status.Done);
                return;
            }
            if (!Input.live.Add(key)) return;
            Input.pendingDown.Add(key);
            events.Add(new Event { type = EventType.KeyDown, keyCode = key, screenMouse = mouse });
        }

        public static void KeyUp(KeyCode key)
        {
            if (!Input.live.Remove(key)) return;
            events.Add(new Event { type = EventType.KeyUp, keyCode = key, screenMouse = mouse });
        }

        public static void Tap(KeyCode key) { KeyDown(key); Frame(); KeyUp(key); Frame(); }

        // Typed text goes to an open on-screen keyboard, else as character events to the focused text field.
        public static void Type(string text)
        {
            TouchScreenKeyboard k = TouchScreenKeyboard.open;
            if (k != null && k.active) k.text += text;
            else foreach (char c in text) events.Add(new Event { type = EventType.KeyDown, character = c, screenMouse = mouse });
            Frame();
        }

        static void Pointer(float x, float y)
        {
            mouse = new Vector2(x, y);
            Mouse.device.position.value = new Vector2(x, Screen.height - y);
        }

        static ButtonControl MouseButton(int button) => button == 0 ? Mouse.device.leftButton : Mouse.device.rightButton;

        public static void MouseMove(float x, float y)
        {
            Pointer(x, y);
            bool dragging = Input.live.Contains(KeyCode.Mouse0) || Input.live.Contains(KeyCode.Mouse1);
            events.Add(new Event { type = dragging ? EventType.MouseDrag : EventType.MouseMove, screenMouse = mouse });
            Frame();
        }

        public static void MouseDown(float x, float y, int button = 0)
        {
            Pointer(x, y);
            if (Input.live.Add(KeyCode.Mouse0 + button)) Input.pendingDown.Add(KeyCode.Mouse0 + button);
            MouseButton(button).Set(true);
            events.Add(new Event { type = EventType.MouseDown, button = button, screenMouse = mouse });
            Frame();
        }

        public static void MouseUp(float x, float y, int button = 0)
        {
            Pointer(x, y);
            Input.live.Remove(KeyCode.Mouse0 + button);
            MouseButton(button).Set(false);
            events.Add(new Event { type = EventType.MouseUp, button = button, screenMouse = mouse });
            Frame();
        }

        public static void Click(float x, float y) { MouseDown(x, y); MouseUp(x, y); }

        // Clicks the centre of the last drawn button or label with this text: exact match first, then case-insensitive contains.
        public static bool Click(string text)
        {
            var targets = drawn.Where(d => d.Kind == "Button" || d.Kind == "Label").ToList();
            DrawnItem hit = targets.LastOrDefault(d => d.Text == text)
                ?? targets.LastOrDefault(d => d.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit == null) return false;
            Click(hit.Rect.center.x, hit.Rect.center.y);
            return true;
        }

        // Touch positions are given in GUI screen coordinates, like the mouse; the first finger also drives GUI mouse events.
        public static void Touch(int id, TouchPhase phase, float x, float y)
        {
            Vector2 at = new Vector2(x, Screen.height - y);
            int index = Input.liveTouches.FindIndex(t => t.fingerId == id);
            Touch touch = index >= 0 ? Input.liveTouches[index] : new Touch { fingerId = id };
            touch.position = at;
            touch.phase = phase;
            if (index >= 0) Input.liveTouches[index] = touch; else Input.liveTouches.Add(touch);
            if (Input.liveTouches[0].fingerId == id)
            {
                Pointer(x, y);
                bool end = phase == TouchPhase.Ended || phase == TouchPhase.Canceled;
                if (Input.simulateMouseWithTouches)
                {
                    if (phase == TouchPhase.Began && Input.live.Add(KeyCode.Mouse0)) Input.pendingDown.Add(KeyCode.Mouse0);
                    if (end) Input.live.Remove(KeyCode.Mouse0);
                }
                EventType type = phase == TouchPhase.Began ? EventType.MouseDown : end ? EventType.MouseUp : EventType.MouseDrag;
                if (phase != TouchPhase.Stationary) events.Add(new Event { type = type, screenMouse = mouse });
            }
            Frame();
        }

        static ButtonControl PadButton(string name)
        {
            Gamepad p = Gamepad.current;
            switch ((name ?? "").ToLowerInvariant())
            {
                case "south": return p.buttonSouth;
                case "east": return p.buttonEast;
                case "west": return p.buttonWest;
                case "north": return p.buttonNorth;
                case "start": return p.startButton;
                case "select": return p.selectButton;
                case "up": return p.dpad.up;
                case "down": return p.dpad.down;
                case "left": return p.dpad.left;
                case "right": return p.dpad.right;
                default: throw new ArgumentException("Unknown pad button \"" + name + "\": South, East, West, North, Start, Select, Up, Down, Left, Right.");
            }
        }

        public static void Pad(string button) { PadHold(button); Frame(); PadRelease(button); Frame(); }
        // On tvOS a Back press (East, Start or Select) that the app allows to exit goes to the system, which leaves the game.
        public static void PadHold(string button)
        {
            ButtonControl b = PadButton(button);
            Gamepad p = Gamepad.current;
            if (Application.platform == RuntimePlatform.tvOS && tvOS.Remote.allowExitToHome && (b == p.buttonEast || b == p.startButton || b == p.selectButton))
            {
                wentHome = true;
                Quit();
            }
            else b.Set(true);
        }
        public static void PadRelease(string button) => PadButton(button).Set(false);
        public static void PadStick(float x, float y) => Gamepad.current.leftStick.value = new Vector2(x, y);

        public static void Focus(bool focused)
        {
            Application.isFocused = focused;
            Runtime.Broadcast(Runtime.Msg.OnApplicationFocus, focused);
        }

        public static void Pause(bool paused) => Runtime.Broadcast(Runtime.Msg.OnApplicationPause, paused);

        // OnApplicationQuit, then OnDisable and OnDestroy as everything is torn down; prefs are saved.
        public static void Quit()
        {
            if (quit) return;
            quit = true;
            Runtime.Broadcast(Runtime.Msg.OnApplicationQuit, null);
            PlayerPrefs.Save();
            Runtime.Clear();
        }

        public static string ScreenText()
        {
            var sb = new StringBuilder();
            foreach (DrawnItem d in drawn)
                if (d.Text.Length > 0 || d.Texture != null && d.Texture != "UnityWhite") sb.AppendLine(d.ToString());
            return sb.ToString();
        }

        public static string WorldText()
        {
            var sb = new StringBuilder();
            void Walk(Transform t, int depth)
            {
                Vector3 p = t.position;
                sb.Append(' ', depth * 2).Append(t.gameObject.name)
                  .AppendFormat(CultureInfo.InvariantCulture, " ({0:0.##}, {1:0.##}, {2:0.##})", p.x, p.y, p.z)
                  .AppendLine(t.gameObject.activeSelf ? "" : " [inactive]");
                foreach (Transform c in t.children) Walk(c, depth + 1);
            }
            foreach (GameObject root in new SceneManagement.Scene(1).GetRootGameObjects()) Walk(root.transform, 0);
            return sb.ToString();
        }

        const string Help = "Commands: frames N | key K | hold K | release K | click TEXT | click X Y | mouse down|move|up X Y | type TEXT"
            + " | screen | world | pad BUTTON | pad hold|release BUTTON | pad stick X Y | focus on|off | pause on|off | quit";

        // The console loop of the player: one command a line; acting commands run frames so their results show.
        // While no command is waiting, the game goes on at 60 frames a second of wall-clock time.
        public static void Run(TextReader input, TextWriter output)
        {
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() => { string read; while ((read = input.ReadLine()) != null) lines.Add(read); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            const double step = 1000.0 / 60;
            double next = step;
            while (!quit && !lines.IsCompleted)
            {
                if (!lines.TryTake(out string line, (int)Math.Max(0, Math.Ceiling(next - clock.Elapsed.TotalMilliseconds))))
                {
                    if (!lines.IsCompleted) Frame();
                    next = Math.Max(next + step, clock.Elapsed.TotalMilliseconds);
                    continue;
                }
                line = line.Trim();
                if (line.Length > 0)
                {
                    try { Command(line, output); }
                    catch (ArgumentException e) { output.WriteLine(e.Message); }
                    output.Flush();
                }
                next = clock.Elapsed.TotalMilliseconds + step;
            }
            if (wentHome) output.WriteLine("Back on the remote: the game left for the home screen.");
            Quit();
        }

        static float Num(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        static bool IsNum(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        static KeyCode Key(string s)
        {
            if (Enum.TryParse(s, true, out KeyCode k) && Enum.IsDefined(typeof(KeyCode), k) && !IsNum(s)) return k;
            throw new ArgumentException("Unknown key \"" + s + "\" (use a KeyCode name such as Space, Return, Escape, A, Alpha1, LeftArrow).");
        }
        static bool On(string s)
        {
            if (s == "on") return true;
            if (s == "off") return false;
            throw new ArgumentException("Use on or off.");
        }

        static void Command(string line, TextWriter output)
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string verb = w[0].ToLowerInvariant(), rest = line.Substring(w[0].Length).Trim();
            int n = w.Length;
            if (verb == "frames" && n == 2 && int.TryParse(w[1], out int count)) Frames(count);
            else if (verb == "key" && n == 2) Tap(Key(w[1]));
            else if (verb == "hold" && n == 2) { KeyDown(Key(w[1])); Frame(); }
            else if (verb == "release" && n == 2) { KeyUp(Key(w[1])); Frame(); }
            else if (verb == "click" && n == 3 && IsNum(w[1]) && IsNum(w[2])) Click(Num(w[1]), Num(w[2]));
            else if (verb == "click" && n > 1) { if (!Click(rest)) output.WriteLine("Nothing drawn matches \"" + rest + "\"."); }
            else if (verb == "mouse" && n == 4 && IsNum(w[2]) && IsNum(w[3]))
            {
                float x = Num(w[2]), y = Num(w[3]);
                // Without a mouse (phones, tablets) the first finger stands in for it.
                bool touch = Mouse.current == null;
                if (w[1] == "down") { if (touch) Touch(0, TouchPhase.Began, x, y); else MouseDown(x, y); }
                else if (w[1] == "move") { if (touch) Touch(0, TouchPhase.Moved, x, y); else MouseMove(x, y); }
                else if (w[1] == "up") { if (touch) Touch(0, TouchPhase.Ended, x, y); else MouseUp(x, y); }
                else output.WriteLine(Help);
            }
            else if (verb == "type" && rest.Length > 0) Type(rest);
            else if (verb == "screen" && n == 1) output.Write(ScreenText());
            else if (verb == "world" && n == 1) output.Write(WorldText());
            else if (verb == "pad" && n == 2) Pad(w[1]);
            else if (verb == "pad" && n == 3 && w[1] == "hold") { PadHold(w[2]); Frame(); }
            else if (verb == "pad" && n == 3 && w[1] == "release") { PadRelease(w[2]); Frame(); }
            else if (verb == "pad" && n == 4 && w[1] == "stick" && IsNum(w[2]) && IsNum(w[3])) { PadStick(Num(w[2]), Num(w[3])); Frame(); }
            else if (verb == "focus" && n == 2) { Focus(On(w[1])); Frame(); }
            else if (verb == "pause" && n == 2) { Pause(On(w[1])); Frame(); }
            else if (verb == "quit" && n == 1) Quit();
            else output.WriteLine(Help);
        }
    }
}
