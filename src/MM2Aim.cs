using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    /// <summary>
    /// Slingshot aiming with the pointer. A press on the active carrier latches it; pulling away
    /// aims opposite the pull, with power 100 at FullPull body heights of pull. A pull too short
    /// for MinimumPower is slack. Releasing an armed pull fires; releasing slack, Escape or the
    /// right button cancels and restores the aim. The duel adds it and leaves the aim guide to it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2DragLaunch : MonoBehaviour
    {
        public const float FullPull = 2f;
        public const float MinimumPower = 20f;
        // Two seconds of forecast, one point per 1/60 s.
        private const int ArcPoints = 120;
        private MM2Duel duel;
        private MM2Hud hud;
        private bool wasDown, held, armed;
        private int unit;
        private Vector3 rootOffset;
        private MM2Duel.AimSnapshot captured;
        private LineRenderer arc;
        private readonly Vector3[] arcPoints = new Vector3[ArcPoints];

        /// <summary>
        /// The HUD's power meter, read live from the duel and the pull. Fill follows Power mapped
        /// from 10..100, or the drag strength in drag aim.
        /// </summary>
        public MM2PowerMeter.Reading PowerReading
        {
            get
            {
                if (duel == null) duel = GetComponent<MM2Duel>();
                if (duel == null) return default(MM2PowerMeter.Reading);
                float strength = duel.DragStrength;
                float fill = strength >= 0f ? strength : Mathf.InverseLerp(10f, 100f, duel.Power);
                return MM2PowerMeter.Evaluate(held, held && !armed, strength, fill, duel.CanAct,
                    duel.IsComputerTurn, duel.IsFlying, false, duel.IsFinished, duel.InputBlocked);
            }
        }

        void Update()
        {
            if (duel == null) duel = GetComponent<MM2Duel>();
            if (hud == null) hud = GetComponent<MM2Hud>();
            Vector2 pixel;
            bool cancel;
            bool down = ReadPointer(out pixel, out cancel);
            bool pressed = down && !wasDown, released = !down && wasDown;
            wasDown = down;
            if (duel == null) return;
            if (!held)
            {
                if (pressed && !cancel) Begin(pixel);
                return;
            }
            Vector2 anchor;
            float bodyPixels;
            int facing;
            // The duel clears the flags itself when the turn is interrupted or over.
            if (!duel.PointerAimHeld) Drop();
            else if (cancel || Input.GetKeyDown(KeyCode.Escape) ||
                     !duel.TryHeldDragAnchor(unit, rootOffset, out anchor, out bodyPixels, out facing)) Cancel();
            else
            {
                Pull(anchor, bodyPixels, facing, pixel);
                if (released) Release();
            }
        }

        void LateUpdate()
        {
            if (duel == null) return;
            // The duel skips its own guide refresh while this component is enabled.
            duel.RefreshAimGuide();
            int used = held && armed ? duel.ForecastOriginalDragArc(arcPoints, 0f) : 0;
            if (used < 2)
            {
                HideArc();
                return;
            }
            if (arc == null) CreateArc();
            arc.positionCount = used;
            for (int i = 0; i < used; i++) arc.SetPosition(i, arcPoints[i]);
            arc.enabled = true;
        }

        void OnDisable()
        {
            if (held) Cancel();
            wasDown = false;
        }

        void OnDestroy()
        {
            if (arc != null) Destroy(arc.gameObject);
        }

        /// <summary>
        /// Screen pixels, origin bottom left. The mouse when there is one, else the first touch.
        /// </summary>
        private static bool ReadPointer(out Vector2 pixel, out bool cancel)
        {
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                pixel = mouse.position.ReadValue();
                cancel = mouse.rightButton.isPressed;
                return mouse.leftButton.isPressed;
            }
            pixel = Vector2.zero;
            cancel = false;
            if (Input.touchCount == 0) return false;
            Touch touch = Input.GetTouch(0);
            pixel = touch.position;
            return touch.phase != TouchPhase.Ended && touch.phase != TouchPhase.Canceled;
        }

        /// <summary>
        /// Starts only on a press within one body height of the active carrier's centre that the
        /// HUD does not own, while the duel takes input.
        /// </summary>
        private void Begin(Vector2 pixel)
        {
            Vector2 anchor;
            float bodyPixels;
            int facing;
            if (!duel.CanAct || duel.PointerAimHeld || duel.RemoteOwnsInput ||
                hud != null && hud.OwnsPointer(pixel) ||
                !duel.TryDragAnchor(out anchor, out bodyPixels, out facing) ||
                Vector2.Distance(pixel, anchor) > bodyPixels / MM2CameraFraming.PullPixelScale ||
                !duel.TryLatchDragAnchor(anchor, out unit, out rootOffset)) return;
            captured = duel.CaptureAim();
            held = true;
            armed = false;
            duel.PointerAimHeld = true;
            duel.PointerAimArmed = false;
        }

        /// <summary>
        /// The parcel flies opposite the pull: the angle comes from anchor minus pointer, mirrored
        /// by facing, and the power from its length over bodyPixels.
        /// </summary>
        private void Pull(Vector2 anchor, float bodyPixels, int facing, Vector2 pixel)
        {
            Vector2 pull = anchor - pixel;
            float power = 100f * pull.magnitude / (FullPull * bodyPixels);
            armed = power >= MinimumPower;
            duel.PointerAimArmed = armed;
            if (armed) duel.SetOriginalDragAim(Mathf.Atan2(pull.y, pull.x * facing) * Mathf.Rad2Deg, power);
            else duel.RestoreAim(captured);
        }

        private void Release()
        {
            if (!armed)
            {
                Cancel();
                return;
            }
            // Fire is refused while the pointer aim is held, so the flags clear first.
            End();
            duel.Fire();
        }

        private void Cancel()
        {
            duel.RestoreAim(captured);
            End();
        }

        private void End()
        {
            Drop();
            duel.PointerAimHeld = false;
            duel.PointerAimArmed = false;
        }

        private void Drop()
        {
            held = armed = false;
            HideArc();
        }

        private void HideArc()
        {
            if (arc != null) arc.enabled = false;
        }

        private void CreateArc()
        {
            var line = new GameObject("Drag arc");
            line.transform.SetParent(transform, false);
            arc = line.AddComponent<LineRenderer>();
            arc.sharedMaterial = MM2Meshes.Paint(new Color(1f, 0.78f, 0.52f));
            arc.useWorldSpace = true;
            arc.startWidth = arc.endWidth = 0.06f;
            arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            arc.receiveShadows = false;
        }
    }

    /// <summary>
    /// The shot readout's state. Idle is "no reading"; Aim is the resting power; Charge and Max a
    /// pull or charge in progress; Slack a pull too short to fire, which releases as a cancel.
    /// </summary>
    public static class MM2PowerMeter
    {
        public enum Mode
        {
            Idle,
            Aim,
            Charge,
            Max,
            Slack
        }

        public struct Reading
        {
            public Mode Mode;
            public float Fill;
            public bool Live;
            public string Caption;
        }

        /// <summary>
        /// Live only while the player can act on a ready turn. While a pull is held the fill is
        /// the pull's strength when there is one (not negative), else fill.
        /// </summary>
        public static Reading Evaluate(bool held, bool cancelling, float strength, float fill, bool canAct,
            bool computerTurn, bool flying, bool charging, bool finished, bool blocked)
        {
            var reading = new Reading { Mode = Mode.Idle, Fill = held && strength >= 0f ? strength : fill, Caption = "" };
            if (!canAct || computerTurn || flying || finished || blocked) return reading;
            reading.Live = true;
            if (held && cancelling)
            {
                reading.Mode = Mode.Slack;
                reading.Caption = "CANCEL";
            }
            else if (held || charging)
            {
                bool full = reading.Fill >= 1f;
                reading.Mode = full ? Mode.Max : Mode.Charge;
                reading.Caption = full ? "MAX" : "CHARGE";
            }
            else
            {
                reading.Mode = Mode.Aim;
                reading.Caption = "AIM";
            }
            return reading;
        }
    }

    /// <summary>
    /// Optional aim-guide diagnostics: the duel reports each late guide refresh when this
    /// component is present. Nothing in the game adds it or reads a report, so it keeps none.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2ControlTelemetry : MonoBehaviour
    {
        /// <summary>
        /// elapsedTicks are Stopwatch ticks spent tracing; 0 when the cached guide was kept.
        /// </summary>
        public void GuideLate(bool traced, long elapsedTicks, int visibleDashes, Vector2 velocity)
        {
        }
    }
}
