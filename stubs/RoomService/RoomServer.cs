// Stand-in for the Moon Mail 2 online room service, for local play and tests only: one process on
// loopback, rooms in memory, no accounts, no rate limits. It pairs two games in a room, checks
// that both carry the same build, echoes crews, turns the host's setup into a start for both
// seats, relays acts with the sender's seat and acknowledges them, and lists open rooms.
//
//   dotnet run --project stubs/RoomService -- --urls http://127.0.0.1:5080
//   MOONMAIL_ONLINE_URL=ws://127.0.0.1:5080 dotnet run --project play
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RoomService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            RoomServer.Start(args).WaitForShutdown();
        }
    }

    public static class RoomServer
    {
        // Builds and starts the service; args as for any ASP.NET Core app (--urls http://127.0.0.1:0
        // picks a free port, which app.Urls then reports). Dispose the app to stop it.
        public static WebApplication Start(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();
            Lobby lobby = new Lobby(app.Lifetime.ApplicationStopping);
            app.UseWebSockets();
            app.Map("/v1/rooms", context => lobby.Serve(context, null));
            app.Map("/v1/rooms/{code}", context => lobby.Serve(context, (string)context.Request.RouteValues["code"]));
            app.MapGet("/v1/open-rooms", context => lobby.List(context));
            app.Start();
            return app;
        }
    }

    sealed class Lobby
    {
        const string Alphabet = "ABCDEFGHJKMNPQRSTVWXYZ23456789";
        const int RefreshAfterMs = 5000;
        // A room whose match hasn't started by then is closed as expired.
        static readonly TimeSpan RoomLife = TimeSpan.FromMinutes(30);

        readonly object gate = new object();
        readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        readonly CancellationToken stopping;

        public Lobby(CancellationToken stopping)
        {
            this.stopping = stopping;
        }

        public async Task Serve(HttpContext context, string code)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            Seat seat = new Seat(socket);
            Task sending = seat.Pump(stopping);
            lock (gate)
            {
                if (code == null)
                    Create(seat, context.Request.Query["open"] == "1");
                else
                    Join(seat, code);
            }
            await Read(seat);
            lock (gate)
                Depart(seat, "disconnected");
            seat.Finish();
            await sending;
        }

        public Task List(HttpContext context)
        {
            string build = context.Request.Query["build"];
            string exclude = context.Request.Query["exclude"];
            int protocol;
            int.TryParse(context.Request.Query["protocol"], out protocol);
            List<object> listed = new List<object>();
            lock (gate)
            {
                foreach (Room room in rooms.Values)
                {
                    Seat host = room.Seats[0];
                    if (room.Open && !room.Started && room.Seats[1] == null && host != null && host.Hello &&
                        host.Build == build && host.Protocol == protocol && room.Code != exclude)
                        listed.Add(new { code = room.Code, players = 1, capacity = 2, createdAt = room.CreatedAt, expiresAt = room.ExpiresAt });
                }
            }
            return context.Response.WriteAsJsonAsync(new { ok = true, protocol = 1, refreshAfterMs = RefreshAfterMs, now = Now(), rooms = listed });
        }

        void Create(Seat seat, bool open)
        {
            string code;
            do
            {
                char[] chars = new char[10];
                for (int n = 0; n < chars.Length; n++)
                    chars[n] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
                code = new string(chars);
            }
            while (rooms.ContainsKey(code));
            long now = Now();
            Room room = new Room { Code = code, Open = open, CreatedAt = now, ExpiresAt = now + (long)RoomLife.TotalMilliseconds };
            rooms[code] = room;
            Sit(room, seat, 0);
            seat.Send(new { t = "welcome", seat = 0, code, open });
            _ = Expire(room);
        }

        void Join(Seat seat, string code)
        {
            Room room;
            if (!rooms.TryGetValue(code, out room))
                Refuse(seat, "room_not_found", "No open room has that code.");
            else if (room.Seats[1] != null || room.Started)
                Refuse(seat, "room_full", "That room already has two players.");
            else
            {
                Sit(room, seat, 1);
                seat.Send(new { t = "welcome", seat = 1, code, open = false });
            }
        }

        static void Sit(Room room, Seat seat, int index)
        {
            room.Seats[index] = seat;
            seat.Room = room;
            seat.Index = index;
        }

        static void Refuse(Seat seat, string code, string message)
        {
            seat.Send(new { t = "error", code, message });
            seat.Finish();
        }

        async Task Read(Seat seat)
        {
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await seat.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), stopping);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    lock (gate)
                        Handle(seat, text);
                }
            }
            catch (Exception)
            {
                // A dropped socket or a stopping service; Serve treats both as a disconnect.
            }
        }

        // One message from a seat. Anything unreadable or out of turn is ignored.
        void Handle(Seat seat, string text)
        {
            JsonObject m;
            try
            {
                m = JsonNode.Parse(text) as JsonObject;
            }
            catch (Exception)
            {
                return;
            }
            if (m == null)
                return;
            string t = Str(m, "t");
            // Pings are answered at any stage, even after the seat has left its room.
            if (t == "ping")
            {
                seat.Send(new { t = "pong", n = Int(m, "n") });
                return;
            }
            Room room = seat.Room;
            if (room == null)
                return;
            Seat other = room.Seats[1 - seat.Index];
            switch (t)
            {
                case "hello":
                    seat.Build = Str(m, "build") ?? "";
                    seat.Protocol = Int(m, "protocol");
                    seat.Hello = true;
                    TryPair(room);
                    break;

                case "crew":
                    int[] crew = Ints(m, "crew");
                    if (!room.Paired || room.Started || crew == null || crew.Length != 2)
                        break;
                    seat.Crew = crew;
                    // Echoed to the sender too: that echo is its confirmation.
                    Broadcast(room, new { t = "crew", seat = seat.Index, crew });
                    break;

                case "setup":
                    if (seat.Index != 0 || !room.Paired || room.Started || seat.Crew == null || other.Crew == null)
                        break;
                    room.Started = true;
                    Broadcast(room, new
                    {
                        t = "start",
                        arena = Str(m, "arena") ?? "",
                        terrain = Int(m, "terrain"),
                        seed = Int(m, "seed"),
                        crewA = room.Seats[0].Crew,
                        crewB = room.Seats[1].Crew
                    });
                    break;

                case "act":
                    if (!room.Started || other == null)
                        break;
                    m["from"] = seat.Index;
                    other.SendText(m.ToJsonString());
                    seat.Send(new { t = "ack", seq = Int(m, "seq") });
                    break;

                case "leave":
                    Depart(seat, "left");
                    break;
            }
        }

        // Both seats present and greeted: the same build pairs them, another turns the joiner away.
        static void TryPair(Room room)
        {
            Seat host = room.Seats[0], guest = room.Seats[1];
            if (room.Paired || host == null || guest == null || !host.Hello || !guest.Hello)
                return;
            if (host.Build != guest.Build || host.Protocol != guest.Protocol)
            {
                room.Seats[1] = null;
                guest.Room = null;
                Refuse(guest, "version_mismatch", "Both players need the same Moon Mail version.");
                return;
            }
            room.Paired = true;
            Broadcast(room, new { t = "peer", ready = true });
        }

        // A joiner leaving before the start frees the seat for the next one; any other departure
        // ends the room. A paired seat left behind closes its own socket once told, so the
        // peer_left reaches its game before any close does.
        void Depart(Seat seat, string reason)
        {
            Room room = seat.Room;
            if (room == null)
                return;
            seat.Room = null;
            room.Seats[seat.Index] = null;
            Seat other = room.Seats[1 - seat.Index];
            if (seat.Index == 1 && !room.Started)
            {
                room.Paired = false;
                if (other != null)
                {
                    other.Crew = null;
                    other.Send(new { t = "peer_left", reason });
                }
                return;
            }
            rooms.Remove(room.Code);
            if (other != null)
            {
                other.Room = null;
                other.Send(new { t = "peer_left", reason });
                if (!room.Paired)
                    other.Finish();
            }
        }

        async Task Expire(Room room)
        {
            try
            {
                await Task.Delay(RoomLife, stopping);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            lock (gate)
            {
                Room listed;
                if (room.Started || !rooms.TryGetValue(room.Code, out listed) || listed != room)
                    return;
                rooms.Remove(room.Code);
                foreach (Seat seat in room.Seats)
                {
                    if (seat == null)
                        continue;
                    seat.Room = null;
                    seat.Send(new { t = "closed", reason = "expired" });
                    seat.Finish();
                }
            }
        }

        static void Broadcast(Room room, object message)
        {
            foreach (Seat seat in room.Seats)
            {
                if (seat != null)
                    seat.Send(message);
            }
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        static string Str(JsonObject m, string key)
        {
            string value;
            return m[key] is JsonValue v && v.TryGetValue(out value) ? value : null;
        }

        static int Int(JsonObject m, string key)
        {
            int value;
            return m[key] is JsonValue v && v.TryGetValue(out value) ? value : 0;
        }

        static int[] Ints(JsonObject m, string key)
        {
            if (!(m[key] is JsonArray array))
                return null;
            int[] values = new int[array.Count];
            for (int n = 0; n < values.Length; n++)
            {
                if (!(array[n] is JsonValue v) || !v.TryGetValue(out values[n]))
                    return null;
            }
            return values;
        }
    }

    sealed class Room
    {
        public string Code;
        public bool Open;
        public long CreatedAt;
        public long ExpiresAt;
        public readonly Seat[] Seats = new Seat[2];
        public bool Paired;
        public bool Started;
    }

    // One connected game. Frames go out in order through its own queue, so the room logic never
    // waits on a socket.
    sealed class Seat
    {
        public readonly WebSocket Socket;
        readonly Channel<string> outbox = Channel.CreateUnbounded<string>();
        public Room Room;
        public int Index;
        public bool Hello;
        public string Build;
        public int Protocol;
        public int[] Crew;

        public Seat(WebSocket socket)
        {
            Socket = socket;
        }

        public void Send(object message)
        {
            SendText(JsonSerializer.Serialize(message));
        }

        public void SendText(string text)
        {
            outbox.Writer.TryWrite(text);
        }

        // Closes the socket once everything queued has gone out.
        public void Finish()
        {
            outbox.Writer.TryComplete();
        }

        public async Task Pump(CancellationToken stopping)
        {
            try
            {
                await foreach (string text in outbox.Reader.ReadAllAsync(stopping))
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, stopping);
                if (Socket.State == WebSocketState.Open || Socket.State == WebSocketState.CloseReceived)
                    await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stopping);
            }
            catch (Exception)
            {
                // The socket is gone; Read ends on its own.
            }
        }
    }
}
