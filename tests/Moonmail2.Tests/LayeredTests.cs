/*
 * Exercises the layered terrain, which is built from rectangles, both in full matches and on its
 * own. StartMatch drives the menu into a crew match with a chosen spacing. It then waits until the
 * duel accepts input and all four carriers stand. The match tests walk or fire through simulated
 * keys and then read the turn, phase and positions. AimAt uses the same ballistics and ground
 * sweep as the duel, so a shot can be aimed at a box of terrain. The later tests build
 * MM2LayeredTerrain models directly to check sweeps, walking, carving and falling shelves, with
 * CutShelf shared by the crush and repeatability tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class LayeredTests
    {
        /// <summary>
        /// Units 0 and 1 are team A with these kinds and units 2 and 3 are team B, matching the u /
        /// 2 side check in the suite test.
        /// </summary>
        static readonly CarrierKind[] CrewA = { CarrierKind.Post, CarrierKind.Relay };
        static readonly CarrierKind[] CrewB = { CarrierKind.Cargo, CarrierKind.Tuck };

        // The start object, then the menu's StartCrewMatch as the crew page's buttons call it.
        static MM2Duel StartMatch(string arena, MM2TerrainKind terrain, MM2SpacingOption spacing)
        {
            GameObject game = TestGame.Start();
            // Spacing is chosen before the match starts; the tests then read
            // MM2Spacing.AppliedCell and Active to see what the started match used.
            MM2Spacing.Selected = spacing;
            Assert.True(game.GetComponent<MM2Menu>().StartCrewMatch(CrewA, CrewB, arena, terrain));
            // The menu keeps input blocked through the frame after it closes.
            Player.Frames(3);
            MM2Duel duel = game.GetComponent<MM2Duel>();
            Assert.True(duel.CanAct);
            // Every test here assumes four units, and each must be grounded before any position is
            // read.
            for (int u = 0; u < 4; u++) Assert.True(duel.UnitGrounded(u));
            return duel;
        }

        [Fact]
        public void WalkingOffTheTerraceShelfLandsOnTheFloorBelowAndKeepsTheTurn()
        {
            MM2Duel duel = StartMatch("copernicus", MM2TerrainKind.Ledges, MM2SpacingOption.Platform30);
            Assert.Equal("copernicus--CNDM", MM2Spacing.AppliedCell);
            // Carrier 0 starts on top of the left shelf at height 4.25, and its teammate starts on
            // the floor at 0.
            Assert.Equal(4.25f, duel.CarrierPosition(0).y, 3);
            Assert.Equal(0f, duel.CarrierPosition(1).y, 3);

            // Holding D for 90 frames walks the active carrier past the shelf's end; the 60 frames
            // after release give it time to fall and settle.
            Player.KeyDown(KeyCode.D);
            Player.Frames(90);
            Player.KeyUp(KeyCode.D);
            Player.Frames(60);
            Assert.Equal(0f, duel.CarrierPosition(0).y, 3);
            // An x beyond 10.6 shows the carrier went over the edge rather than stopping at it.
            Assert.True(duel.CarrierPosition(0).x > 10.6f);
            Assert.True(duel.Living(0));
            // Walking off a ledge does not end the turn: it is still turn 1, player 0, in phase
            // Ready.
            Assert.Equal(1, duel.TurnNumber);
            Assert.Equal(0, duel.ActivePlayer);
            Assert.Equal("Ready", duel.Phase);
        }

        [Fact]
        public void AShotUnderTheFarShelfCutsItsPillarAndTheShelfFallsAndSettles()
        {
            MM2Duel duel = StartMatch("copernicus", MM2TerrainKind.Ledges, MM2SpacingOption.Platform30);
            // Platform 30% brings team B 6 closer: its shelf spans x 32.25..40 on a pillar at 33.25..34.25.
            Assert.True(AimAt(duel, 32.9f, 33.3f, 0.4f, 3.2f));
            MM2LayeredTerrain model = duel.LayeredModel;
            // Carrier 3 stands on that shelf; its starting height is the baseline for the drop
            // check.
            float shelf = duel.CarrierPosition(3).y;
            Player.Tap(KeyCode.Space);
            bool fell = false;
            // Runs until the turn passes, for at most 600 frames. fell latches any frame with
            // falling pieces, because they have settled, and FallingCount is back to 0, by the
            // time the turn advances.
            for (int i = 0; i < 600 && duel.TurnNumber == 1; i++)
            {
                Player.Frame();
                fell |= model.FallingCount > 0;
            }
            Assert.True(fell);
            Assert.Equal(2, duel.TurnNumber);
            Assert.Equal(0, model.FallingCount);
            Assert.True(duel.Living(3));
            Assert.True(duel.UnitGrounded(3));
            // A drop of more than 0.5 shows the carrier rode the shelf down instead of staying at
            // its old height.
            Assert.True(duel.CarrierPosition(3).y < shelf - 0.5f);
        }

        // Searches the aim grid, as the computer player does, for a shot whose first terrain contact
        // lies in the box and that passes clear of every carrier; leaves that aim set.
        static bool AimAt(MM2Duel duel, float x0, float x1, float y0, float y1)
        {
            // A step of 1/120 s, the same tick used by the other sweeps in these tests.
            const float step = 1f / 120f;
            // Angles 10..45 and powers 40..100 are tried in whole steps, angle outermost. The
            // first aim that hits the box wins, so the result has the lowest such angle and then
            // the lowest power.
            for (float a = 10f; a <= 45f; a += 1f)
                for (float p = 40f; p <= 100f; p += 1f)
                {
                    duel.SetAim(a, p);
                    Vector2 o = duel.MuzzlePosition, v = duel.LaunchVelocity;
                    // Each arc is followed for at most 2.5 s; an arc with no ground contact by
                    // then is dropped.
                    for (float t = 0f; t < 2.5f; t += step)
                    {
                        Vector2 from = MM2Ballistics.Position(o, v, t, duel.Wind), to = MM2Ballistics.Position(o, v, t + step, duel.Wind);
                        bool near = false;
                        // A point within 1.1 of a spot 1.1 above any carrier's feet counts as near
                        // a body, and that arc is abandoned, so the accepted shot meets terrain
                        // and not a carrier.
                        for (int u = 0; u < 4; u++)
                            near |= Vector2.Distance(to, (Vector2)duel.CarrierPosition(u) + new Vector2(0f, 1.1f)) < 1.1f;
                        if (near) break;
                        // SweepGround gives f, the fraction along from→to of the first ground
                        // contact; with no contact the arc keeps stepping.
                        if (!duel.SweepGround(from, to, out float f)) continue;
                        Vector2 hit = Vector2.Lerp(from, to, f);
                        if (hit.x >= x0 && hit.x <= x1 && hit.y >= y0 && hit.y <= y1) return true;
                        // Only the first contact counts: a hit outside the box ends this arc.
                        break;
                    }
                }
            // On false the last aim tried, angle 45 and power 100, is left set.
            return false;
        }

        [Fact]
        public void PlatformAndUniformSpacingMoveTheTeamsOnTheSameSuiteCell()
        {
            // The finally block puts the shared Selected spacing back to Platform30 even when an
            // assertion fails.
            try
            {
                float[] gap = new float[3];
                float[] width = new float[3];
                MM2SpacingOption[] options = { MM2SpacingOption.Platform30, MM2SpacingOption.Platform40, MM2SpacingOption.Uniform30 };
                for (int i = 0; i < 3; i++)
                {
                    MM2Duel duel = StartMatch("tycho", MM2TerrainKind.Standard, options[i]);
                    Assert.Equal("tycho--CLASS", MM2Spacing.AppliedCell);
                    Assert.Equal(options[i], MM2Spacing.Active);
                    // The gap is taken between carriers 1 and 2, the inner pair, and is rounded to
                    // two decimals before the comparison so tiny float drift cannot fail it.
                    gap[i] = duel.CarrierPosition(2).x - duel.CarrierPosition(1).x;
                    width[i] = duel.LayeredModel.WorldWidth;
                }
                // The middle (20 between the inner carriers) keeps 70% or 60%; Uniform shrinks it all.
                Assert.Equal(new[] { 14f, 12f, 14f }, gap.Select(g => Mathf.Round(g * 100f) / 100f));
                // World widths are compared exactly: 42 under Platform30, 40 under Platform40 and
                // 33.5 under Uniform30.
                Assert.Equal(new[] { 42f, 40f, 33.5f }, width);
            }
            finally { MM2Spacing.Selected = MM2SpacingOption.Platform30; }
        }

        /// <summary>
        /// Supplies every Platform30 cell in MM2ScaleBank as one theory case; each case then tries
        /// every spacing option.
        /// </summary>
        public static TheoryData<string> Cells()
        {
            var data = new TheoryData<string>();
            foreach (string cell in MM2ScaleBank.Platform30Cells) data.Add(cell);
            return data;
        }

        // The duel's suite validation: team order, and every spawn within 0.001 of a floor.
        [Theory]
        [MemberData(nameof(Cells))]
        public void EverySuiteCellStandsItsFourSpawnsOnFloorsUnderEachSpacing(string cell)
        {
            // Clears state left over from earlier tests, because this test builds arenas directly
            // without starting a game.
            Player.Reset();
            foreach (MM2SpacingOption o in MM2Spacing.Options)
            {
                // SetActiveForTest switches the active spacing without a match start, so Suite
                // builds the cell under that spacing.
                MM2Spacing.SetActiveForTest(o);
                MM2LayeredArena arena = MM2LayeredArena.Suite(cell, null, out string error);
                // An empty error string means the cell was found and built.
                Assert.Equal("", error);
                MM2LayeredSpawn[] spawns = arena.Spawns(2);
                Assert.Equal(4, spawns.Length);
                for (int u = 0; u < 4; u++)
                {
                    Assert.Equal(u, spawns[u].UnitId);
                    // u / 2 puts units 0 and 1 on side 0 and units 2 and 3 on side 1.
                    Assert.Equal(u / 2, spawns[u].Side);
                    // Floors lists the floor heights at the spawn's x, and one of them must match
                    // the spawn's Y within 0.001.
                    Assert.Contains(arena.Model.Floors(spawns[u].X, 0.9f, 2.2f), f => Mathf.Abs(f - spawns[u].Y) <= 0.001f);
                    // Spawns run left to right, each more than 2 from the one before.
                    if (u > 0) Assert.True(spawns[u].X - spawns[u - 1].X > 2f);
                }
                // x = 32 is a column edge: a carrier walking in quarter steps stands there, on 32.1's column.
                Assert.Equal(arena.Model.Floors(32.1f, 0.01f, 0f), arena.Model.Floors(32f, 0.01f, 0f));
                // Each arena is destroyed before the next spacing builds another.
                arena.Destroy();
            }
            // classic--CLASS is not a suite cell, so Suite returns null and an error sentence
            // ending with a period.
            Assert.Null(MM2LayeredArena.Suite("classic--CLASS", null, out string missing));
            Assert.EndsWith(".", missing);
        }

        [Fact]
        public void SweepStopsWithTheCircleAtTheRockAndMissesOpenAir()
        {
            // Rect is (x, y, width, height), so this is a 48-wide world with a floor slab at y
            // -8..0 and a rock at x 20..22 that rises to y 4.
            var model = new MM2LayeredTerrain(48f, new[] { new Rect(0f, -8f, 48f, 8f), new Rect(20f, 0f, 2f, 4f) });
            // A circle of radius 0.2 moving right at y 2 first touches the rock's left face at x
            // 20. Its centre stops at 19.8 with a normal of -x, and the fraction is (19.8 - 10) /
            // 20 = 0.49.
            Assert.True(model.Sweep(10f, 2f, 30f, 2f, 0.2f, out MM2LayeredTerrain.Hit hit));
            Assert.Equal(19.8f, hit.X, 2);
            Assert.Equal(2f, hit.Y, 3);
            Assert.Equal(-1f, hit.NormalX, 2);
            Assert.Equal(0.49f, hit.Fraction, 2);
            // At y 4.5 the circle's bottom, at 4.3, clears the rock's top at 4.
            Assert.False(model.Sweep(10f, 4.5f, 30f, 4.5f, 0.2f, out hit));
            // This path lies entirely at x < 0, beside both rectangles.
            Assert.False(model.Sweep(-5f, 2f, -1f, 2f, 0.2f, out hit));
            // Radius 0 is a line of sight.
            Assert.True(model.Sweep(21f, 10f, 21f, -1f, 0f, out hit));
            Assert.Equal(4f, hit.Y, 3);
            Assert.Equal(1f, hit.NormalY, 3);
        }

        [Fact]
        public void AWalkClimbsAQuarterStepAndStopsAtAWallAndAtTheEdge()
        {
            // A floor, a step 0.25 high from x 5 to 20, and a wall from x 10 to 11 that rises to
            // 2.25.
            var model = new MM2LayeredTerrain(20f, new[] { new Rect(0f, -8f, 20f, 8f), new Rect(5f, 0f, 15f, 0.25f), new Rect(10f, 0.25f, 1f, 2f) });
            var body = new MM2LayeredBody(new MM2LayeredSpawn(0, 0, 2f, 0f));
            // Asks for 10 to the right; Move returns the distance actually covered.
            float walked = body.Move(model, 10f);
            // The body climbs the 0.25 step at x 5 and halts about 0.9 short of the wall at 10.
            Assert.InRange(body.X, 9.05f, 9.11f);
            Assert.Equal(body.X - 2f, walked, 4);
            Assert.Equal(0.25f, body.Y, 4);
            Assert.True(body.Grounded);
            // Walking 20 left returns a negative distance, goes down off the step and stops at x
            // 0.9, the same 0.9 from the world's left edge.
            Assert.True(body.Move(model, -20f) < 0f);
            Assert.Equal(0.9f, body.X, 4);
            Assert.Equal(0f, body.Y, 4);
        }

        // The left shelf of the Ledges preset: slab x 2..9.75 at 3.5..4.25 on a pillar at 7.75..8.75.
        static MM2LayeredTerrain CutShelf(MM2LayeredBody[] bodies)
        {
            // The preset's model for tranquility; the carve at (8.25, 2) with an upward normal is
            // in the middle of the pillar under the shelf.
            MM2LayeredTerrain model = MM2LayeredArena.Ledges("tranquility", null, out _).Model;
            // A positive Carve count means cells were removed, and losing its support sets the
            // shelf falling.
            Assert.True(model.Carve(new MM2LayeredTerrain.Hit { X = 8.25f, Y = 2f, NormalY = 1f }) > 0);
            Assert.True(model.FallingCount > 0);
            // Runs 600 world steps of 1/120 s, five seconds in all, so the shelf lands and the
            // bodies settle.
            for (int i = 0; i < 600; i++) MM2LayeredWorld.Step(model, bodies, new[] { true, true }, 1f / 120f, 1);
            return model;
        }

        [Fact]
        public void AFallingShelfCrushesTheCarrierUnderItAndCarriesTheOneOnTop()
        {
            Player.Reset();
            // One carrier stands on the floor at x 4, under the shelf, and the other on the shelf
            // top at x 6, y 4.25.
            var under = new MM2LayeredBody(new MM2LayeredSpawn(0, 0, 4f, 0f));
            var onTop = new MM2LayeredBody(new MM2LayeredSpawn(1, 1, 6f, 4.25f));
            MM2LayeredTerrain model = CutShelf(new[] { under, onTop });
            Assert.Equal(0, model.FallingCount);
            Assert.True(under.Crushed);
            // Crushed and Invalid are separate flags: the crushed carrier is not marked Invalid.
            Assert.False(under.Invalid);
            Assert.False(onTop.Crushed);
            Assert.True(onTop.Grounded);
            // The pillar lost 0.75..3.25, so the shelf dropped 2.5.
            Assert.Equal(1.75f, onTop.Y, 3);
        }

        static bool[] Grid(MM2LayeredTerrain model)
        {
            // Snapshots occupancy row by row at index r * Columns + c so two models can be
            // compared cell for cell.
            var grid = new bool[model.Columns * model.Rows];
            for (int r = 0; r < model.Rows; r++)
                for (int c = 0; c < model.Columns; c++) grid[r * model.Columns + c] = model.Occupied(c, r);
            return grid;
        }

        [Fact]
        public void TheSameShotsGiveTheSameGridTwice()
        {
            Player.Reset();
            // Play rebuilds everything from scratch: it cuts the shelf with two bodies, sweeps a
            // shot from (14, 6) toward (24, 0) and carves where it hits.
            bool[] Play()
            {
                var bodies = new[] { new MM2LayeredBody(new MM2LayeredSpawn(0, 0, 14f, 0f)), new MM2LayeredBody(new MM2LayeredSpawn(1, 1, 6f, 4.25f)) };
                MM2LayeredTerrain model = CutShelf(bodies);
                Assert.True(model.Sweep(14f, 6f, 24f, 0f, 0.19411765f, out MM2LayeredTerrain.Hit hit));
                Assert.True(model.Carve(hit) > 0);
                return Grid(model);
            }
            bool[] first = Play();
            // Two identical runs must leave identical grids.
            Assert.Equal(first, Play());
            // The result must also differ from an untouched preset, which shows the carving really
            // changed the grid.
            Assert.NotEqual(Grid(MM2LayeredArena.Ledges("tranquility", null, out _).Model), first);
        }
    }
}
