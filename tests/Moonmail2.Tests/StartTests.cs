/*
 * Starts the game and reads the drawn screen text to check that the main menu shows its three mode
 * buttons and the settings gear icon with its caption.
 */
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartObjectOpensTheMainMenu()
        {
            GameObject go = TestGame.Start();
            Assert.NotNull(go.GetComponent<MM2Menu>());
            string screen = Player.ScreenText();
            foreach (string mode in new[] { "Single Player", "Pass and Play", "Start a Room" })
                Assert.Contains("Button \"" + mode + "\" at", screen);
            // The settings gear: its icon and its "Settings" caption.
            Assert.Contains("Texture [gear] at", screen);
            Assert.Contains("\"Settings\" at", screen);
        }
    }
}
