/*
 * Runs one two-player online match over up to three MM2OnlineTransport links, all main-thread
 * only: own (the room this player opened), join (another player's room being joined) and active
 * (whichever of those two got paired, so it always aliases one of them). Each frame, Update polls
 * the links, parses each received line into an MM2OnlineWire and dispatches it in Handle. Service
 * messages advance the state in order: welcome, peer ready (Pair), crew exchange, the creator's
 * setup, then start (MatchReady). During play, SendAct sends numbered actions, and received
 * actions go to the attached MM2Duel or wait in a queue until AttachDuel. Lost and EndWith tear
 * the links down, and LeaveRoom resets every field.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Moonmail2
{
    // A match over the network between two human players, each picking their own crew.
    //
    // Setup: one player creates a room and is told a code. The other enters it (or picks
    // the room from the open list), and the pair is joined once the service reports both
    // ready. Each player then sends their crew; once both are in, the creator picks an
    // offered, supported arena/terrain pair and a random seed and sends the setup, and
    // both games start from the same match description. Crews are sent as numeric
    // carrier ids, so every participant builds the same order.
    [DisallowMultipleComponent]
    public sealed class MM2OnlineSession : MonoBehaviour
    {
        /// <summary>
        /// Given to the transport as its connect timeout; Poll also gives up on a link that is
        /// still unwelcomed after ConnectTimeout + WelcomeTimeout, which is 16 seconds of real
        /// time.
        /// </summary>
        public const float ConnectTimeout = 8f;
        public const float WelcomeTimeout = 8f;
        /// <summary>
        /// An open link is pinged once more than 5 seconds have passed since its last ping, so
        /// replies keep arriving well inside the 20-second SilenceTimeout that Poll checks against
        /// the transport's last receive time.
        /// </summary>
        public const float PingInterval = 5f;
        public const float SilenceTimeout = 20f;

        // Which one this player is (0 creator, 1 joiner), or -1 before pairing.
        public int LocalSide { get; private set; } = -1;
        /// <summary>
        /// Becomes true only in Pair; EndWith, LeaveRoom and a peer_left for the creator before the
        /// match clear it.
        /// </summary>
        public bool Connected { get; private set; }
        /// <summary>
        /// Set while a room is being opened or joined; cleared on welcome for our own room (unless
        /// a join is still pending), on pairing, or on failure.
        /// </summary>
        public bool Busy { get; private set; }
        public bool MatchReady { get; private set; }
        public CarrierKind[] RemoteCrew { get; private set; }
        public string ArenaId { get; private set; } = "";
        public MM2TerrainKind Terrain { get; private set; }
        public CarrierKind[] LocalCrew { get; private set; }
        public CarrierKind[] CrewA { get; private set; }
        public CarrierKind[] CrewB { get; private set; }
        public int Seed { get; private set; }
        public bool Ended { get; private set; }
        public bool MatchLive { get { return MatchReady && !Ended && active != null && active.Open; } }
        /// <summary>
        /// Only moves forward: Handle ignores any ack whose seq is not above the current value.
        /// </summary>
        public int LastAckedSeq { get; private set; }
        public string Status { get; private set; } = "";
        public string Error { get; private set; } = "";

        /// <summary>
        /// The formatted code for display, copying and sharing; empty means there is no code to
        /// offer.
        /// </summary>
        public string YourCode { get; private set; } = "";

        // True while this player's own room is listed in the browse list.
        public bool OwnRoomListed { get; private set; }

        // Set when joining a listed room failed, so the room list can be refreshed.
        public bool RoomListStale { get; set; }

        // Everything here is main-thread only.
        private Link own;
        /// <summary>
        /// After Pair, active is the same object as own or join and the other field is null, which
        /// is why Update avoids polling active twice.
        /// </summary>
        private Link join;
        private Link active;
        /// <summary>
        /// Set only when the service sends back a crew message carrying our own seat, not when
        /// SubmitCrew sends it.
        /// </summary>
        private bool crewConfirmed;
        /// <summary>
        /// Keeps the creator from sending a second setup for the same pairing.
        /// </summary>
        private bool setupSent;
        /// <summary>
        /// Holds opponent actions that arrive after the start but before a duel attaches; Handle
        /// caps it at 256 entries.
        /// </summary>
        private readonly Queue<MM2OnlineWire> early = new Queue<MM2OnlineWire>();
        /// <summary>
        /// Sequence number of the last action sent; SendAct pre-increments it, so the first action
        /// goes out as 1.
        /// </summary>
        private int sendSeq;
        private int pingCounter;
        private MM2Duel duel;
        /// <summary>
        /// Whether our room was asked to be listed; ListedJoinFailed reuses it when it recreates
        /// our room.
        /// </summary>
        private bool ownOpen;
        /// <summary>
        /// Marks that the pending join came from the browse list, so its failure triggers the
        /// fallback in ListedJoinFailed.
        /// </summary>
        private bool listedJoin;

        public void CreateRoom()
        {
            CreateRoom(false);
        }

        public void CreateRoom(bool open)
        {
            // Does nothing while paired or while our own room is still open (not leaving and not
            // closed).
            if (active != null || (own != null && own.Open))
                return;
            // A match that ended is left first, so none of its state carries into the next one.
            if (Ended)
                LeaveRoom();
            Error = "";
            Ended = false;
            MatchReady = false;
            OwnRoomListed = false;
            ownOpen = open;
            Uri service;
            string configError;
            if (!MM2OnlineConfig.TryGetServiceUri(out service, out configError))
            {
                Error = configError;
                Status = "Online play unavailable";
                return;
            }
            // host is true for our own room; Busy stays set until the service's welcome arrives.
            own = Open(MM2OnlineConfig.Rooms(service, null, open), true);
            Busy = true;
            Status = "Opening your room…";
        }

        public void JoinRoom(string code)
        {
            if (Ended)
                LeaveRoom();
            Error = "";
            if (MatchReady || active != null)
            {
                Error = "Already paired. Leave the room to join another.";
                return;
            }
            // Normalize returns null for malformed input; the normalized form is what gets
            // compared with our own code and sent to the service.
            string normalized = MM2OnlineCode.Normalize(code);
            if (normalized == null)
            {
                Error = "That code doesn't look right. Codes look like ABCDE-FGHJK.";
                return;
            }
            if (own != null && normalized == own.code)
            {
                Error = "That's your own code. Enter the other player's code.";
                return;
            }
            Uri service;
            string configError;
            if (!MM2OnlineConfig.TryGetServiceUri(out service, out configError))
            {
                Error = configError;
                return;
            }
            // Only one join link is kept: a still-pending earlier join is dropped before the new
            // one opens.
            if (join != null)
                Drop(join, "replaced");
            join = Open(MM2OnlineConfig.Rooms(service, normalized), false);
            // Stored now so the code is known even if the welcome omits one, since Handle keeps
            // the old value on a null code.
            join.code = normalized;
            Busy = true;
            Status = "Connecting to " + MM2OnlineCode.Format(normalized) + "…";
        }

        // Join a room found in the browse list. If that creator vanished in the meantime,
        // fall back on becoming our own host instead of leaving the click dead. An open
        // room of our own from earlier is dropped first—it can't serve two rooms.
        public void JoinListedRoom(string code)
        {
            // Left here too, before listedJoin is set, which LeaveRoom would clear.
            if (Ended)
                LeaveRoom();
            Error = "";
            if (MatchReady || active != null)
            {
                Error = "Already paired. Leave the room to join another.";
                return;
            }
            string normalized = MM2OnlineCode.Normalize(code);
            if (normalized == null)
            {
                Error = "That room code doesn't look right.";
                return;
            }
            if (own != null && normalized == own.code)
            {
                Error = "That's your own room.";
                return;
            }
            // Our own room is released before joining, and its code and listing flag are cleared
            // with it.
            if (own != null)
            {
                Drop(own, "leave");
                own = null;
                YourCode = "";
                OwnRoomListed = false;
            }
            listedJoin = true;
            // If JoinRoom returned without opening a link (for example, no service address), join
            // is still null and the fallback runs at once.
            JoinRoom(normalized);
            if (join == null)
                ListedJoinFailed();
        }

        // Any way a listed-room join can end without pairing: mark the room list stale
        // and, if nothing else is open, become our own room while keeping the reason.
        private void ListedJoinFailed()
        {
            if (!listedJoin)
                return;
            listedJoin = false;
            RoomListStale = true;
            // A new room is opened only when nothing else is open or paired.
            if (own == null && active == null && !MatchReady)
            {
                // CreateRoom clears Error, so the join failure's message (such as the
                // room_not_found text) is put back unless CreateRoom reported its own error.
                string reason = Error;
                CreateRoom(ownOpen);
                if (Error.Length == 0)
                    Error = reason;
            }
        }

        public void SubmitCrew(CarrierKind[] crew)
        {
            Error = "";
            if (!ValidCrew(crew))
            {
                Error = "Pick two different carriers.";
                return;
            }
            // A crew can be changed freely until the match setup arrives; after MatchReady it is
            // refused.
            if (active == null || !Connected || MatchReady)
            {
                Error = "Not connected to another player yet.";
                return;
            }
            LocalCrew = (CarrierKind[])crew.Clone();
            // Cleared on each submission so a confirmation from an earlier crew can't trigger the
            // host's setup.
            crewConfirmed = false;
            active.transport.Send(MM2OnlineProtocol.Crew(LocalCrew));
            Status = "Sending your crew…";
        }

        public void LeaveRoom()
        {
            // own, join and active may hold the same object; Drop's leaving check makes the
            // repeated drop a no-op.
            Link[] links = { own, join, active };
            foreach (Link link in links)
            {
                if (link != null)
                    Drop(link, "leave");
            }
            own = join = active = null;
            if (duel != null)
            {
                // The duel is told to stop listening before the reference is released.
                duel.NetworkDetach();
                duel = null;
            }
            early.Clear();
            YourCode = "";
            // LeaveRoom returns every public and private field to its starting value, so a later
            // CreateRoom or JoinRoom starts from nothing.
            Busy = Ended = MatchReady = false;
            Connected = false;
            LocalSide = -1;
            OwnRoomListed = false;
            listedJoin = false;
            RoomListStale = false;
            CrewA = CrewB = null;
            LocalCrew = null;
            RemoteCrew = null;
            ArenaId = "";
            crewConfirmed = false;
            setupSent = false;
            sendSeq = 0;
            LastAckedSeq = 0;
            Status = "";
            Error = "";
        }

        public void CopyCode()
        {
            if (YourCode.Length == 0)
            {
                Status = "No room code yet.";
                return;
            }
            GUIUtility.systemCopyBuffer = YourCode;
            Status = "Code " + YourCode + " copied to the clipboard.";
        }

        // Native macOS share sheet for the room code, copying it as a fallback. A sharing
        // failure (or a non-Mac platform) lands on the copy path with an honest status.
        public void ShareCode()
        {
            if (YourCode.Length == 0)
            {
                Status = "No room code yet.";
                return;
            }
            bool shared = false;
            try
            {
                // An exception from the share call is treated like a false return, so both lead to
                // the clipboard fallback.
                shared = MM2MacShare.ShareCode(YourCode);
            }
            catch (Exception)
            {
                shared = false;
            }
            if (shared)
            {
                Status = "Sharing options opened for code " + YourCode + ".";
                return;
            }
            GUIUtility.systemCopyBuffer = YourCode;
            Status = "Sharing isn't available here, so the code was copied. Paste it to the other player.";
        }

        internal void AttachDuel(MM2Duel target)
        {
            duel = target;
            // Queued actions are replayed in arrival order before any new ones, which Handle
            // passes straight through once duel is set.
            while (early.Count > 0 && duel != null)
                duel.NetworkReceive(early.Dequeue());
        }

        internal void DetachDuel(MM2Duel target)
        {
            // Only the duel currently attached can detach itself; a stale duel's call leaves a
            // newer one in place.
            if (duel == target)
                duel = null;
        }

        // Sends one of this player's own actions to the other side. Only while the match
        // is live; the protocol's 64-value payload cap is enforced here.
        internal bool SendAct(string kind, int turn, int[] f, int[] i, int next = 0, int side = 0, int over = -1)
        {
            if (!MatchLive)
                return false;
            // An oversized payload is rejected before the sequence number is consumed, so seq
            // numbers stay consecutive for sent actions.
            if ((f != null && f.Length > 64) || (i != null && i.Length > 64))
                return false;
            return active.transport.Send(MM2OnlineProtocol.Act(kind, ++sendSeq, turn, f, i, next, side, over));
        }

        private Link Open(Uri uri, bool host)
        {
            // Times use realtimeSinceStartup, so pausing game time or changing timeScale does not
            // affect timeouts or pings.
            Link link = new Link
            {
                host = host,
                started = Time.realtimeSinceStartup
            };
            // The first ping therefore waits a full PingInterval after opening.
            link.lastPing = link.started;
            link.transport.Start(uri, TimeSpan.FromSeconds(ConnectTimeout));
            return link;
        }

        // Best-effort orderly departure: tell the service why, let the socket flush.
        private void Drop(Link link, string reason)
        {
            // Each link is closed at most once; later calls return at once.
            if (link == null || link.leaving)
                return;
            // The leave message is only possible on an open socket; otherwise the close alone is
            // sent.
            if (link.transport.State == MM2OnlineTransport.Phase.Open)
                link.transport.Send("{\"t\":\"leave\"}");
            // leaving is set before Close, so Poll and Open ignore the link from here on.
            link.leaving = true;
            link.transport.Close(reason);
        }

        private void Update()
        {
            Poll(own);
            Poll(join);
            // Polls active separately only if it is neither own nor join.
            if (active != null && active != own && active != join)
                Poll(active);
        }

        private void Poll(Link link)
        {
            if (link == null || link.leaving)
                return;
            string line;
            // Drains every queued line this frame; it stops early when a handler dropped this
            // link, since its remaining lines no longer matter.
            while (link.transport.TryReceive(out line))
            {
                MM2OnlineWire wire = MM2OnlineProtocol.Parse(line);
                if (wire != null)
                    Handle(link, wire);
                if (link.leaving)
                    return;
            }

            float now = Time.realtimeSinceStartup;
            // Received lines are handled before a closed state is acted on, so a final closed or
            // error message still takes effect first.
            if (link.transport.State == MM2OnlineTransport.Phase.Closed)
            {
                Lost(link, link.transport.CloseReason);
                return;
            }
            // For example, a link started at 100 s with no welcome by 116.1 s is reported as a
            // timeout.
            if (!link.welcomed && now - link.started > ConnectTimeout + WelcomeTimeout)
            {
                Lost(link, "Timed out reaching the online service.");
                return;
            }
            if (link.transport.State == MM2OnlineTransport.Phase.Open)
            {
                if (now - link.lastPing > PingInterval)
                {
                    link.lastPing = now;
                    link.transport.Send(MM2OnlineProtocol.Ping(++pingCounter));
                }
                // Silence is measured in wall-clock UTC against the transport's last received
                // message, so any incoming message, including a pong, resets it.
                if ((DateTime.UtcNow - link.transport.LastReceiveUtc).TotalSeconds > SilenceTimeout)
                    Lost(link, "The connection went quiet.");
            }
        }

        private void Handle(Link link, MM2OnlineWire w)
        {
            switch (w.t)
            {
                case "welcome":
                    link.welcomed = true;
                    link.seat = w.seat;
                    // The service assigns the seat; a welcome without a code keeps the one set in
                    // JoinRoom.
                    link.code = w.code ?? link.code;
                    link.transport.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
                    if (link == own)
                    {
                        YourCode = MM2OnlineCode.Format(link.code);
                        // Listed only if we asked for an open room and the service confirms it.
                        OwnRoomListed = ownOpen && w.open;
                        // Busy stays set while a join is still pending alongside our own room.
                        if (join == null)
                            Busy = false;
                        Status = "Your room is open. Share your code, or enter theirs.";
                    }
                    else
                    {
                        Status = "Room found. Checking versions…";
                    }
                    break;

                case "peer":
                    if (!w.ready)
                        break;
                    link.peerReady = true;
                    // Pair runs on the first ready report; later reports return early once active
                    // is set.
                    Pair(link);
                    break;

                case "crew":
                    // Crew messages only count on the paired link and with a valid pair of
                    // distinct, defined carriers.
                    if (link != active || !ValidCrew(w.crew))
                        break;
                    CarrierKind[] incoming = new[] { (CarrierKind)w.crew[0], (CarrierKind)w.crew[1] };
                    // A crew tagged with our own seat confirms our submission; any other seat is
                    // the opponent's choice.
                    if (w.seat == LocalSide)
                    {
                        crewConfirmed = true;
                        Status = RemoteCrew == null
                            ? "Crew locked in. Waiting for the other player…"
                            : "Both crews in. Choosing the arena…";
                    }
                    else
                    {
                        RemoteCrew = incoming;
                        if (!crewConfirmed)
                            Status = "The other player picked their crew.";
                    }
                    // Tried after either crew arrives, because the host needs both before it can
                    // send the setup.
                    TryHostSetup();
                    break;

                case "start":
                    if (link != active)
                        break;
                    ReceiveMatchStart(w);
                    break;

                case "act":
                    // Actions are ignored before the match starts and when they carry our own
                    // side.
                    if (link != active || !MatchReady || w.from == LocalSide)
                        break;
                    if (duel != null)
                        duel.NetworkReceive(w);
                    else if (early.Count < 256)
                        early.Enqueue(w);
                    break;

                case "ack":
                    if (link != active || w.seq <= LastAckedSeq)
                        break;
                    LastAckedSeq = w.seq;
                    break;

                case "peer_left":
                    // A creator still choosing crews keeps its room: the link stays open and the
                    // pairing state resets, so the next peer ready on it can pair again.
                    if (link == active && LocalSide == 0 && !MatchReady)
                    {
                        active = null;
                        link.peerReady = false;
                        Connected = false;
                        RemoteCrew = LocalCrew = null;
                        crewConfirmed = setupSent = false;
                        LocalSide = -1;
                        Error = "The other player left.";
                        Status = "Your room is open. Share your code, or enter theirs.";
                    }
                    else if (link == active)
                        EndWith(w.reason == "left" ? (MatchReady ? "The other player left the match." : "The other player closed the room.") :
                            (w.reason == "peer_violation" ? "The other player's game sent an invalid move. Match ended." :
                            "The other player disconnected. Match ended."));
                    break;

                case "error":
                    // An error on a join that never paired aborts that join and, for a listed
                    // room, starts the fallback.
                    if (link == join && !link.peerReady)
                    {
                        Error = Friendly(w.code, w.message);
                        Busy = false;
                        Drop(join, "error");
                        join = null;
                        if (own != null && own.welcomed)
                            Status = "Your room is open. Share your code, or enter theirs.";
                        ListedJoinFailed();
                    }
                    else if (link == active || link == own)
                        Error = Friendly(w.code, w.message);
                    break;

                case "closed":
                    // A closed message only matters for the paired link or our own room; a pending
                    // join's closure surfaces through Poll instead.
                    if (link == active || link == own)
                        Lost(link, w.reason == "expired" ? "The room expired." :
                            (w.reason == "desync" ? "The two games disagreed, so the match was stopped." : "The room closed."));
                    break;

                case "pong":
                    break;
            }
        }

        // Whichever room has both players gets used; the other (and any stranger's room
        // left over from a retry) is released.
        private void Pair(Link link)
        {
            // Pairing happens once; any later ready report on either link is ignored.
            if (active != null)
                return;
            Link partner = link == own ? join : own;
            // If both links are ready, only the link with the ordinally smaller code proceeds;
            // with own ABCDE-FGHJK and join FGHJK-ABCDE, own is kept and the call for join
            // returns.
            if (partner != null && partner.peerReady)
            {
                // Both players opened rooms for each other at the same instant: keep the
                // lexicographically smaller code's room.
                string mine = own.code;
                string other = join.code;
                Link keep = string.CompareOrdinal(mine, other) < 0 ? own : join;
                if (link != keep)
                    return;
                partner = keep == own ? join : own;
            }
            // The unused link is closed and its field nulled, leaving active as the only live
            // link.
            if (partner != null)
                Drop(partner, "paired");
            if (link == own)
                join = null;
            else
                own = null;
            active = link;
            LocalSide = link.seat;
            Connected = true;
            Busy = false;
            Error = "";
            listedJoin = false;
            // A joiner with no room of its own shows the joined room's code.
            if (link != own && own == null)
                YourCode = MM2OnlineCode.Format(link.code);
            Status = "Connected. Pick your crew of two.";
        }

        private void TryHostSetup()
        {
            // Only seat 0 sends the setup, once, after its own crew is confirmed and the
            // opponent's is known, and never after the match starts.
            if (LocalSide != 0 || setupSent || !crewConfirmed || RemoteCrew == null || MatchReady)
                return;
            string arena;
            MM2TerrainKind kind;
            if (!PickCell(out arena, out kind))
            {
                Error = "No approved arena is installed in this build.";
                return;
            }
            // setupSent takes Send's result, so a failed send leaves it false and the next crew
            // message tries again. The seed lies in 0 to 2147483646.
            setupSent = active.transport.Send(
                MM2OnlineProtocol.Setup(arena, kind, RandomInt(int.MaxValue)));
        }

        private void ReceiveMatchStart(MM2OnlineWire w)
        {
            // The setup is checked in full before any field is assigned, so a bad message leaves
            // the previous values untouched.
            if (!ValidCrew(w.crewA) || !ValidCrew(w.crewB) || !Enum.IsDefined(typeof(MM2TerrainKind), w.terrain))
            {
                EndWith("The room sent an invalid match setup.");
                return;
            }
            MM2TerrainKind terrain = (MM2TerrainKind)w.terrain;
            // Both copies must be able to load the arena locally, otherwise the match ends before
            // it starts.
            if (!MM2TerrainSelection.Offered(w.arena, terrain) || !MM2TerrainSelection.Supported(w.arena, terrain))
            {
                EndWith("This copy of Moon Mail can't load the chosen arena. Both players need the same version.");
                return;
            }
            CrewA = new[] { (CarrierKind)w.crewA[0], (CarrierKind)w.crewA[1] };
            CrewB = new[] { (CarrierKind)w.crewB[0], (CarrierKind)w.crewB[1] };
            // Seat 0's crew is crewA and seat 1's is crewB, so each side maps its own and the
            // opponent's crew from LocalSide.
            RemoteCrew = LocalSide == 0 ? CrewB : CrewA;
            LocalCrew = LocalSide == 0 ? CrewA : CrewB;
            ArenaId = w.arena;
            Terrain = terrain;
            Seed = w.seed;
            MatchReady = true;
            Status = "Match ready: " + MM2ArenaCatalog.Label(w.arena) + " · " + MM2TerrainSelection.Label(terrain);
        }

        private void Lost(Link link, string reason)
        {
            // A join that never became the paired link fails quietly back to the lobby instead of
            // ending a match.
            if (link == join && active != join)
            {
                // Couldn't even be joined; this isn't a match event.
                Error = "Couldn't join that room. " + reason;
                Busy = false;
                Drop(join, "lost");
                join = null;
                ListedJoinFailed();
                return;
            }
            if (link == active)
            {
                EndWith(MatchReady ? "Connection lost. The match can't continue." : "Connection lost.");
                return;
            }
            // Losing our own unpaired room only clears the room; any pending join is kept.
            if (link == own)
            {
                Drop(own, "lost");
                own = null;
                YourCode = "";
                OwnRoomListed = false;
                Busy = false;
                Error = reason;
                Status = "Your room closed.";
            }
        }

        private void EndWith(string message)
        {
            // Sets Ended so the next CreateRoom, JoinRoom or JoinListedRoom calls LeaveRoom before
            // starting over.
            Ended = true;
            Connected = false;
            Busy = false;
            MatchReady = false;
            Error = message;
            Status = message;
            // Stop the fight wherever it stands; its main timer would otherwise keep
            // running against a frozen network.
            if (duel != null)
                duel.NetworkConnectionLost(message);
            // All links are closed, and aliases are skipped by Drop's leaving check; the duel has
            // already been told to stop.
            Link[] links = { own, join, active };
            foreach (Link link in links)
            {
                if (link != null)
                    Drop(link, "ended");
            }
            own = join = active = null;
            YourCode = "";
        }

        private void OnDestroy()
        {
            // Leaving on destroy or quit lets Drop send the leave message while the socket is
            // still open.
            LeaveRoom();
        }

        private void OnApplicationQuit()
        {
            LeaveRoom();
        }

        public static bool ValidCrew(CarrierKind[] crew)
        {
            // Requires exactly two defined, distinct carriers; null or any other length fails.
            return crew != null && crew.Length == 2 &&
                   Enum.IsDefined(typeof(CarrierKind), crew[0]) &&
                   Enum.IsDefined(typeof(CarrierKind), crew[1]) &&
                   crew[0] != crew[1];
        }

        private static bool ValidCrew(int[] crew)
        {
            // The wire form is checked for negatives as well as defined values before being cast
            // to CarrierKind.
            return crew != null && crew.Length == 2 && crew[0] != crew[1] &&
                   crew[0] >= 0 && crew[1] >= 0 &&
                   Enum.IsDefined(typeof(CarrierKind), crew[0]) &&
                   Enum.IsDefined(typeof(CarrierKind), crew[1]);
        }

        // Picks uniformly from every offered and supported arena/terrain pair.
        public static bool PickCell(out string arena, out MM2TerrainKind terrain)
        {
            // Every offered and supported arena and terrain pair gets one entry; for example, four
            // allowed pairs give indices 0 to 3, each equally likely.
            List<KeyValuePair<string, MM2TerrainKind>> cells = new List<KeyValuePair<string, MM2TerrainKind>>();
            foreach (string id in MM2ArenaCatalog.PublicIds)
            {
                foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
                {
                    if (MM2TerrainSelection.Offered(id, kind) && MM2TerrainSelection.Supported(id, kind))
                        cells.Add(new KeyValuePair<string, MM2TerrainKind>(id, kind));
                }
            }
            arena = "";
            terrain = MM2TerrainKind.Standard;
            // With no allowed pair, the out values stay as an empty arena and Standard terrain,
            // and false is returned.
            if (cells.Count == 0)
                return false;
            KeyValuePair<string, MM2TerrainKind> picked = cells[RandomInt(cells.Count)];
            arena = picked.Key;
            terrain = picked.Value;
            return true;
        }

        /// <summary>
        /// Draws from a cryptographic generator with rejection sampling to avoid modulo bias; for
        /// 10, the bound is 4294967295 minus 5, so only the top six 32-bit values are redrawn.
        /// </summary>
        private static int RandomInt(int exclusiveMax)
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                uint bound = uint.MaxValue - uint.MaxValue % (uint)exclusiveMax;
                uint value;
                do
                {
                    rng.GetBytes(bytes);
                    value = BitConverter.ToUInt32(bytes, 0);
                }
                while (value >= bound);
                return (int)(value % (uint)exclusiveMax);
            }
        }

        private static string Friendly(string code, string message)
        {
            // Known service codes get fixed player-facing text; unknown codes show the service's
            // message, or a generic refusal if it is empty.
            switch (code)
            {
                case "room_not_found":
                    return "No open room has that code. Check it, or ask for a fresh one.";
                case "room_full":
                    return "That room already has two players.";
                case "version_mismatch":
                    return "Both players need the same Moon Mail version.";
                case "rate_limited":
                    return "Too many requests. Wait a moment and try again.";
                default:
                    return string.IsNullOrEmpty(message) ? "The online service refused that." : message;
            }
        }

        private sealed class Link
        {
            /// <summary>
            /// Per-connection state: welcomed and seat come from the service's welcome, peerReady
            /// from a ready peer report, and leaving marks a link Drop has already closed; seat is
            /// -1 until welcomed.
            /// </summary>
            public bool host;
            public bool welcomed;
            public bool peerReady;
            public bool leaving;
            public float started;
            public float lastPing;

            public bool Open { get { return !leaving && transport.State != MM2OnlineTransport.Phase.Closed; } }
            public MM2OnlineTransport transport = new MM2OnlineTransport();
            public string code = "";
            public int seat = -1;
        }
    }
}
