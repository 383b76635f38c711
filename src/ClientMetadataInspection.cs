namespace Ixtenor.Game.Launcher;

/// <summary>What ClientInstallationMetadata found wrong with a client's startup metadata.</summary>
internal enum ClientMetadataProblem
{
    InvalidExecutablePath,
    MissingExecutable,
    UnsafePath,
    PendingActivation,
    MissingBuildInfo,
    InvalidBuildInfo,
    MissingBuildConfig,
    InvalidBuildConfig,
    MissingCdnConfig,
    InvalidCdnConfig,
    MissingFlavor,
    InvalidFlavor,
}

/// <summary>One problem at one path; only those the launcher may rewrite are Repairable.</summary>
internal sealed record ClientMetadataIssue(ClientMetadataProblem Problem, string Path, string Message, bool Repairable = false);

/// <summary>The result of an inspection, with the config keys that the active build names.</summary>
internal sealed record ClientMetadataInspection(ClientMetadataIssue[] Issues, string? BuildKey, string? CdnKey)
{
    internal bool IsValid => Issues.Length == 0;

    /// <summary>True when something is wrong and every problem can be mended by rewriting .flavor.info.</summary>
    internal bool CanRepairFlavor => Issues.Length > 0 && Issues.All(issue => issue.Repairable);

    internal string TechnicalDetails => string.Join(Environment.NewLine,
        Issues.Select(issue => $"{issue.Problem}: {issue.Path}: {issue.Message}"));
}
