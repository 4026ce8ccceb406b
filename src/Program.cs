/*
 * Relays presence updates from a game to the local Discord client over its IPC named pipe. Main
 * reads the app id, optional game PID and port, starts the watchdog and the loopback TCP listener,
 * then runs PipeLoop on the main task. Each TCP line goes through Apply and SetActivity, which
 * build a SET_ACTIVITY frame, store it in Presence and write it through Send when a pipe is
 * connected. PipeLoop reconnects and handshakes, and ReadLoop resends the stored frame on every
 * READY, so updates made while disconnected arrive later. SendLock serialises writes from listener
 * tasks and the read loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Pipes;

// AlteZo helper.
// Started by the game and driven entirely by LOCAL CLIENT IPC, so nothing
// leaves the player's machine. It uses the discord-ipc-0..9 pipes and takes
// commands from the game over a private localhost TCP port.
//
//   usage: AlteZo <appId> [gamePid] [port]
//
// TCP commands are one JSON object per line:
//   {"details":"…","state":"…","start":<unixms>,"large_image":"key","large_text":"…"}
//   {"clear":true}
// A line reading "quit" ends the process.
internal static class Program
{
    /// <summary>
    /// Set once in Main before any task starts, and sent as client_id in the handshake.
    /// </summary>
    private static string AppId = "";
    /// <summary>
    /// Zero, the default, means no watchdog is started.
    /// </summary>
    private static int GamePid;
    private static int Port = 49777;
    /// <summary>
    /// Written by PipeLoop; null makes Send return false.
    /// </summary>
    private static NamedPipeClientStream? Pipe;
    private static readonly object SendLock = new();
    /// <summary>
    /// Holds the whole frame including pid and nonce, so a resend repeats the same nonce.
    /// </summary>
    private static JsonObject? Presence; // last SET_ACTIVITY, sent again on each READY

    private static void Log(string m) => Console.WriteLine("[rpc] " + m);

    private static async Task<int> Main(string[] args)
    {
        AppId = args.Length > 0 ? args[0].Trim() : "";
        if (AppId.Length == 0)
        {
            Console.Error.WriteLine("uso: AlteZo <appId> [gamePid] [port]");
            return 2;
        }
        // A PID or port that does not parse as int is ignored and the default stays.
        if (args.Length > 1 && int.TryParse(args[1], out var p)) GamePid = p;
        if (args.Length > 2 && int.TryParse(args[2], out var pt)) Port = pt;

        // Parent-exit watchdog: when the game dies we die too, so Discord
        // shows "playing" only while the game is actually open.
        if (GamePid > 0) _ = Task.Run(Watchdog);
        // PipeLoop never returns, so the process ends through Environment.Exit from the watchdog
        // or a quit line, or by being killed.
        _ = Task.Run(Listener);
        await PipeLoop();
        return 0;
    }

    private static async Task Watchdog()
    {
        while (true)
        {
            // Polls every 2 seconds; GetProcessById throws when no process has that id, and any
            // exception here exits.
            await Task.Delay(2000);
            try { Process.GetProcessById(GamePid); }
            catch { Log($"processo {GamePid} saiu; encerrando"); Environment.Exit(0); }
        }
    }

    // ---------- game -> us ----------
    private static void Listener()
    {
        try
        {
            // Binding to loopback keeps the port off the network; a bind failure is logged and the
            // listener stops while the pipe loop keeps running.
            var l = new TcpListener(IPAddress.Loopback, Port);
            l.Start();
            Log($"escutando comandos em 127.0.0.1:{Port}");
            while (true)
            {
                var c = l.AcceptTcpClient();
                // One task per client, so several connections can send commands at once.
                _ = Task.Run(() => HandleClient(c));
            }
        }
        catch (Exception e) { Log("listener erro: " + e.Message); }
    }

    private static async Task HandleClient(TcpClient c)
    {
        try
        {
            using var s = c.GetStream();
            using var sr = new StreamReader(s, Encoding.UTF8);
            while (true)
            {
                var line = await sr.ReadLineAsync();
                // Null means the peer closed the connection; the using declarations then dispose
                // the reader and stream.
                if (line == null) break;
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line == "quit") { Environment.Exit(0); }
                // A parse error or non-object JSON is logged and the connection stays open for the
                // next line.
                try { Apply(JsonNode.Parse(line)!.AsObject()); }
                catch (Exception e) { Log("comando invalido: " + e.Message); }
            }
        }
        catch { }
    }

    // ---------- presence ----------
    private static void Apply(JsonObject o)
    {
        // Sending the frame without an activity clears the presence; a non-boolean clear value
        // throws and is logged by HandleClient.
        if (o["clear"]?.GetValue<bool>() == true) { SetActivity(null); return; }
        var act = new JsonObject();
        // Only string values are copied; missing keys or other kinds are dropped silently.
        foreach (var k in new[] { "details", "state" })
            if (o[k] is JsonNode v && v.GetValueKind() == JsonValueKind.String)
                act[k] = v.GetValue<string>();
        if (o["start"] is JsonNode st && st.GetValueKind() == JsonValueKind.Number)
            act["timestamps"] = new JsonObject { ["start"] = st.GetValue<long>() };
        var assets = new JsonObject();
        foreach (var k in new[] { "large_image", "large_text", "small_image", "small_text" })
            if (o[k] is JsonNode v && v.GetValueKind() == JsonValueKind.String)
                assets[k] = v.GetValue<string>();
        // Assets are attached only if at least one field was a string, e.g. {"large_image":"key"}
        // yields one entry.
        if (assets.Count > 0) act["assets"] = assets;
        SetActivity(act);
    }

    private static void SetActivity(JsonObject? activity)
    {
        // The pid is this helper's own process id, not the game's.
        var args = new JsonObject { ["pid"] = Environment.ProcessId };
        if (activity != null) args["activity"] = activity;
        var frame = new JsonObject
        {
            ["cmd"] = "SET_ACTIVITY",
            ["args"] = args,
            ["nonce"] = Guid.NewGuid().ToString()
        };
        // Stored before sending so a frame built while disconnected is still delivered on the next
        // READY.
        Presence = frame;
        if (!Send(1, frame)) { Log("sem Discord; presence sera enviada ao conectar"); return; }
        Log(activity == null ? "presence limpa" : $"activity -> {activity["details"]} | {activity["state"]}");
    }

    // ---------- local IPC ----------
    private static async Task<NamedPipeClientStream?> ConnectPipe()
    {
        // Tries pipes 0 to 9 in order with 200 ms each, so a full miss takes about 2 seconds.
        for (int i = 0; i < 10; i++)
        {
            var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}",
                PipeDirection.InOut, PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(200); return pipe; }
            catch { pipe.Dispose(); }
        }
        return null;
    }

    /// <summary>
    /// Writes an 8-byte header of op and payload length as int32 in machine byte order, then the
    /// UTF-8 JSON; with op 1 and 40 bytes a little-endian header is 01 00 00 00 28 00 00 00.
    /// </summary>
    private static bool Send(int op, JsonNode json)
    {
        lock (SendLock)
        {
            var p = Pipe;
            if (p == null) return false;
            var data = Encoding.UTF8.GetBytes(json.ToJsonString(JsonOptions));
            var hdr = new byte[8];
            BitConverter.TryWriteBytes(hdr.AsSpan(0, 4), op);
            BitConverter.TryWriteBytes(hdr.AsSpan(4, 4), data.Length);
            p.Write(hdr, 0, hdr.Length);
            p.Write(data, 0, data.Length);
            p.Flush();
            return true;
        }
    }

    private static async Task PipeLoop()
    {
        while (true)
        {
            var p = await ConnectPipe();
            if (p == null) { await Task.Delay(3000); continue; }
            Pipe = p;
            try
            {
                // Op 0 is the handshake; its READY reply is handled by ReadLoop.
                Send(0, new JsonObject { ["v"] = 1, ["client_id"] = AppId });
                Log("conectado ao Discord");
                await ReadLoop(p);
            }
            catch (Exception e) { Log("erro pipe: " + e.Message); }
            // Cleared so Send reports false while waiting 3 seconds to reconnect.
            Pipe = null;
            await Task.Delay(3000);
        }
    }

    private static async Task ReadLoop(NamedPipeClientStream p)
    {
        var hdr = new byte[8];
        while (true)
        {
            if (!await ReadExact(p, hdr, hdr.Length)) break;
            int op = BitConverter.ToInt32(hdr, 0);
            int n = BitConverter.ToInt32(hdr, 4);
            // A length outside 0 to 10,000,000 drops the connection.
            if (n < 0 || n > 10_000_000) break;
            var buf = new byte[n];
            if (!await ReadExact(p, buf, n)) break;
            // Frames of other ops are still read fully, keeping the stream aligned on headers.
            if (op == 1)
            {
                try
                {
                    var j = JsonNode.Parse(Encoding.UTF8.GetString(buf))!.AsObject();
                    var evt = j["evt"]?.GetValue<string>();
                    if (evt != null)
                    {
                        var msg = j["data"]?["message"]?.GetValue<string>() ?? "";
                        Log($"evt={evt} {msg}");
                        if (evt == "READY" && Presence is JsonObject f) Send(1, f);
                    }
                }
                catch { }
            }
        }
    }

    private static async Task<bool> ReadExact(Stream s, byte[] buf, int n)
    {
        int off = 0;
        while (off < n)
        {
            int r = await s.ReadAsync(buf.AsMemory(off, n - off));
            // Zero bytes read means the stream ended before n bytes arrived.
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }

    /// <summary>
    /// Non-indented output keeps each frame's JSON compact.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
