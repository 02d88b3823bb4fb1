// Stand-in for the Discord client: serves discord-ipc-0, answers the handshake and prints each activity it is sent.
// Frames are an opcode and a body length in host byte order, then the UTF-8 JSON body, as src/DiscordPresence.cs writes them.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

internal static class DiscordStandIn
{
    public static async Task<int> RunAsync()
    {
        while (true)
        {
            await using var pipe = new NamedPipeServerStream("discord-ipc-0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            Console.WriteLine("Discord-stand-in wacht op discord-ipc-0…");
            await pipe.WaitForConnectionAsync();
            try
            {
                if ((await ReadFrame(pipe)).Opcode != 0) continue;
                // READY here carries only data.v, unlike Discord, whose READY also has config and
                // user objects.
                await WriteFrame(pipe, 1, JsonSerializer.Serialize(new { cmd = "DISPATCH", evt = "READY", data = new { v = 1 } }));
                while (true)
                {
                    using var message = JsonDocument.Parse((await ReadFrame(pipe)).Body);
                    // No reply frame is written for SET_ACTIVITY, unlike Discord, which answers
                    // each command with a frame echoing its nonce.
                    if (message.RootElement.GetProperty("cmd").GetString() != "SET_ACTIVITY") continue;
                    var activity = message.RootElement.GetProperty("args").GetProperty("activity");
                    Console.WriteLine($"Activiteit: {activity.GetProperty("details")} | {activity.GetProperty("state")}");
                }
            }
            catch (IOException) { Console.WriteLine("Client vertrokken."); }
        }
    }

    private static async Task<(int Opcode, string Body)> ReadFrame(Stream pipe)
    {
        var header = new byte[8];
        await pipe.ReadExactlyAsync(header);
        var body = new byte[BitConverter.ToInt32(header, 4)];
        await pipe.ReadExactlyAsync(body);
        return (BitConverter.ToInt32(header, 0), Encoding.UTF8.GetString(body));
    }

    private static async Task WriteFrame(Stream pipe, int opcode, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        byte[] frame = [.. BitConverter.GetBytes(opcode), .. BitConverter.GetBytes(body.Length), .. body];
        await pipe.WriteAsync(frame);
        await pipe.FlushAsync();
    }
}
