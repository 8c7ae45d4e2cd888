/*
 * Drives the menu the way a player would, by clicking captions and tapping keys, then checks menu
 * state, saved preferences and the crew preview. The sound test destroys the game object and
 * builds a new one with MM2Game. Because PlayerPrefs survive that, the restarted menu must read
 * the saved off setting and apply it to AudioListener.volume. The phone test starts on the iPhone
 * platform so that the join field uses the touch keyboard.
 */
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class MenuTests
    {
        [Fact]
        public void TheGearTurnsSoundOffAndItStaysOffAfterARestart()
        {
            GameObject game = TestGame.Start();
            Assert.True(Player.Click("Settings"));
            Assert.True(game.GetComponent<MM2Menu>().SettingsOpen);
            Assert.True(Player.Click("Off"));
            Assert.False(game.GetComponent<MM2Menu>().SoundOn);
            // Off is stored as 0; the default of 1 is what a missing key would read.
            Assert.Equal(0, PlayerPrefs.GetInt(MM2Menu.SoundPreferenceKey, 1));

            // A restart as the host makes one, keeping PlayerPrefs (Player.Reset would clear them).
            Object.Destroy(game);
            // One frame lets the destroy take effect before the new object is built.
            Player.Frame();
            game = new GameObject("Moonmail2");
            game.AddComponent<MM2Game>();
            // Two frames give the new game time to set up its menu and audio.
            Player.Frames(2);
            Assert.False(game.GetComponent<MM2Menu>().SoundOn);
            Assert.Equal(0f, AudioListener.volume);
        }

        [Fact]
        public void TheCrewPreviewFollowsTheCursorAndHidesOffThePage()
        {
            GameObject game = TestGame.Start();
            MM2Menu menu = game.GetComponent<MM2Menu>();
            MM2MenuCarrierPreview preview = game.GetComponent<MM2MenuCarrierPreview>();
            Player.Click("Single Player");
            // The crew cursor starts on Post, and one right arrow moves it to Relay.
            Player.Tap(KeyCode.RightArrow);
            Assert.Equal(CarrierKind.Relay, menu.CrewCursor);
            Assert.True(preview.Showing);
            Assert.Equal(CarrierKind.Relay, preview.Kind);
            Assert.Contains("Relay preview", Player.ScreenText());

            Player.Tap(KeyCode.Escape);
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Assert.False(preview.Showing);
        }

        [Fact]
        public void OnAPhoneTappingTheJoinFieldOpensTheKeyboardAndItsTextFillsTheCode()
        {
            MM2Menu menu = TestGame.Start(RuntimePlatform.IPhonePlayer).GetComponent<MM2Menu>();
            Assert.True(Player.Click("Start a Room"));
            Assert.True(Player.Click("Tap to type"));
            Assert.True(menu.TouchKeyboardOpen);
            Player.Type("abcde-23456");
            Player.Tap(KeyCode.Return);
            Assert.False(menu.TouchKeyboardOpen);
            // The typed text is upper-cased and its hyphen dropped, so abcde-23456 becomes
            // ABCDE23456.
            Assert.Equal("ABCDE23456", menu.JoinCode);
        }
    }
}
