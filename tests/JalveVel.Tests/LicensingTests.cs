using JalveVel.Core;
using JalveVel.Licensing;
using Xunit;

namespace JalveVel.Tests;

public class LicensingTests
{
    [Fact]
    public void SignInIsRefusedByTheStandIn()
    {
        TestProfile.StartServer();
        var login = new TaskLogin(new AuthenticationCredentials("someone", "secret", false));
        login.TaskStart(null);
        Assert.False(login.OutputResult.Authenticated);
        Assert.True(login.OutputResult.InvalidCredentials);
    }
}
