namespace JalveVel.Licensing;

internal class LicenseValidateResponse
{
    public string Result { get; set; }

    /// <summary>JSON string of LicenseDocument.</summary>
    public string LicenseJson { get; set; }

    /// <summary>Signature of LicenseJson.</summary>
    public string Signature { get; set; }
}
