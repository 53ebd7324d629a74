/*
 * Encrypts and decrypts strings with Triple DES, turning text into bytes as UTF-16 and carrying
 * the ciphertext as Base64. The key is a SHA-1 hash of the passphrase fitted to the key size. The
 * IV is derived the same way from a constant, so the same passphrase and text always give the same
 * output. Encrypt and Decrypt are inverses for a given passphrase.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZentaVan
{
    public class Crypter
    {
        private TripleDESCryptoServiceProvider TripleDes;

        public Crypter( string key )
        {
            TripleDes = new TripleDESCryptoServiceProvider();
            // With the provider's default 192-bit key, the length is 24 bytes, so Array.Resize
            // pads the 20-byte SHA-1 hash with 4 zero bytes. For the 64-bit block the IV length is
            // 8, so the hash is cut to its first 8 bytes.
            TripleDes.Key = TruncateHash( key, TripleDes.KeySize / 8 );
            TripleDes.IV = TruncateHash( "", TripleDes.BlockSize / 8 );
        }
        private static byte[] TruncateHash( string key, int length )
        {
            using SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

            // Encoding.Unicode is UTF-16LE, so a two-character string hashes as 4 bytes.
            byte[] keyBytes = Encoding.Unicode.GetBytes( key );
            byte[] hash = sha1.ComputeHash( keyBytes );
            Array.Resize( ref hash, length );

            return hash;
        }

        public string Encrypt( string plainText )
        {
            byte[] encryptedBytes = new byte[ 0 ];

            byte[] plainTextBytes = Encoding.Unicode.GetBytes( plainText );

            using( MemoryStream stream = new MemoryStream() )
            {
                CryptoStream cryptoStream = new CryptoStream( stream, TripleDes.CreateEncryptor(), CryptoStreamMode.Write );
                cryptoStream.Write( plainTextBytes, 0, plainTextBytes.Length );
                // FlushFinalBlock writes the last padded block, so the output is always a multiple
                // of 8 bytes; for example, 10 bytes of UTF-16 become 16.
                cryptoStream.FlushFinalBlock();

                encryptedBytes = stream.ToArray();
            }

            string encrypted = Convert.ToBase64String( encryptedBytes );

            return encrypted;
        }

        public string Decrypt( string encryptedText )
        {
            byte[] plainBytes = new byte[ 0 ];

            byte[] encryptedBytes = Convert.FromBase64String( encryptedText );

            using( MemoryStream stream = new MemoryStream() )
            {
                CryptoStream cryptoStream = new CryptoStream( stream, TripleDes.CreateDecryptor(), CryptoStreamMode.Write );
                cryptoStream.Write( encryptedBytes, 0, encryptedBytes.Length );
                // On decryption FlushFinalBlock checks and strips the padding, throwing
                // CryptographicException when the key or data do not match.
                cryptoStream.FlushFinalBlock();

                plainBytes = stream.ToArray();
            }

            // An empty plaintext decrypts to zero bytes and comes back as an empty string.
            if( plainBytes.Length > 0 )
                return Encoding.Unicode.GetString( plainBytes );
            else
                return "";
        }
    }
}
