/*
 * Drive a solo duel through simulated mouse and key input to check drag aiming. A press on the
 * active carrier starts a pull, moving the pointer sets angle and power from the pull vector, and
 * releasing fires. Escape or the right button drops the pull and puts the earlier aim back. The
 * helpers turn the carrier's world position into GUI pixels through the arena camera, because
 * Player's mouse calls take GUI coordinates.
 */
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class AimTests
    {
        // A screen point (origin bottom left) as GUI coordinates (origin top left).
        static Vector2 Gui(Vector2 screen) { return new Vector2(screen.x, Screen.height - screen.y); }

        // The active carrier's body centre, in GUI coordinates.
        static Vector2 CarrierOnScreen(MM2Duel duel)
        {
            return Gui(duel.ArenaCamera.WorldToScreenPoint(duel.CarrierPosition(duel.ActivePlayer) + Vector3.up * 1.1f));
        }

        [Fact]
        public void PullingBackFromTheCarrierAndReleasingFiresWithPowerFromThePull()
        {
            MM2Duel duel = RulesTests.StartSolo(out _);
            // TryDragAnchor reports the screen point the pull is measured from, the carrier body's
            // size in pixels and its facing, which must be 1 at the start of this duel.
            Assert.True(duel.TryDragAnchor(out Vector2 anchor, out float bodyPixels, out int facing));
            Assert.Equal(1, facing);
            Vector2 at = CarrierOnScreen(duel);
            Player.MouseDown(at.x, at.y);
            Assert.True(duel.PointerAimHeld);

            // Down and to the left, away from Team B: the parcel flies up and to the right.
            Vector2 pull = new Vector2(0.9f, 0.5f) * bodyPixels;
            Vector2 to = Gui(anchor - pull);
            Player.MouseMove(to.x, to.y);
            Assert.True(duel.PointerAimArmed);
            // The pull is about 1.03 body lengths (the square root of 0.81 plus 0.25), so power is
            // about 103 divided by FullPull, a percentage of a full pull.
            float power = 100f * pull.magnitude / (MM2DragLaunch.FullPull * bodyPixels);
            Assert.Equal(power, duel.Power, 1);
            // The launch points against the pull: atan2(0.5, 0.9) is about 29.1 degrees above the
            // horizontal, towards positive x.
            Assert.Equal(Mathf.Atan2(0.5f, 0.9f) * Mathf.Rad2Deg, duel.AimDegrees, 1);
            Assert.Equal(MM2PowerMeter.Mode.Charge, duel.GetComponent<MM2DragLaunch>().PowerReading.Mode);

            Player.MouseUp(to.x, to.y);
            Assert.False(duel.PointerAimHeld);
            Assert.Equal(1, duel.ShotsFired);
            // Launch speed scales linearly with power, so the fired speed must be MaxLaunchSpeed
            // times power over 100.
            Assert.Equal(MM2Duel.MaxLaunchSpeed * power / 100f, duel.LastLaunchVelocity.magnitude, 2);
            Assert.True(duel.LastLaunchVelocity.x > 0f);
        }

        [Fact]
        public void EscapeOrTheRightButtonCancelsThePullAndRestoresTheAim()
        {
            MM2Duel duel = RulesTests.StartSolo(out MM2Menu menu);
            float angle = duel.AimDegrees, power = duel.Power;
            Vector2 at = CarrierOnScreen(duel);
            // A press away from the carrier does not start a pull.
            Player.MouseDown(at.x + 300f, at.y);
            Assert.False(duel.PointerAimHeld);
            Player.MouseUp(at.x + 300f, at.y);

            Player.MouseDown(at.x, at.y);
            Player.MouseMove(at.x - 150f, at.y + 40f);
            Assert.NotEqual(power, duel.Power);
            Player.Tap(KeyCode.Escape);
            Assert.False(duel.PointerAimHeld);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            // Cancelling restores the angle and power from before the pull, and DragStrength must
            // then read -1.
            Assert.Equal((angle, power, -1f), (duel.AimDegrees, duel.Power, duel.DragStrength));
            Player.MouseUp(at.x - 150f, at.y + 40f);
            Assert.Equal(0, duel.ShotsFired);

            Player.MouseDown(at.x, at.y);
            Player.MouseMove(at.x - 150f, at.y + 40f);
            // Button 1, the right button, pressed mid-pull cancels it just as Escape did, and
            // releasing both buttons afterwards must not fire.
            Player.MouseDown(at.x - 150f, at.y + 40f, 1);
            Assert.False(duel.PointerAimHeld);
            Assert.Equal((angle, power), (duel.AimDegrees, duel.Power));
            Player.MouseUp(at.x - 150f, at.y + 40f, 1);
            Player.MouseUp(at.x - 150f, at.y + 40f);
            Assert.Equal(0, duel.ShotsFired);
        }
    }
}
