/*
 * Check how the menu picks arenas, terrains and crews, and how the spacing options choose a layout
 * for the world and terrain pair that is played. Most tests start a game, click or tap through the
 * menu with Player, and then read the menu, scene and MM2Spacing state and the rendered screen
 * text. The rest call the selection, spacing and crew helpers directly. Cell ids name a world and
 * terrain pair, and the spacing banks are lists of such ids, so several tests check that ids,
 * banks and labels agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class ArenaTests
    {
        static void ClickCard(MM2Menu menu, CarrierKind kind)
        {
            // Clicks the centre of the card's rect as the menu last laid it out, so the menu has
            // to be on the Crew page.
            Rect r = menu.CrewCardRect(kind);
            Player.Click(r.center.x, r.center.y);
        }

        [Fact]
        public void SinglePlayerCrewPickDrawsTheComputerCrewAndPlaysAnOfferedCell()
        {
            GameObject go = TestGame.Start();
            MM2Menu menu = go.GetComponent<MM2Menu>();
            Assert.True(Player.Click("Single Player"));
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            string screen = Player.ScreenText();
            foreach (CarrierKind kind in Enum.GetValues(typeof(CarrierKind))) Assert.Contains(kind.ToString(), screen);
            // With every carrier available, no card may be greyed as unavailable.
            Assert.DoesNotContain("Unavailable", screen);

            ClickCard(menu, CarrierKind.Relay);
            // Down twice from Relay (1) reaches Skiff (9), the second pick.
            Player.Tap(KeyCode.DownArrow);
            Player.Tap(KeyCode.DownArrow);
            // Space confirms the highlighted card as the second pick, which completes player 0's
            // crew of two, and the computer's crew is then drawn.
            Player.Tap(KeyCode.Space);
            Assert.Equal(new[] { CarrierKind.Relay, CarrierKind.Skiff }, menu.CrewPicks.Crew(0));
            CarrierKind[] computer = menu.CrewPicks.Crew(1);
            Assert.True(MM2CrewSelection.ValidCrew(computer));
            // One frame renders the page, so its text includes the computer crew line.
            Player.Frame();
            Assert.Contains("Computer crew: " + computer[0] + " + " + computer[1], Player.ScreenText());

            // After the short beat the match starts on a random offered cell that fits the spacing.
            Player.Frames(70);
            // After 70 frames the menu has closed and the crew match is running.
            Assert.False(menu.IsOpen);
            Assert.True(menu.CrewMatchActive);
            Assert.True(MM2TerrainSelection.Offered(menu.LastRandomArena, menu.LastRandomTerrain));
            // The applied cell must be the id of the drawn arena and terrain, and it must belong
            // to the bank of the spacing option selected in settings.
            Assert.Equal(MM2TerrainSelection.CellId(menu.LastRandomArena, menu.LastRandomTerrain), MM2Spacing.AppliedCell);
            Assert.Contains(MM2Spacing.AppliedCell, MM2Spacing.Bank(MM2Spacing.Selected));
        }

        /// <summary>
        /// Copernicus Ridge has no Platform 40% layout, so the same world's Standard cell plays
        /// under Platform40. Classic Ridge has no cell id at all, so its terrain is kept, the
        /// applied cell stays empty and spacing drops to Closer20.
        /// </summary>
        [Theory]
        [InlineData("copernicus", MM2TerrainKind.Ridge, "copernicus--CLASS", MM2TerrainKind.Standard, MM2SpacingOption.Platform40,
            "Platform move 40% has no layout in Copernicus Terraces · Ridge, so Copernicus Terraces · Standard is playing.")]
        [InlineData("classic", MM2TerrainKind.Ridge, "", MM2TerrainKind.Ridge, MM2SpacingOption.Closer20,
            "Platform move 40% has no layout in this arena, so the standard 20% layout is playing.")]
        public void Platform40OutsideItsBankPlaysASiblingOrTheTwentyPercentLayout(string arena, MM2TerrainKind terrain,
            string cell, MM2TerrainKind played, MM2SpacingOption active, string reason)
        {
            GameObject go = TestGame.Start();
            MM2Menu menu = go.GetComponent<MM2Menu>();
            Assert.True(Player.Click("Settings"));
            Assert.True(Player.Click("Platform 40%"));
            Player.Frame();
            Assert.Equal(MM2SpacingOption.Platform40, MM2Spacing.Selected);
            // Platform 40% has layouts for 5 of the 23 offered world and terrain pairs.
            Assert.Contains("Plays in 5 of 23 arenas.", Player.ScreenText());
            // Closes settings before the arena and terrain are picked.
            menu.ToggleSettings();

            Assert.True(menu.SelectArena(arena));
            menu.SelectTerrain(terrain);
            // StartPair is where the fallback is applied, so the scene's terrain and the
            // MM2Spacing state are checked only after it.
            Assert.True(menu.StartPair());
            MM2Scene scene = go.GetComponent<MM2Scene>();
            Assert.Equal(arena, scene.SelectedArenaId);
            Assert.Equal(played, scene.SelectedTerrain);
            Assert.Equal(cell, MM2Spacing.AppliedCell);
            Assert.Equal(active, MM2Spacing.Active);
            Assert.Equal(reason, MM2Spacing.AppliedReason);
        }

        [Fact]
        public void ArenaPageGreysAndRefusesWorldsThatDoNotOfferTheTerrain()
        {
            GameObject go = TestGame.Start();
            MM2Menu menu = go.GetComponent<MM2Menu>();
            Assert.True(menu.SelectArena("copernicus"));
            // Ledges is offered in Copernicus, so the selection holds, and the arena page then
            // greys the worlds that lack it.
            menu.SelectTerrain(MM2TerrainKind.Ledges);
            menu.OpenArenas();
            Player.Frame();
            string screen = Player.ScreenText();
            Assert.Contains("Copernicus Terraces / Selected", screen);
            Assert.Contains("Classic Plain / Unavailable for Ledges", screen);

            // Up moves the highlight to Tycho Rim, which lacks Ledges, and the page names the
            // reason before any choice is made.
            Player.Tap(KeyCode.UpArrow);
            Assert.Contains("Unavailable: Ledges is not installed in Tycho Rim. Choose an available arena.", Player.ScreenText());
            // Return on a greyed world is refused: the selected arena stays Copernicus and the
            // menu stays on the arena page.
            Player.Tap(KeyCode.Return);
            Assert.Contains("Ledges is not installed in Tycho Rim. Choose Standard first, or another world.", Player.ScreenText());
            Assert.Equal("copernicus", menu.SelectedArenaId);
            Assert.Equal(MM2Menu.Page.Arenas, menu.Current);
        }

        /// <summary>
        /// In the first row, TwinBulwarks is switched to Standard when Tycho is chosen, and the
        /// arena is accepted. In the second row, "moon" is not a known world, so it is refused,
        /// Classic and Ridge stay selected, and the screen asks for one of the approved worlds.
        /// </summary>
        [Theory]
        [InlineData(MM2TerrainKind.TwinBulwarks, "tycho", true, MM2TerrainKind.Standard, "tycho", "")]
        [InlineData(MM2TerrainKind.Ridge, "moon", false, MM2TerrainKind.Ridge, "classic", "Choose one of the six approved lunar worlds.")]
        public void SelectArenaSwitchesARetiredTerrainAndRefusesUnknownWorlds(MM2TerrainKind terrain, string target,
            bool accepted, MM2TerrainKind after, string arena, string message)
        {
            GameObject go = TestGame.Start();
            MM2Menu menu = go.GetComponent<MM2Menu>();
            menu.SelectTerrain(terrain);
            Assert.Equal(accepted, menu.SelectArena(target));
            Assert.Equal(after, menu.SelectedTerrain);
            Assert.Equal(arena, menu.SelectedArenaId);
            Player.Frame();
            Assert.Contains(message, Player.ScreenText());
        }

        [Fact]
        public void TerrainPageRefusesAKindTheArenaDoesNotOffer()
        {
            GameObject go = TestGame.Start();
            MM2Menu menu = go.GetComponent<MM2Menu>();
            // The default arena is Classic Plain, whose terrain page lists Ledges as not
            // installed.
            menu.OpenTerrainTrials();
            Player.Frame();
            Assert.Contains("4 / Ledges / Not installed", Player.ScreenText());
            Assert.Contains("(original heightfield)", Player.ScreenText());
            // Key 4 asks for Ledges, and the refusal leaves Standard selected and shows the
            // reason.
            Player.Tap(KeyCode.Alpha4);
            Assert.Equal(MM2TerrainKind.Standard, menu.SelectedTerrain);
            Assert.Contains("Ledges is not installed in Classic Plain.", Player.ScreenText());
            // Key 3 picks Ridge, which Classic offers, and the choice is stored in PlayerPrefs.
            // The default of -1 makes a missing key fail the check.
            Player.Tap(KeyCode.Alpha3);
            Assert.Equal(MM2TerrainKind.Ridge, menu.SelectedTerrain);
            Assert.Equal((int)MM2TerrainKind.Ridge, PlayerPrefs.GetInt("mm2.terrain.approved.v1", -1));
        }

        [Fact]
        public void OfferedCellsAreTheTwentyThreePairsAndTrySplitUndoesTheirCellIds()
        {
            // OfferedCells with a null argument returns the 23 offered world and terrain pairs,
            // and Supported must accept each of them.
            var cells = MM2CrewSelection.OfferedCells(null);
            Assert.Equal(23, cells.Count);
            Assert.All(cells, c => Assert.True(MM2TerrainSelection.Supported(c.Key, c.Value)));
            var ids = new List<string>();
            foreach (var c in cells)
            {
                string id = MM2TerrainSelection.CellId(c.Key, c.Value);
                // CellId gives an id exactly when SuiteAvailable holds for the pair. Pairs without
                // a suite have no id and are skipped.
                Assert.Equal(id != null, MM2TerrainSelection.SuiteAvailable(c.Key, c.Value));
                if (id == null) continue;
                ids.Add(id);
                // TrySplit must turn each id back into the same world and terrain kind.
                Assert.True(MM2ArenaSuiteProof.TrySplit(id, out string world, out _, out MM2TerrainKind kind));
                Assert.Equal(c.Key, world);
                Assert.Equal(c.Value, kind);
            }
            // 10 of the 23 pairs have ids. Those ids are exactly the Platform30 bank, and every
            // one of them also appears in Uniform30 or Platform40.
            Assert.Equal(10, ids.Count);
            Assert.Equal(ids.OrderBy(s => s), MM2ScaleBank.Platform30Cells.OrderBy(s => s));
            Assert.Subset(new HashSet<string>(ids), new HashSet<string>(MM2ScaleBank.Uniform30Cells.Concat(MM2ScaleBank.Platform40Cells)));
            Assert.Null(MM2TerrainSelection.CellId("classic", MM2TerrainKind.Standard));
            Assert.Null(MM2TerrainSelection.CellId("farside", MM2TerrainKind.TwinBulwarks));
            // TrySplit must reject each of these: null, empty, a bare world, a world with a suffix
            // it does not accept, and a string without the separator.
            foreach (string bad in new[] { null, "", "classic", "classic--TRENCH", "AMtr" })
                Assert.False(MM2ArenaSuiteProof.TrySplit(bad, out _, out _, out _));
        }

        [Theory]
        [InlineData(MM2TerrainKind.TwinBulwarks)]
        [InlineData(MM2TerrainKind.Ridge)]
        [InlineData(MM2TerrainKind.Ledges)]
        [InlineData(MM2TerrainKind.Boulder)]
        public void FromInvertsLayoutAndPreset(MM2TerrainKind kind)
        {
            // From turns a layout and layered preset back into the kind they came from, and
            // Boulder is told apart by the third argument.
            Assert.Equal(kind, MM2TerrainSelection.From(MM2TerrainSelection.LayoutFor(kind),
                MM2TerrainSelection.LayeredFor(kind), kind == MM2TerrainKind.Boulder));
            // A layout and preset that no single kind produces throw ArgumentException.
            Assert.Throws<ArgumentException>(() => MM2TerrainSelection.From(MM2LayoutKind.Ridge, MM2LayeredPreset.Ledges, false));
        }

        [Theory]
        // Same world first: the bank's first entry would be tranquility--CLASS.
        [InlineData("copernicus--CNDM", MM2SpacingOption.Platform40, "copernicus--CLASS")]
        // No sibling of classic fits, so the bank's first offered entry plays.
        [InlineData("classic--ALQ", MM2SpacingOption.Platform40, "tranquility--CLASS")]
        [InlineData("farside--CNP", MM2SpacingOption.Uniform30, "farside--CLASS")]
        public void SubstituteTriesTheSameWorldThenTheBank(string cell, MM2SpacingOption option, string expected)
        {
            // FindSubstitute first looks in the option's bank for a cell of the same world, and
            // otherwise falls back to the bank's first offered entry.
            Assert.Equal(expected, MM2Spacing.FindSubstitute(cell, option));
        }

        [Theory]
        [InlineData("tycho--ALQ", MM2SpacingOption.Platform40, "Platform move 40% has no layout in this arena.")]
        [InlineData("tycho--ALQ", MM2SpacingOption.Uniform30, "")]
        [InlineData("tycho--ALQ", MM2SpacingOption.Closer20, "This arena is 25% closer so its cover stays clear.")]
        [InlineData("tycho--ALQ", MM2SpacingOption.Closer25, "")]
        public void SpacingNotesReadTheBanksAndCells(string cell, MM2SpacingOption option, string note)
        {
            // Note is empty when the option has a layout for the cell, and otherwise explains what
            // happens instead.
            Assert.Equal(note, MM2Spacing.Note(cell, option));
            // The label depends only on the cell, so it is the same for every option.
            Assert.Equal("Tycho Rim · Ridge", MM2Spacing.CellLabel(cell));
        }

        [Fact]
        public void CrewPicksStayTwoDifferentAvailableCarriers()
        {
            // The predicate marks every carrier except Comet as available.
            var crew = new MM2CrewSelection(k => k != CarrierKind.Comet);
            Assert.Equal("Comet is unavailable. Choose another carrier.", crew.Pick(0, CarrierKind.Comet));
            // Pick returns an empty string when it accepts a carrier and a message when it refuses
            // one.
            Assert.Equal("", crew.Pick(0, CarrierKind.Post));
            // Picking Post a second time is refused, because a crew holds two different carriers.
            Assert.NotEqual("", crew.Pick(0, CarrierKind.Post));
            Assert.Equal("", crew.Pick(0, CarrierKind.Coil));
            // Caddy is refused because Post and Coil already fill the crew of two.
            Assert.NotEqual("", crew.Pick(0, CarrierKind.Caddy));
            // Removing slot 0 drops Post, and Coil moves into slot 0.
            crew.Remove(0, 0);
            Assert.Equal(new[] { CarrierKind.Coil }, crew.Crew(0));
            Assert.Equal(0, crew.SlotOf(0, CarrierKind.Coil));

            // A fixed seed keeps the random draws repeatable.
            var rng = new System.Random(7);
            // With only Tuck available, no pair of two different carriers exists, so RandomPair
            // gives null.
            Assert.Null(MM2CrewSelection.RandomPair(rng, k => k == CarrierKind.Tuck));
            for (int i = 0; i < 20; i++)
            {
                CarrierKind[] pair = MM2CrewSelection.RandomPair(rng, k => k != CarrierKind.Comet);
                Assert.True(MM2CrewSelection.ValidCrew(pair));
                Assert.DoesNotContain(CarrierKind.Comet, pair);
            }
            // PickCell returns false when the list of cells is empty.
            Assert.False(MM2CrewSelection.PickCell(rng, new List<KeyValuePair<string, MM2TerrainKind>>(), out _, out _));
        }
    }
}
