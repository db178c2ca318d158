/*
 * Encrypts a string with AES under a 32-byte key and decrypts it back, and wraps both with an
 * embedded key and Base64 so the result can be stored as text. Encrypt puts a fresh random 16-byte
 * IV in front of the ciphertext, and Decrypt splits that same layout apart, so output of one can
 * only be read by the other with the same key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EvvaDor.WindowsFlow.ClassLibrary
{
    public class CryptoUtils
    {
        public static byte[] Encrypt(string plainText, byte[] key)
        {
            // An empty string is rejected with ArgumentNullException too, so Cypher("") throws
            // instead of returning an empty cipher.
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException(nameof(plainText));
            if (key == null || key.Length != 32) // 256 bits
                throw new ArgumentException("Key size should be 256 bits (32 bytes).");

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                // A new IV on each call means encrypting the same text twice gives different
                // bytes. The IV is not secret and travels in front of the ciphertext.
                aesAlg.GenerateIV();
                byte[] iv = aesAlg.IV;

                // Create an encryptor to perform the stream transform.
                using (ICryptoTransform encryptor = aesAlg.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    // Aes.Create defaults to CBC with PKCS7 padding, the same settings Decrypt
                    // sets explicitly. Padding adds 1 to 16 bytes: a 5-byte UTF-8 text becomes one
                    // 16-byte block, so the result is 16 + 16 = 32 bytes.
                    byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

                    // Combine IV and encrypted data
                    byte[] result = new byte[iv.Length + encryptedBytes.Length];
                    Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                    Buffer.BlockCopy(encryptedBytes, 0, result, iv.Length, encryptedBytes.Length);

                    return result;
                }
            }
        }

        public static string Decrypt(byte[] cipherTextCombined, byte[] key)
        {
            if (cipherTextCombined == null || cipherTextCombined.Length == 0)
                throw new ArgumentNullException(nameof(cipherTextCombined));
            if (key == null || key.Length != 32) // 256 bits
                throw new ArgumentException("Key size should be 256 bits (32 bytes).");

            // Extract IV from the beginning of the combined array
            byte[] iv = new byte[16]; // AES IV size is 16 bytes
            // The first 16 bytes are taken as the IV, and an input shorter than that makes this
            // copy throw.
            Array.Copy(cipherTextCombined, 0, iv, 0, iv.Length);

            // Extract the actual ciphertext after IV
            byte[] cipherText = new byte[cipherTextCombined.Length - iv.Length];
            Array.Copy(cipherTextCombined, iv.Length, cipherText, 0, cipherText.Length);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.IV = iv; // Restore original IV
                // These must match what Encrypt got from the Aes defaults, so changing only one
                // side breaks decryption.
                aesAlg.Mode = CipherMode.CBC;  // Ensure mode is set
                aesAlg.Padding = PaddingMode.PKCS7; // Ensure padding is set

                byte[] decryptedBytes;
                using (ICryptoTransform decryptor = aesAlg.CreateDecryptor())
                {
                    decryptedBytes = decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
                }

                return Encoding.UTF8.GetString(decryptedBytes);
            }
        }



        public static string Cypher(string text)
        {
            // This is the same embedded key as in Decypher, so a value from Cypher decodes only
            // through Decypher. The output is Base64 of the IV plus the ciphertext.
            var key = Convert.FromBase64String("27zpEBzHVVa28g06L/5HcvNC44bmk/Ut+ovMs5dE1Ok=");
            return Convert.ToBase64String(Encrypt(text, key));
        }

        public static string Decypher(string text) {
            var key = Convert.FromBase64String("27zpEBzHVVa28g06L/5HcvNC44bmk/Ut+ovMs5dE1Ok=");
            return Decrypt(Convert.FromBase64String(text), key);
        }
    }
}
