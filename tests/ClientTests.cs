using Xunit;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

public class ClientTests
{
    private static readonly string TripFile = Path.Combine(Sandbox.Root, "stubs", "trip.jsonl");

    [Fact]
    public void ShowsVersion()
    {
        using var box = new Sandbox();
        var client = box.Client(args: "--version");
        // --version must end the process by itself; Exit throws if it runs past 40 seconds.
        Assert.Equal(0, client.Exit());
        Assert.Contains("Selvaza TruckBook Client 0.4.3-beta", client.Output);
    }

    [Fact]
    public void RefusesToStartWithoutSettings()
    {
        using var box = new Sandbox();
        // settings: false deletes the copied appsettings.json, so the app folder has none at
        // start.
        var client = box.Client(settings: false);
        Assert.Equal(2, client.Exit());
        Assert.Contains("appsettings.json ontbreekt", client.Output);
    }

    [Fact]
    public async Task ReusesSavedTokenAndListsGamesInSteamAndItsLibraries()
    {
        using var box = new Sandbox();
        // With a token already saved, no pairing prompt may appear, which is checked below through
        // the KOPPEL text.
        box.SaveToken("token-1");
        // Start sets ProgramFiles(x86) to Folder/pf, so pf/Steam is the Steam folder the client
        // should find.
        var steam = Path.Combine(box.Folder, "pf", "Steam");
        var library = Path.Combine(box.Folder, "library");
        var ets2 = Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Euro Truck Simulator 2", "bin", "win_x64")).FullName;
        var ats = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "American Truck Simulator", "bin", "win_x64")).FullName;
        // The second game exists only in the library named by this file, so finding it shows the
        // client reads libraryfolders.vdf and not just the main steamapps folder.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library}\"\n\t}}\n}}\n");
        var output = await box.Client().WaitFor("Wachten op ETS2/ATS");
        Assert.DoesNotContain("KOPPEL", output);
        // Each game is reported with a plugins folder beside its win_x64 folder, a folder the test
        // never creates.
        Assert.Contains($"Gevonden: Euro Truck Simulator 2 ({Path.Combine(ets2, "plugins")})", output);
        Assert.Contains($"Gevonden: American Truck Simulator ({Path.Combine(ats, "plugins")})", output);
    }

    [Fact]
    public async Task PairsWithTheApprovedCode()
    {
        using var box = new Sandbox();
        await box.Stub("api").WaitFor("luistert");
        var client = box.Client();
        var code = Regex.Match(await client.WaitFor("Code: "), @"Code: (\d{6})").Groups[1].Value;
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{box.ApiUrl}/devices/pair/approve", new { code })).EnsureSuccessStatusCode();
        await client.WaitFor("Wachten op ETS2/ATS");
        // tokens.txt holds only the one issued token plus a newline, so after Trim it must equal
        // what the client saved.
        Assert.Equal(File.ReadAllText(Path.Combine(box.Folder, "tokens.txt")).Trim(), File.ReadAllText(Path.Combine(box.State, "device.token")));
    }

    [Fact]
    public async Task EndsWhenThePairingCodeExpires()
    {
        using var box = new Sandbox();
        await box.Stub("api", "1").WaitFor("luistert");
        var client = box.Client();
        Assert.Equal(3, client.Exit());
        Assert.Contains("De koppelcode is verlopen", client.Output);
    }

    [Fact]
    public async Task SendsTheTripFromTheGameWithItsPointsAndALivePosition()
    {
        using var box = new Sandbox();
        box.SaveToken("token-1");
        var api = box.Stub("api");
        await api.WaitFor("luistert");
        box.Stub("game", TripFile);
        await box.Client().WaitFor("verzonden.");
        var output = await api.WaitFor("Rotterdam → Berlin, 4 punten");
        Assert.Contains("Live: ETS2", output);
    }

    [Fact]
    public async Task KeepsATripAcrossAReconnectAndSkipsOtherLines()
    {
        using var box = new Sandbox();
        box.SaveToken("token-1");
        var lines = File.ReadAllLines(TripFile);
        // The first run mixes a non-JSON line and a JSON line with another event between two trip
        // lines; the client must skip both.
        File.WriteAllLines(Path.Combine(box.Folder, "first.jsonl"), [lines[0], "geen json", """{"event":"paused"}""", lines[1]]);
        File.WriteAllLines(Path.Combine(box.Folder, "second.jsonl"), [lines[2], lines[^1]]);
        var api = box.Stub("api");
        await api.WaitFor("luistert");
        var game = box.Stub("game", "first.jsonl");
        var client = box.Client();
        Assert.Equal(0, game.Exit());
        box.Stub("game", "second.jsonl");
        await client.WaitFor("verzonden.");
        await api.WaitFor("Rotterdam → Berlin, 2 punten");
    }

    [Fact]
    public async Task KeepsATripOfflineAndSendsItWithTheNextUpload()
    {
        using var box = new Sandbox();
        box.SaveToken("token-1");
        box.Stub("game", TripFile);
        var client = box.Client();
        await client.WaitFor("Rit offline bewaard");
        await box.Stub("api").WaitFor("luistert");
        // A second game run gives a new trip, whose upload also carries the spooled one.
        box.Stub("game", TripFile);
        await client.WaitFor("1 bewaarde rit(ten) alsnog verzonden.");
        // The trips route appends one line per trip: the spooled one and the new one.
        Assert.Equal(2, File.ReadAllLines(Path.Combine(box.Folder, "trips.jsonl")).Length);
        // The relative SpoolPath ends up in State; ReadAllText throws on a missing file, so the
        // spool must be emptied rather than deleted.
        Assert.Empty(File.ReadAllText(Path.Combine(box.State, "spool.jsonl")));
    }

    [Fact]
    public async Task ShowsReadyThenTheRouteThenReadyAgainInDiscord()
    {
        using var box = new Sandbox();
        box.SaveToken("token-1");
        var discord = box.Stub("discord");
        await discord.WaitFor("wacht op");
        await box.Stub("api").WaitFor("luistert");
        box.Stub("game", TripFile);
        // A non-empty id is written into appsettings.json as DiscordApplicationId; the other tests
        // leave it empty.
        box.Client("123456789012345678");
        await discord.WaitFor(string.Join(Environment.NewLine, "Activiteit: Klaar om te rijden | ETS2 & ATS TruckBook", "Activiteit: Rotterdam → Berlin | ETS2 · Bloemen", "Activiteit: Klaar om te rijden"));
    }
}
