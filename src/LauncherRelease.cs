/*
 * Immutable records describe a launcher release, which is a version with its named files, each
 * carrying a URL and SHA-256 value, and an update prepared from it with a stage and directory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixtenor.Game.Launcher;

internal sealed record LauncherRelease(string Version, LauncherReleaseFile[] Files);
internal sealed record LauncherReleaseFile(string Name, string Url, string Sha256);
internal sealed record LauncherPreparedUpdate(LauncherRelease Release, string Stage, string Directory);
