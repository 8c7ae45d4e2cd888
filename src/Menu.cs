/*
 * Three independent pieces of a tvOS game sit together here. The remote driver reads every gamepad
 * each frame and merges them into one frame for an input tracker. During play it sends that input
 * to a gameplay stepper through a small adapter over the duel; otherwise it sends it to the menu.
 * It also decides when the Siri Remote's menu button may leave the app. The room directory polls
 * an HTTP endpoint for open rooms on its own schedule, backing off on errors and pausing while an
 * online session is connected. The roster helpers give per-carrier constants, load resources by
 * enum name and score whether a preview image looks blank.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    /// <summary>
    /// A negative execution order runs this component's Update ahead of scripts left at the default
    /// order of zero.
    /// </summary>
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    public sealed class MM2RemoteDriver : MonoBehaviour
    {
        MM2Menu menu;
        MM2Duel duel;
        /// <summary>
        /// Adapter that exposes the duel and menu through IMM2RemoteDuel; it stays null when there
        /// is no MM2Duel, and Update then does nothing.
        /// </summary>
        DuelPort port;
        MM2RemoteAppState app;

        public readonly MM2RemoteInput Input = new MM2RemoteInput();
        public readonly MM2RemoteGameplay Gameplay = new MM2RemoteGameplay();

        /// <summary>
        /// True only when running on tvOS.
        /// </summary>
        public static bool PlatformSupported
        {
            get { return Application.platform == RuntimePlatform.tvOS; }
        }

        public bool Focused
        {
            get { return app.Active; }
        }

        /// <summary>
        /// Mirrors the value last written to UnityEngine.tvOS.Remote.allowExitToHome by
        /// ApplyExitPolicy.
        /// </summary>
        public bool ExitToHome { get; private set; }

        /// <summary>
        /// The charge meter is shown only while the gameplay stepper is charging and the duel
        /// currently accepts an action.
        /// </summary>
        public bool ChargeShown
        {
            get { return Gameplay.Charging && duel != null && duel.CanAct; }
        }

        /// <summary>
        /// Gives input ownership to the remote, stops touches from being reported as mouse input,
        /// and forces the first exit-policy write so the platform flag matches ExitToHome from the
        /// start.
        /// </summary>
        void Start()
        {
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            port = duel != null ? new DuelPort(duel, menu) : null;
            if (duel != null)
                duel.RemoteOwnsInput = true;
            UnityEngine.Input.simulateMouseWithTouches = false;
            DisablePull();
            ApplyExitPolicy(true);
        }

        /// <summary>
        /// Runs in Start and again every Update, so the drag-launch component stays off even if
        /// something re-enables it.
        /// </summary>
        void DisablePull()
        {
            var drag = GetComponent<MM2DragLaunch>();
            if (drag != null && drag.enabled)
                drag.enabled = false;
        }

        /// <summary>
        /// Exit-to-home is allowed when there is no menu, or when the menu is on its zero-valued
        /// page with neither settings nor the remote keyboard open. Unless forced, nothing is
        /// written when the value is unchanged. Turning exit-to-home on is also postponed while
        /// Back is still held, so it switches only after release; turning it off is never delayed.
        /// </summary>
        void ApplyExitPolicy(bool force = false)
        {
            bool exitToHome = menu == null ||
                              menu.Current == default(MM2Menu.Page) && !menu.SettingsOpen && !menu.RemoteKeyboardOpen;
            if (!force && exitToHome == ExitToHome)
                return;
            if (exitToHome && !force && Input.Back.Held)
                return;
            ExitToHome = UnityEngine.tvOS.Remote.allowExitToHome = exitToHome;
        }

        void Update()
        {
            if (menu == null || duel == null)
                return;
            // Clamps the step so one long frame advances timers by at most 100 ms; a 0.5 s hitch
            // counts as 0.1 s.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Focus state is synced before input is processed, so Focused reflects this frame when
            // gameplay is stepped below.
            app.Sync(Application.isFocused);
            Input.Update(Read(), dt);
            DisablePull();
            bool playing = menu.Current == MM2Menu.Page.Playing;
            // When an online match has ended with a reason, any gameplay in progress is cancelled
            // every frame, and Select or Back returns to the main menu.
            if (playing && duel.NetworkEndReason.Length > 0 && menu.OnlineMatchActive)
            {
                Gameplay.Cancel(port, "disconnect");
                if (Input.Select.Pressed || Input.Back.Pressed)
                    menu.OpenMain();
            }
            else if (playing && Input.Back.Pressed)
            {
                // Back during play first cancels the pending gameplay action, then lets the menu
                // handle the back navigation.
                Gameplay.Cancel(port, "menu");
                menu.RemoteBack();
            }
            else if (playing)
            {
                // Gameplay input is enabled only when the app is focused, a pad is connected and
                // the duel's own menu is closed; otherwise Step runs with input disabled.
                Gameplay.Step(port, Input, dt, Focused && Input.Connected && !duel.MenuOpen);
            }
            else
            {
                // Outside play, gameplay still steps with input disabled, and the menu receives
                // the navigation input.
                Gameplay.Step(port, Input, dt, false);
                menu.RemoteStep(Input);
            }
            // Runs after the menu has had its input, so a page change made this frame is reflected
            // in the exit policy.
            ApplyExitPolicy(false);
        }

        /// <summary>
        /// Losing focus cancels gameplay in progress.
        /// </summary>
        void OnApplicationFocus(bool value)
        {
            app.Focus(value);
            if (!value)
                Gameplay.Cancel(port, "focus");
        }

        /// <summary>
        /// Pausing cancels gameplay in progress.
        /// </summary>
        void OnApplicationPause(bool value)
        {
            app.Pause(value);
            if (value)
                Gameplay.Cancel(port, "pause");
        }

        void OnDisable()
        {
            Gameplay.Cancel(port, "disabled");
        }

        /// <summary>
        /// Maps duel power 10..100 onto a 0..1 fill, clamped by InverseLerp. For example, power 55
        /// gives fill 0.5 in Charge mode, and power 100 or more gives fill 1 in Max mode with a
        /// "MAX" caption. Returns false and a default reading when the meter is hidden.
        /// </summary>
        public bool TryChargeReading(out MM2PowerMeter.Reading reading)
        {
            reading = default(MM2PowerMeter.Reading);
            if (!ChargeShown)
                return false;
            float fill = Mathf.InverseLerp(10f, 100f, duel.Power);
            bool full = fill >= 1f;
            reading = new MM2PowerMeter.Reading
            {
                Mode = full ? MM2PowerMeter.Mode.Max : MM2PowerMeter.Mode.Charge,
                Fill = fill,
                Live = true,
                Caption = full ? "MAX" : "CHARGE",
            };
            return true;
        }

        /// <summary>
        /// Merges every added gamepad with OR, so any pad can drive input and Connected is true if
        /// at least one is present. A stick deflection past 0.6 on an axis counts as that
        /// direction. Back is raised by start, select or the east face button.
        /// </summary>
        static MM2RemoteFrame Read()
        {
            var frame = default(MM2RemoteFrame);
            var pads = Gamepad.all;
            for (int i = 0; i < pads.Count; i++)
            {
                var pad = pads[i];
                if (pad == null || !pad.added)
                    continue;
                frame.Connected = true;
                Vector2 stick = pad.leftStick.ReadValue();
                frame.Up |= pad.dpad.up.isPressed || stick.y > 0.6f;
                frame.Down |= pad.dpad.down.isPressed || stick.y < -0.6f;
                frame.Left |= pad.dpad.left.isPressed || stick.x < -0.6f;
                frame.Right |= pad.dpad.right.isPressed || stick.x > 0.6f;
                frame.Select |= pad.buttonSouth.isPressed;
                frame.PlayPause |= pad.buttonWest.isPressed;
                frame.Back |= pad.startButton.isPressed || pad.selectButton.isPressed || pad.buttonEast.isPressed;
            }
            return frame;
        }

        /// <summary>
        /// Forwards every IMM2RemoteDuel member to the duel, except Rematch, which goes to the menu
        /// and is skipped when there is no menu.
        /// </summary>
        sealed class DuelPort : IMM2RemoteDuel
        {
            readonly MM2Duel d;
            readonly MM2Menu m;

            public DuelPort(MM2Duel duel, MM2Menu menu)
            {
                d = duel;
                m = menu;
            }

            public bool CanAct { get { return d.CanAct; } }
            public bool PointerAimHeld { get { return d.PointerAimHeld; } }
            public bool IsFinished { get { return d.IsFinished; } }
            public int MatchId { get { return d.MatchId; } }
            public int TurnNumber { get { return d.TurnNumber; } }
            public int ActivePlayer { get { return d.ActivePlayer; } }
            public float AimDegrees { get { return d.AimDegrees; } }
            public float Power { get { return d.Power; } }

            public void SetAim(float degrees, float power) { d.SetAim(degrees, power); }
            public void MoveActive(float distance) { d.MoveActive(distance); }
            public bool Fire() { return d.Fire(); }
            public MM2Duel.AimSnapshot CaptureAim() { return d.CaptureAim(); }
            public void RestoreAim(MM2Duel.AimSnapshot aim) { d.RestoreAim(aim); }

            public void Rematch()
            {
                if (m != null)
                    m.Rematch();
            }
        }
    }

    /// <summary>
    /// Public fields so JsonUtility can fill them from the room-list reply. Describe treats
    /// createdAt as milliseconds on the same clock as the list's now.
    /// </summary>
    [Serializable]
    public sealed class MM2OpenRoom
    {
        public string code;
        public string display;
        public int players;
        public int capacity;
        public long createdAt;
        public long expiresAt;
    }

    /// <summary>
    /// Reply shape of the open-room endpoint. Apply accepts it only when ok is true and protocol
    /// equals MM2OnlineProtocol.Version.
    /// </summary>
    [Serializable]
    public sealed class MM2OpenRoomList
    {
        public bool ok;
        public int protocol;
        public int refreshAfterMs;
        public long now;
        public string error;
        public MM2OpenRoom[] rooms;
    }

    /// <summary>
    /// Begin starts polling and End stops it. Update sends a request once nextAt has passed and
    /// polls the running task on later frames. Apply turns each reply into State, Rooms and the
    /// delay before the next send.
    /// </summary>
    public sealed class MM2RoomDirectory : MonoBehaviour
    {
        /// <summary>
        /// Floor on the refresh interval, even when the server asks for less.
        /// </summary>
        public const float MinRefreshSeconds = 5f;
        /// <summary>
        /// Delay used after rate limiting, transport failures and most error replies.
        /// </summary>
        public const float BusyBackoffSeconds = 20f;
        public const float ManualCooldownSeconds = 2f;
        public const float TimeoutSeconds = 8f;

        public enum Phase { Idle, Loading, Ready, Busy, Unavailable }

        /// <summary>
        /// One client is shared by every instance; a timeout surfaces as an exception, which Fetch
        /// records as a transport failure.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeoutSeconds) };

        Task<Reply> request;
        CancellationTokenSource cancel;
        /// <summary>
        /// Unscaled time of the next send. Zero means the next Update, and float.MaxValue stops
        /// automatic polling until Begin or Refresh resets it.
        /// </summary>
        float nextAt;
        float manualAfter;
        /// <summary>
        /// Last interval suggested by the server, never below MinRefreshSeconds.
        /// </summary>
        float refreshSeconds = MinRefreshSeconds;
        MM2Menu menu;

        public Phase State { get; private set; }
        public long ServerNow { get; private set; }
        public int Fetches { get; private set; }
        public bool Active { get; private set; }
        public MM2OpenRoom[] Rooms { get; private set; } = new MM2OpenRoom[0];
        public string LastReason { get; private set; } = "";

        public bool CanRefreshNow
        {
            get { return Active && request == null && Time.unscaledTime >= manualAfter; }
        }

        /// <summary>
        /// Keeps an earlier Ready, Busy or Unavailable state so its display stays in place while
        /// the immediate fetch runs.
        /// </summary>
        public void Begin()
        {
            if (menu == null)
                menu = GetComponent<MM2Menu>();
            Active = true;
            if (State == Phase.Idle)
                State = Phase.Loading;
            nextAt = 0f;
        }

        /// <summary>
        /// Cancels any request in flight and drops the task, so its result is never applied; the
        /// room list is cleared.
        /// </summary>
        public void End()
        {
            Active = false;
            if (cancel != null)
            {
                cancel.Cancel();
                cancel.Dispose();
                cancel = null;
            }
            request = null;
            State = Phase.Idle;
            Rooms = new MM2OpenRoom[0];
        }

        /// <summary>
        /// A manual refresh is accepted at most once every two seconds, and only when no request is
        /// running.
        /// </summary>
        public void Refresh()
        {
            if (!CanRefreshNow)
                return;
            manualAfter = Time.unscaledTime + ManualCooldownSeconds;
            nextAt = 0f;
        }

        /// <summary>
        /// A stale flag from the online session forces an immediate fetch. While that session is
        /// connected or has a match ready, nothing is sent and a pending request is not polled
        /// until the session ends.
        /// </summary>
        void Update()
        {
            if (!Active)
                return;
            MM2OnlineSession online = menu != null ? menu.Online : null;
            if (online != null && online.RoomListStale)
            {
                online.RoomListStale = false;
                nextAt = 0f;
            }
            if (online != null && (online.Connected || online.MatchReady))
                return;
            if (request != null)
            {
                Poll();
                return;
            }
            if (Time.unscaledTime < nextAt)
                return;
            Send(online != null ? online.YourCode : "");
        }

        /// <summary>
        /// If the service address cannot be resolved, the directory becomes Unavailable and stops
        /// polling. A refresh that starts from Ready keeps that state and the current rooms until
        /// the reply arrives.
        /// </summary>
        void Send(string ownCode)
        {
            Uri service;
            string reason;
            if (!MM2OnlineConfig.TryGetServiceUri(out service, out reason))
            {
                State = Phase.Unavailable;
                LastReason = reason;
                nextAt = float.MaxValue;
                return;
            }
            string code = MM2OnlineCode.Normalize(ownCode);
            Uri uri = MM2OnlineConfig.OpenRooms(service, MM2OnlineProtocol.Build, MM2OnlineProtocol.Version, code);
            if (State != Phase.Ready)
                State = Phase.Loading;
            cancel = new CancellationTokenSource();
            request = Fetch(uri, cancel.Token);
            Fetches++;
        }

        /// <summary>
        /// Any exception, including cancellation and the client timeout, becomes a transport
        /// failure. A non-200 status still returns its body, and the status code is decided later
        /// by Apply.
        /// </summary>
        static async Task<Reply> Fetch(Uri uri, CancellationToken token)
        {
            var reply = new Reply();
            try
            {
                using (var message = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    message.Headers.Accept.ParseAdd("application/json");
                    using (var response = await http.SendAsync(message, token).ConfigureAwait(false))
                    {
                        reply.status = (int)response.StatusCode;
                        reply.body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                reply.transport = true;
            }
            return reply;
        }

        /// <summary>
        /// Never blocks: it returns until the task completes, and reads Result only after a
        /// successful completion. A faulted or cancelled task counts as a transport failure.
        /// </summary>
        void Poll()
        {
            if (!request.IsCompleted)
                return;
            Reply reply;
            if (request.Status != TaskStatus.RanToCompletion)
                reply = new Reply { transport = true };
            else
                reply = request.Result;
            request = null;
            if (cancel != null)
            {
                cancel.Dispose();
                cancel = null;
            }
            float wait;
            Apply(reply.status, reply.body, reply.transport, out wait);
            nextAt = Time.unscaledTime + wait;
        }

        /// <summary>
        /// Error outcomes: transport failure gives "network"; 429 gives Busy and keeps the current
        /// rooms; 404 gives "no_directory" and stops automatic polling; 503 gives
        /// "directory_unavailable"; any other status gives "http_" plus the code, for example
        /// "http_500". Every error other than 404 waits BusyBackoffSeconds before the next try.
        /// </summary>
        public void Apply(long status, string body, bool transportError, out float wait)
        {
            wait = refreshSeconds;
            if (transportError)
            {
                Unavailable("network");
                wait = BusyBackoffSeconds;
                return;
            }
            if (status == 429L)
            {
                State = Phase.Busy;
                LastReason = "rate_limited";
                wait = BusyBackoffSeconds;
                return;
            }
            if (status != 200L)
            {
                Unavailable(status == 404L ? "no_directory" : status == 503L ? "directory_unavailable" : "http_" + status.ToString());
                wait = status == 404L ? float.MaxValue : BusyBackoffSeconds;
                return;
            }
            MM2OpenRoomList list;
            try
            {
                list = JsonUtility.FromJson<MM2OpenRoomList>(body);
            }
            catch (Exception)
            {
                list = null;
            }
            // An unparsable body, ok set to false, or a protocol mismatch all clear the rooms. The
            // server's error text is used as the reason when the reply provides one.
            if (list == null || !list.ok || list.protocol != MM2OnlineProtocol.Version)
            {
                Unavailable(list != null && !string.IsNullOrEmpty(list.error) ? list.error : "bad_response");
                wait = BusyBackoffSeconds;
                return;
            }
            // For example, refreshAfterMs 15000 gives 15 s, while 2000 or a missing value is
            // raised to 5 s.
            refreshSeconds = Mathf.Max(MinRefreshSeconds, list.refreshAfterMs / 1000f);
            wait = refreshSeconds;
            ServerNow = list.now;
            var open = new List<MM2OpenRoom>();
            if (list.rooms != null)
            {
                foreach (var room in list.rooms)
                {
                    // A room is kept when its code normalizes, it is not full and fewer than 20
                    // rooms are kept so far. Capacity is treated as at least 2: a room with
                    // capacity 0 and 1 player is kept, and one with 2 players is dropped.
                    if (room != null && MM2OnlineCode.Normalize(room.code) != null &&
                        room.players < Mathf.Max(2, room.capacity) && open.Count < 20)
                        open.Add(room);
                }
            }
            Rooms = open.ToArray();
            State = Phase.Ready;
            LastReason = "";
        }

        void Unavailable(string reason)
        {
            State = Phase.Unavailable;
            LastReason = reason;
            Rooms = new MM2OpenRoom[0];
        }

        /// <summary>
        /// For example, 1 player, capacity 4 and 185000 ms since creation gives "1 of 4 players · 3
        /// min ago". Under a minute, or a negative age, reads "just opened". Without timestamps
        /// only the player count is returned.
        /// </summary>
        public static string Describe(MM2OpenRoom room, long serverNow)
        {
            string text = room.players.ToString() + " of " + Mathf.Max(2, room.capacity).ToString() + " players";
            if (serverNow <= 0L || room.createdAt <= 0L)
                return text;
            long minutes = Math.Max(0L, (serverNow - room.createdAt) / 60000L);
            return text + " · " + (minutes < 1L ? "just opened" : minutes.ToString() + " min ago");
        }

        void OnDisable()
        {
            End();
        }

        sealed class Reply
        {
            public long status;
            public bool transport;
            public string body = "";
        }
    }

    /// <summary>
    /// Per-carrier lookups keyed by CarrierKind, plus a check of preview images.
    /// </summary>
    public static class MM2Roster
    {
        /// <summary>
        /// Every CarrierKind value, ordered by underlying value.
        /// </summary>
        public static readonly CarrierKind[] All = (CarrierKind[])Enum.GetValues(typeof(CarrierKind));

        /// <summary>
        /// True for kinds whose underlying value is 4 or higher.
        /// </summary>
        public static bool Provisional(CarrierKind kind)
        {
            return (int)kind >= 4;
        }

        /// <summary>
        /// Kinds not listed here get 2.85, the same as Caddy.
        /// </summary>
        public static float Height(CarrierKind kind)
        {
            switch (kind)
            {
                case CarrierKind.Cargo:
                    return 3.7f;
                case CarrierKind.Relay:
                    return 3.3f;
                case CarrierKind.Tuck:
                    return 2.65f;
                case CarrierKind.Coil:
                case CarrierKind.Stilt:
                    return 3.3f;
                case CarrierKind.Comet:
                    return 2.65f;
                case CarrierKind.Caddy:
                    return 2.85f;
                default:
                    return 2.85f;
            }
        }

        /// <summary>
        /// Loads by the enum name under MM2/Previews; Resources.Load returns null when no texture
        /// exists.
        /// </summary>
        public static Texture2D Preview(CarrierKind kind)
        {
            return Resources.Load<Texture2D>("MM2/Previews/" + kind.ToString());
        }

        /// <summary>
        /// Samples a grid of about 64 by 64 pixels; for example, a 256-pixel width gives stepX 4. A
        /// sample is foreground when its alpha is above 32 and either the corner pixel is
        /// transparent or the colour differs from it by more than 48. Luma weights sum to 256, so
        /// luma stays within 0..255. The colour bins keep 3 bits per channel, giving at most 512
        /// bins. An edge is a colour jump above 48 from the previous sample in the same row. The
        /// image counts as nonblank only when all four thresholds pass. An unreadable texture
        /// returns every field false or zero.
        /// </summary>
        public static PreviewEvidence InspectPreview(Texture2D image)
        {
            var evidence = new PreviewEvidence();
            if (!image || !image.isReadable)
                return evidence;
            evidence.readable = true;
            Color32[] pixels = image.GetPixels32();
            int width = image.width;
            int height = image.height;
            Color32 corner = pixels[0];
            var bins = new HashSet<int>();
            int foreground = 0;
            int edges = 0;
            int compared = 0;
            int minLuma = 255;
            int maxLuma = 0;
            int stepX = Mathf.Max(1, width / 64);
            int stepY = Mathf.Max(1, height / 64);
            for (int y = 0; y < height; y += stepY)
            {
                for (int x = 0; x < width; x += stepX)
                {
                    Color32 p = pixels[y * width + x];
                    evidence.samples++;
                    int fromCorner = Mathf.Abs(p.r - corner.r) + Mathf.Abs(p.g - corner.g) + Mathf.Abs(p.b - corner.b);
                    if (p.a > 32 && (corner.a <= 32 || fromCorner > 48))
                        foreground++;
                    if (p.a > 32)
                    {
                        int luma = (p.r * 54 + p.g * 183 + p.b * 19) / 256;
                        minLuma = Mathf.Min(minLuma, luma);
                        maxLuma = Mathf.Max(maxLuma, luma);
                        bins.Add(p.r / 32 * 64 + p.g / 32 * 8 + p.b / 32);
                        if (x >= stepX)
                        {
                            Color32 left = pixels[y * width + x - stepX];
                            compared++;
                            if (left.a > 32 && Mathf.Abs(p.r - left.r) + Mathf.Abs(p.g - left.g) + Mathf.Abs(p.b - left.b) > 48)
                                edges++;
                        }
                    }
                }
            }
            evidence.colorBins = bins.Count;
            evidence.luminanceRange = Mathf.Max(0, maxLuma - minLuma);
            evidence.foregroundCoverage = (float)foreground / Mathf.Max(1, evidence.samples);
            evidence.edgeCoverage = (float)edges / Mathf.Max(1, compared);
            evidence.nonblank = evidence.foregroundCoverage >= 0.02f && evidence.colorBins >= 8 &&
                                evidence.luminanceRange >= 24 && evidence.edgeCoverage >= 0.01f;
            return evidence;
        }

        /// <summary>
        /// True when a model prefab exists at Carriers/&lt;kind&gt;/model.
        /// </summary>
        public static bool Available(CarrierKind kind)
        {
            return Resources.Load<GameObject>("Carriers/" + kind.ToString() + "/model") != null;
        }

        /// <summary>
        /// Returns 28 degrees for the left side and 152 for the right; the two sum to 180, so they
        /// mirror each other about 90 degrees.
        /// </summary>
        public static float Yaw(CarrierKind kind, bool right)
        {
            if (!right)
                return 28f;
            return 152f;
        }

        /// <summary>
        /// Measurements from InspectPreview. Coverages are fractions of the samples taken, or of
        /// the horizontal comparisons made.
        /// </summary>
        [Serializable]
        public sealed class PreviewEvidence
        {
            public bool readable;
            public bool nonblank;
            public int samples;
            public int colorBins;
            public int luminanceRange;
            public float foregroundCoverage;
            public float edgeCoverage;
        }
    }
}
