using System.Security.Cryptography;

namespace Ixtenor.Game.Launcher;

/// <summary>The CASC helper that the build embeds as the resource "Forever.Launcher.Casc".</summary>
internal static class EmbeddedCasc
{
    /// <summary>Writes the helper out once per content hash under the temp folder and returns its path.</summary>
    internal static string Resolve()
    {
        using Stream stream = typeof(EmbeddedCasc).Assembly.GetManifestResourceStream("Forever.Launcher.Casc")
            ?? throw new InvalidOperationException("This launcher has no CASC helper embedded.");
        var content = new byte[stream.Length];
        stream.ReadExactly(content);
        string directory = Path.Combine(Path.GetTempPath(), "forever-casc",
            Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant());
        string path = Path.Combine(directory, OperatingSystem.IsWindows() ? "casc.exe" : "casc");
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(directory);
        // Written under a temp name and moved into place, so a launcher starting beside this one
        // never runs a half-written helper.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, content);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.Move(temp, path, true);
        return path;
    }
}
