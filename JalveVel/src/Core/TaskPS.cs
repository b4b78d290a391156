/*
 * Reads the embedded resource JalveVel.PS.ps.json, decrypts it with AES using a key and IV derived
 * by PBKDF2 from the values in Pss, and deserializes the result into a string-to-string
 * dictionary.
 */
using Newtonsoft.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace JalveVel.Core
{
    internal static class TaskPS
    {
        internal static Dictionary<string, string> getps()
        {
            using (var stream = dr("JalveVel.PS.ps.json"))
            using (StreamReader reader = new StreamReader(stream))

                return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
        }

        internal static Stream dr(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // The Pss.sad and Pss.sbd values are joined and converted to ASCII bytes, which become
            // the PBKDF2 salt; the password is Pss.pad joined with Pss.pbd.
            var pass = Encoding.ASCII.GetBytes(Pss.sad + Pss.sbd);
            int iterations = 10000;
            using (Rfc2898DeriveBytes k1 = new Rfc2898DeriveBytes(Pss.pad + Pss.pbd, pass, iterations, HashAlgorithmName.SHA256))
            using (Aes encryptor = Aes.Create())
            {
                // The key and IV are drawn in turn from the same derived byte stream. With
                // Aes.Create defaults this is 32 key bytes, then 16 IV bytes; reading them in the
                // other order would give different values for both.
                encryptor.Key = k1.GetBytes(encryptor.KeySize / 8);
                encryptor.IV = k1.GetBytes(encryptor.BlockSize / 8);

                encryptor.Padding = PaddingMode.PKCS7;

                Stream es = assembly.GetManifestResourceStream(resourceName);
                var ms = new MemoryStream();
                using (var cs = new CryptoStream(es, encryptor.CreateDecryptor(), CryptoStreamMode.Read))

                {
                    cs.CopyTo(ms);

                }
                // The decrypted bytes are fully buffered and the stream is rewound to the start;
                // the caller owns the returned MemoryStream and must dispose it.
                ms.Seek(0, SeekOrigin.Begin);

                return ms;
            }
        }
    }
}
