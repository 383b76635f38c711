/*
 * Picks a locale from the argument, the stored textLocale or a console prompt, asks for a login
 * portal only when none is stored, and writes Config.wtf back through a temp file. ReadValue,
 * SetValue and FindValueLines share one line-matching pattern, so a key that appears more than
 * once stops both reading and writing.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Ixtenor.Game.Launcher;

/// <summary>Owns the client's locale selection without disturbing unrelated Config.wtf settings.</summary>
internal static class ClientLocale
{
    /// <summary>Native client locale codes and their display names.</summary>
    internal static readonly (string Code, string Name)[] Choices =
    [
        ("ruRU", "Русский"), ("enUS", "English (US)"), ("enGB", "English (EU)"),
        ("deDE", "Deutsch"), ("frFR", "Français"), ("esES", "Español (España)"),
        ("esMX", "Español (América)"), ("ptBR", "Português (Brasil)"),
        ("itIT", "Italiano"), ("koKR", "한국어"), ("zhCN", "简体中文"), ("zhTW", "繁體中文"),
    ];

    /// <summary>Writes or updates textLocale and audioLocale, prompting only when configuration is absent.</summary>
    internal static void EnsureConfigured(string path, string? requested, string? portal, bool forceChoice = false)
    {
        var exists = File.Exists(path);
        var content = exists ? File.ReadAllText(path, Encoding.UTF8) : string.Empty;
        var existing = ReadValue(content, "textLocale");
        var requestedWasSupplied = !string.IsNullOrWhiteSpace(requested);
        // Without forceChoice and without an argument, the stored textLocale is reused and no
        // prompt appears.
        if (!forceChoice && string.IsNullOrWhiteSpace(requested) && !string.IsNullOrWhiteSpace(existing)) requested = existing;
        if (string.IsNullOrWhiteSpace(requested))
        {
            // With redirected input no prompt can be answered, so missing data throws instead of
            // blocking on ReadLine.
            if (Console.IsInputRedirected)
                throw new InvalidOperationException("Client language is missing. Run the launcher interactively or specify --locale ruRU (for example).");
            Console.WriteLine("Choose client language / Выберите язык клиента:");
            for (var i = 0; i < Choices.Length; i++) Console.WriteLine($"  {i + 1}. {Choices[i].Name} ({Choices[i].Code})");
            Console.Write("Language number or code: ");
            var answer = Console.ReadLine()?.Trim();
            // A number from 1 to the count of choices picks by position, and any other answer is
            // treated as a code; 2 gives enUS, and dede then matches deDE case-insensitively.
            requested = int.TryParse(answer, out var n) && n >= 1 && n <= Choices.Length ? Choices[n - 1].Code : answer;
        }
        // FirstOrDefault on a tuple array gives a default tuple whose Code is null when nothing
        // matches, and the next line turns that into an error.
        var locale = Choices.FirstOrDefault(choice => choice.Code.Equals(requested, StringComparison.OrdinalIgnoreCase)).Code;
        if (locale == null) throw new ArgumentException("Unsupported client locale '" + requested + "'.");
        var needsPortal = string.IsNullOrWhiteSpace(ReadValue(content, "portal"));
        if (needsPortal && string.IsNullOrWhiteSpace(portal))
        {
            if (Console.IsInputRedirected) throw new InvalidOperationException("Config.wtf has no login portal. Specify --portal for the first launch.");
            Console.Write("Project login address / Адрес входа проекта (host:port): ");
            portal = Console.ReadLine()?.Trim();
            if (string.IsNullOrWhiteSpace(portal)) throw new ArgumentException("A project login address is required.");
        }
        var updated = SetValue(content, "textLocale", locale);
        // audioLocale follows the text locale when the caller named one, forced a choice, or left
        // audioLocale unset; otherwise a different stored audioLocale is kept.
        if (requestedWasSupplied || forceChoice || string.IsNullOrWhiteSpace(ReadValue(updated, "audioLocale")))
            updated = SetValue(updated, "audioLocale", locale);
        // The portal is written only when missing, so a stored value is never replaced.
        if (needsPortal) updated = SetValue(updated, "portal", portal!);
        // An existing file that needs no change is left untouched, and no language message is
        // printed.
        if (exists && updated == content) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".locale.tmp";
        // Writes UTF-8 without a byte order mark to a sibling temp file, then moves it over the
        // target with overwrite.
        try { File.WriteAllText(temp, updated, new UTF8Encoding(false)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        Console.WriteLine("Client language: " + locale);
    }

    /// <summary>
    /// Returns the quoted value of the single matching SET line, null when there is none, and
    /// throws on duplicates.
    /// </summary>
    internal static string? ReadValue(string content, string name)
    {
        MatchCollection matches = FindValueLines(content, name);
        if (matches.Count > 1) throw new InvalidOperationException("Config.wtf contains more than one " + name + " line.");
        return matches.Count == 1 ? matches[0].Groups[1].Value : null;
    }

    private static string SetValue(string content, string name, string value)
    {
        // Rejects values that would break the quoted single-line form.
        if (value.Contains('"') || value.Contains('\r') || value.Contains('\n')) throw new ArgumentException("Invalid " + name + " value.");
        MatchCollection matches = FindValueLines(content, name);
        if (matches.Count > 1) throw new InvalidOperationException("Config.wtf contains more than one " + name + " line.");
        var line = $"SET {name} \"{value}\"";
        if (matches.Count == 1)
        {
            // Returns the original string when the value already matches, which lets the caller's
            // equality test skip the write.
            if (matches[0].Groups[1].Value.Equals(value, StringComparison.Ordinal)) return content;
            // Replaces only the matched span, so the surrounding lines and their endings stay as
            // they were.
            return content[..matches[0].Index] + line + content[(matches[0].Index + matches[0].Length)..];
        }
        // A new line uses CRLF if the file already contains any, otherwise LF, and existing
        // trailing newlines are collapsed first.
        var eol = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        return content.Length > 0
            ? content.TrimEnd('\r', '\n') + eol + line + eol
            : line + eol;
    }

    /// <summary>
    /// Case-insensitive multiline match of SET name "value" with optional spaces or tabs; the
    /// lookahead allows a trailing CR without consuming it, so a replacement keeps CRLF endings.
    /// </summary>
    private static MatchCollection FindValueLines(string content, string name)
        => Regex.Matches(content, @"^[ \t]*SET[ \t]+" + Regex.Escape(name) + @"[ \t]+""([^""\r\n]*)""[ \t]*(?=\r?$)", RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
