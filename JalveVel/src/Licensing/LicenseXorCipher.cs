using System;
using System.Text;

namespace JalveVel.Licensing;

// XOR + Base64 transport envelope of the JalveVel HTTP clients (account, chart share, feedback,
// assist). The product's own key is not in this code base; as in E, a placeholder key stands in.
internal static class LicenseXorCipher
{
    private static readonly byte[] key = Encoding.UTF8.GetBytes("placeholder-transport-key");

    public static string EW(string input)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(input ?? string.Empty);
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] ^= key[i % key.Length];
        return Convert.ToBase64String(bytes);
    }
}
