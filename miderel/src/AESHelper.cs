/*
 * Encrypts and decrypts UTF-8 text with AES, using the UTF-8 bytes of a string as the key.
 * AESEncrypt puts a fresh random IV in front of the ciphertext and Base64-encodes both. AESDecrypt
 * splits the IV back off the front, so its input must have that layout and use the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace miderel
{
    /// <summary>
    /// AES加解密：密钥为UTF-8字节（32字符即AES-256），密文为Base64（随机IV在前）
    /// </summary>
    public static class AESHelper
    {
        public static string AESEncrypt(string text, string key)
        {
            using (Aes aes = Aes.Create())
            {
                // The key must encode to 16, 24 or 32 bytes; any other length makes this setter
                // throw.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.GenerateIV();
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(text);
                        cs.Write(data, 0, data.Length);
                    }
                    // This is read only after the CryptoStream is disposed, which flushes the last
                    // padded block. For example, 5 bytes of text give 16 IV bytes plus one 16-byte
                    // block, which is 32 bytes or 44 Base64 characters.
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string AESDecrypt(string cipher, string key)
        {
            byte[] data = Convert.FromBase64String(cipher);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                // BlockSize is 128 bits, so the first 16 bytes are the IV and the rest is
                // ciphertext.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
