using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace BelsaVia.Network
{
    public static class Crypt
    {
        static byte[] key = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
        static byte[] iv = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF };
 
        public static string enCrypt(this string text)
        {
            ICryptoTransform des = DES.Create().CreateEncryptor(key, iv);
            var bytes = Encoding.Unicode.GetBytes(text);
            return Convert.ToBase64String(des.TransformFinalBlock(bytes, 0, bytes.Length));
        }
 
        public static string Decrypt(this string text)
        {
            ICryptoTransform des = DES.Create().CreateDecryptor(key, iv);
            var bytes = Convert.FromBase64String(text);
            bytes = des.TransformFinalBlock(bytes,0,bytes.Length);
            return Encoding.Unicode.GetString(bytes);
        }
    }

}
