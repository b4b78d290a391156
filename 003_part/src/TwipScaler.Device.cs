// The other part of TwipScaler and the types TwipScaler.cs names, in the plainest form its code implies.

internal partial class TwipScaler
{
    // The attached device; null until Attach runs.
    private __nb4d8d4e0f4d1841572c652df awa;
}

/// <summary>The owner that creates a TwipScaler.</summary>
internal class 瘽
{
}

/// <summary>Scaling mode; 筁 is the mode a new or reset scaler starts in.</summary>
internal enum 췔
{
    筁,
}

/// <summary>A device with its horizontal and vertical resolution in dots per inch.</summary>
internal class __nb4d8d4e0f4d1841572c652df
{
    private readonly double dpiX;
    private readonly double dpiY;

    internal __nb4d8d4e0f4d1841572c652df(double dpiX, double dpiY)
    {
        this.dpiX = dpiX;
        this.dpiY = dpiY;
    }

    /// <summary>Horizontal DPI.</summary>
    internal double 葊() => dpiX;

    /// <summary>Vertical DPI.</summary>
    internal double 草() => dpiY;
}
