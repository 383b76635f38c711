/*
 * Exercises the install, repair and plan jobs through Program.Main. Each test matches the helper
 * command line that appears in the output after "casc-helper:", so the exact arguments the
 * launcher builds are pinned. It also checks what happens to Config.wtf under the branch folder.
 * EnsureNoClient is called directly against a real running process.
 */
using System.Diagnostics;
using Xunit;

namespace Ixtenor.Game.Launcher.Tests;

public class CascMaintenanceTests
{
    [Fact]
    public void InstallWritesTheLanguageAndPassesEveryOptionToTheHelper()
    {
        string root = Path.Combine(Fixture.NewFolder(), "fresh");

        // The language enGB is written to Config.wtf as given, yet the helper is asked for enUS,
        // as the assertion below expects; connections and region keep their defaults of 8 and eu.
        var (code, output, error) = Fixture.Run("--install", "--game-path", root, "--locale", "enGB",
            "--portal", "host:1", "--limit-mbps", "2.5", "--high-resolution", "--versions-url", "https://meta.test/versions");

        // Passing error as the message shows the launcher's stderr in the test report whenever the
        // exit code is not zero.
        Assert.True(code == 0, error);
        Assert.Equal("SET textLocale \"enGB\"\nSET audioLocale \"enGB\"\nSET portal \"host:1\"\n",
            File.ReadAllText(Path.Combine(root, "_classic_beta_", "WTF", "Config.wtf")));
        Assert.Contains($"casc-helper: install --root {root} --locale enUS --region eu --connections 8 --limit-mbps 2.5 " +
            "--stage critical --versions-url https://meta.test/versions --high-resolution", output);

        // The branch folder, given with a trailing separator, still resolves to the install root.
        (code, output, error) = Fixture.Run("--install", "--game-path",
            Path.Combine(root, "_classic_beta_") + Path.DirectorySeparatorChar, "--locale", "enGB", "--portal", "host:1");
        Assert.True(code == 0, error);
        Assert.Contains($"casc-helper: install --root {root} --locale", output);
    }

    [Fact]
    public void InstallRefusesAMetadataUrlThatIsNotHttps()
    {
        var (code, output, error) = Fixture.Run("--install", "--game-path", Fixture.NewFolder(), "--locale", "deDE",
            "--portal", "host:1", "--cdns-url", "http://meta.test/cdns");

        Assert.Equal(1, code);
        Assert.Contains("--cdns-url must be an HTTPS metadata URL.", error);
        Assert.DoesNotContain("casc-helper", output);
    }

    [Fact]
    public void RepairRecoversAnInterruptedRunFirst()
    {
        string root = Fixture.NewFolder();
        // A leftover .forever/pending folder stands for an interrupted run; the test expects it
        // removed and the recovery message printed ahead of the helper's repair line.
        Directory.CreateDirectory(Path.Combine(root, ".forever", "pending"));

        var (code, output, error) = Fixture.Run("--repair", "--game-path", root, "--locale", "ruRU", "--portal", "host:1");

        Assert.True(code == 0, error);
        Assert.False(Directory.Exists(Path.Combine(root, ".forever", "pending")));
        Assert.Contains("Recovering interrupted CASC metadata before repair...", output);
        Assert.Contains($"casc-helper: repair --root {root} --locale ruRU ", output);
    }

    [Fact]
    public void PlanTakesBothLanguagesFromTheConfigAndNeedsOne()
    {
        string root = Fixture.NewFolder();
        string config = Path.Combine(root, "_classic_beta_", "WTF", "Config.wtf");

        // With no Config.wtf and no --locale the plan has no language to use, so it fails with
        // exit code 1.
        var (code, _, error) = Fixture.Run("--plan-update", "--game-path", root);
        Assert.Equal(1, code);
        Assert.Contains("Choose a language with --locale", error);

        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, "SET textLocale \"ruRU\"\nSET audioLocale \"deDE\"\n");
        (code, var output, error) = Fixture.Run("--plan-update", "--game-path", root, "--refresh-plan");
        Assert.True(code == 0, error);
        // The text and audio languages differ here, so both are passed, text first, joined by a
        // comma: ruRU,deDE.
        Assert.Contains($"casc-helper: plan --root {root} --locale ruRU,deDE --region eu ", output);
        // --refresh-plan is expected as the last argument on the helper's line.
        Assert.EndsWith("--refresh-plan" + Environment.NewLine, output);
        // Planning only reads the config, which is left exactly as written.
        Assert.Equal("SET textLocale \"ruRU\"\nSET audioLocale \"deDE\"\n", File.ReadAllText(config));
    }

    [Fact]
    public void EnsureNoClientRefusesWhileAClientRunsFromTheRoot()
    {
        string root = Fixture.NewFolder();
        string client = Path.Combine(root, "_classic_beta_", "WowTest");
        Directory.CreateDirectory(Path.GetDirectoryName(client)!);
        // Copying /bin/sleep under the branch folder gives a process whose executable path lies
        // inside the root, which is what EnsureNoClient looks for; this requires a Unix-like host.
        File.Copy("/bin/sleep", client);
        // The 30-second sleep keeps the process alive through both checks; the finally block kills
        // it and waits, so no test leaves it running.
        using var process = Process.Start(client, "30");
        try
        {
            // A sibling whose name merely starts with the root's is another installation.
            CascMaintenance.EnsureNoClient(root + "2");
            var refusal = Assert.Throws<InvalidOperationException>(() => CascMaintenance.EnsureNoClient(root));
            Assert.Contains("Close the WoW client from this installation", refusal.Message);
        }
        finally { process.Kill(); process.WaitForExit(); }
    }
}
