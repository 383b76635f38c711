/*
 * Resolves a locale code from an explicit selection or the OS culture, and serves strings from a
 * JSON catalogue embedded in the assembly. The catalogues load once into a static dictionary and
 * are validated there. A missing or mismatched translation therefore throws when the type is first
 * used, not during a later lookup. Get maps enGB to the enUS catalogue and formats with the
 * locale's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Ixtenor.Game.Launcher;

internal sealed class LauncherText {
  internal const string Automatic = "auto";

  internal string Locale { get; }
  internal CultureInfo Culture { get; }

  internal LauncherText(string selection = Automatic, CultureInfo? osCulture = null) {
    Locale = Resolve(selection, osCulture ?? CultureInfo.CurrentUICulture);
    // The code is language then region with no separator, so deDE becomes de-DE here.
    Culture = CultureInfo.GetCultureInfo(Locale.Insert(2, "-"));
  }

  internal string Get(string key, params object[] arguments) {
    // enGB has no independent catalogue; its baseline translation remains enUS.
    var text = Catalogs[Locale == "enGB" ? "enUS" : Locale][key];
    // Text without arguments is returned unformatted, so literal braces in it are not parsed.
    return arguments.Length == 0 ? text : string.Format(Culture, text, arguments);
  }

  internal static string Resolve(string? selection, CultureInfo osCulture) {
    // An explicit selection overrides the host OS culture.
    if (!string.IsNullOrWhiteSpace(selection) && selection != Automatic) {
      // Code comes back in its canonical casing, so "DEDE" resolves to "deDE"; an unknown
      // selection falls through to the OS culture.
      var requested = ClientLocale.Choices.FirstOrDefault(x =>
        x.Code.Equals(selection, StringComparison.OrdinalIgnoreCase)).Code;
      if (requested is not null) return requested;
    }

    // The first part is the language and the last is taken as region: zh-Hant-TW gives zh and TW,
    // hence zhTW, while a bare "es" has one part and maps to esES.
    var parts = osCulture.Name.Split('-');
    var language = parts[0].ToLowerInvariant();
    var region = parts.LastOrDefault()?.ToUpperInvariant();
    return language switch {
      "ru" => "ruRU",
      "de" => "deDE",
      "fr" => "frFR",
      "it" => "itIT",
      "ko" => "koKR",
      "pt" => "ptBR",
      "zh" => parts.Any(x => x.Equals("Hant", StringComparison.OrdinalIgnoreCase))
                || region is "TW" or "HK" or "MO" ? "zhTW" : "zhCN",
      "es" => region is "ES" or "ES_TRADNL" || parts.Length == 1 ? "esES" : "esMX",
      "en" => region is "GB" or "IE" ? "enGB" : "enUS",
      _ => "enUS",
    };
  }

  private static readonly Dictionary<string, Dictionary<string, string>> Catalogs = LoadCatalogs();

  /// <summary>
  /// enUS serves as the key list because every other catalogue is checked to match it.
  /// </summary>
  internal static IEnumerable<string> Keys => Catalogs["enUS"].Keys;

  private static Dictionary<string, Dictionary<string, string>> LoadCatalogs() {
    using var stream = typeof(LauncherText).Assembly.GetManifestResourceStream("Forever.Launcher.Locales")
      ?? throw new InvalidDataException("Launcher translation resource is missing.");
    var catalogs = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    var keys = catalogs["enUS"].Keys.ToHashSet();
    // enGB is skipped because Get reads the enUS catalogue for it.
    foreach (var choice in ClientLocale.Choices.Where(x => x.Code != "enGB")) {
      if (!catalogs.TryGetValue(choice.Code, out var catalog) || !keys.SetEquals(catalog.Keys)
          || catalog.Values.Any(string.IsNullOrWhiteSpace))
        throw new InvalidDataException($"Incomplete launcher translation: {choice.Name}");
      // Each translation must need as many format arguments as its enUS text, so a call built for
      // enUS formats every locale alike.
      foreach (var key in keys)
        if (!CompositeFormat.Parse(catalog[key]).MinimumArgumentCount
            .Equals(CompositeFormat.Parse(catalogs["enUS"][key]).MinimumArgumentCount))
          throw new InvalidDataException($"Invalid launcher translation format: {choice.Name}/{key}");
    }
    return catalogs;
  }
}
