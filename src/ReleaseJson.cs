namespace Ixtenor.Game.Launcher;

[System.Text.Json.Serialization.JsonSerializable(typeof(Ixtenor.Game.Launcher.LauncherRelease))]
internal partial class ReleaseJson : System.Text.Json.Serialization.JsonSerializerContext
{
}
