using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace JalveVel.Tests;

/// <summary>Every test run gets a fresh, empty user profile: the program's data, settings and documents folders.</summary>
internal static class TestProfile
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "jalvevel-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("JALVEVEL_USERDOCS", Path.Combine(Root, "docs"));
    }
}
