using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VelmeVex.Utilities
{
    /// <summary>
    /// Encryption of the autosave file and of exports. The autosave file is bound to the Windows
    /// user (DPAPI); an export is bound to a password: AES-256-CBC with a key derived by PBKDF2
    /// from the password and a random salt, and an HMAC-SHA256 over the cipher text, so that a
    /// wrong password always ends in a CryptographicException. The output is Base64, so text that
    /// is not the cipher's output ends in a FormatException.
    /// </summary>
    public static class Crypto
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string text)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Encrypt(string password, string text)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = Aes.Create())
            {
                DeriveKeys(password, salt, out byte[] aesKey, out byte[] macKey);
                aes.Key = aesKey;
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(text);
                byte[] cipher;
                using (var encryptor = aes.CreateEncryptor())
                {
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                }

                byte[] body = salt.Concat(aes.IV).Concat(cipher).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                {
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
                }
            }
        }

        public static string Decrypt(string password, string text)
        {
            byte[] data = Convert.FromBase64String(text);
            if (data.Length < SaltSize + IvSize + MacSize)
            {
                throw new FormatException("The encrypted data is too short.");
            }

            byte[] body = data.Take(data.Length - MacSize).ToArray();
            byte[] mac = data.Skip(body.Length).ToArray();
            DeriveKeys(password, body.Take(SaltSize).ToArray(), out byte[] aesKey, out byte[] macKey);
            using (var hmac = new HMACSHA256(macKey))
            {
                if (!hmac.ComputeHash(body).SequenceEqual(mac))
                {
                    throw new CryptographicException("The password is wrong or the data was changed.");
                }
            }

            using (var aes = Aes.Create())
            {
                aes.Key = aesKey;
                aes.IV = body.Skip(SaltSize).Take(IvSize).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    int offset = SaltSize + IvSize;
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, offset, body.Length - offset));
                }
            }
        }

        private static void DeriveKeys(string password, byte[] salt, out byte[] aesKey, out byte[] macKey)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations))
            {
                aesKey = pbkdf2.GetBytes(32);
                macKey = pbkdf2.GetBytes(32);
            }
        }
    }
}
