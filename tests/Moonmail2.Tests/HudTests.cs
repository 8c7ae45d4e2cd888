/*
 * Check the in-match HUD: the health tags, the wind and power readouts, the arrow buttons that
 * walk the active carrier, the gear's match sheet and the finish card. The first tests run a full
 * Pass and Play match driven by Player input, and the later ones call MM2CarrierOverlay and
 * MM2CarrierMoveButtons directly. HUD rects are kept in logical units and scaled by LastScale into
 * screen pixels, so every simulated press multiplies by that scale. Walking spends a budget of 3
 * moves per turn, and the arrow tests measure that budget against carrier positions.
 */
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class HudTests
    {
        /// <summary>
        /// Starts a Pass and Play crew match on Classic Standard and runs up to 600 frames until
        /// the arrows are enabled, so callers begin on a turn where the carrier can walk.
        /// </summary>
        static MM2Duel StartPassAndPlay(out MM2Hud hud)
        {
            GameObject game = TestGame.Start();
            MM2Menu menu = game.GetComponent<MM2Menu>();
            Assert.True(Player.Click("Pass and Play"));
            Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay },
                new[] { CarrierKind.Cargo, CarrierKind.Tuck }, "classic", MM2TerrainKind.Standard));
            hud = game.GetComponent<MM2Hud>();
            for (int i = 0; i < 600 && !hud.ArrowsEnabled; i++) Player.Frame();
            Assert.True(hud.ArrowsEnabled);
            return game.GetComponent<MM2Duel>();
        }

        /// <summary>
        /// Scales the logical rect's centre by the HUD's last scale to get the screen point Player
        /// expects.
        /// </summary>
        static void Press(MM2Hud hud, Rect logical, bool down)
        {
            float s = hud.LastScale;
            if (down) Player.MouseDown(logical.center.x * s, logical.center.y * s);
            else Player.MouseUp(logical.center.x * s, logical.center.y * s);
        }

        [Fact]
        public void AMatchShowsFourFullBatteriesTheWindAndTheActivePowerAndAngle()
        {
            MM2Duel duel = StartPassAndPlay(out MM2Hud hud);
            string screen = Player.ScreenText();
            // Four carriers give four tags, and each starts at 100 health.
            Assert.Equal(4, hud.DrawnTags);
            for (int i = 0; i < 4; i++) Assert.Equal(100, hud.DrawnHealth(i));
            Assert.True(hud.TagTextFits);
            Assert.Contains("100%", screen);
            Assert.Equal(duel.WindLevel, hud.DrawnWindLevel);
            // The wind is shown as the percentage WindPercent computes from the duel's wind level.
            Assert.Contains(MM2Hud.WindPercent(duel.WindLevel) + "%", screen);
            Assert.True(hud.PowerBadgeShown);
            Assert.Equal(duel.ActivePlayer, hud.PowerBadgeUnit);
            Assert.Contains(Mathf.RoundToInt(duel.AimDegrees) + "°", screen);
            Assert.True(hud.ReadoutFits);
            Assert.Equal(duel.ActivePlayer, hud.DrawnTurnMarkerUnit);
        }

        [Fact]
        public void HoldingTheRightArrowWalksUntilReleasedOrOutOfMoves()
        {
            MM2Duel duel = StartPassAndPlay(out MM2Hud hud);
            int unit = duel.ActivePlayer;
            float start = duel.CarrierPosition(unit).x;
            Press(hud, hud.RightArrowRect, true);
            // 24 frames of holding walk the carrier between 0.6 and 1.2 units to the right, and
            // releasing ends the walk.
            Player.Frames(24);
            Press(hud, hud.RightArrowRect, false);
            float walked = duel.CarrierPosition(unit).x - start;
            Assert.InRange(walked, .6f, 1.2f);
            Assert.False(hud.MoveButtons.Active);
            // Ten more frames must not move the carrier, and the budget of 3 must have dropped by
            // exactly the distance walked.
            Player.Frames(10);
            Assert.Equal(start + walked, duel.CarrierPosition(unit).x, 3);
            Assert.Equal(3f - walked, duel.MovesRemaining, 2);

            // A tap walks one short fixed step.
            Vector2 tap = hud.RightArrowRect.center * hud.LastScale;
            // A click, a press and release together, walks only TapStep.
            Player.Click(tap.x, tap.y);
            Player.Frames(10);
            Assert.Equal(start + walked + MM2CarrierMoveButtons.TapStep, duel.CarrierPosition(unit).x, 3);
            walked += MM2CarrierMoveButtons.TapStep;

            Press(hud, hud.RightArrowRect, true);
            // Holding for 120 frames spends the rest of the budget, so the walk stops at 0 moves
            // left, exactly 3 units from the start.
            Player.Frames(120);
            Assert.Equal(0f, duel.MovesRemaining, 3);
            Assert.False(hud.MoveButtons.Active);
            Assert.Equal(start + 3f, duel.CarrierPosition(unit).x, 2);
            Press(hud, hud.RightArrowRect, false);
        }

        [Fact]
        public void TheGearOpensTheSheetAndRematchStartsOver()
        {
            MM2Duel duel = StartPassAndPlay(out MM2Hud hud);
            int unit = duel.ActivePlayer;
            float start = duel.CarrierPosition(unit).x;
            // Walking with the D key spends some moves, so the rematch has something to restore.
            Player.KeyDown(KeyCode.D); Player.Frames(20); Player.KeyUp(KeyCode.D); Player.Frame();
            Assert.True(duel.MovesRemaining < 3f);
            Vector2 gear = hud.LastLayout.Gear.center * hud.LastScale;
            Player.Click(gear.x, gear.y);
            Assert.True(hud.MatchSheetOpen);
            Assert.True(Player.Click("Rematch"));
            Assert.False(hud.MatchSheetOpen);
            // Rematch puts back the full 3 moves and the carrier's starting position.
            Assert.Equal(3f, duel.MovesRemaining);
            Assert.Equal(start, duel.CarrierPosition(unit).x, 3);
        }

        // Aims the active carrier at its nearest opponent: the angle and power whose arc passes
        // closest to the target's centre before it meets the ground.
        static void ShootNearest(MM2Duel duel)
        {
            Vector2 target = (Vector2)duel.CarrierPosition(duel.NearestOpponent(duel.ActivePlayer)) + new Vector2(0f, 1.1f);
            float best = float.MaxValue, bestAngle = 45f, bestPower = 50f;
            // Grid search over 15 angles (10 to 80 in steps of 5) and 91 powers (10 to 100). Each
            // arc is simulated in steps of 1/30 s for up to 8 s.
            for (int a = 10; a <= 80; a += 5)
                for (int p = 10; p <= 100; p++)
                {
                    duel.SetAim(a, p);
                    Vector2 origin = duel.MuzzlePosition, v = duel.LaunchVelocity, last = origin;
                    for (float t = 1f / 30f; t < 8f; t += 1f / 30f)
                    {
                        Vector2 q = MM2Ballistics.Position(origin, v, t, duel.Wind);
                        float d = (q - target).magnitude;
                        if (d < best) { best = d; bestAngle = a; bestPower = p; }
                        // Each step tests the segment from the previous sample, so the search for
                        // an arc stops where it meets the ground.
                        if (duel.SweepGround(last, q, out _)) break;
                        last = q;
                    }
                }
            duel.SetAim(bestAngle, bestPower);
            Assert.True(duel.Fire());
        }

        [Fact]
        public void AfterTheLastKnockoutTheFinishCardNamesTheWinnerAndRematchStartsAgain()
        {
            MM2Duel duel = StartPassAndPlay(out MM2Hud hud);
            // Up to 16 shots. After each one, frames run (up to 3000) until the match ends or the
            // next carrier can act.
            for (int shot = 0; shot < 16 && !duel.IsFinished; shot++)
            {
                ShootNearest(duel);
                for (int i = 0; i < 3000 && !duel.IsFinished && !duel.CanAct; i++) Player.Frame();
            }
            Assert.True(duel.IsFinished);
            Player.Frame();
            Assert.Contains(duel.Winner == 0 ? "Player 1 wins!" : "Player 2 wins!", Player.ScreenText());
            Assert.Contains("KO", Player.ScreenText());
            // Rematch from the finish card resets the turn number and all four health values.
            Assert.True(Player.Click("Rematch"));
            Assert.False(duel.IsFinished);
            Assert.Equal(1, duel.TurnNumber);
            for (int i = 0; i < 4; i++) Assert.Equal(100f, duel.Health(i));
        }

        /// <summary>
        /// The overlay layout for a 1440 by 900 canvas, the same as the default Screen size.
        /// </summary>
        static readonly MM2CarrierOverlay.Layout Canvas = MM2CarrierOverlay.Compute(new Rect(0, 0, 1440, 900));

        [Fact]
        public void SeparatePushesOverlappingTagsApartSidewaysWithinTheWorld()
        {
            // Tags 0, 1 and 5 start overlapping near x 700. Tags 2 and 3 overlap near the right
            // edge, where 1380 plus 78 already runs past 1440. Tag 4 stands alone lower down.
            var tags = new[] { new Rect(700, 400, 78, 22), new Rect(720, 400, 78, 22), new Rect(1380, 400, 78, 22),
                new Rect(1360, 410, 78, 22), new Rect(700, 600, 78, 22), new Rect(705, 400, 78, 22) };
            // Tag 5 is marked unused, so Separate must leave it in place even though it overlaps
            // tag 0.
            var used = new[] { true, true, true, true, true, false };
            MM2CarrierOverlay.Separate(tags, used, 6, in Canvas);
            for (int i = 0; i < 5; i++)
            {
                Assert.InRange(tags[i].xMin, 0f, 1440f - tags[i].width);
                for (int j = i + 1; j < 5; j++) Assert.False(tags[i].Overlaps(tags[j]), i + " overlaps " + j);
            }
            // The overlapping pair near x 700 is pushed apart sideways, with tag 0 moving left and
            // tag 1 moving right.
            Assert.True(tags[0].x < 700 && tags[1].x > 720);
            Assert.Equal(new Rect(700, 600, 78, 22), tags[4]);
            Assert.Equal(new Rect(705, 400, 78, 22), tags[5]);
        }

        [Fact]
        public void TagsSitAboveTheBodyAndFlipBelowAtTheTop()
        {
            // A body at y 600 and 40 wide gets its tag above it, ending at or above 600 and
            // centred at 500 + 20 = 520.
            Rect low = MM2CarrierOverlay.HealthTag(new Rect(500, 600, 40, 60), 78, in Canvas, out bool lowFlipped);
            // A body at y 10 has no room above, so its tag flips below the body's bottom edge at
            // 10 + 60 = 70.
            Rect high = MM2CarrierOverlay.HealthTag(new Rect(500, 10, 40, 60), 78, in Canvas, out bool highFlipped);
            Assert.False(lowFlipped);
            Assert.True(low.yMax <= 600 && low.center.x == 520);
            Assert.True(highFlipped);
            Assert.True(high.yMin >= 70);
        }

        /// <summary>
        /// Health is shown rounded up, so 0.3 reads as 1. A carrier is knocked out when it is no
        /// longer living or its health is 0.
        /// </summary>
        [Theory]
        [InlineData(100f, true, 100, false)]
        [InlineData(.3f, true, 1, false)]
        [InlineData(0f, true, 0, true)]
        [InlineData(40f, false, 40, true)]
        public void HealthRoundsUpAndKnockoutNeedsDeathOrEmpty(float hp, bool living, int shown, bool ko)
        {
            Assert.Equal(shown, MM2CarrierOverlay.HealthNumber(hp));
            Assert.Equal(ko, MM2CarrierOverlay.KnockedOut(living, hp));
        }

        static readonly Rect Capture = new Rect(0, 0, 80, 70);

        [Fact]
        public void ArrowHoldWalksAtWalkSpeedPausesForKeysAndEndsOnRelease()
        {
            // Thirty ticks of 1/60 s make half a second, so a total of -1.25 means walking 2.5
            // units per second to the left.
            var b = new MM2CarrierMoveButtons();
            b.Press(-1, Capture, 1, 1, 0);
            float total = 0f;
            for (int i = 0; i < 30; i++) total += b.Tick(1f / 60f, null, 1, 1, 0, false);
            Assert.Equal(-1.25f, total, 3);
            // With its last argument true, the tick moves nothing, which is the pause for keys
            // named in the test.
            Assert.Equal(0f, b.Tick(1f / 60f, null, 1, 1, 0, true));
            // Track(false) also stops movement until Track(true) resumes it.
            b.Track(false);
            Assert.Equal(0f, b.Tick(1f / 60f, null, 1, 1, 0, false));
            b.Track(true);
            // Limit caps the next step at 0.01, well below the 2.5 / 60, about 0.042, that a free
            // tick would move.
            b.Limit(.01f);
            Assert.Equal(-.01f, b.Tick(1f / 60f, null, 1, 1, 0, false), 5);
            b.Release(true, 2f);
            Assert.False(b.Active);
        }

        [Fact]
        public void ArrowReleaseOutsideCancelBlockersAndBlockedWalksEndTheWalk()
        {
            var b = new MM2CarrierMoveButtons();
            b.Press(1, Capture, 1, 1, 0);
            // A press in the other direction while a walk is active is refused.
            Assert.False(b.Press(-1, Capture, 1, 1, 0));
            // A release outside the button ends the walk without moving the carrier.
            b.Release(false, 3f);
            Assert.False(b.Active);
            Assert.Equal(0f, b.Tick(1f / 60f, null, 1, 1, 0, false));

            b.Press(1, Capture, 1, 1, 0);
            // Cancel clears the press entirely, including Inside and the direction.
            b.Cancel("focus");
            Assert.False(b.Active || b.Inside);
            Assert.Equal(0, b.Direction);

            b.Press(1, Capture, 1, 1, 0);
            // With 2 and 1 in place of 1 and 0, the first tick moves nothing and ends the walk,
            // the blocker case named in the test.
            Assert.Equal(0f, b.Tick(1f / 60f, null, 1, 2, 1, false));
            Assert.False(b.Active);

            b.Press(1, Capture, 1, 1, 0);
            // Reporting 0 actual movement for a requested step ends the walk, as happens when the
            // carrier is blocked.
            b.ReportMovement(b.Tick(1f / 60f, null, 1, 1, 0, false), 0f);
            Assert.False(b.Active);
        }

        [Fact]
        public void PressesOnTheCarrierFootprintStayWithTheWorld()
        {
            var b = new MM2CarrierMoveButtons();
            Rect left = MM2CarrierMoveButtons.Hit(new Rect(100, 100, 64, 50)), right = MM2CarrierMoveButtons.Hit(new Rect(240, 100, 64, 50));
            Rect footprint = new Rect(170, 90, 64, 70);
            // A point inside the left button presses left and captures that button's hit rect.
            Assert.Equal(-1, b.PressDirection(new Vector2(130, 120), left, right, footprint, out Rect capture));
            Assert.Equal(left, capture);
            // At x 172 the point lies on the carrier footprint (x 170 to 234), so the press stays
            // with the world and gives direction 0.
            Assert.Equal(0, b.PressDirection(new Vector2(172, 120), left, right, footprint, out _));
            // OwnsPress claims a point on the right button only when its last argument is true.
            Assert.True(b.OwnsPress(new Vector2(250, 120), left, right, footprint, true));
            Assert.False(b.OwnsPress(new Vector2(250, 120), left, right, footprint, false));
            // Hit of an empty rect gives an empty rect.
            Assert.Equal(default(Rect), MM2CarrierMoveButtons.Hit(default));
        }
    }
}
