using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// One test's own folder: a copy of the built client with its appsettings.json, its state folder (XDG_DATA_HOME),
// TMPDIR for the pipes, ProgramFiles(x86) and the API stand-in's working folder. Ends every process it started.
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// BaseDirectory is tests/bin/&lt;config&gt;/&lt;tfm&gt;/ under the root, so going up four
    /// folders reaches the folder holding src, stubs and tests.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public readonly string Folder = Directory.CreateTempSubdirectory("tb").FullName;
    public readonly string ApiUrl = $"http://127.0.0.1:{FreePort()}/api";
    private readonly List<Run> runs = [];
    /// <summary>
    /// XDG_DATA_HOME from Start plus the client's own folder name, where device.token and the spool
    /// are expected.
    /// </summary>
    public string State => Path.Combine(Folder, "data", "Selvaza TruckBook");

    public Run Client(string discordApplicationId = "", bool settings = true, params string[] args)
    {
        var app = Directory.CreateDirectory(Path.Combine(Folder, "app")).FullName;
        // Maps the test build path onto src, e.g. Root/tests/bin/Debug/<tfm>/ becomes
        // Root/src/bin/Debug/<tfm>/, so the client must already be built with the same
        // configuration.
        var build = Path.Combine(Root, "src", Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory));
        // Overwrites, so a second Client call in one sandbox refreshes the files and its settings.
        foreach (var file in Directory.GetFiles(build)) File.Copy(file, Path.Combine(app, Path.GetFileName(file)), true);
        var settingsPath = Path.Combine(app, "appsettings.json");
        if (settings) File.WriteAllText(settingsPath, $$"""{"ApiUrl":"{{ApiUrl}}","SpoolPath":"spool.jsonl","DiscordApplicationId":"{{discordApplicationId}}"}""");
        else File.Delete(settingsPath);
        return Start([Path.Combine(app, "TruckBook.dll"), .. args]);
    }

    // Starts a stand-in as the README does, on this sandbox's port.
    public Run Stub(params string[] args) => Start(["run", "--no-build", "--project", Path.Combine(Root, "stubs"), "--", .. args, "--ApiUrl", ApiUrl]);

    public void SaveToken(string token)
    {
        Directory.CreateDirectory(State);
        File.WriteAllText(Path.Combine(State, "device.token"), token);
        File.WriteAllText(Path.Combine(Folder, "tokens.txt"), token + "\n");
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port; the listener is released on return so a process
        // can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private Run Start(string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["XDG_DATA_HOME"] = Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName;
        info.Environment["TMPDIR"] = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName;
        info.Environment["ProgramFiles(x86)"] = Path.Combine(Folder, "pf");
        var run = new Run(Process.Start(info)!);
        runs.Add(run);
        return run;
    }

    public void Dispose()
    {
        // Processes are ended first, since running ones may still hold files in the folder.
        foreach (var run in runs) run.Dispose();
        Directory.Delete(Folder, true);
    }

    internal sealed class Run : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new();

        public Run(Process process)
        {
            this.process = process;
            // Both streams feed one buffer under a lock, as the two events can fire on different
            // threads at once.
            DataReceivedEventHandler append = (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        /// <summary>
        /// Polls every 100 ms for the text anywhere in the output so far, not just new output;
        /// returns the whole output, or throws after the given seconds with what was seen.
        /// </summary>
        public async Task<string> WaitFor(string text, int seconds = 40)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !Output.Contains(text); await Task.Delay(100))
                if (DateTime.UtcNow > end) throw new TimeoutException($"'{text}' not seen in:\n{Output}");
            return Output;
        }

        public int Exit()
        {
            if (!process.WaitForExit(40_000)) throw new TimeoutException(Output);
            // The untimed wait lets the async readers finish, so Output is complete before the
            // exit code is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Kill(true) ends the whole tree, so processes started under dotnet run stop as well.
            if (!process.HasExited) process.Kill(true);
            process.Dispose();
        }
    }
}
