/*
 * Checks --check-updates against a local HTTPS server and unit-tests the table parsing behind it.
 * StartMetadataServer runs the metadata-server program under stubs, which serves a folder's
 * versions and cdns files, and reads back the certificate bundle it prints. RunLauncher starts the
 * launcher as a separate dotnet process with SSL_CERT_FILE set to that bundle, since the bundle is
 * read only when the process starts. The plain-HTTP and parsing tests run in process, through
 * Fixture.Run or direct calls.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Ixtenor.Game.Launcher.Tests;

public class CheckVersionTests
{
    [Fact]
    public void CheckUpdatesComparesTheInstalledBuildWithThePublishedOne()
    {
        string root = Fixture.NewFolder();
        // The config's MD5 becomes the build key, so .build.info points at a config that exists
        // and the report calls the Build Key valid.
        string buildKey = Fixture.WriteConfig(root, "build-name = WOW-55140patch1.15.2_ForeverBeta\n");
        // No config is stored under this key, so the report lists it as a missing local config.
        string cdnKey = new('c', 32);
        Fixture.WriteBuildInfo(root, "1.15.2.55140", buildKey, cdnKey);
        string served = Fixture.NewFolder();
        // The eu row publishes 55200 against the installed 55140, while us and kr match the
        // installed build; the three runs below pick a region each.
        File.WriteAllText(Path.Combine(served, "versions"),
            "Region!STRING:0|BuildConfig!HEX:16|CDNConfig!HEX:16|BuildId!DEC:4|VersionsName!String:0\n" +
            "## seqn = 1\n" +
            $"eu|{buildKey}|{cdnKey}|55200|1.15.2.55200\n" +
            $"us|{buildKey}|{cdnKey}|55140|1.15.2.55140\n" +
            $"kr|{buildKey}|{cdnKey}|55140|1.15.2.55140\n");
        // The cdns table has no kr row, which the third run turns into an error even though
        // versions lists kr.
        File.WriteAllText(Path.Combine(served, "cdns"),
            "Name!STRING:0|Path!STRING:0|Hosts!STRING:0\neu|tpr/wow|cdn.eu.test\nus|tpr/wow|cdn.us.test\n");

        // The launcher runs as its own process, since the certificate bundle is read from the
        // environment at its start.
        using var server = StartMetadataServer(served, out int port, out string bundle);
        try
        {
            string[] urls = ["--versions-url", $"https://localhost:{port}/versions", "--cdns-url", $"https://localhost:{port}/cdns"];
            var (code, output, error) = RunLauncher(bundle, ["--check-updates", "--game-path", root, .. urls]);
            Assert.True(code == 0, error);
            // With no --region the default eu is used, so the newer published build is reported
            // and the launcher states that nothing was changed.
            Assert.Equal(
                $"Install: {root}\nInstalled: 1.15.2.55140\nBuild Key: valid {buildKey}\nCDN Key: missing local config {cdnKey}\n" +
                "Published (eu): 1.15.2.55200\nCDN hosts: cdn.eu.test\n" +
                "New build available. Installation is a manual action; no files were changed.\n" +
                "Use --plan-update to calculate content, --install to download/resume, or --repair to verify and restore data.\n",
                output);

            (code, output, error) = RunLauncher(bundle, ["--check-updates", "--game-path", root, "--region", "us", .. urls]);
            Assert.True(code == 0, error);
            Assert.Contains("Published (us): 1.15.2.55140\nCDN hosts: cdn.us.test\nBuild number is current.", output);

            (code, _, error) = RunLauncher(bundle, ["--check-updates", "--game-path", root, "--region", "kr", .. urls]);
            Assert.Equal(1, code);
            // Only the message reaches stderr, with no stack trace, and the exit code is 1.
            Assert.Equal("Region 'kr' is absent from the cdns response.\n", error);
        }
        finally { server.Kill(true); }
    }

    [Fact]
    public void CheckUpdatesRefusesPlainHttpAndSaysWhenNothingIsInstalled()
    {
        string root = Fixture.NewFolder();
        // With no .build.info the check is not an error: it reports that nothing is installed and
        // exits with 0.
        var (code, output, _) = Fixture.Run("--check-updates", "--game-path", root);
        Assert.Equal(0, code);
        Assert.Contains("No .build.info found.", output);

        Fixture.WriteBuildInfo(root, "1.15.2.55140", new string('a', 32), new string('b', 32));
        (code, _, var error) = Fixture.Run("--check-updates", "--game-path", root, "--versions-url", "http://localhost/versions");
        Assert.Equal(1, code);
        Assert.Contains("Version and CDN metadata URLs must use HTTPS.", error);
    }

    /// <summary>
    /// Each row pairs a table with a fragment of the message ParseBpsv must throw: a header alone,
    /// two column names that differ only in case, and a row wider than its header.
    /// </summary>
    [Theory]
    [InlineData("A!STRING:0|B!DEC:4\n", "no data rows")]
    [InlineData("A!STRING:0|a!DEC:4\nx|1\n", "empty or duplicate columns")]
    [InlineData("A!STRING:0|B!DEC:4\nx|1|2\n", "different column count")]
    public void ParseBpsvRefusesMalformedTables(string table, string message) =>
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => CascUpdateStatus.ParseBpsv(table)).Message);

    [Fact]
    public void ActiveForeverBuildNeedsExactlyOneActiveBetaRow()
    {
        // The first table has no active beta row and the second has two; both must throw.
        const string header = "Active!DEC:1|Product!STRING:0|Version!STRING:0\n";
        Assert.Throws<InvalidDataException>(() => CascUpdateStatus.ActiveForeverBuild(
            header + "0|wow_classic_beta|1\n1|wow_classic|2\n"));
        Assert.Throws<InvalidDataException>(() => CascUpdateStatus.ActiveForeverBuild(
            header + "1|wow_classic_beta|1\n1|wow_classic_beta|2\n"));
    }

    private static Process StartMetadataServer(string directory, out int port, out string bundle)
    {
        // Binding port 0 lets the system pick a free port, which is read and then released for the
        // server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo(Path.Combine(Fixture.RepositoryRoot, "stubs", "metadata-server"),
            [directory, port.ToString()]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // The server's first output line is the path of the certificate bundle the launcher must
        // trust.
        bundle = server.StandardOutput.ReadLine()!;
        // s_server says ACCEPT once it listens.
        while (server.StandardOutput.ReadLine() is { } line && line != "ACCEPT") { }
        return server;
    }

    private static (int Code, string Output, string Error) RunLauncher(string bundle, string[] args)
    {
        var start = new ProcessStartInfo("dotnet", [typeof(Program).Assembly.Location, .. args])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["SSL_CERT_FILE"] = bundle;
        using var launcher = Process.Start(start)!;
        // Closing stdin gives the launcher no input, so nothing can wait on a prompt.
        launcher.StandardInput.Close();
        // stderr is read asynchronously while stdout is read to the end, so neither pipe fills up
        // and stalls the child.
        Task<string> error = launcher.StandardError.ReadToEndAsync();
        string output = launcher.StandardOutput.ReadToEnd();
        launcher.WaitForExit();
        return (launcher.ExitCode, output, error.Result);
    }
}
