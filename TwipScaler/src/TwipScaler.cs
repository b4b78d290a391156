internal partial class TwipScaler
{
    private readonly TwipScalerOwner owner;

    private ScaleMode mode;

    private double horizontalScale;

    private double verticalScale;

    internal TwipScaler(TwipScalerOwner owner)
    {
        this.owner = owner;
        mode = ScaleMode.Default;
    }

    internal DisplayDevice Device
    {
        get { return attachedDevice; }
    }

    internal ScaleMode Mode
    {
        get { return mode; }
    }

    internal void Reset()
    {
        attachedDevice = null;
        mode = ScaleMode.Default;
    }

    internal void Attach(DisplayDevice device, ScaleMode newMode)
    {
        attachedDevice = device;
        mode = newMode;
        // A twip is 1/1440 inch, so dots per inch divided by 1440 gives pixels per twip; at 96 DPI
        // that is about 0.0667.
        horizontalScale = device.DpiX() / 1440d;
        verticalScale = device.DpiY() / 1440d;
    }

    internal int ScaleX(int twips)
    {
        // Until Attach runs the scale is zero and this returns 0, and Reset keeps the last scale.
        // Math.Round sends halves to the even integer, so 1440 twips at 96 DPI gives 96.
        return (int)System.Math.Round(twips * horizontalScale);
    }

    internal int ScaleY(int twips)
    {
        return (int)System.Math.Round(twips * verticalScale);
    }
}
