/*
 * Validates a client installation's startup metadata against a verified build profile, and can
 * rewrite the flavor file under the store lock when a flavor rewrite alone can cure the problems
 * found. Inspect checks the executable location, pending-activation markers, the pipe-separated
 * .build.info table, the two MD5-addressed config files it references, and .flavor.info. It
 * records each failure as an issue instead of stopping, and the config stages run only when the
 * build-info stage produced keys. Every read goes through ReadBytes, which first runs
 * CheckOwnedPath so that no path leaves the root or passes through a reparse point. RequireValid
 * and RepairFlavorIfSafe build on Inspect; the repair inspects again after taking the lock and
 * once more after writing.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixtenor.Game.Launcher;

internal static class ClientInstallationMetadata
{
    /// <summary>
    /// Product code that the active build-info row, the build config's build-uid field and the only
    /// flavor row must each equal.
    /// </summary>
    internal const string Product = "wow_classic_beta";
    /// <summary>
    /// Exact text a repaired flavor file receives: a one-column STRING:0 header and a single
    /// Product row, each ending in a newline, which ParseTable reads back as two lines after
    /// trimming.
    /// </summary>
    internal const string CanonicalFlavor = "Product Flavor!STRING:0\n" + Product + "\n";
    /// <summary>
    /// Emits no byte order mark and throws on invalid bytes, so Decode raises
    /// DecoderFallbackException for malformed input, and IsReadError counts that as a read failure.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Second accepted build-name form; with profile version 1.2.3.45678 and Build 45678, the name
    /// WOW-45678patch1.2.3_ForeverBeta passes because both captured groups match.
    /// </summary>
    private static readonly Regex BuildName = new(@"^WOW-(?<build>[0-9]+)patch(?<version>[0-9]+\.[0-9]+\.[0-9]+)_ForeverBeta$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A header cell is name!TYPE:size, with a name free of '!' and '|'; RequireColumn later
    /// compares the whole cell text, so the size must also be the one the caller expects.
    /// </summary>
    private static readonly Regex HeaderField = new(@"^(?<name>[^!|]+)!(?<type>STRING|DEC|HEX):(?<size>[0-9]+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Byte caps used with ReadBytes: 256 KiB for the two table files and 4 MiB for hashed configs.
    /// </summary>
    private const int MetadataLimit = 262144, ConfigLimit = 4 * 1024 * 1024;

    /// <summary>
    /// Data and I/O errors become issues rather than exceptions; the build and CDN keys are
    /// returned only if .build.info parsed and matched the profile, and are null otherwise.
    /// </summary>
    internal static ClientMetadataInspection Inspect(string root, string exePath, ClientBuildProfile verifiedProfile)
    {
        ArgumentNullException.ThrowIfNull(verifiedProfile);
        // Full path with no trailing separator, so SamePath and GetRelativePath compare like with
        // like.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        exePath = Path.GetFullPath(exePath);
        var issues = new List<ClientMetadataIssue>();
        string? buildConfigKey = null, cdnConfigKey = null;
        var clientDirectory = Path.GetDirectoryName(exePath);
        // The executable must have the expected file name and sit directly in root or in
        // root/_classic_beta_; otherwise the method returns at once with this single issue,
        // because the flavor file is later looked up beside the executable.
        if (!Path.GetFileName(exePath).Equals("WowB.exe", StringComparison.OrdinalIgnoreCase) || (!SamePath(clientDirectory, root) && !SamePath(clientDirectory, Path.Combine(root, "_classic_beta_"))))
            return new(new[] { new ClientMetadataIssue(ClientMetadataProblem.InvalidExecutablePath, exePath, "WowB.exe must belong to the selected root or its _classic_beta_ branch.") }, null, null);
        // The ownership check runs before the existence test, so a link or a wrong-type component
        // is reported as UnsafePath, while a plainly absent executable becomes MissingExecutable.
        try { CheckOwnedPath(root, exePath); if (!File.Exists(exePath)) issues.Add(new(ClientMetadataProblem.MissingExecutable, exePath, "The client executable is absent.")); }
        catch (UnsafeMetadataPathException ex) { issues.Add(new(ClientMetadataProblem.UnsafePath, exePath, ex.Message, false)); }
        catch (Exception ex) when (IsReadError(ex)) { issues.Add(new(ClientMetadataProblem.InvalidExecutablePath, exePath, ex.Message)); }
        // A directory or a file at either marker path counts as an unfinished activation.
        foreach (var pending in new[] { Path.Combine(root, ".forever", "pending"), Path.Combine(root, ".forever", "client-pending") })
            if (Directory.Exists(pending) || File.Exists(pending)) issues.Add(new(ClientMetadataProblem.PendingActivation, pending, "An interrupted client activation must be recovered before launch.", false));
        var build = Path.Combine(root, ".build.info");
        try
        {
            // Each required column must exist with exactly this type and size; RequireColumn
            // otherwise throws InvalidDataException, which the InvalidBuildInfo handler below
            // records.
            var t = ParseTable(ReadText(root, build, MetadataLimit)); int active = RequireColumn(t.Header, "Active", "DEC:1"), product = RequireColumn(t.Header, "Product", "STRING:0"), versionColumn = RequireColumn(t.Header, "Version", "STRING:0"), buildKey = RequireColumn(t.Header, "Build Key", "HEX:16"), cdnKey = RequireColumn(t.Header, "CDN Key", "HEX:16");
            // Checked on every row, not only this product's, so a value such as 2 on any row
            // invalidates the whole file.
            if (t.Rows.Any(r => r[active] is not ("0" or "1"))) throw new InvalidDataException("Active must be either 0 or 1.");
            var activeRows = t.Rows.Where(r => r[active] == "1" && r[product] == Product).ToArray();
            // Zero matching rows and two or more are both rejected; two active rows for the
            // product produce "found 2".
            if (activeRows.Length != 1) throw new InvalidDataException($"Expected exactly one active {Product} row; found {activeRows.Length}.");
            var row = activeRows[0];
            // Ordinal comparison of the whole version string, with no normalization of its
            // components.
            if (!row[versionColumn].Equals(verifiedProfile.Version, StringComparison.Ordinal)) throw new InvalidDataException($"Active version '{row[versionColumn]}' does not match verified WowB.exe {verifiedProfile.Version}.");
            // If the CDN key fails here, the build key has already been assigned, so the
            // build-config stage still runs while the CDN stage is skipped.
            buildConfigKey = RequireHash(row[buildKey], "Build Key"); cdnConfigKey = RequireHash(row[cdnKey], "CDN Key");
        }
        catch (FileNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingBuildInfo, build, "The client build metadata is absent.")); }
        catch (DirectoryNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingBuildInfo, build, "The client build metadata is absent.")); }
        catch (UnsafeMetadataPathException ex) { issues.Add(new(ClientMetadataProblem.UnsafePath, build, ex.Message, false)); }
        catch (Exception ex) when (IsReadError(ex)) { issues.Add(new(ClientMetadataProblem.InvalidBuildInfo, build, ex.Message)); }
        if (buildConfigKey != null)
        {
            // A key beginning abcd maps to root/Data/config/ab/cd/<key>.
            var path = ConfigPath(root, buildConfigKey);
            // The config must hash to its key, contain exactly one build-name and one build-uid,
            // and have build-uid equal to Product; build-name must equal the profile version
            // verbatim or match BuildName with the profile's Build number and its first three
            // version components.
            try { var text = ReadHashedConfig(root, path, buildConfigKey); var buildName = ConfigValue(text, "build-name"); var product = ConfigValue(text, "build-uid"); if (product != Product) throw new InvalidDataException($"Build configuration product '{product}' is not {Product}."); var m = BuildName.Match(buildName); var version = Version.Parse(verifiedProfile.Version); var expectedVersion = $"{version.Major}.{version.Minor}.{version.Build}"; if (buildName != verifiedProfile.Version && !(m.Success && m.Groups["build"].Value == verifiedProfile.Build.ToString(CultureInfo.InvariantCulture) && m.Groups["version"].Value == expectedVersion)) throw new InvalidDataException($"Build configuration name '{buildName}' does not match verified WowB.exe {verifiedProfile.Version}."); }
            catch (FileNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingBuildConfig, path, "The referenced build configuration is absent.")); }
            catch (DirectoryNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingBuildConfig, path, "The referenced build configuration is absent.")); }
            catch (UnsafeMetadataPathException ex) { issues.Add(new(ClientMetadataProblem.UnsafePath, path, ex.Message, false)); }
            catch (Exception ex) when (IsReadError(ex)) { issues.Add(new(ClientMetadataProblem.InvalidBuildConfig, path, ex.Message)); }
        }
        // The CDN config is only checked for size, a matching MD5 and nonempty text; its fields
        // are not read.
        if (cdnConfigKey != null) { var path = ConfigPath(root, cdnConfigKey); try { ReadHashedConfig(root, path, cdnConfigKey); } catch (FileNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingCdnConfig, path, "The referenced CDN configuration is absent.")); } catch (DirectoryNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingCdnConfig, path, "The referenced CDN configuration is absent.")); } catch (UnsafeMetadataPathException ex) { issues.Add(new(ClientMetadataProblem.UnsafePath, path, ex.Message, false)); } catch (Exception ex) when (IsReadError(ex)) { issues.Add(new(ClientMetadataProblem.InvalidCdnConfig, path, ex.Message)); } }
        // The flavor file lives beside the executable, so it sits in root or in the _classic_beta_
        // branch depending on where the executable was found.
        var flavor = Path.Combine(clientDirectory!, ".flavor.info");
        try
        {
            var flavorText = ReadText(root, flavor, MetadataLimit);
            // The inner handler keeps parse failures apart from I/O failures; the table must have
            // one column and one row, and that row must equal Product.
            try { var t = ParseTable(flavorText); int c = RequireColumn(t.Header, "Product Flavor", "STRING:0"); if (t.Header.Length != 1 || t.Rows.Length != 1 || t.Rows[0][c] != Product) throw new InvalidDataException("Expected one Product Flavor row containing wow_classic_beta."); }
            catch (InvalidDataException ex) { issues.Add(new(ClientMetadataProblem.InvalidFlavor, flavor, ex.Message, true)); }
        }
        catch (FileNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingFlavor, flavor, "The product flavor metadata is absent.", true)); }
        catch (DirectoryNotFoundException) { issues.Add(new(ClientMetadataProblem.MissingFlavor, flavor, "The product flavor metadata is absent.", true)); }
        catch (DecoderFallbackException ex) { issues.Add(new(ClientMetadataProblem.InvalidFlavor, flavor, ex.Message, true)); }
        catch (UnsafeMetadataPathException ex) { issues.Add(new(ClientMetadataProblem.UnsafePath, flavor, ex.Message, false)); }
        catch (Exception ex) when (IsReadError(ex)) { issues.Add(new(ClientMetadataProblem.InvalidFlavor, flavor, ex.Message)); }
        return new(issues.ToArray(), buildConfigKey, cdnConfigKey);
    }

    /// <summary>
    /// Throws one combined message when the inspection has any issue; otherwise returns the
    /// inspection so the caller can use the extracted keys.
    /// </summary>
    internal static ClientMetadataInspection RequireValid(string root, string exePath, ClientBuildProfile verifiedProfile) { var result = Inspect(root, exePath, verifiedProfile); if (!result.IsValid) throw InvalidInstallation(result); return result; }

    /// <summary>
    /// Returns false when the installation is already valid and true after writing a canonical
    /// flavor file and revalidating; it throws when an issue exists that a flavor rewrite cannot
    /// cure.
    /// </summary>
    internal static bool RepairFlavorIfSafe(string root, string exePath, ClientBuildProfile verifiedProfile, Action<string>? log = null)
    {
        var current = Inspect(root, exePath, verifiedProfile);
        if (current.IsValid) return false;
        if (!current.CanRepairFlavor) throw InvalidInstallation(current);
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        // Held until the method returns; the lock file is opened with no sharing, so a concurrent
        // updater holding it makes AcquireStoreLock throw.
        using var storeLock = AcquireStoreLock(root);
        // Inspected again under the lock because the files may have changed between the unlocked
        // check and acquiring the lock.
        current = Inspect(root, exePath, verifiedProfile);
        if (current.IsValid) return false;
        if (!current.CanRepairFlavor) throw InvalidInstallation(current);
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exePath))!, ".flavor.info");
        CheckOwnedPath(root, path);
        var preexisting = File.Exists(path);
        if (preexisting) ReadBytes(root, path, MetadataLimit); // Verify lexical ownership before creating the backup directory.
        var backupDir = Path.Combine(root, ".forever", "metadata-backups");
        // Checking a child name makes metadata-backups a directory component of the check, so a
        // link or a plain file at that name is rejected before anything is created there.
        CheckOwnedPath(root, Path.Combine(backupDir, "probe"));
        // The backup directory is needed only when File.Replace will move an existing file aside.
        if (preexisting) Directory.CreateDirectory(backupDir);
        // A new compact GUID makes the temp and backup names unique, so the CreateNew open below
        // fails instead of reusing a leftover file.
        var id = Guid.NewGuid().ToString("N");
        var backup = Path.Combine(backupDir, "flavor-info-" + id + ".bak");
        var temp = path + "." + id + ".tmp";
        CheckOwnedPath(root, temp);
        CheckOwnedPath(root, backup);
        try
        {
            // CreateNew with no sharing refuses an existing temp path, and Flush(true) forces the
            // bytes to disk before the swap.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(StrictUtf8.GetBytes(CanonicalFlavor));
                stream.Flush(true);
            }
            // Ownership is checked again just before the swap, which narrows the window since the
            // earlier checks.
            CheckOwnedPath(root, path);
            CheckOwnedPath(root, backup);
            // File.Replace swaps in the temp file and keeps the old content as the backup; with no
            // earlier file, a plain move is enough.
            if (preexisting) File.Replace(temp, path, backup);
            else File.Move(temp, path);
            log?.Invoke(preexisting ? "Corrected .flavor.info; previous metadata saved to " + backup : "Created missing .flavor.info: " + path);
            // If any other issue remains this throws, even though the new flavor file is already
            // in place.
            RequireValid(root, exePath, verifiedProfile);
            return true;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Ownership is checked before and after creating .forever, so a link that appears there in
    /// between is still caught.
    /// </summary>
    private static FileStream AcquireStoreLock(string root)
    {
        var path = Path.Combine(root, ".forever", "updater.lock");
        CheckOwnedPath(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        CheckOwnedPath(root, path);
        // OpenOrCreate with FileShare.None makes the returned stream an exclusive lock for as long
        // as the caller keeps it open.
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException exception) { throw new IOException("Cannot acquire client updater.lock; another updater may be using this client store. Finish or pause that operation before repairing startup metadata.", exception); }
    }

    private static InvalidDataException InvalidInstallation(ClientMetadataInspection inspection) => new("Client startup metadata is inconsistent. Use Check and repair; the launcher will not launch mismatched client data." + Environment.NewLine + inspection.TechnicalDetails);

    /// <summary>
    /// Trailing separators are ignored, and case counts only off Windows; on Windows C:\a\ and c:\A
    /// compare equal.
    /// </summary>
    private static bool SamePath(string? left, string right) => string.Equals(Path.TrimEndingDirectorySeparator(left!), Path.TrimEndingDirectorySeparator(right), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// These exceptions are the ones Inspect's handlers turn into issues; any other exception
    /// reaches the caller.
    /// </summary>
    private static bool IsReadError(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException or DecoderFallbackException;

    /// <summary>
    /// Accepts exactly 32 hex digits in either case and returns them lowercased; 31 digits, or a
    /// single non-hex character, throws.
    /// </summary>
    private static string RequireHash(string text, string name) { if (text.Length != 32 || !text.All(Uri.IsHexDigit)) throw new InvalidDataException(name + " must be a 32-character MD5 key."); return text.ToLowerInvariant(); }
    /// <summary>
    /// Two-level fan-out by the first two and the next two characters of the key.
    /// </summary>
    private static string ConfigPath(string root, string key) => Path.Combine([root, "Data", "config", key[..2], key.Substring(2, 2), key]);
    private static string ReadHashedConfig(string root, string path, string key)
    {
        var bytes = ReadBytes(root, path, ConfigLimit);
        // The MD5 covers the raw bytes, including any byte order mark; the comparison ignores case
        // because ToHexString returns uppercase.
        if (!Convert.ToHexString(MD5.HashData(bytes)).Equals(key, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Config MD5 mismatch for " + key + ".");
        var text = Decode(bytes);
        // Also rejects a zero-length file, which ReadBytes returns as an empty array.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The configuration is empty.");
        return text;
    }
    /// <summary>
    /// Skips blank lines and lines starting with #; the field must appear exactly once with a
    /// nonempty value, so two build-name lines throw.
    /// </summary>
    private static string ConfigValue(string text, string name)
    {
        var values = new List<string>();
        // Only the first '=' splits a line, so a value may itself contain '='.
        foreach (var raw in text.Split('\n')) { var line = raw.Trim(); if (line.Length == 0 || line.StartsWith('#')) continue; var i = line.IndexOf('='); if (i >= 0 && line[..i].Trim() == name) values.Add(line[(i + 1)..].Trim()); }
        if (values.Count != 1 || values[0].Length == 0) throw new InvalidDataException("Expected exactly one nonempty " + name + " configuration field.");
        return values[0];
    }
    private static (string[] Header, string[][] Rows) ParseTable(string text)
    {
        // CRLF becomes LF and trailing newlines are dropped; a header plus at least one row is
        // required.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).TrimEnd('\n').Split('\n');
        // A lone carriage return or a NUL left after normalization rejects the whole table.
        if (lines.Length < 2 || lines.Any(l => l.Contains('\r') || l.Contains('\0'))) throw new InvalidDataException("Invalid BPSV header or rows.");
        var header = lines[0].Split('|'); var names = new HashSet<string>(StringComparer.Ordinal);
        // Names must be unique, compared ordinally; the header A!DEC:1|A!HEX:16 fails on its
        // second cell.
        foreach (var h in header) { var m = HeaderField.Match(h); if (!m.Success || !names.Add(m.Groups["name"].Value)) throw new InvalidDataException("Malformed or duplicate BPSV column: " + h); }
        // Every row must have as many cells as the header, so the column indexes that
        // RequireColumn returns are always in range.
        var rows = lines.Skip(1).Select(l => l.Split('|')).ToArray(); if (rows.Any(r => r.Length != header.Length)) throw new InvalidDataException("BPSV row width does not match its header.");
        return (header, rows);
    }
    private static int RequireColumn(string[] header, string name, string type)
    {
        // Matches name!type exactly, so Active!DEC:2 does not satisfy a request for DEC:1.
        int i = Array.FindIndex(header, h => h == name + "!" + type);
        if (i < 0) throw new InvalidDataException($"Missing or incorrectly typed BPSV column {name}!{type}.");
        return i;
    }
    private static string ReadText(string root, string path, int limit) => Decode(ReadBytes(root, path, limit));
    private static string Decode(byte[] bytes)
    {
        // Skips a leading UTF-8 byte order mark before strict decoding.
        int o = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xef, 0xbb, 0xbf]) ? 3 : 0;
        return StrictUtf8.GetString(bytes, o, bytes.Length - o);
    }
    /// <summary>
    /// Checks ownership before opening; an empty file yields an empty array and a file longer than
    /// limit throws InvalidDataException.
    /// </summary>
    private static byte[] ReadBytes(string root, string path, int limit)
    {
        CheckOwnedPath(root, path);
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (s.Length == 0) return Array.Empty<byte>();
        if (s.Length > limit) throw new InvalidDataException($"Metadata exceeds the {limit}-byte safety limit.");
        // ReadExactly fills the whole buffer or throws EndOfStreamException, an IOException, if
        // the file shrinks during the read.
        var bytes = new byte[checked((int)s.Length)]; s.ReadExactly(bytes); return bytes;
    }
    private static void CheckOwnedPath(string root, string path)
    {
        var rel = Path.GetRelativePath(root, path);
        // A result of .. alone or beginning with ..\ escapes root, and a rooted result points to
        // another drive or root.
        if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new UnsafeMetadataPathException("Metadata path is outside the selected client root.");
        // Existing ancestors must not be reparse points and the final existing component must have the expected file/directory type.
        var current = root; CheckRegularPath(current, true);
        // Each earlier component must be a directory, and the last one, if it exists, must be a
        // file.
        var parts = rel.Split(Path.DirectorySeparatorChar); for (int i = 0; i < parts.Length; i++) { current = Path.Combine(current, parts[i]); CheckRegularPath(current, i < parts.Length - 1); }
    }
    private static void CheckRegularPath(string path, bool directory)
    {
        // A missing component passes, so files that are about to be created can still be checked.
        FileAttributes attrs; try { attrs = File.GetAttributes(path); } catch (FileNotFoundException) { return; } catch (DirectoryNotFoundException) { return; }
        if (attrs.HasFlag(FileAttributes.ReparsePoint)) throw new UnsafeMetadataPathException("Metadata paths cannot be symbolic links or junctions: " + path);
        if (attrs.HasFlag(FileAttributes.Directory) != directory) throw new UnsafeMetadataPathException("Metadata path has the wrong file/directory type: " + path);
    }
    private sealed class UnsafeMetadataPathException(string message) : IOException(message);
}
