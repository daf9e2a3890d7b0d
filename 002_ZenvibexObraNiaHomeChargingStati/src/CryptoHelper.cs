/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, producing and accepting Base64 text.
 * Both directions derive a 32-byte key from the pass phrase through PasswordDeriveBytes with no
 * salt, and both use the same static initialization vector. Decrypt therefore reverses Encrypt
 * only when it is given the same pass phrase.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    using OpenNETCF.Security.Cryptography;
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    static class CryptoHelper
    {
        // placeholder
        static byte[] _initVector =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int keysize = 256;

        public static string Encrypt( string plainText, string passPhrase )
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes( plainText );
            
            PasswordDeriveBytes password = new PasswordDeriveBytes( passPhrase, null );
            // 256 / 8 = 32 bytes. Decrypt repeats the same derivation, so the same pass phrase
            // yields the same key.
            byte[] keyBytes = password.GetBytes( keysize / 8 );
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            ICryptoTransform encryptor = symmetricKey.CreateEncryptor( keyBytes, _initVector );
            MemoryStream memoryStream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream( memoryStream, encryptor, CryptoStreamMode.Write );
            cryptoStream.Write( plainTextBytes, 0, plainTextBytes.Length );
            // Writes the padded last block; reading memoryStream before this step would leave that
            // block out.
            cryptoStream.FlushFinalBlock();
            byte[] cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            // Base64 lets the binary cipher text be stored as a string; Decrypt reverses it first.
            return Convert.ToBase64String( cipherTextBytes );
        }

        public static string Decrypt( string cipherText, string passPhrase )
        {
            byte[] cipherTextBytes = Convert.FromBase64String( cipherText );

            PasswordDeriveBytes password = new PasswordDeriveBytes( passPhrase, null );
            byte[] keyBytes = password.GetBytes( keysize / 8 );
            RijndaelManaged symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor( keyBytes, _initVector );
            MemoryStream memoryStream = new MemoryStream( cipherTextBytes );
            CryptoStream cryptoStream = new CryptoStream( memoryStream, decryptor, CryptoStreamMode.Read );
            // The plain text can be no longer than the cipher text because decryption only strips
            // padding. The real length comes from the Read count.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = cryptoStream.Read( plainTextBytes, 0, plainTextBytes.Length );
            memoryStream.Close();
            cryptoStream.Close();
            // Decodes only the bytes that were read and ignores the unused tail of the buffer.
            return Encoding.UTF8.GetString( plainTextBytes, 0, decryptedByteCount );
        }
    }
}
