internal partial class TwipScaler
{
    private readonly 瘽 owner;

    private 췔 mode;

    private double horizontalScale;

    private double verticalScale;

    internal TwipScaler(瘽 owner)
    {
        this.owner = owner;
        mode = 췔.筁;
    }

    internal __nb4d8d4e0f4d1841572c652df Device
    {
        get { return awa; }
    }

    internal 췔 Mode
    {
        get { return mode; }
    }

    internal void Reset()
    {
        awa = null;
        mode = 췔.筁;
    }

    internal void Attach(__nb4d8d4e0f4d1841572c652df device, 췔 newMode)
    {
        awa = device;
        mode = newMode;
        // Divides by 1440 twips per inch, so a result of 96 maps 720 twips to 48 units. Until
        // Attach runs, both factors are 0 and scaling returns 0.
        horizontalScale = device.葊() / 1440d;
        verticalScale = device.草() / 1440d;
    }

    internal int ScaleX(int twips)
    {
        // Math.Round defaults to banker's rounding, so exact halves go to the even integer.
        return (int)System.Math.Round(twips * horizontalScale);
    }

    internal int ScaleY(int twips)
    {
        return (int)System.Math.Round(twips * verticalScale);
    }
}
