/*
 * Tests heightfield arenas through whole matches: restoring a saved arena and terrain, cratering
 * and the R restart, a failed reload, layout features between the crews, and the 20% spacing
 * option. StartMatch starts a crew match and steps two frames. AssertStanding requires every
 * carrier to be within 0.001 of HeightAt at its x. AimAt searches power at 45 degrees, with no
 * wind, for the arc landing nearest a target x. Rise and Spread measure the terrain and the
 * carrier layout. The shared Selected spacing is restored in a finally block.
 */
using System;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class WorldTests
    {
        static readonly CarrierKind[] CrewA = { CarrierKind.Post, CarrierKind.Relay };
        static readonly CarrierKind[] CrewB = { CarrierKind.Cargo, CarrierKind.Tuck };

        static GameObject StartMatch(string arena, MM2TerrainKind terrain)
        {
            GameObject game = TestGame.Start();
            Assert.True(game.GetComponent<MM2Menu>().StartCrewMatch(CrewA, CrewB, arena, terrain));
            Player.Frames(2);
            return game;
        }

        static void AssertStanding(MM2Duel duel, MM2HeightfieldTerrain terrain)
        {
            for (int u = 0; u < duel.UnitCount; u++)
            {
                Vector3 p = duel.CarrierPosition(u);
                Assert.True(Mathf.Abs(terrain.HeightAt(p.x) - p.y) < 0.001f, "unit " + u + " is not on the ground");
            }
        }

        // Sets the power (at 45 degrees) whose arc first meets the ground closest to x.
        static void AimAt(MM2Duel duel, float x)
        {
            // bestPower stays 0 if no arc ever touches the ground.
            float bestPower = 0f, bestMiss = float.MaxValue;
            // Powers 20..100 in steps of 0.5; for each power, only the arc's first ground contact
            // is scored.
            for (float power = 20f; power <= 100f; power += 0.5f)
            {
                duel.SetAim(45f, power);
                Vector2 origin = duel.MuzzlePosition, velocity = duel.LaunchVelocity;
                for (int step = 0; step < 2400; step++)
                {
                    // Wind is 0 here, which is why the crater test sets wind level 0 before
                    // aiming.
                    Vector2 a = MM2Ballistics.Position(origin, velocity, step / 120f, 0f);
                    Vector2 b = MM2Ballistics.Position(origin, velocity, (step + 1) / 120f, 0f);
                    if (!duel.SweepGround(a, b, out float fraction)) continue;
                    float miss = Mathf.Abs(Vector2.Lerp(a, b, fraction).x - x);
                    if (miss < bestMiss) { bestMiss = miss; bestPower = power; }
                    break;
                }
            }
            // The best aim is left set for Fire.
            duel.SetAim(45f, bestPower);
        }

        [Theory]
        [InlineData("farside", MM2TerrainKind.Ridge, "farside", MM2TerrainKind.Ridge)]
        // Retired from Tycho: the start falls back to Classic Plain / Standard.
        [InlineData("tycho", MM2TerrainKind.TwinBulwarks, "classic", MM2TerrainKind.Standard)]
        public void TheStartRestoresTheSavedArenaAndTerrain(string saved, MM2TerrainKind terrain, string arena, MM2TerrainKind played)
        {
            Player.Reset();
            // The saved keys are written straight into PlayerPrefs before a fresh game object
            // starts and reads them.
            PlayerPrefs.SetString("Moonmail2.Arena.v1", saved);
            PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)terrain);
            var game = new GameObject("Moonmail2");
            game.AddComponent<MM2Game>();
            Player.Frames(2);
            MM2Scene scene = game.GetComponent<MM2Scene>();
            Assert.Equal(arena, scene.ArenaId);
            Assert.Equal(played, scene.SelectedTerrain);
            Assert.Equal(arena, game.GetComponent<MM2Menu>().SelectedArenaId);
            // ApprovedRidge is true exactly when the played terrain is Ridge.
            Assert.Equal(played == MM2TerrainKind.Ridge, scene.Terrain.ApprovedRidge);
            AssertStanding(game.GetComponent<MM2Duel>(), scene.Terrain);
        }

        [Fact]
        public void AShotCarvesACraterTheCarrierDropsInAndRRestoresGroundAndCarriers()
        {
            GameObject game = StartMatch("classic", MM2TerrainKind.Standard);
            MM2Duel duel = game.GetComponent<MM2Duel>();
            MM2HeightfieldTerrain terrain = game.GetComponent<MM2Scene>().Terrain;
            Assert.Equal(4, duel.UnitCount);
            AssertStanding(duel, terrain);
            Vector3[] spawns = new Vector3[4];
            for (int u = 0; u < 4; u++) spawns[u] = duel.CarrierPosition(u);

            // Targets the opponent nearest the active carrier.
            int target = duel.NearestOpponent(duel.ActivePlayer);
            float tx = spawns[target].x, ground = terrain.HeightAt(tx);
            Assert.True(duel.SetWindLevel(0));
            AimAt(duel, tx);
            Assert.True(duel.Fire());
            // Waits up to 600 frames for the single impact.
            for (int i = 0; i < 600 && duel.ImpactsResolved == 0; i++) Player.Frame();
            Assert.Equal(1, duel.ImpactsResolved);
            Assert.True(Mathf.Abs(duel.LastImpact.x - tx) < 1.5f);
            // The crater must be more than 0.5 deep at the target's x.
            Assert.True(terrain.HeightAt(tx) < ground - 0.5f, "no crater under the impact");
            Assert.Contains("Turquoise chunk", Player.WorldText());
            Assert.Contains("Impact debris", Player.WorldText());

            // The carrier falls into the crater and comes to rest on its floor.
            Player.Frames(60);
            Vector3 fallen = duel.CarrierPosition(target);
            Assert.True(fallen.y < spawns[target].y - 0.5f, "the carrier did not drop");
            AssertStanding(duel, terrain);
            // Resolving the shot passed the turn to turn 2.
            Assert.Equal(2, duel.TurnNumber);

            // R restarts the match. Turn 1 returns, the ground at tx is back to its original
            // height (with the terrain read again from the scene), every carrier is at its spawn,
            // and chunks and debris are gone.
            Player.Tap(KeyCode.R);
            Assert.Equal(1, duel.TurnNumber);
            terrain = game.GetComponent<MM2Scene>().Terrain;
            Assert.Equal(ground, terrain.HeightAt(tx));
            for (int u = 0; u < 4; u++) Assert.Equal(spawns[u], duel.CarrierPosition(u));
            Assert.DoesNotContain("Turquoise chunk", Player.WorldText());
            Assert.DoesNotContain("Impact debris", Player.WorldText());
        }

        [Theory]
        [InlineData("atlantis", MM2LayoutKind.Default, false, "That arena is not installed.")]
        [InlineData("classic", MM2LayoutKind.Ridge, true, "The selected terrain names no arena kind.")]
        public void AFailedReloadLeavesTheRunningMatchAsItWas(string arena, MM2LayoutKind layout, bool boulder, string message)
        {
            GameObject game = StartMatch("classic", MM2TerrainKind.Standard);
            MM2Duel duel = game.GetComponent<MM2Duel>();
            MM2Scene scene = game.GetComponent<MM2Scene>();
            MM2HeightfieldTerrain terrain = scene.Terrain;
            // The applied cell and carrier 0's position are saved to compare after the failed
            // start.
            string cell = MM2Spacing.AppliedCell;
            Vector3 walker = duel.CarrierPosition(0);

            scene.SelectedArenaId = arena;
            scene.SelectedLayout = layout;
            scene.SelectedBoulder = boulder;
            // Each bad selection makes StartDuel throw an InvalidOperationException naming the
            // cause, and the scene's terrain, arena id and applied cell stay as they were.
            var thrown = Assert.Throws<InvalidOperationException>(() => duel.StartDuel(CrewA[0], CrewB[0]));
            Assert.Equal(message, thrown.Message);
            Assert.Same(terrain, scene.Terrain);
            Assert.Equal("classic", scene.ArenaId);
            Assert.Equal(cell, MM2Spacing.AppliedCell);

            // The old match plays on: the active carrier walks along the ground.
            Player.Frame();
            Assert.Equal("Ready", duel.Phase);
            // MoveActive(1) walks carrier 0 more than 0.9, and it stays on the ground.
            duel.MoveActive(1f);
            Assert.True(duel.CarrierPosition(0).x > walker.x + 0.9f);
            AssertStanding(duel, scene.Terrain);
        }

        [Theory]
        [InlineData(MM2TerrainKind.TwinBulwarks, "Twin Bulwarks")]
        [InlineData(MM2TerrainKind.Ridge, "Ridge")]
        public void LayoutSpawnsStandOnTheGroundWithTheFeaturesBetweenTheCrews(MM2TerrainKind kind, string label)
        {
            GameObject game = StartMatch("classic", kind);
            MM2Duel duel = game.GetComponent<MM2Duel>();
            MM2HeightfieldTerrain terrain = game.GetComponent<MM2Scene>().Terrain;
            // The status ends with " · " and the layout's label.
            Assert.EndsWith(" · " + label, duel.Status);
            AssertStanding(duel, terrain);
            // innerA tracks side 0's right-most carrier and innerB side 1's left-most.
            float innerA = 0f, innerB = 48f;
            for (int u = 0; u < duel.UnitCount; u++)
            {
                float x = duel.CarrierPosition(u).x;
                // A carrier whose height equals SpawnSupportAt is on the plain ground, not on a
                // feature.
                Assert.True(Mathf.Abs(terrain.HeightAt(x) - terrain.SpawnSupportAt(x)) < 0.001f, "unit " + u + " stands on a feature");
                if (duel.SideOf(u) == 0) innerA = Mathf.Max(innerA, x); else innerB = Mathf.Min(innerB, x);
            }
            // Each crew faces a rise at least 2.5 above the plain ground before the middle.
            Assert.True(Rise(terrain, innerA, 24f) >= 2.5f);
            Assert.True(Rise(terrain, 24f, innerB) >= 2.5f);
        }

        static float Rise(MM2HeightfieldTerrain terrain, float from, float to)
        {
            // most starts at 0, so Rise never returns a negative value.
            float most = 0f;
            // Samples every 0.125 from from to to, keeping the largest height of HeightAt above
            // SpawnSupportAt.
            for (float x = from; x <= to; x += 0.125f)
                most = Mathf.Max(most, terrain.HeightAt(x) - terrain.SpawnSupportAt(x));
            return most;
        }

        [Fact]
        public void TheTwentyPercentSpacingDrawsHeightfieldSpawnsTogether()
        {
            try
            {
                // The Original spacing gives the baseline spread.
                MM2Spacing.Selected = MM2SpacingOption.Original;
                GameObject game = StartMatch("classic", MM2TerrainKind.Standard);
                MM2Duel duel = game.GetComponent<MM2Duel>();
                float original = Spread(duel);

                MM2Menu menu = game.GetComponent<MM2Menu>();
                menu.OpenMain();
                Player.Frame();
                Assert.True(Player.Click("Settings"));
                // Clicking 20% in settings selects Closer20; Active reports it after the next
                // match start.
                Assert.True(Player.Click("20%"));
                Assert.Equal(MM2SpacingOption.Closer20, MM2Spacing.Selected);
                menu.ToggleSettings();
                Assert.True(menu.StartCrewMatch(CrewA, CrewB, "classic", MM2TerrainKind.Standard));
                Assert.Equal(MM2SpacingOption.Closer20, MM2Spacing.Active);
                float closer = Spread(duel);
                // Each end may move up to 1.5 to flatter ground.
                Assert.InRange(closer, original * 0.8f - 3f, original * 0.8f + 3f);
                // The spread must also shrink by more than 3, which the allowed end drift alone
                // cannot produce.
                Assert.True(closer < original - 3f);
                AssertStanding(duel, game.GetComponent<MM2Scene>().Terrain);
            }
            finally { MM2Spacing.Selected = MM2Spacing.Default; }
        }

        static float Spread(MM2Duel duel)
        {
            // Starting with low at 48 and high at 0 means any carrier in 0..48 updates both; the
            // result is the distance between the outermost carriers.
            float low = 48f, high = 0f;
            for (int u = 0; u < duel.UnitCount; u++)
            {
                low = Mathf.Min(low, duel.CarrierPosition(u).x);
                high = Mathf.Max(high, duel.CarrierPosition(u).x);
            }
            return high - low;
        }
    }
}
