using System.CommandLine;
using System.CommandLine.Parsing;

namespace Ixtenor.Game.Launcher;

/// <summary>The launcher's start: the menu or the arguments pick one job, which runs to its exit code.</summary>
internal static class Program
{
    internal static async Task<int> Main(string[] args)
    {
        var command = new RootCommand("Launcher for the beta client.");
        foreach (Option option in LaunchOptions.All) command.AddOption(option);
        ParseResult options = command.Parse(CascMaintenance.Menu(args));
        if (options.Errors.Count > 0)
        {
            foreach (ParseError error in options.Errors) Console.Error.WriteLine(error.Message);
            return 1;
        }
        // Failures that the user can act on print their message alone; anything else is a defect
        // and keeps its stack trace.
        try { return await RunAsync(options); }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
            or IOException or InvalidDataException or HttpRequestException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static async Task<int> RunAsync(ParseResult options)
    {
        if (options.GetValueForOption(LaunchOptions.Exit)) return 0;
        if (options.GetValueForOption(LaunchOptions.CheckUpdates))
        {
            await CascUpdateStatus.PrintAsync(options.GetValueForOption(LaunchOptions.GamePath)!,
                options.GetValueForOption(LaunchOptions.CdnRegion)!,
                options.GetValueForOption(LaunchOptions.VersionUrl),
                options.GetValueForOption(LaunchOptions.CdnsUrl));
            return 0;
        }
        if (options.GetValueForOption(LaunchOptions.Install))
            return await CascMaintenance.RunAsync(options, "install", CancellationToken.None);
        if (options.GetValueForOption(LaunchOptions.Repair))
            return await CascMaintenance.RunAsync(options, "repair", CancellationToken.None);
        if (options.GetValueForOption(LaunchOptions.PlanUpdate))
            return await CascMaintenance.RunAsync(options, "plan", CancellationToken.None);

        string root = CascUpdateStatus.ResolveInstallRoot(options.GetValueForOption(LaunchOptions.GamePath)!);
        string branch = ClientBuildProfiles.BranchDirectory(root);
        string config = options.GetValueForOption(LaunchOptions.GameConfig)!;
        string configPath = Path.Combine(branch, "WTF", config);
        if (options.GetValueForOption(LaunchOptions.ChooseLocale))
        {
            ClientLocale.EnsureConfigured(configPath,
                options.GetValueForOption(LaunchOptions.Locale),
                options.GetValueForOption(LaunchOptions.BgsPortal), true);
            return 0;
        }
        return Play(options, root, branch, config, configPath);
    }

    /// <summary>Verifies the client and its startup metadata, settles its language, then starts it.</summary>
    private static int Play(ParseResult options, string root, string branch, string config, string configPath)
    {
        string executable = Path.Combine(branch, "WowB.exe");
        ClientBuildProfile profile = ClientBuildProfiles.Verify(executable);
        // Only a missing or wrong .flavor.info is rewritten; any other problem throws with its details.
        ClientInstallationMetadata.RepairFlavorIfSafe(root, executable, profile, Console.WriteLine);
        ClientLocale.EnsureConfigured(configPath,
            options.GetValueForOption(LaunchOptions.Locale),
            options.GetValueForOption(LaunchOptions.BgsPortal));
        // The client reads its config from the file that -config names, relative to its branch folder.
        using var client = DetachedProcess.Start(executable, ["-config", config], branch);
        Console.WriteLine($"Started WowB.exe {profile.Version} (process {client.Id}).");
        return 0;
    }
}
