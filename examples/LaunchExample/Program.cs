// The library's example: prepares and starts the game launch for one world and account.
// Usage: LaunchExample INSTALL_FOLDER 99|75|base USER PASSWORD
// INSTALL_FOLDER holds the boot loader files and an Ashita folder.
using Clowder.Core;

if (args.Length != 4)
{
    Console.Error.WriteLine("Usage: LaunchExample INSTALL_FOLDER 99|75|base USER PASSWORD");
    return 2;
}
var (install, user, password) = (args[0], args[2], args[3]);
var world = args[1].ToLowerInvariant() switch
{
    "75" => ClowderWorld.World75,
    "base" => ClowderWorld.WorldBase,
    _ => ClowderWorld.World99,
};
var loader = LoaderLocator.Find("Ashita", install);
if (loader is null)
{
    Console.Error.WriteLine($"No Ashita-cli.exe was found in {Path.Combine(install, "Ashita")}.");
    return 1;
}
var settings = new ClowderSettings();
var plan = GameLauncher.Prepare("Ashita", loader, Path.Combine(install, WorldInfo.LoaderFile(world)),
    EndpointOverrides.Load(install, world), user, password, settings.Display, settings.DisplayConfigured,
    controller: settings.Controller);
Console.WriteLine("Command line: " + plan.MaskedCommandLine);
Console.WriteLine("Boot arguments: " + plan.MaskedBootArguments);
using var game = GameLauncher.Start(plan);
game.WaitForExit();
return game.ExitCode;
