using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

// Tests share the process environment and static engine state (script library, ServerBase): they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalveVel.Tests;

/// <summary>
/// Every test run gets a fresh, empty user profile (the program's data, settings and documents
/// folders), and the data-server clients point at one JalveVelServer on a free loopback port.
/// </summary>
internal static class TestProfile
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "jalvevel-tests-" + Guid.NewGuid().ToString("N"));
    internal static readonly int ServerPort = FreePort();
    /// <summary>A registered Norgate Data Updater (the stub) serving bars from NorgateData/prices/SYM.csv.</summary>
    internal static readonly string NorgateData = Path.Combine(Root, "ndu", "data");
    private static readonly Lazy<HttpListener> Server = new(() => JalveVelServer.Server.Start(ServerPort, Path.Combine(Root, "server")));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("JALVEVEL_USERDOCS", Path.Combine(Root, "docs"));
        // Mono's file dialogs open on the Desktop and refuse to save while it is missing.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(Root, "Desktop")).FullName);
        string address = $"http://127.0.0.1:{ServerPort}/";
        Environment.SetEnvironmentVariable("JALVEVEL_DEV_SERVER", address);
        Environment.SetEnvironmentVariable("ERCHARTSHARE_BASEURL", address);
        Environment.SetEnvironmentVariable("ERLOCALAPI_BREADTH_BASEURL", address);
        // Mono reads HOME once at start, so its user registry is moved into the profile before first use.
        var userStore = typeof(Microsoft.Win32.Registry).Assembly.GetType("Microsoft.Win32.KeyHandler")?.GetField("user_store", BindingFlags.Static | BindingFlags.NonPublic);
        if (userStore == null) return;
        userStore.SetValue(null, Path.Combine(Root, "registry"));
        string install = Path.Combine(Root, "ndu") + "/", bin = install + "bin\\";   // the code appends bin\ to installPath
        Directory.CreateDirectory(bin);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ndu", "NorgateData.DataAccess.API.dll"), bin + "NorgateData.DataAccess.API.dll");
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\NDU\norgate");
        key.SetValue("nduInstalled", 1);
        key.SetValue("installPath", install);
    }

    /// <summary>Starts the shared server once; returns its data folder.</summary>
    internal static string StartServer()
    {
        _ = Server.Value;
        return Path.Combine(Root, "server");
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
