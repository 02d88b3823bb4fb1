/*
 * Sets a Discord rich-presence activity through Discord's local IPC named pipe. ConnectAsync tries
 * pipes discord-ipc-0 to discord-ipc-9, sends a handshake frame carrying the application id, and
 * waits for one reply frame before returning the instance. SetActivity then sends command frames
 * over the same pipe. Each frame is a 4-byte opcode, a 4-byte payload length in machine byte
 * order, and the UTF-8 JSON payload.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

internal sealed class DiscordPresence : IAsyncDisposable {
    private readonly NamedPipeClientStream pipe;
    private DiscordPresence(NamedPipeClientStream pipe) => this.pipe = pipe;

    public static async Task<DiscordPresence?> ConnectAsync(string applicationId) {
        if (string.IsNullOrWhiteSpace(applicationId)) return null;
        // Each pipe gets 150 ms to connect, and a failed connect, handshake write or reply read
        // disposes that candidate and moves on to the next index, so the method returns null after
        // ten failures.
        for (var index = 0; index < 10; index++) {
            var candidate = new NamedPipeClientStream(".", $"discord-ipc-{index}", PipeDirection.InOut, PipeOptions.Asynchronous);
            try {
                await candidate.ConnectAsync(150).ConfigureAwait(false);
                var presence = new DiscordPresence(candidate);
                await presence.WriteAsync(0, JsonSerializer.Serialize(new { v = 1, client_id = applicationId })).ConfigureAwait(false);
                await presence.ReadAsync().ConfigureAwait(false);
                return presence;
            }
            catch { await candidate.DisposeAsync().ConfigureAwait(false); }
        }
        return null;
    }

    /// <summary>
    /// This sends an opcode 1 frame with a new nonce on each call and does not read a reply.
    /// </summary>
    public Task SetActivity(string details, string state) => WriteAsync(1, JsonSerializer.Serialize(new {
        cmd = "SET_ACTIVITY",
        args = new { pid = Environment.ProcessId, activity = new { details, state, instance = false } },
        nonce = Guid.NewGuid().ToString()
    }));

    private async Task WriteAsync(int opcode, string payload) {
        var data = Encoding.UTF8.GetBytes(payload);
        await pipe.WriteAsync(BitConverter.GetBytes(opcode)).ConfigureAwait(false);
        await pipe.WriteAsync(BitConverter.GetBytes(data.Length)).ConfigureAwait(false);
        await pipe.WriteAsync(data).ConfigureAwait(false);
        await pipe.FlushAsync().ConfigureAwait(false);
    }

    private async Task<string> ReadAsync() {
        var header = new byte[8];
        await ReadExactly(header).ConfigureAwait(false);
        // Bytes 0 to 3 hold the opcode, which is ignored here, and the length is capped at 1 MiB
        // before any buffer is allocated.
        var length = BitConverter.ToInt32(header, 4);
        if (length < 0 || length > 1_048_576) throw new InvalidDataException("Ongeldig Discord IPC-bericht");
        var data = new byte[length];
        await ReadExactly(data).ConfigureAwait(false);
        return Encoding.UTF8.GetString(data);
    }

    private async Task ReadExactly(byte[] buffer) {
        var offset = 0;
        while (offset < buffer.Length) {
            var read = await pipe.ReadAsync(buffer.AsMemory(offset)).ConfigureAwait(false);
            // A zero-byte read means the pipe closed partway through a frame.
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }

    public ValueTask DisposeAsync() => pipe.DisposeAsync();
}
