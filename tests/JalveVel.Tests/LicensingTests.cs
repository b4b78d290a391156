using JalveVel.Core;
using JalveVel.Licensing;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace JalveVel.Tests;

// ServerBase reads its address once (FoundationsTests re-reads it): these tests run alone, with the
// address pointed at a free loopback port where the stand-in listens only while a test runs it.
[CollectionDefinition(nameof(LicensingTests), DisableParallelization = true)]
[Collection(nameof(LicensingTests))]
public class LicensingTests
{
    static LicensingTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Environment.SetEnvironmentVariable(ServerBase.DevServerEnvVar, $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        typeof(ServerBase).TypeInitializer.Invoke(null, null);
    }

    private static int Port => new Uri(ServerBase.Address).Port;

    [Fact]
    public void SignInIsRefusedByTheStandIn()
    {
        using (JalveVelServer.Server.Start(Port))
        {
            var login = new TaskLogin(new AuthenticationCredentials("someone", "secret", false));
            login.TaskStart(null);
            Assert.False(login.OutputResult.Authenticated);
            Assert.True(login.OutputResult.InvalidCredentials);
        }
    }
}
