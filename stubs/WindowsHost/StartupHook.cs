// Stand-in for the Windows x64 host, used on Linux only: a .NET startup hook that makes Environment.OSVersion
// answer Win32NT, so that AuraDriver's Windows guard lets the Linux build of AURA.Native run.
using System;
using System.Reflection;

internal static class StartupHook
{
    public static void Initialize() => typeof(Environment).GetField("s_osVersion", BindingFlags.NonPublic | BindingFlags.Static)
        .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0)));
}
