/*
 * Symmetric AES encryption of strings: Encrypt turns UTF-16 text into Base64 ciphertext and
 * Decrypt reverses it. Both derive the key and IV the same way from a fixed passphrase and salt
 * with Rfc2898DeriveBytes, so text encrypted by one method decrypts only with the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObroZa.Client.Maui.Utils
{
    public class CryptoHelper
    {
        public static string Encrypt(string encryptString)
        {
            var key = "Dookoo";
            var clearBytes = Encoding.Unicode.GetBytes(encryptString);
            using Aes encryptor = Aes.Create();
            var pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            // The key (32 bytes, AES-256) and then the IV (the next 16 bytes) come from one
            // derivation in that order, and Decrypt must draw them in the same order.
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(clearBytes, 0, clearBytes.Length);
            // Closing the CryptoStream writes the final padded block, which ms.ToArray would
            // otherwise miss.
            cs.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        public static string Decrypt(string cipherText)
        {
            var key = "Dookoo";

            // Restores '+' characters that became spaces when the Base64 text travelled through a
            // URL query, before decoding it.
            cipherText = cipherText.Replace(" ", "+");
            var cipherBytes = Convert.FromBase64String(cipherText);
            using Aes encryptor = Aes.Create();
            var pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            encryptor.Key = pdb.GetBytes(32);
            encryptor.IV = pdb.GetBytes(16);
            using var ms = new MemoryStream();
            using var cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(cipherBytes, 0, cipherBytes.Length);
            cs.Close();
            // Decoded as UTF-16 to match Encoding.Unicode in Encrypt.
            return Encoding.Unicode.GetString(ms.ToArray());
        }
    }
}
