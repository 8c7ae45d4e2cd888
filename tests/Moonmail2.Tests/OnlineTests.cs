using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // Every test runs the room service stand-in in-process on a free loopback port. Player two is
    // the game as TestGame starts it, driven through its menu. Player one is a second game object
    // in the same stand-in world with its own scene, duel and MM2OnlineSession; its menu is
    // switched off (both menus would draw over each other), so it is driven through the same
    // session and duel calls its menu makes.
    public sealed class OnlineTests : IDisposable
    {
        readonly WebApplication service;
        readonly Uri origin;

        public OnlineTests()
        {
            service = RoomService.RoomServer.Start(new[] { "--urls", "http://127.0.0.1:0" });
            origin = new Uri("ws" + service.Urls.First().Substring(4));
            Environment.SetEnvironmentVariable(MM2OnlineConfig.EnvironmentVariable, origin.ToString());
        }

        public void Dispose()
        {
            Player.Reset();
            Environment.SetEnvironmentVariable(MM2OnlineConfig.EnvironmentVariable, null);
            service.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public async Task StartARoomShowsACodeTheOtherPlayerSeesItListedAndJoinsFromTheList()
        {
            GameObject two = TestGame.Start();
            MM2OnlineSession one = PlayerOne(out _);
            await Until(() => one.YourCode.Length > 0, "player one's room");

            Assert.True(Player.Click("Start a Room"));
            MM2OnlineSession online = two.GetComponent<MM2OnlineSession>();
            await Until(() => online.YourCode.Length > 0, "player two's room");
            string ownCode = online.YourCode;
            Assert.Matches("^[A-Z2-9]{5}-[A-Z2-9]{5}$", ownCode);
            Assert.Contains(ownCode, Player.ScreenText());
            Assert.True(online.OwnRoomListed);
            // Your own code, typed in lower case with its hyphen, is refused.
            Assert.True(Player.Click("Their code"));
            Player.Type(ownCode.ToLowerInvariant());
            Player.Tap(KeyCode.Return);
            Assert.Contains("That is your own code. Enter your friend's code.", Player.ScreenText());
            // Player one's room shows under Open rooms; player two's own is left out once its code
            // is known (the list fetched on the click, while the room was opening, can't omit it).
            string[] others = { MM2OnlineCode.Normalize(one.YourCode) };
            await Until(() => two.GetComponent<MM2Menu>().RoomDirectory.Rooms.Select(r => r.code).SequenceEqual(others),
                "the open-room list");
            Assert.Contains(one.YourCode, Player.ScreenText());

            // The last drawn Join is the open-room row's.
            Assert.True(Player.Click("Join"));
            await Until(() => one.Connected && online.Connected, "pairing");
            Player.Frame();
            Assert.Equal(MM2Menu.Page.Crew, two.GetComponent<MM2Menu>().Current);
            Assert.Equal(0, one.LocalSide);
            Assert.Equal(1, online.LocalSide);
            Assert.Equal(one.YourCode, online.YourCode);
            // Player two's own room was released, and the paired room is off the list.
            await Until(() => ListedCodes().Length == 0, "the rooms to leave the list");
        }

        [Fact]
        public async Task JoinByCodeStartsTheSameMatchAShotLandsTheSameAndLeavingEndsIt()
        {
            GameObject two = TestGame.Start();
            MM2Menu menu = two.GetComponent<MM2Menu>();
            MM2Duel duelTwo = two.GetComponent<MM2Duel>();
            GameObject oneObject;
            MM2OnlineSession one = PlayerOne(out oneObject);
            MM2Duel duelOne = oneObject.GetComponent<MM2Duel>();
            await Until(() => one.YourCode.Length > 0, "player one's room");

            Player.Click("Start a Room");
            MM2OnlineSession online = two.GetComponent<MM2OnlineSession>();
            await Until(() => online.YourCode.Length > 0, "player two's room");
            Assert.True(Player.Click("Their code"));
            Player.Type(one.YourCode.ToLowerInvariant());
            Assert.Equal(MM2OnlineCode.Normalize(one.YourCode), menu.JoinCode);
            Player.Tap(KeyCode.Return);
            await Until(() => menu.Current == MM2Menu.Page.Crew, "pairing");

            one.SubmitCrew(new[] { CarrierKind.Post, CarrierKind.Relay });
            foreach (CarrierKind kind in new[] { CarrierKind.Cargo, CarrierKind.Tuck })
            {
                Rect card = menu.CrewCardRect(kind);
                Player.Click(card.center.x, card.center.y);
            }
            await Until(() => one.MatchReady && duelTwo.IsNetworkMatch, "the match start");
            string error;
            Assert.True(duelOne.StartNetworkMatch(one, out error), error);
            duelOne.MenuOpen = false;
            duelOne.InputBlocked = false;

            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            Assert.Equal(one.ArenaId, online.ArenaId);
            Assert.Equal(one.Terrain, online.Terrain);
            Assert.Equal(one.Seed, duelTwo.Seed);
            Assert.Equal(duelOne.Seed, duelTwo.Seed);
            Assert.Equal(new[] { CarrierKind.Post, CarrierKind.Relay }, online.CrewA);
            Assert.Equal(new[] { CarrierKind.Cargo, CarrierKind.Tuck }, online.CrewB);

            // Whichever seat has the first turn aims, walks and fires; the keys reach both games,
            // but only the seat on turn takes them. Player two's menu keeps its match input-blocked
            // until a frame with no key held after the start, and a blocked watcher's replay walks
            // nothing, so the keys wait for that frame.
            await Until(() => (duelOne.NetworkLocalTurn || duelTwo.NetworkLocalTurn) && !duelTwo.InputBlocked,
                "the first turn");
            MM2Duel shooter = duelOne.NetworkLocalTurn ? duelOne : duelTwo;
            MM2Duel watcher = shooter == duelOne ? duelTwo : duelOne;
            Player.KeyDown(KeyCode.UpArrow);
            Player.KeyDown(KeyCode.D);
            Player.Frames(20);
            Player.KeyUp(KeyCode.UpArrow);
            Player.KeyUp(KeyCode.D);
            Player.Frames(10);
            Player.Tap(KeyCode.Space);
            Assert.Equal(1, shooter.ShotsFired);
            // The turn passes to the other seat once it has checked the shooter's end report.
            await Until(() => watcher.NetworkLocalTurn, "the turn's end");
            Assert.True(shooter.NetworkWaiting);

            // Neither game froze: the end report's units, wind, shot count and terrain hash agreed.
            Assert.Equal("", duelOne.NetworkEndReason);
            Assert.Equal("", duelTwo.NetworkEndReason);
            Assert.True(watcher.NetworkCommandsApplied >= 3);
            // The replayed walk and shot reached the shooter's exact figures: nothing was snapped.
            Assert.Equal(0, watcher.NetworkCorrections);
            Assert.Equal(1, watcher.ShotsFired);
            Assert.Equal(shooter.LastLaunchVelocity, watcher.LastLaunchVelocity);
            Assert.Equal(shooter.ActivePlayer, watcher.ActivePlayer);
            for (int u = 0; u < 4; u++)
            {
                Assert.Equal(shooter.CarrierPosition(u), watcher.CarrierPosition(u));
                Assert.Equal(shooter.Health(u), watcher.Health(u));
            }

            // Player one closes the game; player two is told.
            UnityEngine.Object.Destroy(oneObject);
            await Until(() => Player.ScreenText().Contains("Connection ended"), "the Connection ended card");
            Assert.Equal("The other player left the match.", duelTwo.NetworkEndReason);
        }

        [Fact]
        public async Task AnUnknownCodeOrAMissingServiceIsReportedOnTheRoomPage()
        {
            GameObject two = TestGame.Start();
            Player.Click("Start a Room");
            MM2OnlineSession online = two.GetComponent<MM2OnlineSession>();
            await Until(() => online.YourCode.Length > 0, "the room");
            Player.Click("Their code");
            Player.Type("ABCDE-FGHJK");
            Player.Tap(KeyCode.Return);
            await Until(() => !online.Busy, "the refusal");
            Player.Frame();
            Assert.Contains("No open room has that code.", Player.ScreenText());

            online.LeaveRoom();
            await service.StopAsync();
            online.CreateRoom(true);
            await Until(() => !online.Busy, "the failed connect");
            Player.Frame();
            Assert.Contains("Couldn't reach the online service.", Player.ScreenText());
            Assert.True(Player.Click("Try again"));
        }

        // The one left after the other side leaves starts the next match without leaving first:
        // the host by a new room, the joiner by a code.
        [Fact]
        public async Task AfterAMatchEndsTheNextRoomOrJoinStartsANewMatch()
        {
            Player.Reset();
            MM2OnlineSession host = new GameObject("Host").AddComponent<MM2OnlineSession>();
            MM2OnlineSession joiner = new GameObject("Joiner").AddComponent<MM2OnlineSession>();
            await PlayUntilLive(host, joiner);
            joiner.LeaveRoom();
            await Until(() => host.Ended, "the host's end");
            await PlayUntilLive(host, joiner);
            host.LeaveRoom();
            await Until(() => joiner.Ended, "the joiner's end");
            await PlayUntilLive(host, joiner);
        }

        static async Task PlayUntilLive(MM2OnlineSession host, MM2OnlineSession joiner)
        {
            host.CreateRoom(true);
            await Until(() => host.YourCode.Length > 0, "the room");
            joiner.JoinRoom(host.YourCode);
            await Until(() => host.Connected && joiner.Connected, "pairing");
            host.SubmitCrew(new[] { CarrierKind.Post, CarrierKind.Relay });
            joiner.SubmitCrew(new[] { CarrierKind.Cargo, CarrierKind.Tuck });
            await Until(() => host.MatchLive && joiner.MatchLive, "the match");
        }

        [Theory]
        [InlineData("abcde-fghjk", "ABCDEFGHJK")]
        [InlineData("ABCDEFGHJ", null)]
        [InlineData("ABCDEFGHJKM", null)]
        [InlineData("ABCDEFGHJI", null)]
        [InlineData(null, null)]
        public void RoomCodesNormalizeAndBadOnesAreRefused(string typed, string canonical)
        {
            Assert.Equal(canonical, MM2OnlineCode.Normalize(typed));
            string shown = MM2OnlineCode.Format(typed);
            Assert.Equal(canonical == null ? "" : canonical.Substring(0, 5) + "-" + canonical.Substring(5), shown);
            Assert.Equal(canonical, MM2OnlineCode.Normalize(shown));
        }

        [Theory]
        [InlineData("")]
        [InlineData("not json")]
        [InlineData("{\"seat\":1}")]
        public void MalformedMessagesParseToNull(string line)
        {
            Assert.Null(MM2OnlineProtocol.Parse(line));
        }

        // Player one: a second game in the same world whose menu is off, with its own open room.
        static MM2OnlineSession PlayerOne(out GameObject game)
        {
            game = new GameObject("Player one");
            game.AddComponent<MM2Game>();
            game.GetComponent<MM2Menu>().enabled = false;
            MM2OnlineSession session = game.AddComponent<MM2OnlineSession>();
            session.CreateRoom(true);
            return session;
        }

        string[] ListedCodes()
        {
            string body = Get(MM2OnlineConfig.OpenRooms(origin, MM2OnlineProtocol.Build, 1, null));
            MM2OpenRoomList list = JsonUtility.FromJson<MM2OpenRoomList>(body);
            return list.rooms.Select(r => r.code).ToArray();
        }

        static string Get(Uri uri)
        {
            using (HttpClient http = new HttpClient())
                return http.GetStringAsync(uri).Result;
        }

        // Runs frames until the network has answered; wall-clock bounded, as sockets are. Each
        // frame spends 1/60 s of the game's network deadlines, so the wait yields between frames
        // rather than blocking: a blocked thread-pool thread starves the in-process service and
        // the sockets, whose answers could then come after the game had already timed them out.
        static async Task Until(Func<bool> done, string what)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "Timed out waiting for " + what + ".");
                Player.Frame();
                await Task.Delay(1);
            }
        }
    }
}
