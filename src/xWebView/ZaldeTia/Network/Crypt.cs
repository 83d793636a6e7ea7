/*
 * Converts strings to Base64 DES ciphertext and back with the class's fixed key and IV, so text
 * produced by enCrypt is read back by Decrypt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using BelsaVia;
using static BelsaVia.log;

namespace ZaldeTia.Network
{ 
    public static class Crypt
    {
        static byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8 };
        static byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };
        public static string enCrypt(this string text)
        {
            // The text is encoded as UTF-16, encrypted in one final block with the default DES
            // mode and padding, then Base64-encoded.
            byte[] inputBytes = Encoding.Unicode.GetBytes(text);
            var crypt = DES.Create().CreateEncryptor(key, iv);
            return Convert.ToBase64String(crypt.TransformFinalBlock(inputBytes, 0, inputBytes.Length));
        }
        public static string Decrypt(this string text)
        {
            // Input that is not valid Base64, or was not made with the same key and IV, throws
            // instead of returning text.
            byte[] inputBytes = Convert.FromBase64String(text);
            var decrypt = DES.Create().CreateDecryptor(key, iv);
            byte[] decrypted = decrypt.TransformFinalBlock(inputBytes, 0, inputBytes.Length);
            return Encoding.Unicode.GetString(decrypted);
        }
    }
}
