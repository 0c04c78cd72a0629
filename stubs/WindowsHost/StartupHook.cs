// Stand-in for the Windows x64 host on Linux: Environment.OSVersion says Win32NT, so AuraDriver's guard passes.
using System;
using System.Reflection;

internal static class StartupHook
{
    public static void Initialize() => typeof(Environment).GetField("s_osVersion", BindingFlags.NonPublic | BindingFlags.Static)
        .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(10, 0)));
}
