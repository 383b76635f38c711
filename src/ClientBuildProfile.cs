using System.Diagnostics;

namespace Ixtenor.Game.Launcher;

/// <summary>A client build as its executable states it: the full Version (1.15.2.55140) and its Build number (55140).</summary>
internal sealed record ClientBuildProfile(string Version, int Build);

/// <summary>Where the beta client lives under an install root, and which build its executable is.</summary>
internal static class ClientBuildProfiles
{
    /// <summary>The branch folder that holds the client, its .flavor.info and WTF/.</summary>
    internal static string BranchDirectory(string root) => Path.Combine(root, "_classic_beta_");

    /// <summary>
    /// Reads the profile from the executable's file version resource: major.minor.build.private make
    /// Version and the private part is Build.
    /// </summary>
    internal static ClientBuildProfile Verify(string executable)
    {
        var info = FileVersionInfo.GetVersionInfo(executable);
        // A file without a version resource reads as all zeros, so it has no build number either.
        if (info.FilePrivatePart == 0)
            throw new InvalidDataException($"{executable} has no client build number in its file version.");
        return new($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}",
            info.FilePrivatePart);
    }
}
