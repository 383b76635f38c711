/*
 * Runs a maintenance command such as install or repair for the game data by starting an embedded
 * helper executable as a child process. RunAsync resolves the install root and refuses to continue
 * while a matching client runs from that root. For install and repair it writes locale settings
 * into the client config, then derives a comma-separated locale list and starts the helper with
 * flags built from the parsed options. For repair, an interrupted-metadata recovery run of the
 * same helper has to exit with zero first. Menu turns an interactive choice into launcher
 * arguments when none were given.
 */
namespace Ixtenor.Game.Launcher;

using System.CommandLine.Parsing;
using System.Diagnostics;
using System.IO;

internal static class CascMaintenance
{
    /// <summary>
    /// Returns the worker's exit code, or the recovery run's exit code when recovery fails, in
    /// which case the worker is never started.
    /// </summary>
    internal static async Task<int> RunAsync(
        ParseResult options,
        string command,
        CancellationToken cancel)
    {
        string root = CascUpdateStatus.ResolveInstallRoot(
            options.GetValueForOption(LaunchOptions.GamePath));
        Directory.CreateDirectory(root);
        // The client check runs before the locale is written into the config below, so a blocked
        // run changes nothing in the branch's WTF folder.
        EnsureNoClient(root);
        string config = Path.Combine(
            ClientBuildProfiles.BranchDirectory(root),
            "WTF", options.GetValueForOption(LaunchOptions.GameConfig));

        // Only install and repair write the locale into the config; other commands only read it
        // back below.
        if (command is "install" or "repair")
        {
            ClientLocale.EnsureConfigured(
                config,
                options.GetValueForOption(LaunchOptions.Locale),
                options.GetValueForOption(LaunchOptions.BgsPortal),
                false);
        }

        string? locale = options.GetValueForOption(LaunchOptions.Locale);
        // Without --locale the text locale comes from the existing config; if neither source has
        // one, the command stops before any helper is started.
        if (string.IsNullOrWhiteSpace(locale) && File.Exists(config))
            locale = ClientLocale.ReadValue(File.ReadAllText(config), "textLocale");
        if (string.IsNullOrWhiteSpace(locale))
            throw new ArgumentException(
                "Choose a language with --locale (for example ruRU) before " +
                "calculating an installation.");

        // An explicit --locale is used for audio too; otherwise audioLocale is read from the
        // config, or the text locale is reused when there is no config file.
        string? audio = !string.IsNullOrWhiteSpace(
                options.GetValueForOption(LaunchOptions.Locale))
            ? locale
            : File.Exists(config)
                ? ClientLocale.ReadValue(File.ReadAllText(config), "audioLocale")
                : locale;
        // enGB is sent as enUS and duplicates are dropped, so textLocale ruRU with audioLocale
        // enGB gives "ruRU,enUS", and ruRU for both gives "ruRU".
        locale = string.Join(",", new[] { locale, audio }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s!.Equals("enGB", StringComparison.OrdinalIgnoreCase) ? "enUS" : s)
            .Distinct(StringComparer.OrdinalIgnoreCase));

        string helper = EmbeddedCasc.Resolve();
        // Either pending folder under .forever triggers a recover run before the repair itself.
        if (command == "repair" &&
            (Directory.Exists(Path.Combine(root, ".forever", "pending")) ||
             Directory.Exists(Path.Combine(root, ".forever", "client-pending"))))
        {
            Console.WriteLine("Recovering interrupted CASC metadata before repair...");
            var recoveryInfo = new ProcessStartInfo(helper)
            { UseShellExecute = false, CreateNoWindow = true };
            foreach (string argument in new[] { "recover", "--root", root })
                recoveryInfo.ArgumentList.Add(argument);
            using Process recovery = Process.Start(recoveryInfo) ??
                throw new IOException("Cannot start CASC metadata recovery.");
            // This wait ignores the cancellation token, so the exit code is always read after the
            // recovery process has ended.
            await recovery.WaitForExitAsync(CancellationToken.None);
            if (recovery.ExitCode != 0) return recovery.ExitCode;
        }
        // All three streams are redirected so that the worker's output can be forwarded and
        // console input piped to it below.
        var info = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The Mbps limit is formatted with the invariant culture, so 2.5 is passed as "2.5" even
        // under a culture such as ruRU that uses a comma.
        foreach (string argument in new[]
        {
            command, "--root", root, "--locale", locale,
            "--region", options.GetValueForOption(LaunchOptions.CdnRegion).ToLowerInvariant(),
            "--connections", options.GetValueForOption(LaunchOptions.Connections).ToString(),
            "--limit-mbps", options.GetValueForOption(LaunchOptions.LimitMbps)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--stage", options.GetValueForOption(LaunchOptions.DownloadStage)
        })
            info.ArgumentList.Add(argument);

        AddOptional(info, "--versions-url",
            options.GetValueForOption(LaunchOptions.VersionUrl));
        AddOptional(info, "--cdns-url",
            options.GetValueForOption(LaunchOptions.CdnsUrl));
        if (options.GetValueForOption(LaunchOptions.RefreshPlan))
            info.ArgumentList.Add("--refresh-plan");
        if (options.GetValueForOption(LaunchOptions.HighResolution))
            info.ArgumentList.Add("--high-resolution");

        using Process process = Process.Start(info) ??
            throw new IOException("Cannot start CASC worker.");
        Task stdout = WorkerOutput.ForwardAsync(process.StandardOutput, Console.Out);
        Task stderr = WorkerOutput.ForwardAsync(process.StandardError, Console.Error);
        // Fire-and-forget loop that copies console lines to the worker until console input ends;
        // write errors, such as after the worker has exited, are swallowed so they cannot fault
        // the run.
        _ = Task.Run(async () =>
        {
            try
            {
                while (await Console.In.ReadLineAsync() is { } line)
                {
                    await process.StandardInput.WriteLineAsync(line);
                    await process.StandardInput.FlushAsync();
                }
            }
            catch (Exception) { }
        });
        await process.WaitForExitAsync(CancellationToken.None);
        // Awaiting both forwarders after exit makes sure all buffered output reaches the console
        // before the exit code is returned.
        await Task.WhenAll(stdout, stderr);
        return process.ExitCode;
    }

    internal static void EnsureNoClient(string root)
    {
        // The trailing separator keeps a root of C:\Game from matching a client in C:\Games\...,
        // since the prefix check would be C:\Game\.
        string target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) +
            Path.DirectorySeparatorChar;
        foreach (Process process in Process.GetProcesses()
            .Where(p => p.ProcessName.StartsWith("Wow", StringComparison.OrdinalIgnoreCase)))
        {
            using (process)
            {
                string? current;
                // Reading MainModule can throw for processes the launcher cannot inspect; such a
                // process is treated as blocking rather than ignored.
                try { current = process.MainModule?.FileName; }
                catch { throw new InvalidOperationException(
                    "Cannot identify a running WoW client. Close it before " +
                    "maintaining CASC."); }
                // A process with no module path also blocks, because it cannot be shown to belong
                // to a different installation.
                if (current is null || current.StartsWith(target,
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "Close the WoW client from this installation before " +
                        "downloading or repairing data.");
            }
        }
    }

    private static void AddOptional(ProcessStartInfo info, string name, string? value)
    {
        // Blank values add nothing; any other value must be an absolute HTTPS URL, or the run
        // stops before the helper starts.
        if (string.IsNullOrWhiteSpace(value)) return;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException(name + " must be an HTTPS metadata URL.");
        info.ArgumentList.Add(name);
        info.ArgumentList.Add(value);
    }

    internal static string[] Menu(string[] arguments)
    {
        // Given arguments or redirected input skip the menu and pass the arguments through
        // unchanged.
        if (arguments.Length > 0 || Console.IsInputRedirected) return arguments;
        Console.WriteLine(
            "1. Play / Играть\n" +
            "2. Check version / Проверить версию\n" +
            "3. Install or resume / Скачать или продолжить\n" +
            "4. Repair / Восстановить\n" +
            "5. Choose language / Выбрать язык\n" +
            "6. Calculate download / Рассчитать загрузку\n" +
            "0. Exit / Выход");
        Console.Write("Choose / Выберите: ");
        string? choice = Console.ReadLine()?.Trim();
        if (choice is "3" or "4")
        {
            Console.Write(
                "1. Bootstrap / Начальная загрузка (streaming)\n" +
                "2. All data / Все данные\n" +
                "Stage [1]: ");
            // Any answer other than "2", including an empty line, selects the critical stage.
            string stage = Console.ReadLine()?.Trim() == "2" ? "all" : "critical";
            Console.Write("Download workers / Потоки [8]: ");
            string connections = Console.ReadLine()?.Trim() ?? "";
            // Empty answers fall back to 8 workers and a limit of 0; other text is passed on as
            // typed.
            if (string.IsNullOrEmpty(connections)) connections = "8";
            Console.Write("Total Mbps limit / Общий лимит Мбит/с [0 = unlimited]: ");
            string limit = Console.ReadLine()?.Trim() ?? "";
            if (string.IsNullOrEmpty(limit)) limit = "0";
            return new[]
            {
                choice == "3" ? "--install" : "--repair",
                "--download-stage", stage, "--connections", connections,
                "--limit-mbps", limit
            };
        }
        // Choice "1" returns no arguments; empty, unknown or end-of-input answers all map to
        // --exit.
        return choice switch
        {
            "1" => [],
            "2" => ["--check-updates"],
            "3" => ["--install"],
            "4" => ["--repair"],
            "5" => ["--choose-locale"],
            "6" => ["--plan-update"],
            _ => ["--exit"]
        };
    }
}
