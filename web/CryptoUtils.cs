using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Configuration;

namespace DallaFen
{
    /// <summary>
    /// Key handling for the connectors: service-account keys and the tokens kept in lastTime.
    /// </summary>
    public static class CryptoUtils
    {
        /// <summary>
        /// Reads a PKCS#8 PEM private key, as in a Google service-account key file; literal "\n"
        /// of a pasted key are taken as line breaks. A malformed key throws FormatException.
        /// </summary>
        public static RSACryptoServiceProvider DecodePrivateKey(string privateKey)
        {
            string body = (privateKey ?? "").Replace("\\n", "\n").Replace("-----BEGIN PRIVATE KEY-----", "").Replace("-----END PRIVATE KEY-----", "");
            byte[] der = Convert.FromBase64String(new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray()));
            try
            {
                var reader = new BinaryReader(new MemoryStream(der));
                ReadHeader(reader, 0x30);
                ReadInteger(reader);
                reader.ReadBytes(ReadHeader(reader, 0x30));
                ReadHeader(reader, 0x04);
                ReadHeader(reader, 0x30);
                ReadInteger(reader);
                byte[][] values = Enumerable.Range(0, 8).Select(i => ReadInteger(reader)).ToArray();
                int size = values[0].Length, half = (size + 1) / 2;
                var parameters = new RSAParameters
                {
                    Modulus = values[0], Exponent = values[1], D = Pad(values[2], size), P = Pad(values[3], half),
                    Q = Pad(values[4], half), DP = Pad(values[5], half), DQ = Pad(values[6], half), InverseQ = Pad(values[7], half)
                };
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(parameters);
                return rsa;
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is CryptographicException || ex is ArgumentException)
            {
                throw new FormatException("The private key is not a PKCS#8 RSA key.", ex);
            }
        }

        static int ReadHeader(BinaryReader reader, byte tag)
        {
            if (reader.ReadByte() != tag)
                throw new FormatException("The private key is not a PKCS#8 RSA key.");
            int length = reader.ReadByte();
            if (length > 0x80)
                length = reader.ReadBytes(length - 0x80).Aggregate(0, (total, b) => (total << 8) | b);
            return length;
        }

        static byte[] ReadInteger(BinaryReader reader)
        {
            byte[] value = reader.ReadBytes(ReadHeader(reader, 0x02));
            return value.Length > 1 && value[0] == 0 ? value.Skip(1).ToArray() : value;
        }

        static byte[] Pad(byte[] value, int length)
        {
            return value.Length >= length ? value : new byte[length - value.Length].Concat(value).ToArray();
        }

        /// <summary>
        /// AES under the CryptoKey setting; the base64 text holds no '_' or '('.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
            }
        }

        public static string Decrypt(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (Aes aes = CreateAes())
            {
                aes.IV = data.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }

        static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(WebConfigurationManager.AppSettings["CryptoKey"]));
            return aes;
        }
    }
}
