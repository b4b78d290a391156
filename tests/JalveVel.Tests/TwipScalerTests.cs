using Xunit;

namespace JalveVel.Tests;

public class TwipScalerTests
{
    [Fact]
    public void ScalesTwipsByTheAttachedDeviceDpi()
    {
        var scaler = new TwipScaler(new TwipScalerOwner());
        Assert.Equal(0, scaler.ScaleX(720)); // nothing attached yet
        scaler.Attach(new DisplayDevice(96, 120), ScaleMode.Default);
        Assert.Equal(48, scaler.ScaleX(720));
        Assert.Equal(60, scaler.ScaleY(720));
        // At 48 DPI, 75 twips give 2.5 and 105 give 3.5: exact halves go to the even integer.
        scaler.Attach(new DisplayDevice(48, 48), ScaleMode.Default);
        Assert.Equal(2, scaler.ScaleX(75)); 
        Assert.Equal(4, scaler.ScaleX(105));
    }
}
