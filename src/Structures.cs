using System.Runtime.InteropServices;

namespace Ixtenor.Game.Launcher.Structures;

/// <summary>Win32 STARTUPINFOW, field for field, as CreateProcess reads it.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct StartupInfo
{
    /// <summary>The marshalled size that CreateProcess expects in Cb.</summary>
    internal static readonly int Size = Marshal.SizeOf<StartupInfo>();

    internal uint Cb;
    internal nint Reserved, Desktop, Title;
    internal uint X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
    internal ushort ShowWindow, Reserved2Size;
    internal nint Reserved2, StandardInput, StandardOutput, StandardError;
}

/// <summary>Win32 PROCESS_INFORMATION, as CreateProcess fills it.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ProcessInformation
{
    internal nint ProcessHandle, ThreadHandle;
    internal uint ProcessId, ThreadId;
}
