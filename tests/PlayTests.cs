/*
 * Runs the play path end to end on a folder from Fixture.LayOutClient and checks what it leaves
 * behind: .flavor.info, Config.wtf, and the log the client writes on start. One test calls
 * RepairFlavorIfSafe directly to inspect the backup it keeps. A theory pins the backslash rule of
 * DetachedProcess.QuoteArgument.
 */
using Xunit;

namespace Ixtenor.Game.Launcher.Tests;

public class PlayTests
{
    [Fact]
    public void PlayRepairsTheFlavorSetsTheLanguageAndStartsTheClient()
    {
        string root = Fixture.LayOutClient();
        string branch = Path.Combine(root, "_classic_beta_");

        var (code, output, error) = Fixture.Run("--game-path", root, "--locale", "frFR", "--portal", "logon.test:1119");

        Assert.True(code == 0, error);
        Assert.Contains("Created missing .flavor.info", output);
        Assert.Contains("Started WowB.exe 1.15.2.55140 (process ", output);
        Assert.Equal(ClientInstallationMetadata.CanonicalFlavor, File.ReadAllText(Path.Combine(branch, ".flavor.info")));
        Assert.Equal("SET textLocale \"frFR\"\nSET audioLocale \"frFR\"\nSET portal \"logon.test:1119\"\n",
            File.ReadAllText(Path.Combine(branch, "WTF", "Config.wtf")));
        string log = Path.Combine(branch, "WowB.log");
        // The client is started detached and not waited on, so the test polls for its log up to
        // 100 times at 100 ms, about ten seconds.
        for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
        // The log holds the working directory and then the arguments, which shows the client ran
        // in the branch folder with -config Config.wtf.
        Assert.Equal(branch + " -config Config.wtf" + Environment.NewLine, File.ReadAllText(log));
    }

    [Fact]
    public void PlayRefusesAnotherVersionAndStartsNothing()
    {
        // .build.info names 55000 while the executable's file version carries 55140, so play fails
        // before .flavor.info is written or the client starts.
        string root = Fixture.LayOutClient(activeVersion: "1.15.2.55000");

        var (code, _, error) = Fixture.Run("--game-path", root, "--locale", "frFR", "--portal", "logon.test:1119");

        Assert.Equal(1, code);
        Assert.Contains("Active version '1.15.2.55000' does not match verified WowB.exe 1.15.2.55140", error);
        Assert.False(File.Exists(Path.Combine(root, "_classic_beta_", ".flavor.info")));
        Assert.False(File.Exists(Path.Combine(root, "_classic_beta_", "WowB.log")));
    }

    [Fact]
    public void WrongFlavorIsReplacedAndItsBackupKept()
    {
        string root = Fixture.LayOutClient();
        string exe = Path.Combine(root, "_classic_beta_", "WowB.exe");
        string flavor = Path.Combine(root, "_classic_beta_", ".flavor.info");
        File.WriteAllText(flavor, "Product Flavor!STRING:0\nwow_classic\n");
        var lines = new List<string>();

        Assert.True(ClientInstallationMetadata.RepairFlavorIfSafe(root, exe, ClientBuildProfiles.Verify(exe), lines.Add));

        Assert.Equal(ClientInstallationMetadata.CanonicalFlavor, File.ReadAllText(flavor));
        // Exactly one backup file is made under .forever/metadata-backups, and it holds the
        // replaced content.
        string backup = Assert.Single(Directory.GetFiles(Path.Combine(root, ".forever", "metadata-backups")));
        Assert.Equal("Product Flavor!STRING:0\nwow_classic\n", File.ReadAllText(backup));
        Assert.Equal("Corrected .flavor.info; previous metadata saved to " + backup, Assert.Single(lines));
    }

    /// <summary>
    /// Backslashes are doubled only when a quote follows them, including the closing quote added
    /// around the argument. The trailing backslash of C:\dir\ therefore becomes two, a\\b stays as
    /// it is, and in the third case both the embedded quote and the backslash before the last quote
    /// are escaped.
    /// </summary>
    [Theory]
    [InlineData(@"C:\dir\", "\"C:\\dir\\\\\"")]
    [InlineData(@"a\\b", "\"a\\\\b\"")]
    [InlineData("say \"hi\\\"", "\"say \\\"hi\\\\\\\"\"")]
    public void QuoteArgumentDoublesOnlyBackslashesBeforeAQuote(string argument, string quoted) =>
        Assert.Equal(quoted, DetachedProcess.QuoteArgument(argument));
}
