/*
 * Encrypts and decrypts strings with Rijndael under a caller-supplied key and IV, carrying the
 * ciphertext as Base64 text. EncryptString puts 16 random characters in front of the value before
 * encrypting, so one value gives different ciphertext on each call; DecryptString reverses the
 * steps and drops those 16 characters. Both calls need the same key and IV.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace TunnelRat
{
    /// <summary>
    /// Encrypt and Decrypt Strings.
    /// This class provides a simple way of encrypting strings with Rijndael.
    /// </summary>
    public class CryptoLib
    {
        /// <summary>
        /// An empty value returns null. Example: "abc" becomes 19 characters, or 38 UTF-16 bytes,
        /// padded to 48 bytes and returned as 64 Base64 characters.
        /// </summary>
        public static string EncryptString(string Value, byte[] Key, byte[] IV)
        {
            string functionReturnValue = null;
            if (Value != string.Empty)
            {
                RandomNumberGenerator r = RandomNumberGenerator.Create();
                byte[] RandomBytes = new byte[16];
                r.GetBytes(RandomBytes);
                string InitVector = null;
                for (int i = 0; i <= 15; i++)
                    InitVector += Convert.ToChar(1 + RandomBytes[i] % 254);
                string inVal = InitVector + Value;
                MemoryStream ms = new MemoryStream();
                try
                {
                    RijndaelManaged RMCrypto = new RijndaelManaged();
                    CryptoStream cs = new CryptoStream(ms, RMCrypto.CreateEncryptor(Key, IV), CryptoStreamMode.Write);
                    try
                    {
                        byte[] Buffer = Encoding.Unicode.GetBytes(inVal);
                        cs.Write(Buffer, 0, Buffer.Length);
                        // The last padded block is written only here, so ToArray before this call
                        // would miss it.
                        cs.FlushFinalBlock();
                        functionReturnValue = Convert.ToBase64String(ms.ToArray());
                    }
                    finally
                    {
                        cs.Close();
                        cs = null;
                    }
                }
                finally
                {
                    ms.Close();
                    ms = null;
                }
            }
            return functionReturnValue;
        }

        public static string DecryptString(string EncryptedValue, byte[] Key, byte[] IV)
        {
            string functionReturnValue = null;
            if (EncryptedValue != string.Empty)
            {
                MemoryStream ms = new MemoryStream();
                try
                {
                    byte[] Buffer = Convert.FromBase64String(EncryptedValue);
                    ms = new MemoryStream(Buffer);
                    RijndaelManaged RMCrypto = new RijndaelManaged();
                    CryptoStream cs = new CryptoStream(ms, RMCrypto.CreateDecryptor(Key, IV), CryptoStreamMode.Read);
                    // The plaintext is never longer than the ciphertext, so this length is enough,
                    // and the read count trims it.
                    byte[] DecryptedBuffer = new byte[Buffer.Length];
                    int ReadLen = cs.Read(DecryptedBuffer, 0, DecryptedBuffer.Length);
                    byte[] TruncatedBuffer = new byte[ReadLen];
                    Array.Copy(DecryptedBuffer, TruncatedBuffer, ReadLen);
                    // Substring(16) drops the random prefix, and it throws if fewer than 16
                    // characters were decrypted.
                    functionReturnValue = Encoding.Unicode.GetString(TruncatedBuffer).Substring(16);
                }
                finally
                {
                    ms.Close();
                    ms = null;
                }
            }
            return functionReturnValue;
        }
    }

}
