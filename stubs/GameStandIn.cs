// Stand-in for ETS2/ATS with the TruckBook plugin: serves the telemetry pipe and writes a file's JSON lines to the client.
using System.IO.Pipes;

internal static class GameStandIn
{
    public static async Task<int> RunAsync(string file)
    {
        await using var pipe = new NamedPipeServerStream("selvaza-truckbook-telemetry", PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Console.WriteLine("Game-stand-in wacht op de client…");
        await pipe.WaitForConnectionAsync();
        await using var writer = new StreamWriter(pipe);
        foreach (var line in File.ReadLines(file)) await writer.WriteLineAsync(line);
        await writer.FlushAsync();
        Console.WriteLine($"{file} verzonden.");
        return 0;
    }
}
