// Stand-in for the TruckBook web API: pairing by code and the telemetry routes that the client calls.
// Issued tokens are kept in tokens.txt and trips in trips.jsonl, both in the working folder.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

internal static class ApiStandIn
{
    private sealed record Pairing(string Id, string Code, DateTimeOffset ExpiresAt) { public string? Token { get; set; } }

    public static async Task<int> RunAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var apiUrl = new Uri(builder.Configuration["ApiUrl"]!);
        var lifetime = TimeSpan.FromSeconds(args.Length > 1 && int.TryParse(args[1], out var seconds) ? seconds : 600);
        var pairings = new ConcurrentDictionary<string, Pairing>();
        var app = builder.Build();
        app.Urls.Add(apiUrl.GetLeftPart(UriPartial.Authority));
        var api = app.MapGroup(apiUrl.AbsolutePath);
        api.MapPost("devices/pair/start", (JsonElement body) =>
        {
            var pairing = new Pairing(Guid.NewGuid().ToString("N"), RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), DateTimeOffset.UtcNow + lifetime);
            pairings[pairing.Id] = pairing;
            Console.WriteLine($"Koppelcode {pairing.Code} voor {body.GetProperty("deviceName")}");
            return new { pairingId = pairing.Id, code = pairing.Code, expiresAt = pairing.ExpiresAt };
        });
        api.MapGet("devices/pair/{id}/status", (string id) => pairings.TryGetValue(id, out var p) && p.ExpiresAt > DateTimeOffset.UtcNow
            ? Results.Ok(new { status = p.Token is null ? "pending" : "approved", token = p.Token })
            : Results.StatusCode(StatusCodes.Status410Gone));
        // Stands in for the website's "Apparaten" page where the user types the code.
        api.MapPost("devices/pair/approve", (JsonElement body) =>
        {
            var pairing = pairings.Values.FirstOrDefault(p => p.Code == body.GetProperty("code").GetString() && p.ExpiresAt > DateTimeOffset.UtcNow);
            if (pairing is null) return Results.NotFound();
            pairing.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            File.AppendAllText("tokens.txt", pairing.Token + "\n");
            Console.WriteLine($"Koppelcode {pairing.Code} goedgekeurd.");
            return Results.Ok();
        });
        api.MapPost("telemetry/trips", (HttpRequest request, JsonElement trip) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            File.AppendAllText("trips.jsonl", trip.GetRawText() + "\n");
            Console.WriteLine($"Rit {trip.GetProperty("clientTripId")}: {trip.GetProperty("sourceCity")} → {trip.GetProperty("destinationCity")}, {trip.GetProperty("points").GetArrayLength()} punten");
            return Results.Ok();
        });
        api.MapPost("telemetry/live", (HttpRequest request, JsonElement live) =>
        {
            if (!Authorized(request)) return Results.Unauthorized();
            Console.WriteLine($"Live: {live.GetProperty("game")} ({live.GetProperty("x")}, {live.GetProperty("z")}) {live.GetProperty("speed")} km/u");
            return Results.Ok();
        });
        await app.StartAsync();
        Console.WriteLine($"API-stand-in luistert op {apiUrl}");
        await app.WaitForShutdownAsync();
        return 0;
    }

    private static bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
        && File.Exists("tokens.txt") && File.ReadLines("tokens.txt").Contains(header["Bearer ".Length..]);
}
