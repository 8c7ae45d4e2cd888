using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// One merged gamepad sample. MM2RemoteDriver.Read fills it from every connected pad.
    /// </summary>
    public struct MM2RemoteFrame
    {
        public bool Connected;
        public bool Up;
        public bool Down;
        public bool Left;
        public bool Right;
        public bool Select;
        public bool PlayPause;
        public bool Back;
    }

    /// <summary>
    /// Turns remote frames into button edges and discrete focus steps.
    /// </summary>
    public sealed class MM2RemoteInput
    {
        // A held direction steps once at once, again after 0.4 s, then every 0.12 s.
        public const float RepeatDelay = 0.4f;
        public const float RepeatEvery = 0.12f;

        public readonly struct Button
        {
            public readonly bool Pressed;
            public readonly bool Held;

            public Button(bool pressed, bool held)
            {
                Pressed = pressed;
                Held = held;
            }

            // Pressed is true only on the frame the button goes down.
            public Button Next(bool down)
            {
                return new Button(down && !Held, down);
            }
        }

        struct Repeat
        {
            int direction;
            float wait;

            public int Next(int held, float dt)
            {
                if (held != direction)
                {
                    direction = held;
                    wait = RepeatDelay;
                    return held;
                }
                if (held == 0)
                    return 0;
                wait -= dt;
                if (wait > 0f)
                    return 0;
                wait += RepeatEvery;
                return held;
            }
        }

        Repeat repeatX;
        Repeat repeatY;

        public Button Up { get; private set; }
        public Button Down { get; private set; }
        public Button Left { get; private set; }
        public Button Right { get; private set; }
        public Button Select { get; private set; }
        public Button PlayPause { get; private set; }
        public Button Back { get; private set; }
        public int StepX { get; private set; }
        public int StepY { get; private set; }
        public bool Connected { get; private set; }

        public void Update(MM2RemoteFrame frame, float dt)
        {
            Connected = frame.Connected;
            Up = Up.Next(frame.Up);
            Down = Down.Next(frame.Down);
            Left = Left.Next(frame.Left);
            Right = Right.Next(frame.Right);
            Select = Select.Next(frame.Select);
            PlayPause = PlayPause.Next(frame.PlayPause);
            Back = Back.Next(frame.Back);
            // Down and Right are positive, as on the keyboard pages.
            StepX = repeatX.Next((frame.Right ? 1 : 0) - (frame.Left ? 1 : 0), dt);
            StepY = repeatY.Next((frame.Down ? 1 : 0) - (frame.Up ? 1 : 0), dt);
        }
    }

    /// <summary>
    /// Focus and pause as the app reports them. The default is inactive until the first Sync.
    /// </summary>
    public struct MM2RemoteAppState
    {
        bool focused;
        bool paused;

        public bool Active
        {
            get { return focused && !paused; }
        }

        public void Sync(bool isFocused)
        {
            focused = isFocused;
        }

        public void Focus(bool value)
        {
            focused = value;
        }

        public void Pause(bool value)
        {
            paused = value;
        }
    }

    /// <summary>
    /// What the remote may read and do in a duel. MM2RemoteDriver.DuelPort implements it.
    /// </summary>
    internal interface IMM2RemoteDuel
    {
        bool CanAct { get; }
        bool PointerAimHeld { get; }
        bool IsFinished { get; }
        int MatchId { get; }
        int TurnNumber { get; }
        int ActivePlayer { get; }
        float AimDegrees { get; }
        float Power { get; }
        void SetAim(float degrees, float power);
        void MoveActive(float distance);
        bool Fire();
        MM2Duel.AimSnapshot CaptureAim();
        void RestoreAim(MM2Duel.AimSnapshot aim);
        void Rematch();
    }

    /// <summary>
    /// Play with a remote: Left and Right aim, Up and Down walk, holding Select or PlayPause
    /// charges the power and releasing fires.
    /// </summary>
    public sealed class MM2RemoteGameplay
    {
        // Aim and walk at the keyboard's rates. A charge sweeps 10..100 in 1.5 s.
        public const float AimRate = 30f;
        public const float WalkRate = 2.5f;
        public const float ChargeRate = 60f;

        MM2Duel.AimSnapshot saved;
        int match;
        int turn;
        int player;
        float power;
        float sweep;

        public bool Charging { get; private set; }

        internal void Step(IMM2RemoteDuel port, MM2RemoteInput input, float dt, bool allowed)
        {
            if (port == null)
            {
                Charging = false;
                return;
            }
            // A charge from another match, turn or carrier is dropped without a restore, which
            // would write into whichever carrier is active now.
            if (Charging && !SameTurn(port))
                Charging = false;
            if (!allowed || port.PointerAimHeld)
            {
                Cancel(port, "blocked");
                return;
            }
            if (port.IsFinished)
            {
                if (input.Select.Pressed)
                    port.Rematch();
                return;
            }
            if (!port.CanAct)
            {
                Cancel(port, "blocked");
                return;
            }
            int aim = (input.Right.Held ? 1 : 0) - (input.Left.Held ? 1 : 0);
            if (aim != 0)
                port.SetAim(port.AimDegrees + aim * AimRate * dt, port.Power);
            // Up walks toward +x like D on the keyboard, Down toward -x.
            int walk = (input.Up.Held ? 1 : 0) - (input.Down.Held ? 1 : 0);
            if (walk != 0)
                port.MoveActive(walk * WalkRate * dt);
            if (Charging)
            {
                if (input.Select.Held || input.PlayPause.Held)
                {
                    // The power ping-pongs and rests one frame on each end, so 100 reads MAX.
                    power += sweep * ChargeRate * dt;
                    if (power >= 100f)
                    {
                        power = 100f;
                        sweep = -1f;
                    }
                    else if (power <= 10f)
                    {
                        power = 10f;
                        sweep = 1f;
                    }
                    port.SetAim(port.AimDegrees, power);
                    return;
                }
                Charging = false;
                // A refused shot gives back the aim from before the charge.
                if (!port.Fire())
                    port.RestoreAim(saved);
                return;
            }
            // Only a fresh press starts a charge, so a hold carried over from the menu cannot.
            if (input.Select.Pressed || input.PlayPause.Pressed)
            {
                saved = port.CaptureAim();
                match = port.MatchId;
                turn = port.TurnNumber;
                player = port.ActivePlayer;
                power = 10f;
                sweep = 1f;
                Charging = true;
                port.SetAim(port.AimDegrees, power);
            }
        }

        /// <summary>
        /// Ends a charge and restores the aim captured when it began. The reason only names the
        /// caller; the port may be null.
        /// </summary>
        internal void Cancel(IMM2RemoteDuel port, string reason)
        {
            if (Charging && port != null && SameTurn(port))
                port.RestoreAim(saved);
            Charging = false;
        }

        bool SameTurn(IMM2RemoteDuel port)
        {
            return port.MatchId == match && port.TurnNumber == turn && port.ActivePlayer == player;
        }
    }

    /// <summary>
    /// Remote focus on the menu pages. Every move clamps; nothing wraps.
    /// </summary>
    public static class MM2RemoteFocus
    {
        public enum Online { Field, Connect, Retry }

        // The crew grid is drawn three columns wide.
        public const int CrewColumns = 3;

        // 0..2 are the mode buttons top to bottom, 3 is the settings gear below them.
        public static int Main(int current, int stepY)
        {
            return Mathf.Clamp(current + stepY, 0, 3);
        }

        public static int Crew(int cursor, int stepX, int stepY, int count)
        {
            int rows = (count + CrewColumns - 1) / CrewColumns;
            int col = Mathf.Clamp(cursor % CrewColumns + stepX, 0, CrewColumns - 1);
            int row = Mathf.Clamp(cursor / CrewColumns + stepY, 0, rows - 1);
            return Mathf.Min(row * CrewColumns + col, count - 1);
        }

        /// <summary>
        /// Retry sits in the own-room card above the row of the join field and Join. Focus leaves
        /// Retry once it is no longer offered.
        /// </summary>
        public static Online OnlineMove(Online current, int stepX, int stepY, bool retryOffered)
        {
            if (current == Online.Retry)
                return !retryOffered || stepY > 0 ? Online.Field : Online.Retry;
            if (stepY < 0 && retryOffered)
                return Online.Retry;
            if (stepX > 0)
                return Online.Connect;
            if (stepX < 0)
                return Online.Field;
            return current;
        }
    }
}
