using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Moonmail2
{
    // One WebSocket to one room. The socket lives on a background task; the main thread only
    // queues frames to send and drains the frames received, so nothing here ever blocks a frame.
    public sealed class MM2OnlineTransport
    {
        public enum Phase { Idle, Connecting, Open, Closing, Closed }

        // How long a close may take before the socket is simply aborted.
        private const int CloseGraceMilliseconds = 5000;
        private const string ClosedHere = "This game closed the connection.";

        private readonly object gate = new object();
        private readonly ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
        // A null entry asks the send loop to close the socket once the frames before it are out.
        private readonly ConcurrentQueue<string> outbox = new ConcurrentQueue<string>();
        private readonly SemaphoreSlim outboxSignal = new SemaphoreSlim(0);
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private volatile Phase state = Phase.Idle;
        private volatile string closeReason = "";
        private string closeWord = "closed";
        private volatile bool closedHere;
        private long lastReceiveTicks = DateTime.UtcNow.Ticks;

        // Closed only once every frame received before the close has been taken, so a caller that
        // drains TryReceive and then finds Closed has missed nothing.
        public Phase State
        {
            get
            {
                Phase now = state;
                return now == Phase.Closed && !inbox.IsEmpty ? Phase.Closing : now;
            }
        }

        // A sentence for players; never null.
        public string CloseReason { get { return closeReason; } }

        public DateTime LastReceiveUtc
        {
            get { return new DateTime(Interlocked.Read(ref lastReceiveTicks), DateTimeKind.Utc); }
        }

        public void Start(Uri uri, TimeSpan connectTimeout)
        {
            lock (gate)
            {
                if (state != Phase.Idle)
                    return;
                state = Phase.Connecting;
            }
            Task.Run(() => Run(uri, connectTimeout));
        }

        // True when the frame is queued on an open socket; false otherwise, so callers can retry.
        public bool Send(string text)
        {
            lock (gate)
            {
                if (state != Phase.Open)
                    return false;
                outbox.Enqueue(text);
            }
            outboxSignal.Release();
            return true;
        }

        public bool TryReceive(out string line)
        {
            return inbox.TryDequeue(out line);
        }

        // Frames already queued go out first, then the close carries the reason token.
        public void Close(string reason)
        {
            Phase was;
            lock (gate)
            {
                was = state;
                if (was == Phase.Closing || was == Phase.Closed)
                    return;
                closedHere = true;
                closeWord = string.IsNullOrEmpty(reason) ? "closed" : reason;
                state = Phase.Closing;
                if (was == Phase.Open)
                    outbox.Enqueue(null);
            }
            if (was == Phase.Idle)
                Finish(ClosedHere);
            else if (was == Phase.Connecting)
                cancel.Cancel();
            else
            {
                outboxSignal.Release();
                cancel.CancelAfter(CloseGraceMilliseconds);
            }
        }

        private async Task Run(Uri uri, TimeSpan connectTimeout)
        {
            try
            {
                using (ClientWebSocket socket = new ClientWebSocket())
                {
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
                    {
                        timeout.CancelAfter(connectTimeout);
                        try
                        {
                            await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            Finish(closedHere ? ClosedHere : timeout.IsCancellationRequested ?
                                "Timed out reaching the online service." : "Couldn't reach the online service.");
                            return;
                        }
                    }
                    Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                    lock (gate)
                    {
                        // A Close during the connect has already cancelled both loops below.
                        if (state == Phase.Connecting)
                            state = Phase.Open;
                    }
                    Task sending = SendLoop(socket);
                    string reason = await ReceiveLoop(socket).ConfigureAwait(false);
                    // Lets the send loop answer a close from the service, then waits for it.
                    outbox.Enqueue(null);
                    outboxSignal.Release();
                    Finish(reason);
                    await sending.ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                Finish("Couldn't reach the online service.");
            }
        }

        private async Task<string> ReceiveLoop(ClientWebSocket socket)
        {
            byte[] buffer = new byte[4096];
            System.IO.MemoryStream message = new System.IO.MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return closedHere ? ClosedHere : "The online service closed the connection.";
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    if (result.MessageType == WebSocketMessageType.Text)
                        inbox.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
                }
            }
            catch (Exception)
            {
                return closedHere ? ClosedHere : "The connection to the online service was lost.";
            }
        }

        private async Task SendLoop(ClientWebSocket socket)
        {
            try
            {
                while (true)
                {
                    await outboxSignal.WaitAsync(cancel.Token).ConfigureAwait(false);
                    string text;
                    if (!outbox.TryDequeue(out text))
                        continue;
                    if (text == null)
                    {
                        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, closeWord, cancel.Token).ConfigureAwait(false);
                        return;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // A failed send ends the socket; the receive loop then reports the loss.
                cancel.Cancel();
            }
        }

        private void Finish(string reason)
        {
            lock (gate)
            {
                if (state == Phase.Closed)
                    return;
                closeReason = reason;
                state = Phase.Closed;
            }
        }
    }

    // The room messages: one JSON object per frame, with its type in "t".
    public static class MM2OnlineProtocol
    {
        // Both seats must carry the same build to be paired; the open-room list is filtered by it.
        public const string Build = "moonmail2-dotnet-1";
        public const int Version = 1;

        public static MM2OnlineWire Parse(string line)
        {
            if (string.IsNullOrEmpty(line))
                return null;
            try
            {
                MM2OnlineWire wire = JsonUtility.FromJson<MM2OnlineWire>(line);
                return wire == null || string.IsNullOrEmpty(wire.t) ? null : wire;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Hello(string build)
        {
            return "{\"t\":\"hello\",\"build\":" + Quote(build) + ",\"protocol\":" + Version + "}";
        }

        public static string Crew(CarrierKind[] crew)
        {
            int[] ids = new int[crew.Length];
            for (int n = 0; n < crew.Length; n++)
                ids[n] = (int)crew[n];
            return "{\"t\":\"crew\",\"crew\":" + Array(ids) + "}";
        }

        public static string Setup(string arena, MM2TerrainKind terrain, int seed)
        {
            return "{\"t\":\"setup\",\"arena\":" + Quote(arena) + ",\"terrain\":" + (int)terrain + ",\"seed\":" + seed + "}";
        }

        // A missing payload travels as an empty array.
        public static string Act(string kind, int seq, int turn, int[] f, int[] i, int next, int side, int over)
        {
            return "{\"t\":\"act\",\"k\":" + Quote(kind) + ",\"seq\":" + seq + ",\"turn\":" + turn +
                   ",\"f\":" + Array(f) + ",\"i\":" + Array(i) + ",\"next\":" + next + ",\"side\":" + side +
                   ",\"over\":" + over + "}";
        }

        public static string Ping(int n)
        {
            return "{\"t\":\"ping\",\"n\":" + n + "}";
        }

        private static string Array(int[] values)
        {
            if (values == null)
                return "[]";
            StringBuilder text = new StringBuilder("[");
            for (int n = 0; n < values.Length; n++)
            {
                if (n > 0)
                    text.Append(',');
                text.Append(values[n]);
            }
            return text.Append(']').ToString();
        }

        private static string Quote(string value)
        {
            StringBuilder text = new StringBuilder("\"");
            foreach (char c in value ?? "")
            {
                if (c == '"' || c == '\\')
                    text.Append('\\').Append(c);
                else if (c < ' ')
                    text.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    text.Append(c);
            }
            return text.Append('"').ToString();
        }
    }

    // Every field any service message carries; a message fills only its own.
    [Serializable]
    public sealed class MM2OnlineWire
    {
        public string t;
        public int seat;
        // The room code in welcome, the error code in error.
        public string code;
        public bool open;
        public bool ready;
        public int[] crew;
        public int[] crewA;
        public int[] crewB;
        public string arena;
        public int terrain;
        public int seed;
        public int from;
        public int seq;
        public string reason;
        public string message;
        public string k;
        public int turn;
        public int[] f;
        public int[] i;
        public int next;
        public int over;
    }

    // Room codes: ten characters from an alphabet without look-alikes, shown as ABCDE-FGHJK.
    public static class MM2OnlineCode
    {
        public const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789";
        public const int Length = 10;

        // The canonical ten characters, or null when the text isn't a code.
        public static string Normalize(string code)
        {
            if (code == null)
                return null;
            StringBuilder canonical = new StringBuilder(Length);
            foreach (char raw in code)
            {
                if (raw == ' ' || raw == '-')
                    continue;
                char c = char.ToUpperInvariant(raw);
                if (Alphabet.IndexOf(c) < 0 || canonical.Length == Length)
                    return null;
                canonical.Append(c);
            }
            return canonical.Length == Length ? canonical.ToString() : null;
        }

        public static string Format(string code)
        {
            string canonical = Normalize(code);
            return canonical == null ? "" : canonical.Substring(0, 5) + "-" + canonical.Substring(5);
        }
    }

    // Floats cross the wire as their exact bits, so both games hold identical values.
    public static class MM2OnlineBits
    {
        public static int Of(float value)
        {
            return BitConverter.SingleToInt32Bits(value);
        }

        public static float To(int bits)
        {
            return BitConverter.Int32BitsToSingle(bits);
        }
    }

    // The macOS share sheet for a room code. The native share plugin doesn't ship in this
    // build, so sharing reports false everywhere and the caller copies the code instead.
    public static class MM2MacShare
    {
        public static bool ShareCode(string code)
        {
            return false;
        }
    }
}
