/*
 * Tests start the built AlteZo.dll as a child process through Helper, which plays both sides
 * around it: the game, sending newline-ended lines over TCP to the port handed to AlteZo, and
 * Discord, holding the server end of a named pipe. Pipe frames are an 8-byte header (op, then body
 * length, each a 32-bit int in machine byte order) followed by UTF-8 JSON. AlteZo's stdout is
 * gathered into Out, and tests block on Wait for its log lines. A test usually constructs a
 * Helper, runs Handshake, then mixes Line, Reply, Activity and Wait.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace AlteZo.Tests;

// Runs the built AlteZo.dll as the game does, with its own TMPDIR, and plays
// the game (lines on a free loopback port) and Discord (the pipe's server end).
public sealed class Helper : IDisposable
{
    private static readonly TimeSpan T = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Passed to the child as TMPDIR; on Unix .NET places pipes in the temp path as CoreFxPipe_
    /// sockets, so each Helper gets its own pipe namespace.
    /// </summary>
    private readonly string Dir = Directory.CreateTempSubdirectory("altezo").FullName;
    private readonly List<string> Out = new();
    private TcpClient? Tcp;
    public readonly int Port;
    public readonly Process P;
    public NamedPipeServerStream Pipe;

    public Helper(string? appId = "123", int gamePid = 0)
    {
        // Created before the process starts, so the socket file already exists when AlteZo first
        // looks for it.
        Pipe = NewPipe();
        // Port 0 makes the OS pick a free loopback port; the listener is stopped so AlteZo can
        // bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        Port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AlteZo.dll"));
        // With appId null no arguments are passed at all, which the usage test relies on.
        if (appId != null) foreach (var a in new[] { appId, $"{gamePid}", $"{Port}" }) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = Dir;
        P = Process.Start(psi)!;
        // Pulses under the same lock Wait holds, so each new line wakes any waiter.
        P.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Out) { Out.Add(e.Data); Monitor.PulseAll(Out); } };
        P.BeginOutputReadLine();
    }

    public NamedPipeServerStream NewPipe() => new(Path.Combine(Dir, "CoreFxPipe_discord-ipc-0"),
        PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>
    /// Searches every line since start, so a message logged before the call still matches; fails
    /// with the whole output once the 30 s deadline passes or Monitor.Wait times out.
    /// </summary>
    public void Wait(string text)
    {
        var end = DateTime.UtcNow + T;
        lock (Out)
            while (!Out.Any(l => l.Contains(text)))
            {
                var left = end - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero && Monitor.Wait(Out, left), $"sem '{text}' em: {string.Join('\n', Out)}");
            }
    }

    public int Exit()
    {
        Assert.True(P.WaitForExit(T));
        return P.ExitCode;
    }

    public void Line(string s)
    {
        // Connects lazily and only after AlteZo logs that it listens, so the connect cannot beat
        // its bind.
        if (Tcp == null) { Wait($"escutando comandos em 127.0.0.1:{Port}"); Tcp = new TcpClient("127.0.0.1", Port); }
        Tcp.GetStream().Write(Encoding.UTF8.GetBytes(s + "\n"));
    }

    /// <summary>
    /// Reads the header, sizes the body from its second int (e.g. op 1, length 45 reads 45 more
    /// bytes); each read times out after T.
    /// </summary>
    public async Task<(int Op, JsonObject Json)> Frame()
    {
        var hdr = new byte[8];
        await Pipe.ReadExactlyAsync(hdr).AsTask().WaitAsync(T);
        var body = new byte[BitConverter.ToInt32(hdr, 4)];
        await Pipe.ReadExactlyAsync(body).AsTask().WaitAsync(T);
        return (BitConverter.ToInt32(hdr, 0), JsonNode.Parse(body)!.AsObject());
    }

    public async Task Handshake()
    {
        await Pipe.WaitForConnectionAsync().WaitAsync(T);
        var (op, j) = await Frame();
        Assert.Equal(0, op);
        // An exact string compare, so field order and any extra field both fail the test.
        Assert.Equal("""{"v":1,"client_id":"123"}""", j.ToJsonString());
    }

    public void Reply(int op, string json)
    {
        var d = Encoding.UTF8.GetBytes(json);
        // Header and body go out in one Write.
        Pipe.Write([.. BitConverter.GetBytes(op), .. BitConverter.GetBytes(d.Length), .. d]);
    }

    public async Task<JsonNode> Activity()
    {
        var (op, j) = await Frame();
        Assert.Equal(1, op);
        Assert.Equal("SET_ACTIVITY", (string?)j["cmd"]);
        Assert.True(Guid.TryParse((string?)j["nonce"], out _));
        Assert.Equal(P.Id, (int?)j["args"]!["pid"]);
        return j["args"]!;
    }

    public void Dispose()
    {
        // The child is stopped first because its pipe socket lives in Dir, which is deleted last.
        if (!P.HasExited) P.Kill();
        P.WaitForExit();
        Tcp?.Dispose();
        Pipe.Dispose();
        Directory.Delete(Dir, true);
    }
}

public class JobTests
{
    [Fact]
    public void NoAppIdPrintsUsageAndExits2()
    {
        using var h = new Helper(null);
        Assert.Equal(2, h.Exit());
        Assert.Equal("uso: AlteZo <appId> [gamePid] [port]", h.P.StandardError.ReadToEnd().Trim());
    }

    [Fact]
    public async Task HandshakeCarriesAppIdAndEventsAreLogged()
    {
        using var h = new Helper();
        await h.Handshake();
        h.Wait("[rpc] conectado ao Discord");
        h.Reply(1, """{"cmd":"DISPATCH","evt":"READY","data":{"v":1}}""");
        h.Wait("[rpc] evt=READY");
        h.Reply(1, """{"cmd":"DISPATCH","evt":"ERROR","data":{"message":"recusado"}}""");
        h.Wait("[rpc] evt=ERROR recusado");
    }

    [Fact]
    public async Task SetPresenceSendsStringFieldsAndSkipsBadLines()
    {
        using var h = new Helper();
        await h.Handshake();
        // The array and empty lines yield no frame, so the next frame comes from the object line:
        // start moves into timestamps, and the numeric small_text is dropped.
        h.Line("[1]");
        h.Line("");
        h.Line("""{"details":"Fase 1","state":"Jogando","start":1765400000000,"large_image":"logo","large_text":"AlteZo","small_text":5}""");
        Assert.Equal("""{"details":"Fase 1","state":"Jogando","timestamps":{"start":1765400000000},"assets":{"large_image":"logo","large_text":"AlteZo"}}""",
            (await h.Activity())["activity"]!.ToJsonString());
        h.Wait("[rpc] comando invalido");
        // A non-number start is dropped while state is kept.
        h.Line("""{"state":"Menu","start":"ontem"}""");
        Assert.Equal("""{"state":"Menu"}""", (await h.Activity())["activity"]!.ToJsonString());
    }

    [Fact]
    public async Task ClearSendsOnlyThePid()
    {
        using var h = new Helper();
        await h.Handshake();
        h.Line("""{"clear":true}""");
        // Clearing sends args holding only pid, with no activity key.
        Assert.Equal($$"""{"pid":{{h.P.Id}}}""", (await h.Activity()).ToJsonString());
        h.Wait("[rpc] presence limpa");
    }

    [Fact]
    public void QuitExits0()
    {
        using var h = new Helper();
        h.Line("quit");
        Assert.Equal(0, h.Exit());
    }

    [Fact]
    public void HelperEndsWhenTheGameIsGone()
    {
        // A long sleep stands as the game whose exit AlteZo watches.
        using var game = Process.Start("sleep", "600");
        using var h = new Helper(gamePid: game.Id);
        h.Wait("escutando comandos");
        game.Kill();
        Assert.Equal(0, h.Exit());
        h.Wait($"[rpc] processo {game.Id} saiu; encerrando");
    }

    [Fact]
    public async Task ReconnectsAfterDiscordClosesThePipeAndSendsThePresenceSetMeanwhile()
    {
        using var h = new Helper();
        await h.Handshake();
        // Closing the server end looks to AlteZo like Discord going away; the next line is set
        // while no pipe is connected.
        h.Pipe.Dispose();
        h.Line("""{"state":"Menu"}""");
        h.Pipe = h.NewPipe();
        await h.Handshake();
        h.Reply(1, """{"cmd":"DISPATCH","evt":"READY","data":{"v":1}}""");
        Assert.Equal("""{"state":"Menu"}""", (await h.Activity())["activity"]!.ToJsonString());
    }
}
