/*
 * Checks the game's rules. The first part runs a solo match against the computer and the
 * handedness setting. The rest calls pure helpers with fixed numbers: launch speed and its
 * inverse, solar wind levels, splash damage, shot-versus-body sweeps, and MM2Teams' turn order,
 * knockouts, winners, ownership and one-shot-per-turn rule. StartSolo opens the one-player page,
 * starts a classic Standard match and steps up to ten frames until the duel accepts input.
 * LandingX fires a fixed shot over flat ground to measure how wind moves the landing.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class RulesTests
    {
        // A Solo match on the classic heightfield, run until the human may act.
        internal static MM2Duel StartSolo(out MM2Menu menu)
        {
            GameObject game = TestGame.Start();
            menu = game.GetComponent<MM2Menu>();
            MM2Duel duel = game.GetComponent<MM2Duel>();
            menu.OpenOnePlayer();
            Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay },
                new[] { CarrierKind.Cargo, CarrierKind.Tuck }, "classic", MM2TerrainKind.Standard));
            // Steps at most ten frames; the assertion after the loop fails if input never opens.
            for (int i = 0; i < 10 && !duel.CanAct; i++) Player.Frame();
            Assert.True(duel.CanAct);
            return duel;
        }

        [Fact]
        public void InSinglePlayerTheComputerFiresBackAndTheTurnReturnsToYou()
        {
            MM2Duel duel = StartSolo(out _);
            // Space fires at once: ShotsFired is 1 on the same frame.
            Player.Tap(KeyCode.Space);
            Assert.Equal(1, duel.ShotsFired);
            // Up to 600 frames for the turn to pass to the computer's unit 2.
            for (int i = 0; i < 600 && !duel.IsComputerTurn; i++) Player.Frame();
            Assert.True(duel.IsComputerTurn);
            Assert.Equal(2, duel.ActivePlayer);
            // Team A's combined health before the computer shoots, to compare against afterwards.
            float teamA = duel.Health(0) + duel.Health(1);

            // Within five seconds of game time the computer has fired, and the turn comes back.
            for (int i = 0; i < 300 && duel.ShotsFired == 1; i++) Player.Frame();
            Assert.Equal(2, duel.ShotsFired);
            for (int i = 0; i < 600 && duel.IsComputerTurn; i++) Player.Frame();
            // Turn 3 goes to unit 1, team A's second carrier, following the 0, 2, 1, 3 order.
            Assert.Equal(3, duel.TurnNumber);
            Assert.Equal(1, duel.ActivePlayer);
            Assert.True(duel.CanAct);
            // It aimed at the nearest carrier of Team A and took battery off it.
            Assert.True(duel.Health(0) + duel.Health(1) < teamA);
        }

        [Fact]
        public void ARightHandedPlayerIsSavedAndStartsSinglePlayerOnTheRight()
        {
            MM2Duel duel = StartSolo(out MM2Menu menu);
            // The human starts on the left until right-handedness is set.
            Assert.False(duel.HumanOnRight);
            menu.SetRightHanded(true);
            Assert.Equal(1, PlayerPrefs.GetInt(MM2Handedness.PreferenceKey, 0));
            menu.OpenMain();
            menu.OpenOnePlayer();
            // The restarted duel puts team A's units right of team B's, and the launch velocity
            // points left.
            Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay },
                new[] { CarrierKind.Cargo, CarrierKind.Tuck }, "classic", MM2TerrainKind.Standard));
            Assert.True(duel.HumanOnRight);
            Assert.True(duel.CarrierPosition(0).x > duel.CarrierPosition(2).x);
            Assert.True(duel.CarrierPosition(1).x > duel.CarrierPosition(3).x);
            Assert.True(duel.LaunchVelocity.x < 0f);
            // Two flag combinations for which HumanStartsRight must return false.
            Assert.False(MM2Handedness.HumanStartsRight(true, true, true));
            Assert.False(MM2Handedness.HumanStartsRight(false, false, true));
        }

        [Fact]
        public void LaunchSpeedAndEquivalentPowerAgree()
        {
            // Angle 30, power 50, facing right gives a launch speed of 11.5.
            Assert.Equal(11.5f, MM2Ballistics.Launch(30f, 50f, 1).magnitude, 4);
            // EquivalentPower inverts the speed back to power: 37 in gives 37 out, whatever the
            // angle and facing.
            Assert.Equal(37f, MM2Ballistics.EquivalentPower(MM2Ballistics.Launch(62f, 37f, -1).magnitude), 3);
            Assert.True(MM2Ballistics.Launch(62f, 50f, -1).x < 0f);
        }

        static float LandingX(int windLevel)
        {
            // Fires from (10, 2) at 45 degrees and power 60, facing right.
            Vector2 origin = new Vector2(10f, 2f), velocity = MM2Ballistics.Launch(45f, 60f, 1);
            float wind = MM2SolarWind.Acceleration(windLevel);
            // Up to 2400 steps of 1/120 s, 20 s in all; NaN comes back when nothing is hit.
            for (int i = 0; i < 2400; i++)
            {
                Vector2 a = MM2Ballistics.Position(origin, velocity, i / 120f, wind);
                Vector2 b = MM2Ballistics.Position(origin, velocity, (i + 1) / 120f, wind);
                // x => 1f is flat ground at height 1 everywhere.
                if (MM2Ballistics.SweepTerrain(a, b, x => 1f, out float fraction))
                    return Vector2.Lerp(a, b, fraction).x;
            }
            return float.NaN;
        }

        [Fact]
        public void TheWindMovesTheLandingAndChangesPerTurnWithinItsRange()
        {
            float calm = LandingX(0);
            // Wind level 4 moves the landing more than 1 to the right, and -4 moves it more than 1
            // to the left.
            Assert.True(LandingX(4) > calm + 1f);
            Assert.True(LandingX(-4) < calm - 1f);
            Assert.Equal(0f, MM2SolarWind.Acceleration(0));

            // Levels for turns 1..200 from one fixed seed all lie in -4..4 and take all nine
            // values, and the same seed and turn give the same level again.
            int[] levels = Enumerable.Range(1, 200).Select(t => MM2SolarWind.LevelForTurn(20261101, t)).ToArray();
            Assert.All(levels, level => Assert.InRange(level, -4, 4));
            Assert.Equal(9, levels.Distinct().Count());
            Assert.Equal(levels[7], MM2SolarWind.LevelForTurn(20261101, 8));
            // Strength is the magnitude and Sign the direction, so -4 gives 4 and -1.
            Assert.Equal(4, MM2SolarWind.Strength(-4));
            Assert.Equal(-1, MM2SolarWind.Sign(-4));
        }

        [Fact]
        public void SplashFallsOffWithDistanceAndADirectHitTakesMore()
        {
            // A direct hit at distance 0.9 deals 50. Otherwise damage is 40 at distance 0 and 20
            // at 1.25, and 0 at 2.5 or any greater distance.
            Assert.Equal(50f, MM2Ballistics.SplashDamage(0.9f, true));
            Assert.Equal(40f, MM2Ballistics.SplashDamage(0f, false));
            Assert.Equal(20f, MM2Ballistics.SplashDamage(1.25f, false), 4);
            Assert.Equal(0f, MM2Ballistics.SplashDamage(2.5f, false));
            Assert.Equal(0f, MM2Ballistics.SplashDamage(9f, false));
        }

        [Fact]
        public void AShotHitsABodyButNotItsOwnShooterFromInside()
        {
            // The body's feet are at (10, 0). inside is a point within the body at y 1.3, and
            // beyond is 4 to its right.
            Vector2 feet = new Vector2(10f, 0f), inside = new Vector2(10f, 1.3f), beyond = new Vector2(14f, 1.3f);
            Assert.True(MM2BodyGeometry.SweepShot(new Vector2(6f, 1.1f), new Vector2(14f, 1.1f), feet, false, out float fraction));
            // Contact comes after 4 minus HitRadius minus 0.19411765 along a path 8 long.
            Assert.Equal((4f - MM2Duel.HitRadius - 0.19411765f) / 8f, fraction, 4);
            // A shot at y 2.2..2.3 passes over the body.
            Assert.False(MM2BodyGeometry.SweepShot(new Vector2(6f, 2.2f), new Vector2(14f, 2.3f), feet, false, out fraction));
            // Leaving from inside, the flag true ignores the body and false counts the hit.
            Assert.False(MM2BodyGeometry.SweepShot(inside, beyond, feet, true, out fraction));
            Assert.True(MM2BodyGeometry.SweepShot(inside, beyond, feet, false, out fraction));
        }

        [Fact]
        public void TurnsAlternateSidesAndSkipKnockedOutCarriers()
        {
            var teams = new MM2Teams(2, 2);
            var order = new System.Collections.Generic.List<int> { teams.ActiveUnit };
            for (int i = 0; i < 4; i++) { teams.Advance(); order.Add(teams.ActiveUnit); }
            // Turns alternate sides, 0, 2, 1, 3, and return to 0 on turn 5.
            Assert.Equal(new[] { 0, 2, 1, 3, 0 }, order);
            Assert.Equal(5, teams.Turn);
            // With unit 3 knocked out, unit 2 takes every side-1 turn, giving 2, 1, 2.
            teams.KnockOut(3);
            for (int i = 0; i < 3; i++) { teams.Advance(); order.Add(teams.ActiveUnit); }
            Assert.Equal(new[] { 2, 1, 2 }, order.Skip(5));
        }

        [Fact]
        public void ASideWithNoLivingCarriersLosesAndABothSidesWipeIsADraw()
        {
            var teams = new MM2Teams(2, 1);
            teams.KnockOut(2);
            // Winner is -1 while both sides have living carriers, 0 once side 1 is wiped out, and
            // -2 when both sides are.
            Assert.Equal(-1, teams.Winner);
            Assert.Equal(1, teams.Living(1));
            teams.KnockOut(3);
            Assert.Equal(0, teams.Winner);
            Assert.False(teams.CommitShot(0));
            teams.KnockOut(0);
            teams.KnockOut(1);
            Assert.Equal(-2, teams.Winner);
        }

        [Theory]
        [InlineData(1, new[] { 0, 0, -1, -1 })]
        [InlineData(3, new[] { 0, 0, 1, 2 })]
        [InlineData(4, new[] { 0, 1, 2, 3 })]
        [InlineData(9, new[] { 0, 1, 2, 3 })]
        public void OwnersFollowTheNumberOfPeople(int people, int[] owners)
        {
            // Humans converts a head count into MM2Teams' second argument. One person owns side 0
            // and leaves side 1 at -1. Three people give 0, 0, 1, 2, and four or more give every
            // unit its own owner.
            var teams = new MM2Teams(2, MM2PublicMatch.Humans(people));
            Assert.Equal(owners, Enumerable.Range(0, 4).Select(teams.Owner).ToArray());
        }

        [Fact]
        public void OneCommittedShotATurnAndOnlyFromTheActiveOwner()
        {
            var teams = new MM2Teams(2, 2);
            // Owner 1 may not shoot on unit 0's turn. Owner 0 may shoot once but not twice, and
            // after Advance owner 1 may.
            Assert.False(teams.CommitShot(1));
            Assert.True(teams.CommitShot(0));
            Assert.False(teams.CommitShot(0));
            teams.Advance();
            Assert.True(teams.CommitShot(1));
        }

        [Fact]
        public void OpponentsBlockAndTakeShotsWhileTeammatesPassAndAreSpared()
        {
            // With two per side, units 0 and 1 are teammates, and so are 2 and 3. Movement is
            // blocked only between sides. A shot affects its own unit and the other side, but not
            // a teammate.
            Assert.False(MM2TeamInteraction.BlocksMovement(0, 0, 2));
            Assert.False(MM2TeamInteraction.BlocksMovement(0, 1, 2));
            Assert.True(MM2TeamInteraction.BlocksMovement(3, 1, 2));
            Assert.True(MM2TeamInteraction.ShotAffects(2, 2, 2));
            Assert.False(MM2TeamInteraction.ShotAffects(2, 3, 2));
            Assert.True(MM2TeamInteraction.ShotAffects(0, 3, 2));
        }
    }
}
