/*
 * Covers the jobs that need no client: --exit, option parsing and --choose-locale, plus
 * LauncherText's locale resolution. Each job runs through Fixture.Run with empty stdin. The folder
 * checks show that an exiting or refused job creates nothing under the root.
 */
using System.Globalization;
using Xunit;

namespace Ixtenor.Game.Launcher.Tests;

public class StartTests
{
    [Fact]
    public void ExitEndsWithZeroAndWritesNothing()
    {
        string root = Fixture.NewFolder();
        var (code, output, _) = Fixture.Run("--exit", "--game-path", root);
        Assert.Equal(0, code);
        Assert.Equal("", output);
        // --exit returns before the install root is resolved, so not even _classic_beta_ is
        // created.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void UnknownOptionIsRefused()
    {
        var (code, _, error) = Fixture.Run("--no-such-option");
        Assert.Equal(1, code);
        Assert.Contains("--no-such-option", error);
    }

    [Fact]
    public void ChooseLocaleReplacesBothLanguagesAndKeepsTheRest()
    {
        string root = Fixture.NewFolder();
        string config = Path.Combine(root, "_classic_beta_", "WTF", "Config.wtf");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "SET gxWindow \"1\"\nSET textLocale \"ruRU\"\nSET portal \"host:1119\"\nSET audioLocale \"ruRU\"\n");

        // DEDE is normalized to deDE, and no --portal is given. Both language lines are rewritten
        // in place, while every other line, including portal, keeps its position and value.
        var (code, output, _) = Fixture.Run("--choose-locale", "--game-path", root, "--locale", "DEDE");

        Assert.Equal(0, code);
        Assert.Contains("Client language: deDE", output);
        Assert.Equal("SET gxWindow \"1\"\nSET textLocale \"deDE\"\nSET portal \"host:1119\"\nSET audioLocale \"deDE\"\n",
            File.ReadAllText(config));
    }

    [Fact]
    public void ChooseLocaleRefusesAnUnknownOrMissingLanguage()
    {
        string root = Fixture.NewFolder();
        var (code, _, error) = Fixture.Run("--choose-locale", "--game-path", root, "--locale", "xxXX", "--portal", "h:1");
        Assert.Equal(1, code);
        Assert.Contains("Unsupported client locale 'xxXX'", error);
        // The tests' input is redirected, so there is nobody to ask.
        (code, _, error) = Fixture.Run("--choose-locale", "--game-path", root, "--portal", "h:1");
        Assert.Equal(1, code);
        Assert.Contains("Client language is missing", error);
        // Neither refusal creates the branch or WTF folder.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void LauncherTextResolvesLocaleCodesAndTheSystemCulture()
    {
        // The code's letter case is ignored: DEDE resolves to deDE and selects the German texts.
        var german = new LauncherText("DEDE");
        Assert.Equal("deDE", german.Locale);
        Assert.Equal("Spielen", german.Get("Play"));
        // With Automatic, the culture decides the locale: es-AR resolves to esMX, and en-GB below
        // to enGB.
        Assert.Equal("esMX", new LauncherText(LauncherText.Automatic, CultureInfo.GetCultureInfo("es-AR")).Locale);
        var british = new LauncherText(LauncherText.Automatic, CultureInfo.GetCultureInfo("en-GB"));
        Assert.Equal("enGB", british.Locale);
        Assert.Equal("Calculate download", british.Get("PlanUpdate"));
    }
}
