namespace Ixtenor.Game.Launcher;

/// <summary>Relays a helper process's output stream to the launcher's console.</summary>
internal static class WorkerOutput
{
    /// <summary>Copies each line as it arrives, flushing so progress shows at once, until the helper closes its end.</summary>
    internal static async Task ForwardAsync(StreamReader reader, TextWriter writer)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            await writer.WriteLineAsync(line);
            await writer.FlushAsync();
        }
    }
}
