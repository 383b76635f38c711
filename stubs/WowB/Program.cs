// Stand-in for the game client, WowB.exe: it records where and how it was started and exits.
// Its WowB.dll goes into a client folder as WowB.exe, with WowB.runtimeconfig.json beside it.
File.AppendAllText(Path.Combine(Environment.CurrentDirectory, "WowB.log"),
    Environment.CurrentDirectory + " " + string.Join(" ", args) + Environment.NewLine);
