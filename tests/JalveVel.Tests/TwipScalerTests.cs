using Xunit;

namespace JalveVel.Tests;

public class TwipScalerTests
{
    [Fact]
    public void ScalesTwipsByTheAttachedDeviceDpi()
    {
        var scaler = new TwipScaler(new 瘽());
        Assert.Equal(0, scaler.ScaleX(720)); // nothing attached yet
        scaler.Attach(new __nb4d8d4e0f4d1841572c652df(96, 120), 췔.筁);
        Assert.Equal(48, scaler.ScaleX(720));
        Assert.Equal(60, scaler.ScaleY(720));
        // At 48 DPI, 75 twips give 2.5 and 105 give 3.5: exact halves go to the even integer.
        scaler.Attach(new __nb4d8d4e0f4d1841572c652df(48, 48), 췔.筁);
        Assert.Equal(2, scaler.ScaleX(75)); 
        Assert.Equal(4, scaler.ScaleX(105));
    }
}
