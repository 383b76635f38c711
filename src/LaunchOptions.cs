/*
 * Declares each command-line option with its name, default and help text, and gathers them in All,
 * which Program registers on its root command. A parsed value is read back through the same static
 * Option object, so the field itself is the key. The job flags are booleans that RunAsync tests in
 * a fixed order: Exit, CheckUpdates, Install, Repair, PlanUpdate, then ChooseLocale. With none of
 * them set, the launcher plays. When several are given, the earliest in that order wins.
 */
using System.CommandLine;

namespace Ixtenor.Game.Launcher;

/// <summary>The launcher's command-line options; the menu and the messages name them too.</summary>
internal static class LaunchOptions
{
    // An empty path lets ResolveInstallRoot take the launcher's own folder.
    internal static readonly Option<string> GamePath = new("--game-path", () => "",
        "Install root, or its _classic_beta_ folder (default: the launcher's folder).");
    /// <summary>
    /// Program joins this name to _classic_beta_/WTF and also passes it to the client after
    /// -config, so it must stay a name relative to the WTF folder; the default gives
    /// WTF/Config.wtf.
    /// </summary>
    internal static readonly Option<string> GameConfig = new("--config", () => "Config.wtf",
        "Client config file in _classic_beta_/WTF.");
    /// <summary>
    /// Locale and BgsPortal have no default, so they parse to null when left out, and the jobs that
    /// need them must get them another way.
    /// </summary>
    internal static readonly Option<string?> Locale = new("--locale", "Client language, for example ruRU.");
    internal static readonly Option<string?> BgsPortal = new("--portal", "Login address (host:port) for the first launch.");
    internal static readonly Option<string> CdnRegion = new("--region", () => "eu", "CDN region.");
    internal static readonly Option<int> Connections = new("--connections", () => 8, "Download workers.");
    internal static readonly Option<double> LimitMbps = new("--limit-mbps", () => 0, "Total download limit in Mbit/s; 0 is unlimited.");
    internal static readonly Option<string> DownloadStage = new("--download-stage", () => "critical", "Data to download: critical or all.");
    internal static readonly Option<string?> VersionUrl = new("--versions-url", "HTTPS URL of the versions table.");
    internal static readonly Option<string?> CdnsUrl = new("--cdns-url", "HTTPS URL of the cdns table.");
    internal static readonly Option<bool> RefreshPlan = new("--refresh-plan", "Calculate the download plan anew.");
    internal static readonly Option<bool> HighResolution = new("--high-resolution", "Include high-resolution data.");

    internal static readonly Option<bool> CheckUpdates = new("--check-updates", "Compare the installed build with the published one.");
    internal static readonly Option<bool> Install = new("--install", "Install or resume the client data.");
    internal static readonly Option<bool> Repair = new("--repair", "Verify and restore the client data.");
    internal static readonly Option<bool> PlanUpdate = new("--plan-update", "Calculate what a download would fetch.");
    internal static readonly Option<bool> ChooseLocale = new("--choose-locale", "Choose the client's language.");
    internal static readonly Option<bool> Exit = new("--exit", "Do nothing and exit.");

    /// <summary>
    /// Program registers only the options in this array, so an option left out of it is refused as
    /// unknown when given on the command line.
    /// </summary>
    internal static readonly Option[] All =
    [
        GamePath, GameConfig, Locale, BgsPortal, CdnRegion, Connections, LimitMbps, DownloadStage,
        VersionUrl, CdnsUrl, RefreshPlan, HighResolution,
        CheckUpdates, Install, Repair, PlanUpdate, ChooseLocale, Exit,
    ];
}
