/*
 * Runs as a console client that pairs the machine with a web API once, keeps the bearer token on
 * disk, then reads newline-delimited JSON frames from a local named pipe fed by a game plugin. A
 * job_started frame opens a Trip, tick frames add route points and throttled live updates, and
 * job_finished fills in the results and uploads the trip. Uploads that fail are appended to a
 * spool file, and that file is retried after each good upload and at most once a minute. An
 * optional presence connection shows the current route.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;

internal class Program
{
    /// <summary>
    /// Returns 0 for --version, 2 when the settings file is missing and 3 when pairing fails;
    /// otherwise it loops forever.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (args.Contains("--version")) { Console.WriteLine("Selvaza TruckBook Client 0.4.3-beta"); return 0; }
        var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(settingsPath)) { Console.Error.WriteLine("appsettings.json ontbreekt. Installeer Selvaza TruckBook opnieuw."); return 2; }
        var settings = JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(settingsPath), json)!;
        var stateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvaza TruckBook");
        Directory.CreateDirectory(stateDirectory);
        var tokenPath = Path.Combine(stateDirectory, "device.token");
        // SpoolPath is resolved under the per-user state folder; Path.Combine returns it unchanged
        // if the setting is already absolute.
        var spoolPath = Path.Combine(stateDirectory, settings.SpoolPath);
        using var http = new HttpClient { BaseAddress = new Uri(settings.ApiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        var token = TokenStore.Load(tokenPath);
        // Pairing happens only when no stored token exists; PairAsync saves the new token so later
        // starts skip this step.
        if (token is null) { try { token = await PairAsync(); } catch (Exception e) { Console.Error.WriteLine(e.Message); return 3; } }
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        await using DiscordPresence? presence = await DiscordPresence.ConnectAsync(settings.DiscordApplicationId);
        if (presence is not null) await presence.SetActivity("Klaar om te rijden", "ETS2 & ATS TruckBook");
        DetectInstalledGames();
        Console.WriteLine("Selvaza TruckBook is gekoppeld. Wachten op ETS2/ATS…");
        // Both timestamps start at MinValue, so the first tick sends a live update at once and the
        // first pass flushes the spool. current lives outside the reconnect loop, so an open trip
        // survives a dropped pipe.
        Trip? current = null; var lastPoint = DateTimeOffset.MinValue; var lastFlush = DateTimeOffset.MinValue;
        while (true)
        {
            try
            {
                await FlushIfDueAsync();
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "selvaza-truckbook-telemetry", System.IO.Pipes.PipeDirection.In, System.IO.Pipes.PipeOptions.Asynchronous);
                // If the plugin's pipe is absent this times out after 5 s, and the catch below
                // waits another 5 s, so retries come about every 10 s.
                await pipe.ConnectAsync(5000);
                using var reader = new StreamReader(pipe);
                // ReadLineAsync returns null when the plugin closes the pipe, which ends this loop
                // and leads to a fresh connect.
                while (await reader.ReadLineAsync() is { } line)
                {
                    // Malformed lines are skipped so one bad frame does not drop the connection.
                    Frame? frame; try { frame = JsonSerializer.Deserialize<Frame>(line, json); } catch (JsonException) { continue; }
                    if (frame is null) continue;
                    // A new job_started replaces any open trip without uploading it; missing names
                    // become "Unknown".
                    if (frame.Event == "job_started") { current = new Trip(Guid.NewGuid(), frame.Game, frame.SourceCity ?? "Unknown", frame.DestinationCity ?? "Unknown", frame.Cargo ?? "Unknown", 0, 0, 0, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, new()); if (presence is not null) await presence.SetActivity($"{current.SourceCity} → {current.DestinationCity}", $"{current.Game} · {current.Cargo}"); }
                    // Points stop at 10000 per trip, and live posts are throttled to one per 5 s,
                    // so ticks once a second send about every sixth frame.
                    if (current is not null && frame.Event == "tick") { if (current.Points.Count < 10000) current.Points.Add(frame.Point!); if (DateTimeOffset.UtcNow - lastPoint > TimeSpan.FromSeconds(5)) { lastPoint = DateTimeOffset.UtcNow; await SendLiveAsync(frame, current); } }
                    // The with-expression copies the record but keeps the same Points list, and
                    // current is cleared only after UploadAsync returns.
                    if (current is not null && frame.Event == "job_finished") { current = current with { DistanceKm = frame.DistanceKm, Income = frame.Income, DamagePercent = frame.DamagePercent, FinishedAt = DateTimeOffset.UtcNow }; await UploadAsync(current); current = null; if (presence is not null) await presence.SetActivity("Klaar om te rijden", "ETS2 & ATS TruckBook"); }
                }
            }
            catch (Exception e) { Console.Error.WriteLine($"Gameplugin niet beschikbaar: {e.Message}. Nieuwe poging over 5 seconden."); await Task.Delay(5000); }
        }
        // Polls every 2.5 s until ExpiresAt; a 410 Gone reply ends polling early, and either way
        // the method throws the expiry message.
        async Task<string> PairAsync()
        {
            var start = await http.PostAsJsonAsync("devices/pair/start", new { deviceName = Environment.MachineName });
            start.EnsureSuccessStatusCode();
            var pairing = (await start.Content.ReadFromJsonAsync<PairStart>(json))!;
            Console.WriteLine($"\nKOPPEL DEZE COMPUTER\nCode: {pairing.Code}\nLog in op Selvaza TruckBook, open Apparaten en voer deze code in.\n");
            while (DateTimeOffset.UtcNow < pairing.ExpiresAt)
            {
                await Task.Delay(2500);
                var status = await http.GetAsync($"devices/pair/{pairing.PairingId}/status");
                if (status.StatusCode == System.Net.HttpStatusCode.Gone) break;
                status.EnsureSuccessStatusCode();
                var body = await status.Content.ReadFromJsonAsync<PairStatus>(json);
                if (body!.Status == "approved" && body.Token is not null)
                {
                    TokenStore.Save(tokenPath, body.Token);
                    Console.WriteLine("Computer succesvol gekoppeld.\n");
                    return body.Token;
                }
            }
            throw new InvalidOperationException("De koppelcode is verlopen. Start Selvaza TruckBook opnieuw voor een nieuwe code.");
        }
        // On a failed upload the trip is appended as one JSON line and the method returns without
        // flushing; on success it also tries to send the spooled backlog.
        async Task UploadAsync(Trip trip) { try { (await http.PostAsJsonAsync("telemetry/trips", trip)).EnsureSuccessStatusCode(); Console.WriteLine($"Rit {trip.ClientTripId} verzonden."); } catch (Exception e) { await File.AppendAllTextAsync(spoolPath, JsonSerializer.Serialize(trip) + Environment.NewLine); Console.Error.WriteLine("Rit offline bewaard: " + e.Message); return; } try { await FlushSpoolAsync(); } catch (Exception e) { Console.Error.WriteLine("Bewaarde ritten konden niet worden verzonden: " + e.Message); } }
        // Live updates are best effort: every exception is swallowed and the response status is
        // not checked.
        async Task SendLiveAsync(Frame frame, Trip trip) { try { await http.PostAsJsonAsync("telemetry/live", new { trip.Game, x = frame.Point!.X, y = frame.Point.Y, z = frame.Point.Z, speed = frame.Point.SpeedKph, source_city = trip.SourceCity, destination_city = trip.DestinationCity, cargo = trip.Cargo }); } catch { } }
        async Task FlushSpoolAsync()
        {
            // Set before any work, so even a failed flush holds off FlushIfDueAsync for another
            // minute.
            lastFlush = DateTimeOffset.UtcNow;
            if (!File.Exists(spoolPath)) return;
            var failed = new List<string>(); var sent = 0;
            foreach (var line in await File.ReadAllLinesAsync(spoolPath))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Spool lines are read back with default serializer options, matching how
                // UploadAsync wrote them.
                try { var stored = JsonSerializer.Deserialize<Trip>(line)!; (await http.PostAsJsonAsync("telemetry/trips", stored)).EnsureSuccessStatusCode(); sent++; }
                catch { failed.Add(line); }
            }
            // Rewrites the spool with only the lines that failed, so sent trips are not resent and
            // blank lines are dropped; an all-success run leaves an empty file.
            await File.WriteAllLinesAsync(spoolPath, failed);
            if (sent > 0) Console.WriteLine($"{sent} bewaarde rit(ten) alsnog verzonden.");
        }
        async Task FlushIfDueAsync()
        {
            // Called before each pipe connect, so the spool is retried at most once a minute, even
            // while no game is running.
            if (DateTimeOffset.UtcNow - lastFlush < TimeSpan.FromMinutes(1)) return;
            try { await FlushSpoolAsync(); }
            catch (Exception e) { Console.Error.WriteLine("Bewaarde ritten konden niet worden verzonden: " + e.Message); }
        }
    }

    // Detects ETS2/ATS installed via Steam and lists them.
    internal static void DetectInstalledGames()
    {
        // Only reports which games have a bin\win_x64 folder; nothing is installed or changed.
        foreach (var steamRoot in SteamLibraryRoots())
        {
            foreach (var folder in new[] { "Euro Truck Simulator 2", "American Truck Simulator" })
            {
                var binDir = Path.Combine(steamRoot, "steamapps", "common", folder, "bin", "win_x64");
                if (Directory.Exists(binDir))
                    Console.WriteLine($"Gevonden: {folder} ({Path.Combine(binDir, "plugins")})");
            }
        }
    }

    internal static IEnumerable<string> SteamLibraryRoots()
    {
        var roots = new List<string>();
        // The registry read runs only on Windows; Steam stores this path with forward slashes,
        // which are normalised here.
        var steam = OperatingSystem.IsWindows() ? Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string : null;
        if (!string.IsNullOrWhiteSpace(steam)) roots.Add(steam.Replace('/', '\\'));
        var pf = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
        if (pf is not null) roots.Add(Path.Combine(pf, "Steam"));

        // Iterates a snapshot because library paths are added to roots inside the loop; only the
        // initial roots' libraryfolders.vdf files are read.
        foreach (var root in roots.ToList())
        {
            var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(vdf)) continue;

            foreach (var line in File.ReadLines(vdf))
            {
                var l = line.Trim();
                if (!l.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase)) continue;
                // For the line "path"  "D:\\Games", splitting on quotes leaves "path", the
                // whitespace gap and "D:\\Games"; the last part is the value, and its doubled
                // backslashes are collapsed to single ones.
                var parts = l.Split('"', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) roots.Add(parts[^1].Trim().Replace("\\\\", "\\"));
            }
        }

        // Drops roots that do not exist and removes duplicates case-insensitively, since the
        // registry and Program Files entries can name the same folder.
        return roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
    }

}

internal record AppSettings(string ApiUrl, string SpoolPath, string DiscordApplicationId);

internal record Frame(string Event, string Game, string? SourceCity, string? DestinationCity, string? Cargo, TelemetryPoint? Point, double DistanceKm, decimal Income, double DamagePercent);
internal record TelemetryPoint(double X, double Y, double Z, double SpeedKph);
/// <summary>
/// Serves both as the upload body and as one spool line.
/// </summary>
internal record Trip(Guid ClientTripId, string Game, string SourceCity, string DestinationCity, string Cargo, double DistanceKm, decimal Income, double DamagePercent, DateTimeOffset StartedAt, DateTimeOffset FinishedAt, List<TelemetryPoint> Points);
internal record PairStart(string PairingId, string Code, DateTimeOffset ExpiresAt);
internal record PairStatus(string Status, string? Token);

internal static class TokenStore
{
    /// <summary>
    /// A token file that is empty or whitespace counts as missing, which triggers pairing again.
    /// </summary>
    public static string? Load(string path) => File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } token ? token : null;
    public static void Save(string path, string token) => File.WriteAllText(path, token);
}
