/*
 * Reports how a local installation compares with the published build and supplies the parsing and
 * path helpers the maintenance code shares. PrintAsync reads the active row of the root's
 * .build.info and checks the local build and CDN config files by MD5 against their names. It then
 * downloads the versions and cdns tables over HTTPS and prints whether the published build number
 * is higher, lower or equal. Local and remote tables both go through ParseBpsv, which turns
 * pipe-separated text into case-insensitive column dictionaries. PrintAsync only prints and writes
 * no files.
 */
namespace Ixtenor.Game.Launcher;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Runtime.CompilerServices;

internal static class CascUpdateStatus
{
    private const string VersionsUrl = "https://metadata.example/beta/versions";
    private const string CdnsUrl = "https://metadata.example/beta/cdns";

    internal static async Task PrintAsync(
        string gamePath,
        string region,
        string? versionsUrl,
        string? cdnsUrl)
    {
        string root = ResolveInstallRoot(gamePath);
        string buildInfo = Path.Combine(root, ".build.info");
        Console.WriteLine($"Install: {root}");
        // Without .build.info the method returns before any network request is made.
        if (!File.Exists(buildInfo))
        {
            Console.WriteLine("No .build.info found. This installation cannot be identified yet.");
            return;
        }

        // Throws unless exactly one active row for the product exists, so a mixed or empty build
        // file stops the report here.
        var local = ActiveForeverBuild(File.ReadAllText(buildInfo, Encoding.UTF8));
        Console.WriteLine($"Installed: {local.GetValueOrDefault("Version", "unknown")}");
        PrintConfigStatus(root, "Build Key", local);
        PrintConfigStatus(root, "CDN Key", local);

        // Blank overrides fall back to the defaults; both URLs must then be absolute HTTPS or
        // nothing is fetched.
        versionsUrl = string.IsNullOrWhiteSpace(versionsUrl) ? VersionsUrl : versionsUrl;
        cdnsUrl = string.IsNullOrWhiteSpace(cdnsUrl) ? CdnsUrl : cdnsUrl;
        if (!Uri.TryCreate(versionsUrl, UriKind.Absolute, out Uri? versionsUri) ||
            versionsUri.Scheme != Uri.UriSchemeHttps ||
            !Uri.TryCreate(cdnsUrl, UriKind.Absolute, out Uri? cdnsUri) ||
            cdnsUri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Version and CDN metadata URLs must use HTTPS.");

        // Each request is limited to 12 seconds; timeouts and HTTP errors propagate out of the
        // method.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        var versions = ParseBpsv(await http.GetStringAsync(versionsUri));
        var cdns = ParseBpsv(await http.GetStringAsync(cdnsUri));
        // A blank region becomes "eu"; it is matched case-insensitively against Region in versions
        // and Name in cdns, and the first matching row wins.
        string normalizedRegion = string.IsNullOrWhiteSpace(region) ? "eu" : region;
        var remote = versions.FirstOrDefault(row =>
            row.GetValueOrDefault("Region")?.Equals(normalizedRegion,
                StringComparison.OrdinalIgnoreCase) == true) ??
            throw new InvalidDataException($"Region '{normalizedRegion}' is absent from the versions response.");
        var remoteCdn = cdns.FirstOrDefault(row =>
            row.GetValueOrDefault("Name")?.Equals(normalizedRegion,
                StringComparison.OrdinalIgnoreCase) == true) ??
            throw new InvalidDataException($"Region '{normalizedRegion}' is absent from the cdns response.");

        string? buildId = remote.GetValueOrDefault("BuildId");
        if (!int.TryParse(buildId, out int remoteBuild))
            throw new InvalidDataException("The versions response has no valid BuildId.");
        Console.WriteLine(
            $"Published ({normalizedRegion.ToLowerInvariant()}): " +
            $"{remote.GetValueOrDefault("VersionsName", buildId)}");
        Console.WriteLine($"CDN hosts: {remoteCdn.GetValueOrDefault("Hosts", "unknown")}");

        // The local build number is the last dotted part of Version, so "1.15.2.54092" gives
        // 54092; with a published BuildId of 54100 the newer-build message is printed.
        if (int.TryParse(local.GetValueOrDefault("Version")?.Split('.').LastOrDefault(),
            out int localBuild))
        {
            if (remoteBuild > localBuild)
                Console.WriteLine("New build available. Installation is a manual action; no files were changed.");
            else if (remoteBuild < localBuild)
                Console.WriteLine("Installed build is newer than the published build. No files were changed.");
            else
            {
                Console.WriteLine("Build number is current. CASC content integrity is not yet verified.");
                // At an equal build number, a differing build or CDN config key is only reported
                // and never applied.
                if (!string.Equals(local.GetValueOrDefault("Build Key"),
                        remote.GetValueOrDefault("BuildConfig"), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(local.GetValueOrDefault("CDN Key"),
                        remote.GetValueOrDefault("CDNConfig"), StringComparison.OrdinalIgnoreCase))
                    Console.WriteLine("Published build/CDN config keys differ from local .build.info. No metadata was switched.");
            }
        }
        else
            Console.WriteLine("Cannot compare build numbers. No files were changed.");

        Console.WriteLine("Use --plan-update to calculate content, --install to download/resume, or --repair to verify and restore data.");
    }

    internal static string ResolveInstallRoot(string gamePath)
    {
        // A blank path uses the launcher's own directory.
        string root = Path.GetFullPath(string.IsNullOrWhiteSpace(gamePath)
            ? AppContext.BaseDirectory : gamePath);
        if (File.Exists(Path.Combine(root, ".build.info"))) return root;
        // A root without .build.info whose last folder has this branch name resolves to its
        // parent, so D:\Game\_classic_beta_\ becomes D:\Game.
        if (Path.GetFileName(Path.TrimEndingDirectorySeparator(root))
            .Equals("_classic_beta_", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(root));
            if (parent is not null) return parent.FullName;
        }
        return root;
    }

    private static void PrintConfigStatus(
        string root,
        string field,
        Dictionary<string, string> local)
    {
        string? hash = local.GetValueOrDefault(field);
        // The key must be exactly 32 hex digits, the length of an MD5 hash in hex.
        if (hash is null || hash.Length != 32 || !hash.All(Uri.IsHexDigit))
        {
            Console.WriteLine($"{field}: missing or invalid in .build.info");
            return;
        }
        hash = hash.ToLowerInvariant();
        // Configs live in two levels of folders named after the first four hex digits, so key
        // 0123ab... is read from Data/config/01/23/0123ab....
        string path = Path.Combine(root, "Data", "config", hash[..2], hash[2..4], hash);
        if (!File.Exists(path))
        {
            Console.WriteLine($"{field}: missing local config {hash}");
            return;
        }
        using FileStream stream = File.OpenRead(path);
        // The file is valid only when the MD5 of its contents equals its own name, compared
        // case-insensitively.
        string actual = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(stream));
        Console.WriteLine(
            $"{field}: {(actual.Equals(hash, StringComparison.OrdinalIgnoreCase) ? "valid" : "HASH MISMATCH")} {hash}");
    }

    internal static List<Dictionary<string, string>> ParseBpsv(string text)
    {
        // A leading byte-order mark is removed, and blank lines and lines starting with # are
        // dropped before the header is chosen.
        var lines = text.TrimStart('\uFEFF').Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith('#'))
            .ToArray();
        // A header alone is rejected, so at least one data row is required.
        if (lines.Length < 2) throw new InvalidDataException("BPSV response has no data rows.");
        // Type suffixes after '!' are stripped, so a header field "Region!STRING:0" becomes the
        // column "Region".
        var header = lines[0].Split('|').Select(field => field.Split('!')[0]).ToArray();
        if (header.Any(string.IsNullOrWhiteSpace) ||
            header.Distinct(StringComparer.OrdinalIgnoreCase).Count() != header.Length)
            throw new InvalidDataException("BPSV header has empty or duplicate columns.");
        var rows = new List<Dictionary<string, string>>();
        foreach (string line in lines.Skip(1))
        {
            var values = line.Split('|');
            // Every row must have exactly as many fields as the header; no row is padded or
            // truncated.
            if (values.Length != header.Length)
                throw new InvalidDataException("BPSV row has a different column count.");
            // Column lookups ignore case, and the header check above ensures no two columns
            // collide under this comparer.
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < header.Length; i++) row.Add(header[i], values[i]);
            rows.Add(row);
        }
        return rows;
    }

    internal static Dictionary<string, string> ActiveForeverBuild(string text)
    {
        // Active and Product values are compared exactly and case-sensitively.
        var rows = ParseBpsv(text)
            .Where(row => row.GetValueOrDefault("Active") == "1" &&
                row.GetValueOrDefault("Product") == "wow_classic_beta")
            .ToArray();
        if (rows.Length != 1)
            throw new InvalidDataException(
                ".build.info must contain exactly one active wow_classic_beta build.");
        return rows[0];
    }
}
