// Starts one of the stand-ins for the programs that the TruckBook client talks to.
return args.FirstOrDefault() switch
{
    "api" => await ApiStandIn.RunAsync(args),
    "game" when args.Length > 1 => await GameStandIn.RunAsync(args[1]),
    "discord" => await DiscordStandIn.RunAsync(),
    _ => Usage()
};

static int Usage() { Console.Error.WriteLine("Gebruik: api [levensduur koppelcode in seconden] [--ApiUrl URL] | game BESTAND | discord"); return 2; }
