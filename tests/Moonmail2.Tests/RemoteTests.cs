/*
 * Plays on the tvOS platform with simulated pad buttons. Pad taps a button, and PadHold and
 * PadRelease hold one across frames. The match tests cover crew picking, charging and firing,
 * losing focus mid-charge, Back and exit to home, and held-direction repeat. The two theories call
 * MM2RemoteFocus's movement helpers directly with fixed inputs. WaitForHumanTurn steps frames
 * until the duel accepts input outside the computer's turn.
 */
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class RemoteTests
    {
        // Waits until the human carrier may act (the computer may shoot first).
        static void WaitForHumanTurn(MM2Duel duel)
        {
            // Waits for at most 3000 frames; the assertion after the loop reports a timeout.
            for (int i = 0; i < 3000 && !(duel.CanAct && !duel.IsComputerTurn); i++) Player.Frame();
            Assert.True(duel.CanAct && !duel.IsComputerTurn);
        }

        [Fact]
        public void APadPicksACrewAndHoldingSelectChargesThenReleasingFires()
        {
            GameObject game = TestGame.Start(RuntimePlatform.tvOS);
            MM2Menu menu = game.GetComponent<MM2Menu>();
            MM2Duel duel = game.GetComponent<MM2Duel>();
            // Down moves the mode cursor to 1, Up returns it to 0, and South confirms, opening the
            // crew page.
            Player.Pad("Down");
            Assert.Equal(1, menu.ModeCursor);
            Player.Pad("Up");
            Player.Pad("South");
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            // South picks Post, Right moves to Relay and South picks it, giving team A Post and
            // Relay.
            Player.Pad("South");
            Player.Pad("Right");
            Player.Pad("South");
            Assert.Equal(new[] { CarrierKind.Post, CarrierKind.Relay }, menu.CrewPicks.Crew(0));
            WaitForHumanTurn(duel);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);

            MM2Hud hud = game.GetComponent<MM2Hud>();
            int shots = duel.ShotsFired;
            // Holding South starts a charge. The HUD reads CHARGE one frame later and MAX within
            // 200 frames, with power at 100.
            Player.PadHold("South");
            Player.Frame();
            Assert.Equal("CHARGE", hud.LastPowerReading.Caption);
            for (int i = 0; i < 200 && hud.LastPowerReading.Caption == "CHARGE"; i++) Player.Frame();
            Assert.Equal("MAX", hud.LastPowerReading.Caption);
            Assert.Equal(100f, duel.Power);
            // Releasing South fires exactly one shot on the next frame.
            Player.PadRelease("South");
            Player.Frame();
            Assert.Equal(shots + 1, duel.ShotsFired);
        }

        [Fact]
        public void LosingFocusMidChargeRestoresTheCapturedAim()
        {
            GameObject game = TestGame.Start(RuntimePlatform.tvOS);
            MM2Menu menu = game.GetComponent<MM2Menu>();
            MM2Duel duel = game.GetComponent<MM2Duel>();
            menu.OpenOnePlayer();
            menu.PickCrew(CarrierKind.Post);
            menu.PickCrew(CarrierKind.Cargo);
            WaitForHumanTurn(duel);
            // The power before the charge, which a focus loss must restore.
            float power = duel.Power;
            Player.PadHold("West");
            Player.Frames(30);
            Assert.True(game.GetComponent<MM2RemoteDriver>().Gameplay.Charging);
            Assert.NotEqual(power, duel.Power);

            // Losing focus cancels the charge and puts power back to its captured value.
            Player.Focus(false);
            Assert.False(game.GetComponent<MM2RemoteDriver>().Gameplay.Charging);
            Assert.Equal(power, duel.Power);
            Player.Focus(true);
            int shots = duel.ShotsFired;
            // Because the charge was cancelled, releasing after focus returns fires nothing.
            Player.PadRelease("West");
            Player.Frame();
            Assert.Equal(shots, duel.ShotsFired);
        }

        [Fact]
        public void BackLeavesTheMatchAndExitToHomeWaitsForItsRelease()
        {
            GameObject game = TestGame.Start(RuntimePlatform.tvOS);
            MM2Menu menu = game.GetComponent<MM2Menu>();
            MM2RemoteDriver driver = game.GetComponent<MM2RemoteDriver>();
            // On the main menu the remote may exit to home; opening a page turns that off.
            Assert.True(driver.ExitToHome);
            Assert.True(UnityEngine.tvOS.Remote.allowExitToHome);
            menu.OpenOnePlayer();
            Player.Frame();
            Assert.False(UnityEngine.tvOS.Remote.allowExitToHome);
            menu.PickCrew(CarrierKind.Post);
            menu.PickCrew(CarrierKind.Cargo);
            Player.Frames(60);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            Assert.False(driver.ExitToHome);

            // Holding East for 3 frames leaves the match for the main page. Exit to home stays off
            // while the button is held and only returns after the release.
            Player.PadHold("East");
            Player.Frames(3);
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Assert.False(driver.ExitToHome);
            Player.PadRelease("East");
            Player.Frame();
            Assert.True(driver.ExitToHome);
        }

        [Fact]
        public void AHeldDirectionStepsAtOnceRepeatsAfterTheDelayAndClampsOnTheGear()
        {
            MM2Menu menu = TestGame.Start(RuntimePlatform.tvOS).GetComponent<MM2Menu>();
            // A held Down steps at once to 1, stays there through 18 more frames, and repeats to 2
            // by frame 27. The next repeat moves focus onto the settings gear, and later repeats
            // leave it there with the cursor still at 2.
            Player.PadHold("Down");
            Player.Frame();
            Assert.Equal(1, menu.ModeCursor);
            Player.Frames(18);
            Assert.Equal(1, menu.ModeCursor);
            Player.Frames(8);
            Assert.Equal(2, menu.ModeCursor);
            Player.Frames(8);
            Assert.True(menu.RemoteMainSettings);
            Player.Frames(30);
            Assert.True(menu.RemoteMainSettings);
            Assert.Equal(2, menu.ModeCursor);
        }

        [Theory]
        [InlineData(0, -1, -1, 0)]
        [InlineData(2, 1, 0, 2)]
        [InlineData(10, 0, 1, 10)]
        [InlineData(4, 1, -1, 2)]
        public void CrewFocusMovesOverThreeColumnsAndClamps(int cursor, int stepX, int stepY, int expected)
        {
            // Twelve slots in three columns. From 4, right and up gives 2 (4 + 1 - 3). Moves off
            // the grid clamp: 0 stays 0 going left and up, 2 stays 2 going right at its row's end,
            // and 10 stays 10 going down.
            Assert.Equal(expected, MM2RemoteFocus.Crew(cursor, stepX, stepY, 12));
        }

        [Theory]
        [InlineData(MM2RemoteFocus.Online.Field, 1, 0, true, MM2RemoteFocus.Online.Connect)]
        [InlineData(MM2RemoteFocus.Online.Connect, 0, -1, true, MM2RemoteFocus.Online.Retry)]
        [InlineData(MM2RemoteFocus.Online.Connect, 0, -1, false, MM2RemoteFocus.Online.Connect)]
        [InlineData(MM2RemoteFocus.Online.Retry, 0, 1, true, MM2RemoteFocus.Online.Field)]
        [InlineData(MM2RemoteFocus.Online.Retry, 0, 0, false, MM2RemoteFocus.Online.Field)]
        public void OnlineFocusMovesBetweenTheJoinRowAndRetry(MM2RemoteFocus.Online from, int stepX, int stepY,
            bool retry, MM2RemoteFocus.Online expected)
        {
            // Right from the field reaches Connect, but up from Connect reaches Retry only when
            // retry is true. From Retry, down, or with retry false even no step, lands on Field.
            Assert.Equal(expected, MM2RemoteFocus.OnlineMove(from, stepX, stepY, retry));
        }
    }
}
