/*
 * Starts a process through CreateProcess directly, with a command line whose quoting
 * CommandLineToArgvW reverses, and returns a Process for the new id after closing the native
 * handles. Handles are not inherited, and hidden launches ask for no console window.
 */
using Ixtenor.Game.Launcher.Structures;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixtenor.Game.Launcher;

internal static class DetachedProcess
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CreateProcess(
        string application, StringBuilder command, nint processAttributes, nint threadAttributes,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandles, uint flags, nint environment,
        string directory, ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    internal static Process Start(string executable, IEnumerable<string> arguments, string directory, bool hidden = false)
        => Start(executable, string.Join(" ", arguments.Select(QuoteArgument)), directory, hidden);

    /// <summary>
    /// Every argument is quoted; the text a"b becomes "a\"b", and dir\ becomes "dir\\" so its
    /// trailing backslash cannot escape the closing quote.
    /// </summary>
    internal static string QuoteArgument(string argument)
    {
        // This is the argv[0..n] CommandLineToArgvW reverses. Only backslashes
        // immediately preceding a quote (or the final closing quote) are special.
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\') backslashes++;
            else { result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes); result.Append(c); backslashes = 0; }
        }
        // Backslashes at the end come right before the closing quote, so they are doubled.
        result.Append('\\', backslashes * 2);
        return result.Append('"').ToString();
    }

    internal static Process Start(string executable, string arguments, string directory, bool hidden = false)
    {
        const uint UseStandardHandles = 0x100, UseShowWindow = 1;
        // Cb must hold the structure size, which the API checks.
        var startup = new StartupInfo { Cb = (uint)StartupInfo.Size, Flags = UseStandardHandles | (hidden ? UseShowWindow : 0) }; // SW_HIDE when hidden
        // The executable is quoted without escaping as the first token; CreateProcess may write
        // into this buffer, so it must be mutable.
        var command = new StringBuilder("\"" + executable + "\" " + arguments);
        // Suppress console allocation for hidden launches.
        const uint CreateNoWindow = 0x08000000;
        if (!CreateProcess(executable, command, 0, 0, false, hidden ? CreateNoWindow : 0, 0, directory, ref startup, out var info))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // Both native handles are closed whether or not GetProcessById succeeds.
        try { return Process.GetProcessById((int)info.ProcessId); }
        finally { CloseHandle(info.ThreadHandle); CloseHandle(info.ProcessHandle); }
    }
}
