using System.IO.Pipes;
using System.Text;

// Stand-in for the Discord desktop client's local IPC, for running AlteZo
// where Discord is not installed. It is not Discord: it serves the pipe
// discord-ipc-0 to one helper at a time, prints each frame it gets (op and
// JSON) and answers the handshake (op 0) with one READY event. Nothing more.
internal static class Program
{
    private static void Log(string m) => Console.WriteLine("[discord] " + m);

    private static async Task Main()
    {
        Log("stand-in do IPC local do Discord, para rodar o AlteZo sem o Discord instalado");
        while (true)
        {
            using var s = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Log("aguardando o helper em discord-ipc-0");
            await s.WaitForConnectionAsync();
            Log("helper conectado");
            var hdr = new byte[8];
            try
            {
                while (await ReadExact(s, hdr))
                {
                    int op = BitConverter.ToInt32(hdr, 0);
                    var buf = new byte[BitConverter.ToInt32(hdr, 4)];
                    if (!await ReadExact(s, buf)) break;
                    Log($"op={op} {Encoding.UTF8.GetString(buf)}");
                    // Only op 0 is answered; Discord also replies to commands such as SET_ACTIVITY
                    // and to pings, which this stub ignores.
                    if (op == 0) Send(s, 1, "{\"cmd\":\"DISPATCH\",\"evt\":\"READY\",\"data\":{\"v\":1}}");
                }
            }
            catch (IOException e) { Log("erro pipe: " + e.Message); }
            Log("helper saiu");
        }
    }

    private static void Send(Stream s, int op, string json)
    {
        var data = Encoding.UTF8.GetBytes(json);
        var hdr = new byte[8];
        BitConverter.TryWriteBytes(hdr.AsSpan(0, 4), op);
        BitConverter.TryWriteBytes(hdr.AsSpan(4, 4), data.Length);
        s.Write(hdr, 0, 8);
        s.Write(data, 0, data.Length);
        s.Flush();
    }

    private static async Task<bool> ReadExact(Stream s, byte[] buf)
    {
        int off = 0;
        while (off < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(off));
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }
}
