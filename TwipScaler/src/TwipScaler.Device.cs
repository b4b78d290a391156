// The other part of TwipScaler and the types TwipScaler.cs names, in the plainest form its code implies.

internal partial class TwipScaler
{
    // The attached device; null until Attach runs.
    private DisplayDevice attachedDevice;
}

/// <summary>The owner that creates a TwipScaler.</summary>
internal class TwipScalerOwner
{
}

/// <summary>Scaling mode; Default is the mode a new or reset scaler starts in.</summary>
internal enum ScaleMode
{
    Default,
}

/// <summary>A device with its horizontal and vertical resolution in dots per inch.</summary>
internal class DisplayDevice
{
    private readonly double dpiX;
    private readonly double dpiY;

    internal DisplayDevice(double dpiX, double dpiY)
    {
        this.dpiX = dpiX;
        this.dpiY = dpiY;
    }

    /// <summary>Horizontal DPI.</summary>
    internal double DpiX() => dpiX;

    /// <summary>Vertical DPI.</summary>
    internal double DpiY() => dpiY;
}
