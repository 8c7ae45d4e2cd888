using System;
using System.Linq;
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
            string[] buttons = Player.Drawn.Where(d => d.Kind == "Button").Select(d => d.Text).ToArray();
            foreach (string mode in new[] { "Single Player", "Pass and Play", "Start a Room" })
                Assert.Contains(mode, buttons);
            // The settings gear: its icon and its "Settings" caption.
            Assert.Contains(Player.Drawn, d => d.Texture != null && d.Texture.IndexOf("gear", StringComparison.OrdinalIgnoreCase) >= 0);
            Assert.Contains(Player.Drawn, d => d.Text == "Settings");
        }
    }
}
