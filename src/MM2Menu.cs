/*
 * Runs the game's whole front end as one Unity component. It tracks which page is shown (the main
 * modes, settings, crew picking, the online room page, and the team selector, arena and terrain
 * pages). Update reads keyboard, mouse, touch or remote input each frame, and OnGUI draws the
 * current page in a scaled coordinate space. Every page change goes through an Open or Begin
 * method that calls Block, which keeps duel input shut; Resume later reopens play, but only after
 * held keys are released. Online play is advanced by polling the session in Tick: code entry, then
 * crew picking, then a networked match. Initialize must run first, because Update and OnGUI do
 * nothing while duel is null.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    /// <summary>
    /// Puts this component ahead of default-order scripts, so its Update sets duel.MenuOpen and
    /// duel.InputBlocked before scripts at order 0 run in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class MM2Menu : MonoBehaviour
    {
        /// <summary>
        /// Stays null on platforms where MM2RemoteDriver.PlatformSupported is false, which keeps
        /// RemoteOwnsInput false and leaves input to the keyboard, mouse and touch paths.
        /// </summary>
        private MM2RemoteDriver remote;
        /// <summary>
        /// Non-null only while a keyboard opened from remote input is pending. PollJoinKeyboard
        /// clears it once the keyboard reports anything other than Visible, or when the page is no
        /// longer Online.
        /// </summary>
        private TouchScreenKeyboard joinKeyboard;
        private Vector2 terrainScroll;
        private MM2Duel duel;
        private Texture2D hero;
        private Texture2D selectorBackdrop;
        private Texture2D scrim;
        private Vector2 scroll;
        /// <summary>
        /// Index of the focused card in the team selector grid, 0–11, laid out as rows of four. It
        /// doubles as a CarrierKind when Space or Enter selects.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Frame number through which match input stays blocked after Resume. Update compares it
        /// with Time.frameCount.
        /// </summary>
        private int unlockFrame;
        /// <summary>
        /// Set by Resume and cleared by Update once no action key, mouse button or touch is held
        /// past unlockFrame. Until then, the duel's input stays blocked.
        /// </summary>
        private bool releaseKeys;
        /// <summary>
        /// Gates Resume. It becomes true only after a match actually starts, and LeaveOnline resets
        /// it after an online match, so Resume cannot return to a match that is no longer running.
        /// </summary>
        private bool hasPlayed;
        private int arenaCursor;
        private Vector2 arenaScroll;
        private GUIStyle heading;
        private GUIStyle body;
        private GUIStyle quiet;
        private GUIStyle action;
        private GUIStyle nameStyle;
        /// <summary>
        /// Full-screen rectangle in menu coordinates, written by MenuMatrix on every draw. On touch
        /// profiles it comes from MM2TouchProfile.MenuFrame and may reach past the 0..w and 0..h
        /// design area. Backdrops and dimming fill this rectangle rather than w by h.
        /// </summary>
        private Rect bleed;
        public const string SoundPreferenceKey = "MoonMail.Sound";
        private MM2OnlineSession online;
        private MM2MenuCarrierPreview carrierPreview;
        /// <summary>
        /// True between a carrierPreview.Show call and the matching Hide. Tick uses it to avoid
        /// calling Show or Hide every frame.
        /// </summary>
        private bool previewShowing;
        /// <summary>
        /// True only while the running match was started by StartOnlineMatch or by StartCrewMatch
        /// in online mode. It routes Rematch, OpenMain and the connection-ended overlay.
        /// </summary>
        private bool onlineMatch;
        /// <summary>
        /// Index, 0–11, of the focused card on the crew page. It is exposed as CrewCursor and
        /// drives both the live 3D preview and the large name label.
        /// </summary>
        private int crewCursor;
        /// <summary>
        /// Copies of the last successful crew match's teams, arena and terrain. RematchCrew replays
        /// a solo or pass-and-play match with them.
        /// </summary>
        private CarrierKind[] lastCrewA;
        private CarrierKind[] lastCrewB;
        private string lastCrewArena;
        private MM2TerrainKind lastCrewTerrain;
        /// <summary>
        /// Delay, in unscaled seconds, between a side's crew filling up and ConfirmCrew running
        /// automatically.
        /// </summary>
        public const float CrewAdvanceSeconds = 0.9f;
        /// <summary>
        /// Time.unscaledTime at which the pending auto-confirm fires. It is meaningful only while
        /// CrewAdvancePending is true.
        /// </summary>
        private float crewAdvanceAt;
        /// <summary>
        /// Side whose full crew started the pending auto-confirm. TickCrewAdvance cancels the beat
        /// if CrewSide changes before it fires.
        /// </summary>
        private int crewAdvanceSide;
        /// <summary>
        /// Created on first entry to the Online page. Tick ends it whenever another page is
        /// showing.
        /// </summary>
        private MM2RoomDirectory roomDirectory;
        /// <summary>
        /// Keyboard opened by tapping the join field on touch profiles, kept separate from
        /// joinKeyboard, which serves remote input. Update polls it through PollTouchKeyboard.
        /// </summary>
        private TouchScreenKeyboard touchKeyboard;
        /// <summary>
        /// Main, Crew and Online are drawn with the newer art widgets. Selector, Arenas and
        /// TerrainTrials use the plain GUI skin. Playing means no menu page is drawn.
        /// </summary>
        public enum Page { Main, Selector, Playing, Arenas, TerrainTrials, Crew, Online }

        public enum PlayMode { None, Solo, Local, Online }

        /// <summary>
        /// True when a remote driver exists and is active. Update then skips the keyboard readers
        /// and leaves navigation to RemoteStep.
        /// </summary>
        public bool RemoteOwnsInput => remote != null && remote.isActiveAndEnabled;
        /// <summary>
        /// True while remote focus sits on the settings gear, which is focus index 3 in RemoteMain.
        /// While it is set, ModeCursor keeps the last mode the focus left.
        /// </summary>
        public bool RemoteMainSettings { get; private set; }
        public MM2RemoteFocus.Online RemoteOnlineFocus { get; private set; }
        public bool RemoteKeyboardOpen => joinKeyboard != null;
        public bool OnlineMatchActive => onlineMatch;

        /// <summary>
        /// Adds a remote driver only where the platform supports one, and reuses one already on the
        /// GameObject instead of adding a second.
        /// </summary>
        void InitializeRemote()
        {
            if (!MM2RemoteDriver.PlatformSupported) return;
            remote = GetComponent<MM2RemoteDriver>();
            if (remote == null) remote = gameObject.AddComponent<MM2RemoteDriver>();
        }

        /// <summary>
        /// While a match runs and the duel reports pointer aim held, back is ignored. The crew
        /// page, the online page and open settings unwind one step through Back. The match and the
        /// selector, terrain and arena pages jump to Main, and OpenMain restarts the duel when
        /// leaving Playing. Anything else calls Resume, which does nothing until a match has been
        /// played.
        /// </summary>
        public void RemoteBack()
        {
            if (Current == Page.Playing && duel.PointerAimHeld) return;
            if (Current == Page.Crew || Current == Page.Online || SettingsOpen) Back();
            else if (Current == Page.Playing || Current == Page.Selector || Current == Page.TerrainTrials
                || Current == Page.Arenas) OpenMain();
            else Resume();
        }

        /// <summary>
        /// An open remote keyboard consumes the whole step. The settings flag is cleared on any
        /// page other than Main, so returning to Main starts with the modes focused. Pages without
        /// a dedicated handler respond only to Back.
        /// </summary>
        public void RemoteStep(MM2RemoteInput input)
        {
            if (PollJoinKeyboard()) return;
            if (Current != Page.Main) RemoteMainSettings = false;
            if (Current == Page.Main) { RemoteMain(input); return; }
            if (Current == Page.Crew) { RemoteCrew(input); return; }
            if (Current == Page.Online) { RemoteOnline(input); return; }
            if (input.Back.Pressed) RemoteBack();
        }

        /// <summary>
        /// With settings open, Select flips sound and Back closes settings. Otherwise
        /// MM2RemoteFocus.Main moves focus across indices 0–2 for the modes and 3 for the gear.
        /// Focus index 3 sets RemoteMainSettings without touching ModeCursor, so Select then
        /// toggles settings instead of opening a mode.
        /// </summary>
        void RemoteMain(MM2RemoteInput input)
        {
            if (SettingsOpen)
            {
                if (input.Select.Pressed) SetSound(!SoundOn);
                else if (input.Back.Pressed) Back();
                return;
            }
            int next = MM2RemoteFocus.Main(RemoteMainSettings ? 3 : ModeCursor, input.StepY);
            RemoteMainSettings = next == 3;
            if (!RemoteMainSettings) ModeCursor = next;
            if (!input.Select.Pressed) return;
            if (RemoteMainSettings) ToggleSettings();
            else OpenMode(ModeCursor);
        }

        /// <summary>
        /// Back and the handoff screen are handled before submission is checked, so Back still
        /// works after an online crew is sent. The value 12 passed to MM2RemoteFocus.Crew is the
        /// grid's card count. Play/Pause picks just as Select does.
        /// </summary>
        void RemoteCrew(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back(); return; }
            if (AwaitingHandoff) { if (input.Select.Pressed) AcceptHandoff(); return; }
            if (CrewSubmitted) return;
            if (input.StepX != 0 || input.StepY != 0) crewCursor = MM2RemoteFocus.Crew(crewCursor, input.StepX, input.StepY, 12);
            if (input.PlayPause.Pressed || input.Select.Pressed) PickCrew(CrewCursor);
        }

        /// <summary>
        /// True when the session is idle and holds no room code. That is the state in which
        /// DrawOnline shows the Try again button.
        /// </summary>
        bool RetryOffered
            => online != null && !online.Busy && string.IsNullOrEmpty(online.YourCode);

        /// <summary>
        /// Focus moves among the code field, Join and, only while RetryOffered holds, Try again.
        /// Connect is ignored while the session is busy. Retry re-checks RetryOffered, because the
        /// session can change between the focus move and the press.
        /// </summary>
        void RemoteOnline(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back(); return; }
            RemoteOnlineFocus = MM2RemoteFocus.OnlineMove(RemoteOnlineFocus, input.StepX, input.StepY, RetryOffered);
            if (!input.Select.Pressed) return;
            switch (RemoteOnlineFocus)
            {
                case MM2RemoteFocus.Online.Field: OpenJoinKeyboard(); break;
                case MM2RemoteFocus.Online.Connect:
                    if (online != null && !online.Busy) JoinOnline();
                    break;
                case MM2RemoteFocus.Online.Retry:
                    if (RetryOffered) online.CreateRoom(true);
                    break;
            }
        }

        /// <summary>
        /// The character limit of 12 matches the cap in Sanitize. Clearing error first hides any
        /// earlier join message while the player types.
        /// </summary>
        void OpenJoinKeyboard()
        {
            if (!TouchScreenKeyboard.isSupported)
            { error = "The on-screen keyboard is unavailable on this device."; return; }
            error = "";
            joinKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }

        /// <summary>
        /// Returns true when the keyboard consumed this frame's remote input. Visible keeps it open
        /// and swallows input. Done takes the sanitized text and, if it is non-empty, moves focus
        /// to Join. Any other status drops the keyboard without copying text. Leaving the Online
        /// page closes the keyboard and returns false, so the new page still gets the input.
        /// </summary>
        bool PollJoinKeyboard()
        {
            if (joinKeyboard == null) return false;
            if (Current != Page.Online) { joinKeyboard.active = false; joinKeyboard = null; return false; }
            switch (joinKeyboard.status)
            {
                case TouchScreenKeyboard.Status.Visible:
                    return true;
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(joinKeyboard.text);
                    error = "";
                    if (joinCode.Length > 0) RemoteOnlineFocus = MM2RemoteFocus.Online.Connect;
                    break;
            }
            joinKeyboard = null;
            return true;
        }

        public Page Current { get; private set; } = Page.Main;
        public bool SoloMode { get; private set; } = false;
        /// <summary>
        /// Every assignment in this file goes through ConfigureMatch or the initializer, and both
        /// set 2.
        /// </summary>
        public int TeamSize { get; private set; } = 2;
        public int People { get; private set; } = 2;
        public MM2TerrainKind SelectedTerrain { get; private set; } = MM2TerrainKind.Standard;
        /// <summary>
        /// Both the layered preset and the layout are derived from SelectedTerrain on each read
        /// rather than stored separately.
        /// </summary>
        public MM2LayeredPreset SelectedTrial => MM2TerrainSelection.LayeredFor(SelectedTerrain);
        public MM2LayoutKind Layout => MM2TerrainSelection.LayoutFor(SelectedTerrain);

        /// <summary>
        /// Unlike OpenSelector, this leaves ChoosingPlayer and cursor untouched.
        /// </summary>
        public void OpenTerrainTrials()
        {
            Current = Page.TerrainTrials;
            error = "";
            Block();
        }

        /// <summary>
        /// A kind outside the public set throws, since callers should only pass public kinds. A
        /// public kind that the current arena does not offer becomes an on-screen message and
        /// leaves SelectedTerrain as it was. A success saves both terrain and arena.
        /// </summary>
        public void SelectTerrain(MM2TerrainKind kind)
        {
            if (!MM2TerrainSelection.Public(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            if (!MM2TerrainSelection.Offered(arenaId, kind))
            { error = MM2TerrainSelection.Unavailable(arenaId, kind); return; }
            SelectedTerrain = kind;
            SaveTerrainSelection();
            error = "";
        }

        /// <summary>
        /// Writes terrain and arena together, so a later launch reads a consistent pair.
        /// PlayerPrefs.Save flushes to disk immediately instead of waiting for application exit.
        /// </summary>
        void SaveTerrainSelection()
        {
            PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)SelectedTerrain);
            PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaId);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Both helpers convert to a single MM2TerrainKind with the boulder flag off, then run the
        /// same public and offered checks as SelectTerrain.
        /// </summary>
        public void SelectLayout(MM2LayoutKind kind)
            => SelectTerrain(MM2TerrainSelection.From(kind, MM2LayeredPreset.None, false));
        public void SelectTrial(MM2LayeredPreset preset)
            => SelectTerrain(MM2TerrainSelection.From(MM2LayoutKind.Default, preset, false));

        /// <summary>
        /// Switches the selector between one person with the computer and two people, then opens
        /// the Team A pick.
        /// </summary>
        public void SelectMode(bool solo)
        {
            SoloMode = solo; People = solo ? 1 : 2; OpenSelector();
        }

        /// <summary>
        /// The size argument is not read. TeamSize is set to 2, People becomes whatever
        /// MM2PublicMatch.Humans returns for the request, and SoloMode is true exactly when that
        /// result is 1.
        /// </summary>
        public void ConfigureMatch(int size, int people)
        {
            TeamSize = 2; People = MM2PublicMatch.Humans(people); SoloMode = People == 1;
        }

        /// <summary>
        /// Cycles the requested head count 1→2→3→4→1. For example, People 4 gives 4 % 4 + 1 = 1.
        /// The request still passes through MM2PublicMatch.Humans inside ConfigureMatch.
        /// </summary>
        void CyclePeople() => ConfigureMatch(2, (People % 4) + 1);
        /// <summary>
        /// For example, TeamSize 2 and People 1 gives "2v2 / 1 person + CPU", and People 3 gives
        /// "2v2 / 3 people".
        /// </summary>
        string MatchLabel => TeamSize + "v" + TeamSize + " / " + People + (People == 1 ? " person + CPU" : " people");

        /// <summary>
        /// Any People value other than 1, 2 or 3 falls through to the four-player text.
        /// </summary>
        string OwnershipHelp => People == 1 ? "P1 owns Team A; CPU owns Team B. Alternate sides, cycle living Carriers."
            : People == 2 ? "P1 owns Team A; P2 owns Team B. Shared keyboard / mouse, pass at each turn."
            : People == 3 ? "P1 owns Team A; P2 and P3 split Team B. Pass controls to the named player."
            : "P1 + P2 share Team A; P3 + P4 share Team B. Pass controls to the named player.";

        /// <summary>
        /// 0 while Team A's leader is being chosen and 1 for Team B. OpenSelector clamps it to that
        /// range.
        /// </summary>
        public int ChoosingPlayer { get; private set; } = 0;
        public CarrierKind P1 { get; private set; }
        public CarrierKind P2 { get; private set; } = CarrierKind.Cargo;
        public bool IsOpen => Current != Page.Playing;
        public string SelectedArenaId => arenaId;
        /// <summary>
        /// Both arrays are indexed by (int)CarrierKind with twelve slots. Every lookup in this file
        /// casts a kind straight to an index, so the kinds are expected to lie in 0–11.
        /// </summary>
        readonly Texture2D[] previews = new Texture2D[12];
        readonly bool[] available = new bool[12];
        string error = "";
        string arenaId = "classic";
        /// <summary>
        /// Parallel to MM2ArenaCatalog.PublicIds by index. OpenArenas refills both arrays each time
        /// the arena page opens.
        /// </summary>
        readonly bool[] arenaAvailable = new bool[MM2ArenaCatalog.PublicIds.Length];
        readonly string[] arenaReasons = new string[MM2ArenaCatalog.PublicIds.Length];

        public bool SoundOn { get; private set; } = true;
        public string LastRandomArena { get; private set; } = "";
        string joinCode = "";
        /// <summary>
        /// Shared by the solo computer crew pick and the random arena/terrain cell pick. It is
        /// seeded from the clock once per component.
        /// </summary>
        readonly System.Random menuRandom = new System.Random();
        /// <summary>
        /// Hit rectangles of the three main-mode buttons from the most recent DrawMain, in menu
        /// coordinates. LastModeRect exposes them.
        /// </summary>
        readonly Rect[] modeRects = new Rect[3];
        readonly Rect[] crewRects = new Rect[12];
        /// <summary>
        /// Set on each entry to the Online page. DrawOnline uses it to focus the text field once,
        /// then clears it.
        /// </summary>
        bool focusJoinField = true;

        /// <summary>
        /// Availability is recomputed on every open. An arena is marked unavailable if its bundle
        /// fails to load, or if it does not offer the current terrain. In the second case the
        /// reason loses its trailing period, because the footer appends ". Choose an available
        /// arena." The cursor starts on the current arena, or on 0 when IndexOf returns -1.
        /// </summary>
        public void OpenArenas()
        {
            for (int i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++)
            {
                MM2ArenaCatalog.Bundle loaded;
                arenaAvailable[i] = MM2ArenaCatalog.TryLoad(MM2ArenaCatalog.PublicIds[i], out loaded, out arenaReasons[i]);
                if (arenaAvailable[i] && !MM2TerrainSelection.Offered(MM2ArenaCatalog.PublicIds[i], SelectedTerrain))
                { arenaAvailable[i] = false; arenaReasons[i] = MM2TerrainSelection.Unavailable(MM2ArenaCatalog.PublicIds[i], SelectedTerrain).TrimEnd('.'); }
            }
            arenaCursor = Mathf.Max(0, Array.IndexOf(MM2ArenaCatalog.PublicIds, arenaId));
            Current = Page.Arenas;
            error = "";
            Block();
        }

        /// <summary>
        /// Checks run in order: public id, bundle load, then terrain. If the current terrain is
        /// missing here, is retired for this arena (per RosterRetired), and the arena's first
        /// offered terrain is offered, the terrain switches to that one. Only after the final
        /// terrain check passes do the arena and the saved preferences change.
        /// </summary>
        public bool SelectArena(string id)
        {
            if (!MM2ArenaCatalog.Public(id)) { error = "Choose one of the six approved lunar worlds."; return false; }
            MM2ArenaCatalog.Bundle loaded; string message;
            if (!MM2ArenaCatalog.TryLoad(id, out loaded, out message)) { error = "Arena unavailable. " + message; return false; }
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain)
                && MM2TerrainSelection.RosterRetired(id, SelectedTerrain)
                && MM2TerrainSelection.Offered(id, MM2TerrainSelection.FirstOffered(id)))
                SelectedTerrain = MM2TerrainSelection.FirstOffered(id);
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain))
            { error = MM2TerrainSelection.Unavailable(id, SelectedTerrain) + " Choose Standard first, or another world."; return false; }
            arenaId = id; SaveTerrainSelection(); error = ""; return true;
        }

        /// <summary>
        /// Expects an MM2Scene on the same GameObject and takes its arena and terrain as the
        /// starting selection. The hero art falls back to a second resource name if the first is
        /// missing. The preview and availability tables are filled before
        /// InitializeCrewAndSettings, which builds the crew selection on top of available.
        /// </summary>
        public void Initialize(MM2Duel value)
        {
            duel = value;
            hero = Resources.Load<Texture2D>("MM2/MenuHero37");
            selectorBackdrop = Resources.Load<Texture2D>("MM2/MenuSelector40");
            if (hero == null) hero = Resources.Load<Texture2D>("MM2/MenuHero");
            ConfigureMatch(TeamSize, People);
            MM2Scene scene = GetComponent<MM2Scene>();
            arenaId = scene.SelectedArenaId;
            SelectedTerrain = scene.SelectedTerrain;
            foreach (CarrierKind kind in MM2Roster.All)
            {
                previews[(int)kind] = MM2Roster.Preview(kind);
                available[(int)kind] = MM2Roster.Available(kind);
            }
            InitializeCrewAndSettings();
            OpenMain();
        }

        /// <summary>
        /// MenuOpen mirrors IsOpen, but InputBlocked is always forced on. After any page change
        /// only Update, following Resume, can unblock the duel's input.
        /// </summary>
        void Block()
        {
            duel.MenuOpen = IsOpen;
            duel.InputBlocked = true;
        }

        /// <summary>
        /// Leaves the online session when coming from the Online page, from an online crew page, or
        /// from an online match. Since &amp;&amp; binds tighter than ||, each condition pairs only
        /// its own page. Leaving Playing copies the scene's loaded ArenaId into SelectedArenaId and
        /// restarts the duel with the same two leaders, which resets the match behind the menu.
        /// </summary>
        public void OpenMain()
        {
            if (Current == Page.Online
                || Current == Page.Crew && Mode == PlayMode.Online
                || Current == Page.Playing && onlineMatch) LeaveOnline();
            SettingsOpen = false;
            if (Current == Page.Playing)
            {
                GetComponent<MM2Scene>().SelectedArenaId = GetComponent<MM2Scene>().ArenaId;
                duel.StartDuel(duel.LeftKind, duel.RightKind);
            }
            Current = Page.Main;
            error = "";
            Block();
        }

        /// <summary>
        /// Any player index is clamped to 0 or 1. The grid cursor jumps to that player's current
        /// carrier.
        /// </summary>
        public void OpenSelector(int player = 0)
        {
            ChoosingPlayer = Mathf.Clamp(player, 0, 1);
            cursor = (int)(ChoosingPlayer == 0 ? P1 : P2);
            Current = Page.Selector;
            error = "";
            Block();
        }

        /// <summary>
        /// An undefined enum value throws. An unavailable carrier only sets the on-screen message
        /// and leaves both picks unchanged.
        /// </summary>
        public void Select(CarrierKind kind)
        {
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            if (!available[(int)kind])
            { error = kind + " is unavailable. Choose another Carrier."; return; }
            if (ChoosingPlayer == 0) P1 = kind; else P2 = kind;
            cursor = (int)kind;
            error = "";
        }

        /// <summary>
        /// Clears any crew-mode state first, then validates the carriers, the arena and the terrain
        /// before touching the scene. The scene and duel settings are snapshotted so that an
        /// exception from StartDuel can put them back and show the message instead of leaving a
        /// half-configured match. The method returns true only after Resume has switched to
        /// Playing.
        /// </summary>
        public bool StartPair()
        {
            duel.ClearSelectedCrews();
            CrewMatchActive = false;
            onlineMatch = false;
            ConfigureMatch(TeamSize, People);
            if (!available[(int)P1] || !available[(int)P2])
            {
                error = "Choose an available Carrier for each player."; return false;
            }
            MM2ArenaCatalog.Bundle loaded; string load;
            if (!MM2ArenaCatalog.TryLoad(arenaId, out loaded, out load))
            { error = "Arena unavailable. " + load + " Choose another arena."; return false; }
            if (!MM2TerrainSelection.Offered(arenaId, SelectedTerrain))
            { error = MM2TerrainSelection.Unavailable(arenaId, SelectedTerrain) + " Choose Standard or another world."; return false; }
            MM2Scene scene = GetComponent<MM2Scene>();
            string priorArena = scene.SelectedArenaId;
            MM2LayoutKind priorLayout = scene.SelectedLayout;
            MM2LayeredPreset priorLayered = scene.SelectedLayeredPreset;
            bool priorBoulder = scene.SelectedBoulder;
            MM2TerrainKind priorTerrain = MM2TerrainKind.Standard;
            // Reading SelectedTerrain is wrapped in a try; if the getter throws, Standard stands
            // in as the prior value.
            try { priorTerrain = scene.SelectedTerrain; } catch (Exception) { }
            scene.SelectedArenaId = arenaId;
            scene.SelectedTerrain = SelectedTerrain;
            bool priorSolo = duel.Solo; int priorTeamSize = duel.TeamSize; int priorHumans = duel.HumanCount;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            try { duel.StartDuel(P1, P2); }
            catch (Exception problem)
            {
                scene.SelectedArenaId = priorArena; scene.SelectedLayout = priorLayout; scene.SelectedLayeredPreset = priorLayered; scene.SelectedBoulder = priorBoulder;
                if (priorTerrain == MM2TerrainKind.TwinBulwarks) scene.SelectedTerrain = priorTerrain;
                duel.SetSolo(priorSolo); duel.ConfigureTeams(priorTeamSize, priorHumans);
                error = "Could not load arena: " + problem.Message; return false;
            }
            // hasPlayed must be set before Resume, which returns early otherwise.
            hasPlayed = true; Resume();
            return true;
        }
        /// <summary>
        /// Online matches cannot be replayed locally. Crew matches replay the saved crews, arena
        /// and terrain. Anything else restarts the selector pair.
        /// </summary>
        public void Rematch()
        {
            if (onlineMatch)
            {
                error = "An online rematch needs both players. Return to the menu and connect again.";
                return;
            }
            if (CrewMatchActive)
            {
                RematchCrew();
                return;
            }
            StartPair();
        }
        /// <summary>
        /// Restarts the duel only when its team size or human count differs from the menu's, so an
        /// unchanged match simply continues. Example: a call at frame 100 sets unlockFrame to 101,
        /// and Update keeps input blocked through frames 100 and 101 and after that until no action
        /// key is held.
        /// </summary>
        public void Resume()
        {
            if (!hasPlayed) return;
            ConfigureMatch(TeamSize, People);
            if (duel.TeamSize != 2 || duel.HumanCount != People)
            {
                duel.ConfigureTeams(TeamSize, People);
                duel.StartDuel(P1, P2);
            }
            Current = Page.Playing;
            duel.MenuOpen = false; duel.InputBlocked = true;
            // Keep both the transition and the pause-closing Enter/Escape out of the next match.
            unlockFrame = Time.frameCount + 1;
            releaseKeys = true;
        }

        /// <summary>
        /// Per frame: first the crew auto-confirm, preview and online polling in Tick, then any
        /// touch keyboard, then Escape, then the match-input gate. Per-page keyboard handling runs
        /// only while a menu is open and no remote driver owns input.
        /// </summary>
        void Update()
        {
            if (duel == null) return;
            Tick();
            // A pending touch keyboard consumes the whole frame, so typed keys cannot also trigger
            // menu shortcuts.
            if (MM2TouchProfile.Active && PollTouchKeyboard())
            {
                return;
            }
            // Escape takes the same path as remote Back. It is skipped while a remote driver owns
            // input, because the driver delivers its own Back.
            if (!RemoteOwnsInput && Input.GetKeyDown(KeyCode.Escape)) { RemoteBack(); return; }
            if (!IsOpen)
            {
                // Keep the match input blocked until the held menu keys are released.
                if (releaseKeys && !HeldActionKey() && Time.frameCount > unlockFrame) releaseKeys = false;
                duel.InputBlocked = releaseKeys || Time.frameCount <= unlockFrame;
                return;
            }
            if (RemoteOwnsInput) return;
            if (Current == Page.Main) { ReadKeys(); return; }
            if (Current == Page.Crew || Current == Page.Online) { ReadKeys(); return; }
            // The keys Alpha1–Alpha5 map to PublicKinds[0]–[4]. Enter moves on to the team
            // selector whatever the selection result was.
            if (Current == Page.TerrainTrials)
            {
                KeyCode[] keys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3,
                    KeyCode.Alpha4, KeyCode.Alpha5 };
                for (int i = 0; i < keys.Length; i++)
                    if (Input.GetKeyDown(keys[i]))
                        SelectTerrain(MM2TerrainSelection.PublicKinds[i]);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    OpenSelector();
                return;
            }
            if (Current == Page.Arenas)
            {
                int vertical = Input.GetKeyDown(KeyCode.DownArrow) ? 1
                    : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                // Wraps both ways. With six arenas, Up from 0 gives (0 - 1 + 6) % 6 = 5.
                arenaCursor = (arenaCursor + vertical + MM2ArenaCatalog.PublicIds.Length) % MM2ArenaCatalog.PublicIds.Length;
                // Rows are 72 units apart, and the view keeps two rows above the cursor. Cursor 5
                // scrolls to 5 * 72 - 144 = 216, and cursors 0–2 stay at 0.
                if (vertical != 0) arenaScroll.y = Mathf.Max(0, arenaCursor * 72 - 144);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                    if (SelectArena(MM2ArenaCatalog.PublicIds[arenaCursor])) OpenMain();
                return;
            }
            // Tab flips between the two leaders and reopens the selector, which also moves the
            // cursor to that leader's pick.
            if (Input.GetKeyDown(KeyCode.Tab)) OpenSelector(1 - ChoosingPlayer);
            if (Input.GetKeyDown(KeyCode.H)) CyclePeople();
            int step = Input.GetKeyDown(KeyCode.RightArrow) ? 1
                : Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                : Input.GetKeyDown(KeyCode.DownArrow) ? 4
                : Input.GetKeyDown(KeyCode.UpArrow) ? -4 : 0;
            if (step != 0)
            {
                // The grid is four columns by three rows, so Up and Down move by four and wrap
                // within twelve. From index 1, Up gives (1 - 4 + 12) % 12 = 9, the same column on
                // the bottom row. The scroll keeps one 190-unit row above the cursor's row: index
                // 9 is row 2, which scrolls to 190.
                cursor = (cursor + step + 12) % 12;
                scroll.y = Mathf.Max(0, cursor / 4 * 190 - 190);
            }
            if (Input.GetKeyDown(KeyCode.Space)) Select((CarrierKind)cursor);
            // Enter selects and advances: Team A hands over to the Team B pick, and Team B starts
            // the match. StartPair rechecks availability, so an unavailable focused card blocks
            // the start.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Select((CarrierKind)cursor);
                if (ChoosingPlayer == 0) OpenSelector(1); else StartPair();
            }
        }

        /// <summary>
        /// On desktop the menu is laid out for a 1440×900 design space, scaled uniformly by the
        /// smaller screen ratio, with w and h set to the screen size in design units. For example,
        /// a 1920×1080 screen gives s = min(1.333, 1.2) = 1.2, so w = 1600 and h = 900. Touch
        /// profiles take scale, origin, size and bleed from MM2TouchProfile instead.
        /// </summary>
        void MenuMatrix(out float w, out float h)
        {
            if (MM2TouchProfile.Active)
            {
                float scale; Vector2 origin;
                MM2TouchProfile.MenuFrame(out scale, out origin, out w, out h, out bleed);
                GUI.matrix = Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0f), Quaternion.identity,
                    new Vector3(scale, scale, 1f));
                return;
            }
            float s = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
            w = Screen.width / s; h = Screen.height / s;
            bleed = new Rect(0f, 0f, w, h);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        }

        /// <summary>
        /// Any active touch, a pressed left or right mouse button, or any of the listed confirm or
        /// movement keys counts as held. The mouse goes through the Input System package, while
        /// touches and keys go through the legacy Input class.
        /// </summary>
        static bool HeldActionKey()
        {
            if (Input.touchCount > 0) return true;
            Mouse mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed)) return true;
            KeyCode[] keys = {
                KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter,
                KeyCode.R, KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D,
                KeyCode.UpArrow, KeyCode.RightArrow, KeyCode.DownArrow, KeyCode.LeftArrow
            };
            foreach (KeyCode key in keys) if (Input.GetKey(key)) return true;
            return false;
        }

        /// <summary>
        /// Built lazily on the first OnGUI after Initialize, since GUI.skin is only usable inside
        /// OnGUI. The non-null body style marks it as done. The scrim is a 256×1 ink gradient:
        /// alpha holds at 0.9 across the left half, then eases to 0 at the right edge. For example,
        /// texel 191 (x ≈ 0.749) maps to InverseLerp ≈ 0.498, SmoothStep ≈ 0.497, and alpha ≈ 0.9 ×
        /// 0.503 ≈ 0.45.
        /// </summary>
        void Styles()
        {
            if (body != null) return;
            scrim = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 256; i++)
            {
                float x = i / 255f;
                Color c = Ink;
                c.a = 0.9f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.50f, 1f, x)));
                scrim.SetPixel(i, 0, c);
            }
            scrim.Apply();
            body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
            body.normal.textColor = Cream;
            heading = new GUIStyle(body) { fontSize = 62, fontStyle = FontStyle.Bold };
            quiet = new GUIStyle(body) { fontSize = 16 };
            quiet.normal.textColor = new Color(0.73f, 0.85f, 0.81f);
            nameStyle = new GUIStyle(body) { fontStyle = FontStyle.Bold, fontSize = 22 };
            action = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter };
            // A white background in every state lets Button tint the face through
            // GUI.backgroundColor alone.
            action.normal.background = action.hover.background = action.active.background = action.focused.background = Texture2D.whiteTexture;
            action.normal.textColor = action.hover.textColor = action.active.textColor = action.focused.textColor = Ink;
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the built-in white texture. GUI.color is restored
        /// afterwards, so callers' colors are not disturbed.
        /// </summary>
        public static void Fill(Rect rect, Color color)
        {
            Color prior = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prior;
        }

        /// <summary>
        /// The name is set before the control, so GUI.GetNameOfFocusedControl can match it. The
        /// focused control gets a cream frame 3 units wider on each side. Disabled buttons are
        /// grey, and hovered ones are lightened 12% toward white.
        /// </summary>
        bool Button(Rect rect, string label, Color tint, string id)
        {
            GUI.SetNextControlName(id);
            if (GUI.GetNameOfFocusedControl() == id)
                Fill(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Cream);
            Color prior = GUI.backgroundColor;
            GUI.backgroundColor = !GUI.enabled ? new Color(0.53f, 0.64f, 0.61f)
                : rect.Contains(Event.current.mousePosition) ? Color.Lerp(tint, Color.white, 0.12f) : tint;
            bool result = GUI.Button(rect, label, action);
            GUI.backgroundColor = prior;
            return result;
        }

        /// <summary>
        /// The connection-ended card is checked first, because it must show during an online match,
        /// while IsOpen is false. All GUI state changed below is saved beforehand and restored in
        /// the finally block, so the early returns from each page branch still restore it.
        /// </summary>
        void OnGUI()
        {
            if (duel != null && Current == Page.Playing && onlineMatch && !string.IsNullOrEmpty(duel.NetworkEndReason))
            {
                DrawConnectionEnded();
                return;
            }
            if (duel == null || !IsOpen) return;
            Styles();
            Matrix4x4 priorMatrix = GUI.matrix; Color priorColor = GUI.color;
            Color priorBack = GUI.backgroundColor; Color priorContent = GUI.contentColor; bool priorEnabled = GUI.enabled;
            float w, h;
            MenuMatrix(out w, out h);
            GUI.contentColor = GUI.color = Color.white;
            GUI.enabled = true;
            try
            {
                // Main, Crew and Online use the newer art widgets and return at once. The
                // remaining branches draw the plain-skin arena, terrain and team pages.
                if (Current == Page.Main) { DrawMain(w, h); return; }
                if (Current == Page.Crew) { DrawCrew(w, h); return; }
                if (Current == Page.Online) { DrawOnline(w, h); return; }
                if (Current == Page.Arenas)
                {
                    Fill(new Rect(0, 0, w, h), Ink);
                    GUI.Label(new Rect(42, 22, w - 84, 75), "Choose your arena", new GUIStyle(heading) { fontSize = 44 });
                    arenaScroll = GUI.BeginScrollView(new Rect(30, 115, w - 60, h - 245),
                        arenaScroll, new Rect(0, 0, w - 85, MM2ArenaCatalog.PublicIds.Length * 72));
                    for (int i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++)
                    {
                        string id = MM2ArenaCatalog.PublicIds[i];
                        bool prior = GUI.enabled;
                        GUI.enabled = arenaAvailable[i];
                        string label = MM2ArenaCatalog.Label(id) + (id == arenaId ? " / Selected" : "")
                            + (arenaAvailable[i] ? "" : " / Unavailable for " + MM2TerrainSelection.Label(SelectedTerrain));
                        // A click acts only if SelectArena succeeds, and a failed selection stays
                        // on this page with its message. The cursor's row is tinted aqua; disabled
                        // rows still show, greyed.
                        if (Button(new Rect(12, i * 72, w - 120, 58), label, i == arenaCursor ? Aqua : Cream, "arena" + i) && SelectArena(id)) OpenMain();
                        GUI.enabled = prior;
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "arena-back")) OpenMain();
                    // The footer shows the latest error first. Otherwise, when the cursor rests on
                    // an unavailable arena, it shows that arena's stored reason. Failing both, it
                    // shows the key hints.
                    GUI.Label(new Rect(230, h - 110, w - 280, 84), error.Length > 0 ? error
                        : !arenaAvailable[arenaCursor] ? "Unavailable: " + arenaReasons[arenaCursor] + ". Choose an available arena."
                        : "Six approved worlds  ·  Up / Down browse  ·  Enter selects  ·  Esc returns", quiet);
                    return;
                }
                if (Current == Page.TerrainTrials)
                {
                    Fill(new Rect(0, 0, w, h), Ink);
                    GUI.Label(new Rect(42, 22, w - 84, 75), "Terrain", new GUIStyle(heading) { fontSize = 44 });
                    GUI.Label(new Rect(42, 108, w - 84, 66), "Five approved layouts for " + MM2ArenaCatalog.Label(arenaId)
                        + ".\nChoose terrain, then teams.", body);
                    int count = MM2TerrainSelection.PublicKinds.Length;
                    terrainScroll = GUI.BeginScrollView(new Rect(30, 192, w - 60, h - 310), terrainScroll,
                        new Rect(0, 0, w - 85, count * 112));
                    for (int i = 0; i < count; i++)
                    {
                        MM2TerrainKind kind = MM2TerrainSelection.PublicKinds[i];
                        // Each terrain takes 112 units: a 50-unit button and, 58 units down, a
                        // 44-unit description line.
                        float y = i * 112;
                        bool allowed = MM2TerrainSelection.Offered(arenaId, kind); bool prior = GUI.enabled; GUI.enabled = allowed;
                        if (Button(new Rect(12, y, w - 120, 50),
                            (i + 1) + " / " + MM2TerrainSelection.Label(kind)
                            + (SelectedTerrain == kind ? " / Selected" : "")
                            + (allowed ? "" : " / Not installed"), SelectedTerrain == kind ? Aqua : Cream, "trial" + i))
                            SelectTerrain(kind);
                        GUI.enabled = prior;
                        // Offered terrains show their description. Standard adds an art label in
                        // parentheses when its suite is not available on this arena. Terrains that
                        // are not offered show the unavailability reason instead.
                        GUI.Label(new Rect(12, y + 58, w - 120, 44), allowed ? MM2TerrainSelection.Description(kind)
                            + (kind == MM2TerrainKind.Standard && !MM2TerrainSelection.SuiteAvailable(arenaId, kind)
                            ? " (" + MM2TerrainSelection.ArtLabel(arenaId, kind) + ")" : "")
                            : MM2TerrainSelection.Unavailable(arenaId, kind), quiet);
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "trials-back")) OpenMain();
                    if (Button(new Rect(w - 330, h - 94, 288, 50), "Choose teams", Orange, "trials-teams")) OpenSelector();
                    GUI.Label(new Rect(230, h - 94, w - 590, 64), error.Length > 0 ? error : "1–5 choose terrain  ·  Enter chooses teams  ·  Esc returns", quiet);
                    return;
                }
                Fill(new Rect(0, 0, w, h), Ink);
                GUI.Label(new Rect(42, 22, w - 84, 75), "Choose your teams", new GUIStyle(heading) { fontSize = 44 });
                // Two leader buttons share the width left after the 42-unit margins and the
                // 24-unit gap between them.
                float half = (w - 108) / 2f;
                if (Button(new Rect(42, 110, half, 58), "Team A leader / " + P1 + (ChoosingPlayer == 0 ? "  -  choosing" : ""),
                    ChoosingPlayer == 0 ? Aqua : Cream, "p1")) OpenSelector(0);
                if (Button(new Rect(66 + half, 110, half, 58), "Team B leader / " + P2 + (ChoosingPlayer == 1 ? "  -  choosing" : ""),
                    ChoosingPlayer == 1 ? Orange : Cream, "p2")) OpenSelector(1);
                GUI.Label(new Rect(42, 178, 235, 34), TeamSize + "v" + TeamSize + " / four Carriers", body);
                if (Button(new Rect(290, 178, 235, 34), "People / " + People + " · H", Cream, "team-people")) CyclePeople();
                GUI.Label(new Rect(545, 178, w - 587, 34), "Terrain / " + MM2TerrainSelection.Label(SelectedTerrain), quiet);
                GUI.Label(new Rect(42, 216, w - 84, 32), OwnershipHelp, quiet);
                // Cards are a quarter of the inner width and 190 units tall, in three rows, which
                // matches the ±4 arrow steps and the 190-unit scroll in Update.
                float cardW = (w - 108f) / 4f, cardH = 190f;
                float scrollH = h - 370f;
                scroll = GUI.BeginScrollView(new Rect(30, 252, w - 60, scrollH), scroll,
                    new Rect(0, 0, w - 85, cardH * 3));
                foreach (CarrierKind kind in MM2Roster.All)
                {
                    // Index maps to column index % 4 and row index / 4. Index 5, for example, sits
                    // in column 1, row 1.
                    int index = (int)kind; float x = 12 + (index % 4) * cardW, y = (index / 4) * cardH;
                    Rect card = new Rect(x, y, cardW - 20, cardH - 14);
                    bool chosen = (ChoosingPlayer == 0 ? P1 : P2) == kind;
                    Fill(card, chosen ? new Color(0.12f, 0.34f, 0.34f) : new Color(0.05f, 0.22f, 0.24f));
                    // The cream top and bottom bars mark either the keyboard cursor or the
                    // GUI-focused card, so keyboard and mouse focus can both show at once.
                    if (cursor == index || GUI.GetNameOfFocusedControl() == "carrier" + index)
                    {
                        Fill(new Rect(card.x, card.y, card.width, 2), Cream);
                        Fill(new Rect(card.x, card.yMax - 2, card.width, 2), Cream);
                    }
                    if (card.Contains(Event.current.mousePosition))
                        Fill(card, new Color(Aqua.r, Aqua.g, Aqua.b, 0.12f));
                    GUI.SetNextControlName("carrier" + index);
                    bool priorCard = GUI.enabled;
                    GUI.enabled = available[index];
                    // An invisible button covers the whole card, so a click anywhere on it
                    // selects. It is disabled for unavailable carriers, and focusing it keeps the
                    // outline on the clicked card.
                    if (GUI.Button(card, GUIContent.none, GUIStyle.none)) { Select(kind); GUI.FocusControl("carrier" + index); }
                    GUI.enabled = priorCard;
                    Texture2D pv = previews[index];
                    if (pv) GUI.DrawTexture(new Rect(x + 8, y + 6, 118, 154), pv, ScaleMode.ScaleToFit);
                    GUI.Label(new Rect(x + 132, y + 35, cardW - 160, 34), kind.ToString(), nameStyle);
                    // When both leaders are the same carrier, the label names both. In solo mode,
                    // Team B's leader is called the computer.
                    string role = P1 == kind && P2 == kind ? (SoloMode ? "You + Computer" : "Both players") :
                        P1 == kind ? (SoloMode ? "You" : "Player 1") : P2 == kind ? (SoloMode ? "Computer" : "Player 2") : "";
                    GUI.Label(new Rect(x + 132, y + 73, cardW - 160, 30), role, body);
                    GUI.Label(new Rect(x + 132, y + 112, cardW - 160, 48), !available[index] ? "Unavailable"
                        : chosen ? "Selected" : "Choose Carrier", quiet);
                }
                GUI.EndScrollView();
                if (Button(new Rect(42, h - 94, 165, 50), "Back", Cream, "back")) OpenMain();
                // On Team A's turn the orange button moves to the Team B pick. On Team B's turn it
                // starts the match.
                if (Button(new Rect(w - 330, h - 94, 288, 50), ChoosingPlayer == 0 ? "Choose Team B" : "Start " + MatchLabel,
                    Orange, "start"))
                {
                    if (ChoosingPlayer == 0) OpenSelector(1);
                    else StartPair();
                }
                GUI.Label(new Rect(230, h - 94, w - 590, 52), error.Length > 0 ? error
                    : "Arrows browse  ·  Space selects  ·  Tab switches player\nEnter confirms  ·  Esc returns", quiet);
            }
            finally { GUI.matrix = priorMatrix; GUI.color = priorColor; GUI.backgroundColor = priorBack; GUI.contentColor = priorContent; GUI.enabled = priorEnabled; }
        }

        /// <summary>
        /// Destroys the scrim texture made in Styles, disposes the 3D preview, and asks both widget
        /// helpers to release their textures.
        /// </summary>
        void OnDestroy() { if (scrim) Destroy(scrim); if (carrierPreview != null) carrierPreview.Dispose(); MM2MenuArt.ReleaseTextures(); MM2MenuWidgets.ReleaseTextures(); }

        // MARK: - Crew selection, one player, local hot-seat, and online

        public PlayMode Mode { get; private set; } = PlayMode.None;
        /// <summary>
        /// Holds both sides' picks. Its availability filter is the same available table the grids
        /// read.
        /// </summary>
        public MM2CrewSelection CrewPicks { get; private set; }
        /// <summary>
        /// 0 or 1: whose picks the crew page is editing. Solo play always edits 0, and online play
        /// uses the session's local side.
        /// </summary>
        public int CrewSide { get; private set; }
        /// <summary>
        /// True in pass-and-play between Player 1's confirmed crew and Player 2 taking the device.
        /// Picking is frozen and the pass card is drawn.
        /// </summary>
        public bool AwaitingHandoff { get; private set; }
        /// <summary>
        /// True once an online crew has been sent. Picks are frozen until the match starts or the
        /// connection drops.
        /// </summary>
        public bool CrewSubmitted { get; private set; }
        public bool SettingsOpen { get; private set; }
        /// <summary>
        /// 0 Single Player, 1 Pass and Play, 2 Start a Room, in the same order as ModeLabels and
        /// OpenMode.
        /// </summary>
        public int ModeCursor { get; private set; }
        public CarrierKind CrewCursor => (CarrierKind)crewCursor;
        /// <summary>
        /// Terrain of the last match actually started, read back from the scene or from the online
        /// session.
        /// </summary>
        public MM2TerrainKind LastRandomTerrain { get; private set; } = MM2TerrainKind.Standard;
        public bool CrewMatchActive { get; private set; }
        public MM2OnlineSession Online => online;

        /// <summary>
        /// Sound defaults to on when no preference is stored, and AudioListener.volume is set to
        /// match right away. The duel's handedness is pushed from the stored preference before any
        /// match starts.
        /// </summary>
        void InitializeCrewAndSettings()
        {
            CrewPicks = new MM2CrewSelection(k => available[(int)k]);
            carrierPreview = GetComponent<MM2MenuCarrierPreview>();
            if (carrierPreview == null) carrierPreview = gameObject.AddComponent<MM2MenuCarrierPreview>();
            SoundOn = PlayerPrefs.GetInt(SoundPreferenceKey, 1) != 0;
            AudioListener.volume = SoundOn ? 1f : 0f;
            if (duel != null) duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            InitializeRemote();
        }

        public void OpenOnePlayer() => BeginCrew(PlayMode.Solo, 0);
        public void OpenLocal() => BeginCrew(PlayMode.Local, 0);

        /// <summary>
        /// Out-of-range indices clamp, so anything above 2 opens the online page and anything below
        /// 0 opens Single Player.
        /// </summary>
        public void OpenMode(int index)
        {
            ModeCursor = Mathf.Clamp(index, 0, 2);
            if (ModeCursor == 0) OpenOnePlayer();
            else if (ModeCursor == 1) OpenLocal();
            else OpenOnline();
        }

        /// <summary>
        /// Resets all crew-page state for a fresh pick: both sides' selections, the handoff, the
        /// submission, settings and any pending auto-confirm. The cursor starts on the first
        /// installed carrier.
        /// </summary>
        void BeginCrew(PlayMode mode, int side)
        {
            Mode = mode;
            SoloMode = mode == PlayMode.Solo;
            People = SoloMode ? 1 : 2;
            CrewPicks.Clear();
            CrewSide = side;
            AwaitingHandoff = false;
            CrewSubmitted = false;
            SettingsOpen = false;
            CrewAdvancePending = false;
            crewCursor = FirstAvailable();
            error = "";
            Current = Page.Crew;
            Block();
        }

        /// <summary>
        /// Returns 0 when nothing is installed, so the cursor still points at a valid grid index.
        /// </summary>
        int FirstAvailable()
        {
            for (int i = 0; i < available.Length; i++) if (available[i]) return i;
            return 0;
        }

        /// <summary>
        /// Only moves the crew cursor; it does not pick.
        /// </summary>
        public void FocusCrew(CarrierKind kind)
        {
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException(nameof(kind));
            crewCursor = (int)kind;
        }

        /// <summary>
        /// Alias of PickCrew; despite the name, a second tap on a picked carrier does not remove
        /// it.
        /// </summary>
        public bool ToggleCrewPick(CarrierKind kind) => PickCrew(kind);

        // A short beat after the second carrier lands. Taps queue behind it, so a
        // quick double tap cannot pick two carriers before the crew can be read.
        public bool CrewAdvancePending { get; private set; }

        /// <summary>
        /// Ignored while the page is frozen by a handoff, a submission or a pending auto-confirm.
        /// Re-tapping a carrier already in the crew succeeds without change, and tapping while the
        /// crew is full fails quietly. CrewPicks.Pick returns an empty string on success. In solo
        /// play the computer pair is drawn once the player's two are in, and cleared whenever the
        /// player has fewer than two. A full crew with no error starts the unscaled-time beat that
        /// TickCrewAdvance turns into ConfirmCrew.
        /// </summary>
        public bool PickCrew(CarrierKind kind)
        {
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted || CrewAdvancePending) return false;
            FocusCrew(kind);
            if (CrewPicks.Contains(CrewSide, kind)) { error = ""; return true; }
            if (CrewPicks.Full(CrewSide)) { error = ""; return false; }
            error = CrewPicks.Pick(CrewSide, kind);
            if (Mode == PlayMode.Solo)
            {
                if (CrewPicks.Full(0) && !CrewPicks.Full(1))
                {
                    CarrierKind[] computer = MM2CrewSelection.RandomPair(menuRandom, k => available[(int)k]);
                    if (computer == null) error = "Not enough carriers are installed for the computer crew.";
                    else CrewPicks.Assign(1, computer);
                }
                else if (!CrewPicks.Full(0)) CrewPicks.Clear(1);
            }
            if (error.Length == 0 && CrewPicks.Full(CrewSide))
            {
                CrewAdvancePending = true;
                crewAdvanceSide = CrewSide;
                crewAdvanceAt = Time.unscaledTime + CrewAdvanceSeconds;
            }
            return error.Length == 0;
        }

        /// <summary>
        /// Fires ConfirmCrew once the beat has elapsed. The beat is measured in unscaled time, so a
        /// paused timeScale does not stall it.
        /// </summary>
        void TickCrewAdvance()
        {
            if (!CrewAdvancePending) return;
            // Back / Escape, Pass and Play, online, or a remove cancels the beat
            // whenever the selection no longer belongs to this confirmed side.
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted
                || CrewSide != crewAdvanceSide || !CrewPicks.Full(CrewSide))
            { CrewAdvancePending = false; return; }
            if (Time.unscaledTime < crewAdvanceAt) return;
            CrewAdvancePending = false;
            ConfirmCrew();
        }

        /// <summary>
        /// No-op while the page is frozen. In solo play, removing a pick also drops the computer
        /// crew, and PickCrew draws a fresh pair when the player's crew is full again.
        /// </summary>
        public void RemoveCrewSlot(int slot)
        {
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted) return;
            CrewPicks.Remove(CrewSide, slot);
            if (Mode == PlayMode.Solo) CrewPicks.Clear(1);
            error = "";
        }

        /// <summary>
        /// A confirm during the handoff accepts it, so one key advances the pass screen. Solo play
        /// needs the computer crew too. Pass-and-play goes to the handoff after side 0 and starts
        /// the match after side 1. Online play sends only the local side's crew and waits; Tick
        /// starts the match once the session reports MatchReady.
        /// </summary>
        public bool ConfirmCrew()
        {
            if (Current != Page.Crew) return false;
            CrewAdvancePending = false;
            if (AwaitingHandoff) { AcceptHandoff(); return true; }
            if (!CrewPicks.Full(CrewSide)) { error = "Pick two carriers for your crew."; return false; }
            switch (Mode)
            {
                case PlayMode.Solo:
                    if (!CrewPicks.Full(1)) { error = "The computer crew is not ready. Pick again."; return false; }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                case PlayMode.Local:
                    if (CrewSide == 0) { AwaitingHandoff = true; error = ""; return true; }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                case PlayMode.Online:
                    if (online == null || !online.Connected)
                    { error = "Not connected. Go back and connect with a code."; return false; }
                    online.SubmitCrew(CrewPicks.Crew(CrewSide));
                    CrewSubmitted = true; error = "";
                    // Fall through to waiting; UI polls online.MatchReady.
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Player 2 starts with an empty side 1 and the cursor on the first installed carrier.
        /// Player 1's crew stays in CrewPicks.
        /// </summary>
        public void AcceptHandoff()
        {
            if (!AwaitingHandoff) return;
            AwaitingHandoff = false;
            CrewSide = 1;
            crewCursor = FirstAvailable();
            error = "";
        }

        /// <summary>
        /// Returns to Player 1 and clears Player 1's picks, so they choose again from scratch.
        /// </summary>
        public void CancelHandoff()
        {
            AwaitingHandoff = false;
            CrewSide = 0;
            CrewPicks.Clear(0);
            CrewAdvancePending = false;
            error = "";
        }

        /// <summary>
        /// Takes every arena and terrain cell that CrewSelection offers, and narrows it to cells
        /// that fit the selected spacing when any do. One cell is then drawn at random with
        /// menuRandom. The method fails with a message only when PickCell finds nothing at all.
        /// </summary>
        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB)
        {
            // Prefer a cell that fits the selected spacing; fall back to every offered cell if none does.
            var offered = MM2CrewSelection.OfferedCells(null);
            var comfortable = offered.FindAll(cell =>
                MM2Spacing.Fits(MM2TerrainSelection.CellId(cell.Key, cell.Value), MM2Spacing.Selected));
            if (comfortable.Count > 0) offered = comfortable;
            string picked; MM2TerrainKind pickedTerrain;
            if (!MM2CrewSelection.PickCell(menuRandom, offered, out picked, out pickedTerrain))
            { error = "No approved arena is installed. Reinstall Moon Mail and try again."; return false; }
            return StartCrewMatch(teamA, teamB, picked, pickedTerrain);
        }

        /// <summary>
        /// Everything is validated before any scene or duel state changes: two distinct carriers
        /// per crew, all installed, and a public arena whose bundle loads and that offers the
        /// terrain. The scene and duel settings are snapshotted and restored if StartDuel throws,
        /// and the selected crews are cleared as well. Each crew's first carrier becomes the
        /// starting leader.
        /// </summary>
        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB, string arena, MM2TerrainKind terrain)
        {
            if (!MM2CrewSelection.ValidCrew(teamA) || !MM2CrewSelection.ValidCrew(teamB))
            { error = "Each crew needs two different carriers."; return false; }
            foreach (CarrierKind k in teamA)
                if (!available[(int)k]) { error = k + " is unavailable. Choose another carrier."; return false; }
            foreach (CarrierKind k in teamB)
                if (!available[(int)k]) { error = k + " is unavailable. Choose another carrier."; return false; }
            if (!MM2ArenaCatalog.Public(arena) || !MM2TerrainSelection.Public(terrain))
            { error = "That arena is not one of the approved worlds."; return false; }

            MM2ArenaCatalog.Bundle bundle; string message;
            if (!MM2ArenaCatalog.TryLoad(arena, out bundle, out message))
            { error = "Arena unavailable. " + message; return false; }
            if (!MM2TerrainSelection.Offered(arena, terrain))
            { error = MM2TerrainSelection.Unavailable(arena, terrain); return false; }

            MM2Scene scene = GetComponent<MM2Scene>();
            string priorArena = scene.SelectedArenaId;
            MM2LayoutKind priorLayout = scene.SelectedLayout;
            MM2LayeredPreset priorLayered = scene.SelectedLayeredPreset;
            bool priorBoulder = scene.SelectedBoulder;
            MM2TerrainKind priorTerrain = MM2TerrainKind.Standard;
            try { priorTerrain = scene.SelectedTerrain; } catch (Exception) { }
            bool priorSolo = duel.Solo; int priorTeamSize = duel.TeamSize; int priorHumans = duel.HumanCount;
            int humans = Mode == PlayMode.Solo ? 1 : 2;
            ConfigureMatch(2, humans);
            scene.SelectedArenaId = arena;
            scene.SelectedTerrain = terrain;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            duel.SetSelectedCrews(teamA, teamB);
            duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            try { duel.StartDuel(teamA[0], teamB[0]); }
            catch (Exception problem)
            {
                duel.ClearSelectedCrews();
                scene.SelectedArenaId = priorArena; scene.SelectedLayout = priorLayout;
                scene.SelectedLayeredPreset = priorLayered; scene.SelectedBoulder = priorBoulder;
                if (priorTerrain == MM2TerrainKind.TwinBulwarks) scene.SelectedTerrain = priorTerrain;
                duel.SetSolo(priorSolo); duel.ConfigureTeams(priorTeamSize, priorHumans);
                error = "Could not load arena: " + problem.Message; return false;
            }
            P1 = teamA[0]; P2 = teamB[0];
            // Arena and terrain are read back from the scene after the start, so the recorded
            // values and the rematch data are whatever the scene actually holds.
            arena = scene.SelectedArenaId; terrain = scene.SelectedTerrain;
            LastRandomArena = arena; LastRandomTerrain = terrain;
            // The crews are copied, so later changes to the caller's arrays cannot alter a
            // rematch.
            lastCrewA = (CarrierKind[])teamA.Clone();
            lastCrewB = (CarrierKind[])teamB.Clone();
            lastCrewArena = arena;
            lastCrewTerrain = terrain;
            CrewMatchActive = true;
            onlineMatch = Mode == PlayMode.Online;
            hasPlayed = true;
            Resume();
            return true;
        }

        /// <summary>
        /// Refused after an online match, and before any crew match has run.
        /// </summary>
        bool RematchCrew()
        {
            if (!CrewMatchActive || lastCrewA == null || onlineMatch) return false;
            return StartCrewMatch(lastCrewA, lastCrewB, lastCrewArena, lastCrewTerrain);
        }

        // MARK: - Online

        public void OpenOnline()
        {
            Mode = PlayMode.Online;
            SoloMode = false; People = 2;
            SettingsOpen = false;
            error = ""; joinCode = ""; focusJoinField = true;
            CrewPicks.Clear();
            CrewSubmitted = false; AwaitingHandoff = false;
            if (online == null) online = GetComponent<MM2OnlineSession>();
            if (online == null) online = gameObject.AddComponent<MM2OnlineSession>();
            Current = Page.Online;
            Block();
            if (!online.Connected && !online.Busy && string.IsNullOrEmpty(online.YourCode))
                online.CreateRoom(true);
            if (roomDirectory == null)
                roomDirectory = GetComponent<MM2RoomDirectory>();
            if (roomDirectory == null)
                roomDirectory = gameObject.AddComponent<MM2RoomDirectory>();
            roomDirectory.Begin();
        }

        public MM2RoomDirectory RoomDirectory => roomDirectory;

        /// <summary>
        /// Clears the local message and passes the listed code to the session as is, without
        /// Sanitize.
        /// </summary>
        public void JoinListedRoom(string code)
        {
            if (online == null)
            {
                error = "Online play is not ready.";
                return;
            }
            error = "";
            online.JoinListedRoom(code);
        }
        /// <summary>
        /// Every path that stores a join code, whether typed, keyboard or remote, goes through
        /// Sanitize.
        /// </summary>
        public void SetJoinCode(string code) => joinCode = Sanitize(code);
        public string JoinCode => joinCode;

        /// <summary>
        /// Empty or null input gives an empty string. For example, "ab-12 cd" becomes "AB12CD".
        /// char.IsLetterOrDigit accepts non-ASCII letters too, after upper-casing.
        /// </summary>
        static string Sanitize(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            // Keep only letters and digits, upper-cased, up to twelve characters.
            var builder = new StringBuilder();
            string upper = code.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (char.IsLetterOrDigit(c) && builder.Length < 12) builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// The own-code check compares sanitized forms, so spacing or case in the session's code
        /// cannot hide a self-join.
        /// </summary>
        public void JoinOnline()
        {
            if (online == null) { error = "Online play is not ready."; return; }
            if (joinCode.Length == 0) { error = "Type your friend's code first."; return; }
            if (joinCode == Sanitize(online.YourCode))
            { error = "That is your own code. Enter your friend's code."; return; }
            error = "";
            online.JoinRoom(joinCode);
        }

        /// <summary>
        /// Ends the room listing and, in online mode, leaves the room. After an online match,
        /// hasPlayed and CrewMatchActive are cleared so Resume and Rematch cannot reach the
        /// finished network game. Mode drops to None only if it was Online.
        /// </summary>
        void LeaveOnline()
        {
            if (roomDirectory != null) roomDirectory.End();
            if (online != null && Mode == PlayMode.Online) online.LeaveRoom();
            if (onlineMatch) { hasPlayed = false; CrewMatchActive = false; }
            onlineMatch = false;
            CrewSubmitted = false;
            if (Mode == PlayMode.Online) Mode = PlayMode.None;
        }

        /// <summary>
        /// Runs every frame once Initialize has set duel, before any input handling. The room
        /// directory is stopped whenever the Online page is not showing.
        /// </summary>
        void Tick()
        {
            TickCrewAdvance();
            if (roomDirectory != null && Current != Page.Online && roomDirectory.Active)
                roomDirectory.End();
            // Show the carrier preview only on the crew page.
            bool wantPreview = Current == Page.Crew && !AwaitingHandoff && carrierPreview != null;
            // Show runs again only when the cursor moves to a different carrier. A failure is
            // logged as a warning and previewShowing is still set, so the same carrier is not
            // retried every frame; DrawCrew then falls back to the static preview image.
            if (wantPreview && (!previewShowing || carrierPreview.Kind != CrewCursor))
            {
                try { carrierPreview.Show(CrewCursor); } catch (Exception p) { Debug.LogWarning("Moon Mail menu preview: " + p.Message); }
                previewShowing = true;
            }
            else if (!wantPreview && previewShowing)
            {
                if (carrierPreview != null) carrierPreview.Hide();
                previewShowing = false;
            }

            // The rest only follows the online session's state: connection takes the player to
            // crew picking, and MatchReady after submission starts the match.
            if (Mode != PlayMode.Online || online == null) return;
            // Connected: leave the code page for crew picking.
            if (Current == Page.Online && online.Connected)
            {
                // The session's local side is clamped to 0 or 1 before it becomes CrewSide.
                BeginCrew(PlayMode.Online, Mathf.Clamp(online.LocalSide, 0, 1));
                return;
            }
            if (Current == Page.Crew)
            {
                // A lost connection before the match is ready returns to the code page. The
                // session's own error is shown, or a generic disconnect message when it has none.
                if (!online.Connected && !online.MatchReady)
                {
                    Current = Page.Online; CrewSubmitted = false;
                    error = string.IsNullOrEmpty(online.Error) ? "The other player disconnected." : online.Error;
                    Block();
                    return;
                }
                if (CrewSubmitted && online.MatchReady) StartOnlineMatch();
            }
        }

        /// <summary>
        /// Forces two humans, then lets the duel build the match from the session. Any failure
        /// message arrives in error through the out parameter. On failure CrewSubmitted is cleared,
        /// so ConfirmCrew can send the crew again. On success the leaders and the last arena and
        /// terrain come from the session, not from local picks.
        /// </summary>
        bool StartOnlineMatch()
        {
            ConfigureMatch(2, 2);
            if (!duel.StartNetworkMatch(online, out error))
            {
                CrewSubmitted = false;
                return false;
            }
            P1 = online.CrewA[0]; P2 = online.CrewB[0];
            LastRandomArena = online.ArenaId;
            LastRandomTerrain = online.Terrain;
            CrewMatchActive = true; onlineMatch = true; hasPlayed = true;
            Resume();
            return true;
        }

        // MARK: - Settings

        public void ToggleSettings() { SettingsOpen = !SettingsOpen; }

        /// <summary>
        /// Mutes by setting AudioListener.volume to zero, and stores 1 or 0 under
        /// SoundPreferenceKey with an immediate save.
        /// </summary>
        public void SetSound(bool on)
        {
            SoundOn = on;
            AudioListener.volume = on ? 1f : 0f;
            PlayerPrefs.SetInt(SoundPreferenceKey, on ? 1 : 0);
            PlayerPrefs.Save();
        }

        public bool RightHanded => MM2Handedness.RightHanded;

        /// <summary>
        /// The stored preference lives in MM2Handedness. A duel already created is updated at once,
        /// so the next solo match uses the new side.
        /// </summary>
        public void SetRightHanded(bool right)
        {
            MM2Handedness.RightHanded = right;
            if (duel != null) duel.PreferHumanOnRight = right;
        }

        public void QuitGame() { Application.Quit(); }

        /// <summary>
        /// Unwinds one layer per call: open settings first, then the pass card, which goes back to
        /// Player 1. Player 2's picks return to the pass card. An online crew page that has not yet
        /// sent its crew leaves the room. Everything else, including an already-submitted online
        /// crew, falls to OpenMain.
        /// </summary>
        void Back()
        {
            if (SettingsOpen) { SettingsOpen = false; return; }
            if (Current == Page.Crew && AwaitingHandoff) { CancelHandoff(); return; }
            // In a hot seat, stepping back from player two returns to the handoff.
            if (Current == Page.Crew && Mode == PlayMode.Local && CrewSide == 1)
            { CrewSide = 0; AwaitingHandoff = true; return; }
            if (Current == Page.Crew && Mode == PlayMode.Online && !CrewSubmitted)
            { LeaveOnline(); OpenMain(); return; }
            OpenMain();
        }

        /// <summary>
        /// Keyboard handling for Main, Online and Crew. On Main with settings open, only the sound
        /// toggle responds. The number keys 1–3 open a mode directly, and Enter or Space opens the
        /// highlighted one.
        /// </summary>
        void ReadKeys()
        {
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (Current == Page.Main)
            {
                if (SettingsOpen)
                {
                    if (enter || Input.GetKeyDown(KeyCode.Space)) SetSound(!SoundOn);
                    return;
                }
                {
                    int s = Input.GetKeyDown(KeyCode.DownArrow) ? 1
                        : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                    // Wraps over three modes. Up from 0 gives (0 - 1 + 3) % 3 = 2.
                    if (s != 0) ModeCursor = (ModeCursor + s + 3) % 3;
                }
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) { OpenMode(0); return; }
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) { OpenMode(1); return; }
                if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) { OpenMode(2); return; }
                if (enter || Input.GetKeyDown(KeyCode.Space)) OpenMode(ModeCursor);
                return;
            }
            // On the Online page, Enter joins with the typed code. The text itself is edited
            // through the GUI text field in DrawOnline.
            if (Current == Page.Online) { if (enter) JoinOnline(); return; }
            if (Current != Page.Crew) return;
            if (AwaitingHandoff) { if (enter) AcceptHandoff(); return; }
            {
                int step = Input.GetKeyDown(KeyCode.RightArrow) ? 1
                    : Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                    : Input.GetKeyDown(KeyCode.DownArrow) ? 4
                    : Input.GetKeyDown(KeyCode.UpArrow) ? -4 : 0;
                // Same four-wide, twelve-card wrap as the selector. The crew grid is drawn three
                // wide, though, so Up and Down here follow four-wide rows.
                if (step != 0) crewCursor = (crewCursor + step + 12) % 12;
            }
            if (Input.GetKeyDown(KeyCode.Space) || enter) PickCrew(CrewCursor);
        }

        // MARK: - Drawing helpers

        void Backdrop(float w, float h, float scrimWidth)
        {
            // The crew and online pages prefer the selector artwork when it loaded, and every
            // other page uses the hero. With neither, a flat teal fill covers the bleed. The
            // scrim's width is measured from the bleed's left edge, so on touch profiles it starts
            // at the true screen edge.
            Texture2D back = (Current == Page.Crew || Current == Page.Online) && selectorBackdrop
                ? selectorBackdrop : hero;
            if (back) MM2MenuArt.Image(bleed, back, ScaleMode.ScaleAndCrop);
            else MM2MenuArt.Fill(bleed, MM2MenuArt.TealDeep);
            if (scrimWidth > 0f && scrim)
                GUI.DrawTexture(new Rect(bleed.x, bleed.y, scrimWidth - bleed.x, bleed.height),
                    scrim, ScaleMode.StretchToFill);
        }

        /// <summary>
        /// Returns an empty Rect for out-of-range indices instead of throwing.
        /// </summary>
        public Rect LastModeRect(int i)
            => i >= 0 && i < modeRects.Length ? modeRects[i] : default(Rect);

        /// <summary>
        /// The logo, a 64-unit gap, three buttons and two gaps form one group, centred vertically
        /// above the bottom row. For example, h = 900 gives zoneBottom = 796 and groupH = 104 + 64
        /// + 336 + 56 = 560, so the group starts at max(44, (796 - 24 - 560) × 0.5) = 106.
        /// </summary>
        void DrawMain(float w, float h)
        {
            if (SettingsOpen) { DrawSettingsPage(w, h); return; }
            Backdrop(w, h, w * 0.55f);

            float pad = 84f;
            float btnW = Mathf.Min(560f, w * 0.40f);
            float btnH = 112f, gap = 28f;
            float logoH = 104f;
            float zoneBottom = h - 104f;
            float groupH = logoH + 64f + 3f * btnH + 2f * gap;
            float discreteTop = Mathf.Max(44f, (zoneBottom - 24f - groupH) * 0.5f);

            MM2MenuWidgets.Logo(pad, discreteTop, logoH);

            float top = discreteTop + logoH + 64f;
            for (int i = 0; i < 3; i++)
            {
                Rect r = new Rect(pad, top + i * (btnH + gap), btnW, btnH);
                modeRects[i] = r;
                // The highlighted button is the cursor's mode, but only when focus should show.
                // With remote input that means the gear is not focused. Otherwise it means a touch
                // profile is not active.
                bool primary = ModeCursor == i && (RemoteOwnsInput
                    ? !RemoteMainSettings : keyboardFocusShown);
                // Only MouseMove events retarget the cursor, so a still pointer does not steal
                // focus from arrow keys.
                if (r.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseMove)
                    ModeCursor = i;
                if (MM2MenuWidgets.Button(r, ModeLabels[i], 46,
                    MM2MenuWidgets.Tone.Cream, primary))
                    OpenMode(i);
            }

            if (MM2MenuWidgets.IconButton(new Rect(pad, zoneBottom, 72f, 72f), MM2MenuWidgets.Gear,
                "Settings", 30, RemoteMainSettings,
                MM2TouchProfile.Active ? 12f : 0f))
                ToggleSettings();
            // Quit appears only with keyboard and mouse, and never with remote or touch input.
            if (!RemoteOwnsInput && !MM2TouchProfile.Active
                && MM2MenuWidgets.IconButton(new Rect(pad + 290f, zoneBottom, 72f, 72f), MM2MenuWidgets.Close,
                    "Quit", 30, false, 0f))
                QuitGame();

            if (error.Length > 0)
                ErrorBanner(new Rect(pad, zoneBottom - 72f, btnW, 52f));
        }

        /// <summary>
        /// Touch profiles never show a keyboard focus ring. Every other input mode does.
        /// </summary>
        bool keyboardFocusShown => !MM2TouchProfile.Active;

        // Settings is its own full canvas, never a compressed sheet over Main.
        void DrawSettingsPage(float w, float h)
        {
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(
                MM2MenuArt.TealDeep.r * 0.5f, MM2MenuArt.TealDeep.g * 0.5f,
                MM2MenuArt.TealDeep.b * 0.5f, 0.78f));

            PageHeader("Settings", "");

            float sidePad = 120f, label = 330f, x = sidePad + label;
            float panelMax = Mathf.Min(760f, w - x - 90f);
            // Row spacing shares the leftover height among three rows, clamped to 26–70. For
            // example, h = 900 gives (900 - 190 - 3 × 142) / 3 ≈ 94.7, which clamps to 70.
            float swatch = 96f, gap = Mathf.Clamp((h - 190f - 3f * (swatch + 46f)) / 3f, 26f, 70f);
            float y = 176f;

            MM2MenuArt.Label(new Rect(sidePad, y, label, swatch),
                "Sound", MM2MenuArt.Text(40, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            float each = (panelMax - 20f) * 0.5f;
            if (MM2MenuWidgets.Button(new Rect(x, y, each, swatch), "On", 36,
                    MM2MenuWidgets.Tone.Quiet, false, true, SoundOn) && !SoundOn) SetSound(true);
            if (MM2MenuWidgets.Button(new Rect(x + each + 20f, y, each, swatch), "Off", 36,
                    MM2MenuWidgets.Tone.Quiet, false, true, !SoundOn) && SoundOn) SetSound(false);
            y += swatch + 46f + gap;

            bool right = RightHanded;
            MM2MenuArt.Label(new Rect(sidePad, y, label, swatch),
                "Playing hand", MM2MenuArt.Text(40, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            if (MM2MenuWidgets.Button(new Rect(x, y, each, swatch), "Left", 36,
                    MM2MenuWidgets.Tone.Quiet, false, true, !right) && right) SetRightHanded(false);
            if (MM2MenuWidgets.Button(new Rect(x + each + 20f, y, each, swatch), "Right", 36,
                    MM2MenuWidgets.Tone.Quiet, false, true, right) && !right) SetRightHanded(true);
            MM2MenuArt.Label(new Rect(x, y + swatch + 12f, panelMax, 30f),
                right ? "Single Player: you play from the right." : "Single Player: you play from the left.",
                MM2MenuArt.Text(24, TextAnchor.MiddleLeft, false),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
            y += swatch + 46f + gap;

            MM2SpacingOption selectedSpacing = MM2Spacing.Selected;
            MM2MenuArt.Label(new Rect(sidePad, y, label, swatch),
                "Spacing", MM2MenuArt.Text(40, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            int options = Mathf.Max(1, MM2Spacing.Options.Length);
            // The panel width is split equally among the spacing options with 16-unit gaps. Max(1,
            // …) keeps the divisor above zero when no options exist.
            float spacingGap = 16f, spacingEach = (panelMax - (options - 1) * spacingGap) / options;
            for (int i = 0; i < MM2Spacing.Options.Length; i++)
            {
                MM2SpacingOption option = MM2Spacing.Options[i];
                bool current = option == selectedSpacing;
                string shortLabel = option == MM2SpacingOption.Original ? "Original"
                    : MM2Spacing.Short(option);
                // The Original option keeps a fixed label; the others use their short names. A
                // click on the current option does nothing.
                if (MM2MenuWidgets.Button(new Rect(x + i * (spacingEach + spacingGap), y,
                        spacingEach, swatch), shortLabel, 32, MM2MenuWidgets.Tone.Quiet, false, true, current) && !current)
                    MM2Spacing.TrySelectFromUi(option);
            }
            // The arena count is the length of the selected option's bank, shown against a fixed
            // total of 23.
            MM2MenuArt.Label(new Rect(x, y + swatch + 12f, panelMax, 64f),
                MM2Spacing.Label(selectedSpacing) + ". " + MM2Spacing.Meaning(selectedSpacing)
                + " Plays in " + MM2Spacing.Bank(selectedSpacing).Length.ToString()
                + " of 23 arenas. Online always uses the standard 20% layout.",
                MM2MenuArt.Text(22, TextAnchor.UpperLeft, true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
        }

        /// <summary>
        /// The back icon calls Back, so the header unwinds settings, the pass card or online state
        /// just as Escape does. The title is drawn twice, a faint dark copy offset by two and three
        /// units first, to give a drop shadow.
        /// </summary>
        void PageHeader(string title, string subtitle)
        {
            if (MM2MenuWidgets.IconButton(new Rect(36, 30, 72, 72), MM2MenuWidgets.Back, "", 0,
                    false, MM2TouchProfile.Active ? 14f : 0f)) Back();
            MM2MenuArt.Label(new Rect(134, 33, 900, 72), title,
                MM2MenuArt.Text(58, TextAnchor.MiddleLeft, false), new Color(0, 0, 0, 0.25f));
            MM2MenuArt.Label(new Rect(132, 30, 900, 72), title,
                MM2MenuArt.Text(58, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            if (!string.IsNullOrEmpty(subtitle))
                MM2MenuArt.Label(new Rect(134, 100, 900, 36), subtitle,
                    MM2MenuArt.Text(28, TextAnchor.MiddleLeft, false),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.86f));
        }

        /// <summary>
        /// Drawn over a running online match, which is why it sets up its own matrix. It restores
        /// only GUI.matrix, because the OnGUI save-and-restore has not run on this path. Main Menu
        /// leads through OpenMain to LeaveOnline.
        /// </summary>
        void DrawConnectionEnded()
        {
            Matrix4x4 priorMatrix = GUI.matrix;
            float w, h;
            MenuMatrix(out w, out h);
            Rect card = new Rect((w - 660f) * 0.5f, (h - 280f) * 0.5f, 660f, 280f);
            MM2MenuWidgets.Surface(card, 28f, 0.95f);
            MM2MenuArt.Label(new Rect(card.x + 40f, card.y + 28f, 580f, 56f), "Connection ended",
                MM2MenuArt.Text(42, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(card.x + 40f, card.y + 90f, 580f, 80f), duel.NetworkEndReason,
                MM2MenuArt.Text(26, TextAnchor.UpperLeft, true), MM2MenuArt.Cream);
            if (MM2MenuWidgets.Button(new Rect(card.x + 40f, card.yMax - 106f, 580f, 76f), "Main Menu",
                34, MM2MenuWidgets.Tone.Orange, false, true, false)) OpenMain();
            GUI.matrix = priorMatrix;
        }

        /// <summary>
        /// Always shows the current error field. Callers that want another message swap it into
        /// error for the draw.
        /// </summary>
        void ErrorBanner(Rect r)
        {
            MM2MenuArt.Round(r, MM2MenuArt.Cream, 16f);
            MM2MenuArt.Round(new Rect(r.x + 14f, r.y + r.height * 0.5f - 9f, 18f, 18f), MM2MenuArt.Orange, 9f);
            MM2MenuArt.Label(new Rect(r.x + 44f, r.y, r.width - 56f, r.height), error,
                MM2MenuArt.Text(20, TextAnchor.MiddleLeft, true), MM2MenuArt.OrangeDeep);
        }

        /// <summary>
        /// Online and solo play both address the player as "You". Once an online crew is sent, the
        /// waiting text wins over the pick count.
        /// </summary>
        string CrewSubtitle()
        {
            int picks = CrewPicks.Count(CrewSide);
            string who = Mode == PlayMode.Online ? "You"
                : Mode == PlayMode.Solo ? "You"
                : CrewSide == 0 ? "Player 1" : "Player 2";
            if (Mode == PlayMode.Online && CrewSubmitted) return "Crew sent. Waiting for the other player…";
            if (picks >= 2) return who + ": crew ready";
            return who + ": tap " + (picks == 0 ? "two carriers" : "one more carrier");
        }

        /// <summary>
        /// Returns the card rectangle from the most recent DrawCrew, or an empty Rect for
        /// out-of-range kinds.
        /// </summary>
        public Rect CrewCardRect(CarrierKind kind)
            => (int)kind >= 0 && (int)kind < crewRects.Length ? crewRects[(int)kind] : default(Rect);

        /// <summary>
        /// Draws the two crew slots on the left, the carrier grid on the right and the live preview
        /// between them, then the banners and any pass card on top. All taps are disabled while the
        /// page is frozen.
        /// </summary>
        void DrawCrew(float w, float h)
        {
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.45f,
                MM2MenuArt.TealDeep.g * 0.45f, MM2MenuArt.TealDeep.b * 0.45f, 0.62f));
            PageHeader("Pick your crew", CrewSubtitle());
            // Frozen by a handoff, a sent online crew or a pending auto-confirm. Cards then ignore
            // hover and clicks.
            bool inert = AwaitingHandoff || CrewSubmitted || CrewAdvancePending;
            CarrierKind[] picks = CrewPicks.Crew(CrewSide);

            // Two crew slots along the left edge.
            const float leftPad = 40f, slotW = 300f;
            float slotY = 168f, slotGap = 20f;
            // The two slots split the height below 168 units and are capped at 230. For example, h
            // = 900 gives (900 - 168 - 40 - 20) / 2 = 336, capped to 230.
            float maxList = Mathf.Min(230f, (h - slotY - 40f - slotGap) * 0.5f);
            float slotHeight = maxList;
            for (int i = 0; i < 2; i++)
            {
                Rect slot = new Rect(leftPad, slotY + i * (slotHeight + slotGap), slotW, slotHeight);
                bool filled = i < picks.Length;
                MM2MenuWidgets.Surface(slot, 22f, filled ? 0.9f : 0.6f);
                if (filled) MM2MenuArt.Round(slot, MM2MenuArt.Orange, 22f, 4f);
                Rect num = new Rect(slot.x + 16f, slot.y + 16f, 52f, 52f);
                MM2MenuArt.Round(num, filled ? MM2MenuArt.Orange : new Color(1f, 1f, 1f, 0.14f), 26f);
                MM2MenuArt.Label(num, (i + 1).ToString(),
                    MM2MenuArt.Text(32, TextAnchor.MiddleCenter, false),
                    filled ? MM2MenuArt.Ink : MM2MenuArt.Cream);
                if (filled)
                {
                    CarrierKind kind = picks[i];
                    if (previews[(int)kind])
                        MM2MenuArt.Image(new Rect(slot.x + 80f, slot.y + 10f, slot.width - 92f, slot.height - 58f),
                            previews[(int)kind], ScaleMode.ScaleToFit);
                    MM2MenuArt.Label(new Rect(slot.x, slot.yMax - 48f, slot.width, 40f), kind.ToString(),
                        MM2MenuArt.Text(30, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
                }
                else MM2MenuArt.Label(new Rect(slot.x + 80f, slot.y, slot.width - 96f, slot.height), i == picks.Length ? "Tap a carrier" : "Next pick",
                    MM2MenuArt.Text(26, TextAnchor.MiddleCenter, false),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.7f));
            }

            // All carriers as a right-hand grid.
            float gridW = 540f;
            // A fixed 540-unit grid, three columns by four rows, against the right edge. For
            // example, h = 900 gives cardW = (540 - 28) / 3 ≈ 170.7 and cardH = min(174.1, (900 -
            // 150 - 34 - 42) / 4 = 168.5) = 168.5.
            float gridX = w - 40f - gridW, gridY = 150f, gap = 14f;
            float cardW = (gridW - 2f * gap) / 3f;
            float cardH = Mathf.Min(cardW * 1.02f, (h - gridY - 34f - 3f * gap) / 4f);
            bool full = CrewPicks.Full(CrewSide);
            foreach (CarrierKind kind in MM2Roster.All)
            {
                int index = (int)kind;
                int col = index % 3, row = index / 3;
                Rect card = new Rect(gridX + col * (cardW + gap), gridY + row * (cardH + gap), cardW, cardH);
                crewRects[index] = card;
                int slot = CrewPicks.SlotOf(CrewSide, kind);
                bool isAvailable = available[index];
                bool inSlot = slot >= 0;
                bool onKeyboard = crewCursor == index && keyboardFocusShown;
                bool hover = !inert && isAvailable && card.Contains(Event.current.mousePosition);
                // Hovering an available card that is not yet picked moves the cursor, and so the
                // preview, to it.
                if (hover && Event.current.type == EventType.MouseMove && !inSlot) crewCursor = index;
                if (onKeyboard)
                    MM2MenuArt.Round(MM2MenuArt.Inset(card, -6f), MM2MenuArt.Yellow, 22f, 4f);
                // Picked cards are orange, and unavailable ones are grey. The rest are white under
                // the pointer and cream otherwise, dimmed to 0.62 alpha once the crew is full.
                Color fill = inSlot ? MM2MenuArt.Orange
                    : !isAvailable ? new Color(0.4f, 0.45f, 0.45f, 0.6f)
                    : hover ? Color.white
                    : new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, full ? 0.62f : 0.94f);
                MM2MenuArt.Round(card, fill, 18f);
                if (previews[index])
                    MM2MenuArt.Image(new Rect(card.x + 8, card.y + 6, card.width - 16, card.height - 44),
                        previews[index], ScaleMode.ScaleToFit, isAvailable ? (full && !inSlot ? 0.6f : 1f) : 0.35f);
                MM2MenuArt.Label(new Rect(card.x, card.yMax - 40f, card.width, 34f),
                    isAvailable ? kind.ToString() : "Unavailable",
                    MM2MenuArt.Text(isAvailable ? 24 : 18, TextAnchor.MiddleCenter, false),
                    MM2MenuArt.Ink);
                if (inSlot)
                {
                    Rect badge = new Rect(card.xMax - 46f, card.y + 8f, 38f, 38f);
                    MM2MenuArt.Round(badge, MM2MenuArt.Ink, 19f);
                    MM2MenuArt.Label(badge, (slot + 1).ToString(),
                        MM2MenuArt.Text(24, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
                }
                // A card accepts a click only when it is available, not already picked, the crew
                // has room, and the page is not frozen. The surrounding GUI.enabled state is also
                // respected.
                bool prior = GUI.enabled; GUI.enabled = prior && !inert && isAvailable && !inSlot && !full;
                if (GUI.Button(card, GUIContent.none, GUIStyle.none)) PickCrew(kind);
                GUI.enabled = prior;
            }

            // Live preview in the middle of the screen.
            float msX = leftPad + slotW + 24f, msW = gridX - 24f - msX;
            Rect stage = new Rect(msX, 140f, msW, h - 140f - 120f);
            bool stageDrawn = false;
            // The 3D preview is drawn only once it is showing the cursor's carrier. If no preview
            // texture results, the static card image fills the stage instead.
            if (carrierPreview != null && previewShowing && carrierPreview.Showing
                && carrierPreview.Kind == CrewCursor && !AwaitingHandoff)
            {
                carrierPreview.Draw(stage);
                stageDrawn = carrierPreview.PreviewTexture != null;
            }
            if (!stageDrawn && previews[crewCursor])
                MM2MenuArt.Image(stage, previews[crewCursor], ScaleMode.ScaleToFit);
            // The name's font size follows the stage width at 13%, clamped to 44–80.
            int cardSize = Mathf.RoundToInt(Mathf.Clamp(msW * 0.13f, 44f, 80f));
            MM2MenuArt.Label(new Rect(msX + 2f, h - 118f + 3f, msW, 90f), CrewCursor.ToString(),
                MM2MenuArt.Text(cardSize, TextAnchor.MiddleCenter, false),
                new Color(0, 0, 0, 0.25f));
            MM2MenuArt.Label(new Rect(msX, h - 118f, msW, 90f), CrewCursor.ToString(),
                MM2MenuArt.Text(cardSize, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);

            // The banner covers the stage during the auto-confirm beat, after an online
            // submission, and in solo play once the computer crew exists.
            if (CrewAdvancePending || (CrewSubmitted) || (Mode == PlayMode.Solo && CrewPicks.Full(1)))
                CrewReadyBanner(stage);
            if (error.Length > 0) ErrorBanner(new Rect(msX, 140f, msW, 52f));
            else if (Mode == PlayMode.Online && online != null && !string.IsNullOrEmpty(online.Status)
                && !CrewAdvancePending)
                Hint(new Rect(msX, 140f, msW, 44f), online.Status);
            // Drawn last, so the pass card and its dimming sit above everything else on the page.
            if (AwaitingHandoff) DrawHandoff(w, h);
        }

        /// <summary>
        /// The detail line depends on mode: the computer's two carriers in solo play, the next step
        /// in pass-and-play, and the send or wait state online.
        /// </summary>
        void CrewReadyBanner(Rect stage)
        {
            string detail = Mode == PlayMode.Solo
                ? (CrewPicks.Full(1)
                    ? "Computer crew: " + CrewPicks.Crew(1)[0] + " + " + CrewPicks.Crew(1)[1] : "")
                : Mode == PlayMode.Local ? (CrewSide == 0 ? "Passing to Player 2" : "Launching the match")
                : (CrewSubmitted ? "Waiting for the other player" : "Sending your crew");
            Rect r = new Rect(stage.x + 20f, stage.center.y - 70f, stage.width - 40f, 140f);
            MM2MenuWidgets.Surface(r, 26f, 0.9f);
            MM2MenuArt.Label(new Rect(r.x, r.y + 16f, r.width, 64f), "Crew ready",
                MM2MenuArt.Text(50, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(r.x, r.y + 80f, r.width, 40f), detail,
                MM2MenuArt.Text(28, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
        }

        void Hint(Rect r, string text)
        {
            MM2MenuArt.Round(r, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.82f), r.height * 0.5f);
            MM2MenuArt.Label(r, text, MM2MenuArt.Text(20, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
        }

        /// <summary>
        /// The dim layer covers the whole bleed, so the crew behind stays visible but muted. Player
        /// 1's picks are named only when both are present.
        /// </summary>
        void DrawHandoff(float w, float h)
        {
            MM2MenuArt.Fill(bleed, new Color(0f, 0.05f, 0.07f, 0.7f));
            Rect card = new Rect(w * 0.5f - 360f, h * 0.5f - 226f, 720f, 452f);
            MM2MenuWidgets.Surface(card, 30f, 0.97f);
            MM2MenuArt.Label(new Rect(card.x, card.y + 40f, card.width, 80f),
                "Pass to Player 2", MM2MenuArt.Text(60, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
            CarrierKind[] first = CrewPicks.Crew(0);
            string detail = first.Length == 2 ? "Player 1 picked " + first[0] + " + " + first[1] + "." : "";
            MM2MenuArt.Label(new Rect(card.x + 60f, card.y + 132f, card.width - 120f, 70f),
                detail + "\nHand over the device.",
                MM2MenuArt.Text(28, TextAnchor.MiddleCenter, true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.88f));
            if (MM2MenuWidgets.Button(new Rect(card.x + 90f, card.y + 236f, card.width - 180f, 92f),
                "I'm Player 2", 40, MM2MenuWidgets.Tone.Orange, keyboardFocusShown))
                AcceptHandoff();
            if (MM2MenuWidgets.Button(new Rect(card.center.x - 190f, card.y + 346f, 380f, 64f),
                "Player 1 picks again", 26, MM2MenuWidgets.Tone.Quiet, false))
                CancelHandoff();
        }

        /// <summary>
        /// Join button of the first listed room from the most recent draw. It is left unchanged
        /// when no rooms are listed.
        /// </summary>
        public Rect LastOpenRoomJoinRect { get; private set; }

        /// <summary>
        /// Shows the player's own room code on the left, with Copy and Share, or Try again when
        /// there is no code. Under it sits the join-by-code field and Join button, with the
        /// open-room list on the right. The field is drawn differently for remote, touch and
        /// desktop input.
        /// </summary>
        void DrawOnline(float w, float h)
        {
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.45f,
                MM2MenuArt.TealDeep.g * 0.45f, MM2MenuArt.TealDeep.b * 0.45f, 0.7f));
            PageHeader("Start a Room", "");

            bool busy = online != null && online.Busy;
            string own = online != null ? online.YourCode : "";

            bool hasCode = !string.IsNullOrEmpty(own);
            float ownW = Mathf.Min(640f, w * 0.46f);
            Rect ownCard = new Rect(40f, 136f, ownW, 270f);
            MM2MenuWidgets.Surface(ownCard, 26f, 0.9f);
            MM2MenuArt.Label(new Rect(ownCard.x + 30f, ownCard.y + 18f, 300f, 44f), "Your room",
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            if (hasCode)
            {
                bool listed = online.OwnRoomListed;
                string tag = listed ? "Open room" : "Code only";
                float tagW = MM2MenuArt.Text(20, TextAnchor.MiddleCenter, false)
                                 .CalcSize(new GUIContent(tag)).x + 26f;
                MM2MenuWidgets.Chip(ownCard.xMax - 30f - tagW, ownCard.y + 22f, tag,
                    listed ? MM2MenuArt.Orange : new Color(1f, 1f, 1f, 0.16f),
                    listed ? MM2MenuArt.Ink : MM2MenuArt.Cream, 20);
            }
            string ownText = hasCode ? own : (busy ? "Opening…" : "No room yet");
            int ownSize = hasCode ? 84 : 46;
            // Shrinks the font one step at a time, down to 30, until the text fits inside the
            // card's 30-unit side margins.
            while (ownSize > 30 && MM2MenuArt.Text(ownSize, TextAnchor.MiddleLeft, false)
                .CalcSize(new GUIContent(ownText)).x > ownCard.width - 60f) ownSize--;
            MM2MenuArt.Label(new Rect(ownCard.x + 30f, ownCard.y + 66f, ownCard.width - 60f, 100f), ownText,
                MM2MenuArt.Text(ownSize, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            // Remote focus rings are drawn only while a remote owns input and its keyboard is
            // closed.
            bool gameRemote = RemoteOwnsInput && !RemoteKeyboardOpen;
            if (hasCode && !RemoteOwnsInput)
            {
                float half = (ownCard.width - 60f - 16f) * 0.5f;
                float by = ownCard.yMax - 92f;
                if (MM2MenuWidgets.Button(new Rect(ownCard.x + 30f, by, half, 68f), "Copy", 30,
                        MM2MenuWidgets.Tone.Cream, false)) online.CopyCode();
                if (MM2MenuWidgets.Button(new Rect(ownCard.x + 46f + half, by, half, 68f), "Share", 30,
                        MM2MenuWidgets.Tone.Cream, false)) online.ShareCode();
            }
            else if (!hasCode && !busy && online != null)
            {
                if (MM2MenuWidgets.Button(new Rect(ownCard.x + 30f, ownCard.yMax - 92f, ownCard.width - 60f, 68f),
                    "Try again", 30, MM2MenuWidgets.Tone.Cream, gameRemote
                        && RemoteOnlineFocus == MM2RemoteFocus.Online.Retry)) online.CreateRoom(true);
            }

            // Join by code, under your own room.
            float joinY = ownCard.yMax + 30f;
            MM2MenuArt.Label(new Rect(ownCard.x + 4f, joinY, ownW, 40f), "Join with a code",
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            Rect field = new Rect(ownCard.x, joinY + 50f, ownW - 196f, 84f);
            if (gameRemote && RemoteOnlineFocus == MM2RemoteFocus.Online.Field)
                MM2MenuArt.Round(MM2MenuArt.Inset(field, -7f), MM2MenuArt.Yellow, 24f, 5f);
            MM2MenuArt.Round(field, MM2MenuArt.Cream, 18f);
            GUIStyle fieldStyle = new GUIStyle(MM2MenuArt.Text(44, TextAnchor.MiddleCenter, false));
            fieldStyle.normal.textColor = fieldStyle.focused.textColor = fieldStyle.hover.textColor
                = MM2MenuArt.Paint(MM2MenuArt.Ink);
            // Remote and touch input show the code as a label, because editing happens in a system
            // keyboard. Desktop uses a live text field capped at 12 characters.
            if (RemoteOwnsInput)
                MM2MenuArt.Label(MM2MenuArt.Inset(field, 10f), joinCode, fieldStyle, MM2MenuArt.Ink);
            else if (MM2TouchProfile.Active)
            {
                MM2MenuArt.Label(MM2MenuArt.Inset(field, 10f), joinCode, fieldStyle, MM2MenuArt.Ink);
                if (touchKeyboard != null)
                    MM2MenuArt.Round(new Rect(field.x + 18f, field.yMax - 14f, field.width - 36f, 4f),
                        MM2MenuArt.Orange, 2f);
                if (GUI.Button(field, GUIContent.none, GUIStyle.none)) OpenTouchKeyboard();
            }
            else
            {
                GUI.SetNextControlName("join-code");
                string edited = GUI.TextField(MM2MenuArt.Inset(field, 10f), joinCode, 12, fieldStyle);
                // Only real edits are sanitized and clear the message, so a stored error is not
                // wiped every frame.
                if (edited != joinCode) { SetJoinCode(edited); error = ""; }
            }
            if (joinCode.Length == 0)
                MM2MenuArt.Label(field, RemoteOwnsInput ? "Select to type"
                        : MM2TouchProfile.Active ? "Tap to type" : "Their code",
                    MM2MenuArt.Text(30, TextAnchor.MiddleCenter, false),
                    new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.4f));
            // Give the field keyboard focus on entry, once, so typing goes in and Enter joins.
            if (focusJoinField && !RemoteOwnsInput && !MM2TouchProfile.Active)
            {
                GUI.FocusControl("join-code");
                focusJoinField = false;
            }
            // While busy, the button shows an ellipsis when a code is typed and is disabled. It
            // stays disabled until the session exists.
            if (MM2MenuWidgets.Button(new Rect(field.xMax + 16f, field.y, 180f, 84f),
                busy && joinCode.Length > 0 ? "…" : "Join", 34, MM2MenuWidgets.Tone.Orange,
                gameRemote && RemoteOnlineFocus == MM2RemoteFocus.Online.Connect,
                !busy && online != null))
                JoinOnline();

            DrawOpenRooms(new Rect(ownCard.xMax + 36f, 136f, w - (ownCard.xMax + 36f) - 40f, h - 136f - 40f));

            // The preview sits near the top of the screen, so the typed code stays readable while
            // the system keyboard may cover the field.
            if (touchKeyboard != null)
            {
                // While the system keyboard is open, show a read-only preview of the typed code.
                Rect preview = new Rect(w * 0.5f - 300f, 30f, 600f, 92f);
                MM2MenuArt.Round(preview, MM2MenuArt.Cream, 20f);
                if (joinCode.Length > 0)
                    MM2MenuArt.Label(MM2MenuArt.Inset(preview, 10f), joinCode, fieldStyle, MM2MenuArt.Ink);
                else
                    MM2MenuArt.Label(preview, "Their code",
                        MM2MenuArt.Text(30, TextAnchor.MiddleCenter, false),
                        new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.4f));
                MM2MenuArt.Round(new Rect(preview.x + 24f, preview.yMax - 14f, preview.width - 48f, 4f),
                    MM2MenuArt.Orange, 2f);
            }

            // Connection status.
            Rect statusRect = new Rect(40f, h - 76f, ownW, 52f);
            // The local message wins over the session's error, which wins over the session's
            // status. ErrorBanner reads the error field, so the session's error is swapped in for
            // the draw and the local value put back right after.
            if (error.Length > 0) { ErrorBanner(statusRect); }
            else if (online != null && !string.IsNullOrEmpty(online.Error))
            {
                string prior = error; error = online.Error; ErrorBanner(statusRect); error = prior;
            }
            else if (online != null && !string.IsNullOrEmpty(online.Status))
                Hint(new Rect(40f, h - 70f, ownW, 44f), online.Status);
        }

        /// <summary>
        /// Refresh hides under remote input and disables itself while the directory reports it
        /// cannot refresh yet. Rows show only as many rooms as fit: a list 600 units tall gives
        /// floor((600 + 12) / (92 + 12)) = 5 rows.
        /// </summary>
        void DrawOpenRooms(Rect r)
        {
            MM2MenuWidgets.Surface(r, 26f, 0.78f);
            MM2MenuArt.Label(new Rect(r.x + 30f, r.y + 20f, 400f, 44f), "Open rooms",
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            MM2RoomDirectory d = roomDirectory;
            bool canRefresh = d != null && d.CanRefreshNow && !RemoteOwnsInput;
            if (d != null && !RemoteOwnsInput && MM2MenuWidgets.Button(new Rect(r.xMax - 30f - 180f, r.y + 12f, 180f, 62f),
                    "Refresh", 26, MM2MenuWidgets.Tone.Quiet, false, canRefresh)) d.Refresh();
            Rect list = new Rect(r.x + 24f, r.y + 96f, r.width - 48f, r.height - 120f);
            MM2RoomDirectory.Phase phase = d != null ? d.State : MM2RoomDirectory.Phase.Unavailable;
            MM2OpenRoom[] rooms = d != null ? d.Rooms : null;
            if (phase == MM2RoomDirectory.Phase.Ready && rooms != null && rooms.Length > 0)
            {
                const float rowH = 92f, gapR = 12f;
                int maxRows = Mathf.Max(1, Mathf.FloorToInt((list.height + gapR) / (rowH + gapR)));
                bool busy = online != null && online.Busy;
                for (int i = 0; i < rooms.Length && i < maxRows; i++)
                {
                    MM2OpenRoom o = rooms[i];
                    Rect row = new Rect(list.x, list.y + i * (rowH + gapR), list.width, rowH);
                    MM2MenuArt.Round(row, new Color(1f, 1f, 1f, 0.08f), 18f);
                    // Rows without a display name fall back to the formatted room code.
                    MM2MenuArt.Label(new Rect(row.x + 24, row.y + 8, row.width - 220f, 48f),
                        string.IsNullOrEmpty(o.display) ? MM2OnlineCode.Format(o.code) : o.display,
                        MM2MenuArt.Text(36, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
                    MM2MenuArt.Label(new Rect(row.x + 24, row.y + 54, row.width - 220f, 30f),
                        MM2RoomDirectory.Describe(o, d.ServerNow),
                        MM2MenuArt.Text(20, TextAnchor.MiddleLeft, false),
                        new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.78f));
                    Rect join = new Rect(row.xMax - 168f, row.y + 14f, 150f, 60f);
                    if (i == 0) LastOpenRoomJoinRect = join;
                    if (MM2MenuWidgets.Button(join, "Join", 28, MM2MenuWidgets.Tone.Orange, false,
                        !busy && online != null)) JoinListedRoom(o.code);
                }
                return;
            }
            // Without rooms to list, a message describes the directory state. An empty Ready list
            // also tells the player whether their own room is listed.
            string message; string sub;
            switch (phase)
            {
                case MM2RoomDirectory.Phase.Loading: message = "Looking for open rooms…"; sub = ""; break;
                case MM2RoomDirectory.Phase.Ready:
                    message = "No open rooms right now";
                    sub = online != null && online.OwnRoomListed
                        ? "Yours is listed. Others can join it here." : "Share your code, or wait here.";
                    break;
                case MM2RoomDirectory.Phase.Busy:
                    message = "The room list is busy"; sub = "Trying again shortly. Codes still work."; break;
                default:
                    message = "Open rooms aren't available yet"; sub = "Join with a code instead."; break;
            }
            MM2MenuArt.Label(new Rect(list.x, list.center.y - 56f, list.width, 52f), message,
                MM2MenuArt.Text(32, TextAnchor.MiddleCenter, false), MM2MenuArt.Cream);
            if (sub.Length > 0)
                MM2MenuArt.Label(new Rect(list.x + 20, list.center.y + 2f, list.width - 40f, 70f), sub,
                    MM2MenuArt.Text(24, TextAnchor.UpperCenter, true),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.78f));
        }

        static bool TouchHit(Rect icon)
        {
            // Keep painted art compact while giving fingers a generous button without moving labels.
            return MM2TouchProfile.Active && GUI.Button(
                MM2MenuArt.Inset(icon, -18f), GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// True while a touch keyboard opened from the join field is pending.
        /// </summary>
        public bool TouchKeyboardOpen => touchKeyboard != null;

        // Opens the system keyboard for the join code on touch devices.
        void OpenTouchKeyboard()
        {
            if (touchKeyboard != null) return;
            if (!TouchScreenKeyboard.isSupported)
            { error = "The on-screen keyboard is unavailable on this device."; return; }
            error = "";
            // hideInput false keeps the keyboard's own text line visible above it on mobile,
            // alongside the in-game preview.
            TouchScreenKeyboard.hideInput = false;
            touchKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }

        /// <summary>
        /// Returns true while the keyboard consumed the frame. While visible, the text is copied
        /// live so the preview tracks it. Done copies the final text and clears the message. Cancel
        /// and lost focus keep whatever was last copied. Leaving the Online page closes the
        /// keyboard and lets input through.
        /// </summary>
        bool PollTouchKeyboard()
        {
            if (touchKeyboard == null) return false;
            if (Current != Page.Online) { touchKeyboard.active = false; touchKeyboard = null; return false; }
            switch (touchKeyboard.status)
            {
                case TouchScreenKeyboard.Status.Visible:
                    SetJoinCode(touchKeyboard.text);
                    return true;
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(touchKeyboard.text);
                    error = "";
                    break;
                case TouchScreenKeyboard.Status.Canceled:
                case TouchScreenKeyboard.Status.LostFocus:
                    break;
            }
            touchKeyboard = null;
            return true;
        }

        static string Spaced(string code)
        {
            var b = new StringBuilder();
            for (int i = 0; i < code.Length; i++) { if (i > 0) b.Append(' '); b.Append(code[i]); }
            return b.ToString();
        }

        /// <summary>
        /// Palette for the plain-skin pages and the scrim. The newer widgets use the MM2MenuArt
        /// colors instead.
        /// </summary>
        static readonly Color Ink = new Color(0.025f, 0.13f, 0.15f);
        static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);
        static readonly Color Orange = new Color(1f, 0.43f, 0.18f);
        static readonly Color Aqua = new Color(0.43f, 0.88f, 0.81f);

        /// <summary>
        /// Order matches OpenMode and ModeCursor: 0 opens solo, 1 pass and play, 2 the online room.
        /// </summary>
        public static readonly string[] ModeLabels =
            { "Single Player", "Pass and Play", "Start a Room" };
    }
}
