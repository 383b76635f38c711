using System.Security.Cryptography;
using System.Text;
using Xunit;

// The jobs write to the process-wide console, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixtenor.Game.Launcher.Tests;

/// <summary>Runs the launcher's entry as a user would and lays out the folders the jobs work on.</summary>
internal static class Fixture
{
    internal static string RepositoryRoot => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    internal static string NewFolder()
    {
        string path = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Calls Program.Main with the console captured and no input.</summary>
    internal static (int Code, string Output, string Error) Run(params string[] args)
    {
        TextWriter output = Console.Out, error = Console.Error;
        TextReader input = Console.In;
        var capturedOutput = new StringWriter();
        var capturedError = new StringWriter();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        Console.SetIn(new StringReader(""));
        try { return (Program.Main(args).GetAwaiter().GetResult(), capturedOutput.ToString(), capturedError.ToString()); }
        finally { Console.SetOut(output); Console.SetError(error); Console.SetIn(input); }
    }

    /// <summary>Stores a CASC config under Data/config, named by its MD5, and returns that key.</summary>
    internal static string WriteConfig(string root, string text)
    {
        string key = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        string directory = Path.Combine(root, "Data", "config", key[..2], key[2..4]);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, key), text);
        return key;
    }

    internal static void WriteBuildInfo(string root, string version, string buildKey, string cdnKey) =>
        File.WriteAllText(Path.Combine(root, ".build.info"),
            "Branch!STRING:0|Active!DEC:1|Build Key!HEX:16|CDN Key!HEX:16|Version!STRING:0|Product!STRING:0\n" +
            $"eu|0|{new string('0', 32)}|{new string('0', 32)}|1.0.0.1|wow_classic_beta\n" +
            $"eu|1|{buildKey}|{cdnKey}|{version}|wow_classic_beta\n");

    /// <summary>
    /// A client folder as an install leaves it, with the client stand-in in _classic_beta_ and
    /// .build.info naming the given version; it has no .flavor.info and no Config.wtf.
    /// </summary>
    internal static string LayOutClient(string activeVersion = "1.15.2.55140")
    {
        string root = NewFolder();
        string branch = Path.Combine(root, "_classic_beta_");
        Directory.CreateDirectory(branch);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WowB.dll"), Path.Combine(branch, "WowB.exe"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WowB.runtimeconfig.json"), Path.Combine(branch, "WowB.runtimeconfig.json"));
        WriteBuildInfo(root, activeVersion,
            WriteConfig(root, "build-name = WOW-55140patch1.15.2_ForeverBeta\nbuild-uid = wow_classic_beta\n"),
            WriteConfig(root, "archives = 0123456789abcdef0123456789abcdef\n"));
        return root;
    }
}
