using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

//Methods used to Encrypt and Decrypt the username and password that are used to gain access to the server.

namespace ZaldeTia.Network
{
    public static class Crypt
    {
        private static byte[] key = { 1, 2, 3, 4, 5, 6, 7, 8, }; // placeholder
        private static byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8, }; // placeholder

        //used to encrypt the credentials before they are sent to the server
        public static string enCrypt(this string text)
        {
            var desEncrypt = DES.Create().CreateEncryptor(key,iv);

            var buffer = Encoding.Unicode.GetBytes(text);

            return Convert.ToBase64String(desEncrypt.TransformFinalBlock(buffer, 0, buffer.Length));
            
        }

        //used to decrypt the credentials that eants to log in
        public static string Decrypt(this string text)
        {
            var desDecrypt = DES.Create().CreateDecryptor(key, iv);

            var buffer = Convert.FromBase64String(text);

            var result = desDecrypt.TransformFinalBlock(buffer, 0, buffer.Length);

            return Encoding.Unicode.GetString(result);
        }
    }
}
