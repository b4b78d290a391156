/*
 * Two separate string-encryption pairs share the static 24-byte TripleDES key. EW and DW turn
 * UTF-16 text into Base64 and back in ECB mode. EPW and DPW turn UTF-8 text into raw bytes and
 * back through a CryptoStream that also uses the 8-byte IV. Output from one pair decodes only with
 * its partner, because the text encoding, cipher mode and output form differ. The remaining
 * methods are standalone helpers for hex, ASCII Base64 and TLS certificate checks.
 */
using System.Security.Cryptography;
using System.Text;
using Serilog;
namespace JalveVel.Core
{
    internal class E
    {
        // Placeholder values; supply the real key and IV from configuration.
        private static byte[] insecureKey = [0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
                                        0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10,
                                        0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18];
        /// <summary>
        /// Eight bytes match the TripleDES block size. Only EPW and DPW pass it, since ECB in EW
        /// and DW takes no IV.
        /// </summary>
        private static byte[] insecureIV = [0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08];
        public static string EW(string input)
        {
            // UTF-16 uses two bytes per character, so "abcd" gives 8 bytes. PKCS7 then adds a full
            // pad block, making 16 bytes of ciphertext and 24 Base64 characters.
            byte[] inputBytes = Encoding.Unicode.GetBytes(input);
            TripleDES tripleDESAlg = TripleDES.Create();
            tripleDESAlg.Key = insecureKey;
            tripleDESAlg.Mode = CipherMode.ECB;
            tripleDESAlg.Padding = PaddingMode.PKCS7;

            using ICryptoTransform encryptor = tripleDESAlg.CreateEncryptor();
            byte[] encryptedBytes = encryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            tripleDESAlg.Clear();

            return Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);
        }

        public static string DW(string input)
        {
            byte[] inputBytes = Convert.FromBase64String(input);
            TripleDES tripleDESAlg = TripleDES.Create();
            tripleDESAlg.Key = insecureKey;
            tripleDESAlg.Mode = CipherMode.ECB;
            tripleDESAlg.Padding = PaddingMode.PKCS7;

            using ICryptoTransform decryptor = tripleDESAlg.CreateDecryptor();
            // Input that is not EW output, or not valid Base64, throws here or at the Base64
            // decode, and nothing in this method catches it.
            byte[] clearBytes = decryptor.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            tripleDESAlg.Clear();

            return Encoding.Unicode.GetString(clearBytes);
        }

        public static string ByteArrayToHexString(byte[] arr)
        {
            StringBuilder convertor = new();
            for (int i = 0; i < arr.Length; i++)
            {
                // "X2" writes two uppercase digits per byte, so {10, 255} becomes "0AFF".
                convertor.Append(arr[i].ToString("X2"));
            }
            return convertor.ToString();
        }

        public static byte[] HexStringToByteArray(string str)
        {
            int length = str.Length;
            byte[] bytes = new byte[length / 2];

            try
            {
                for (int i = 0; i < length; i += 2)
                {
                    // Each character pair fills one byte, so "0AFF" gives {0x0A, 0xFF}. With an
                    // odd length, the last Substring throws ArgumentOutOfRangeException, which the
                    // catch below does not handle.
                    bytes[i / 2] = Convert.ToByte(str.Substring(i, 2), 16);
                }
            }
            catch (FormatException ex)
            {
                Log.Debug(ex, "Format error");
                // A non-hex character discards any partial result and returns an empty array.
                bytes = [];
            }

            return bytes;
        }

        public static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // This matches the RemoteCertificateValidationCallback signature and accepts a
            // certificate only when the policy check reports no errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        public static byte[] EPW(string password)
        {
            byte[] data = new UTF8Encoding().GetBytes(password);
            byte[] encodedBytes = [];

            try
            {
                TripleDES TDESAlg = TripleDES.Create();
                using MemoryStream mStream = new();
                using CryptoStream cStream = new(mStream, TDESAlg.CreateEncryptor(insecureKey, insecureIV), CryptoStreamMode.Write);
                cStream.Write(data, 0, data.Length);
                // Flushing writes the final PKCS7 pad block before the stream is read, so a 5-byte
                // password yields 8 bytes.
                cStream.FlushFinalBlock();
                encodedBytes = mStream.ToArray();
            }
            catch (CryptographicException ex)
            {
                Log.Debug(ex, "Encode error");
            }

            return encodedBytes;
        }

        public static string ToBase64(string sourceString)
        {
            // ASCII encoding turns non-ASCII characters into '?' before encoding, and "Hi" becomes
            // "SGk=".
            byte[] bytes = Encoding.ASCII.GetBytes(sourceString);
            return Convert.ToBase64String(bytes);
        }

        public static string DPW(byte[] encodedBytes)
        {
            // The buffer takes the ciphertext length, which is longer than the unpadded plaintext.
            // An 8-byte input holding a 5-byte password reads 5 bytes and leaves 3 zeros.
            byte[] data = new Byte[encodedBytes.Length];

            if (encodedBytes.Length != 0)
            {
                try
                {
                    TripleDES TDESAlg = TripleDES.Create();
                    using MemoryStream mStream = new(encodedBytes);
                    using CryptoStream cStream = new(mStream, TDESAlg.CreateDecryptor(insecureKey, insecureIV), CryptoStreamMode.Read);
                    int total = 0;
                    int read;
                    // The loop stops when the buffer is full or when Read returns 0 at the end of
                    // the decrypted data.
                    while (total < data.Length && (read = cStream.Read(data, total, data.Length - total)) > 0)
                    {
                        total += read;
                    }
                }
                catch (CryptographicException ex)
                {
                    Log.Debug(ex, "Decode Error");
                }
            }

            UTF8Encoding ascii = new();
            
            // Any zero bytes left in the buffer decode as trailing U+0000 characters. If
            // decryption failed, the result may be only those characters or a partial read.
            return ascii.GetString(data);
        }
    }
}
