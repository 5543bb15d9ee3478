/*
 * Remembers one login for the current day. SaveUserPass writes row Id 1 with the password
 * encrypted, and GetUserPass returns it decrypted only while the saved date is today. Encrypt and
 * Decrypt derive the same key and IV from the three static strings, so each undoes the other.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Phx42.Models;
using SQLite;

namespace Phx42.Repositories
{
    public class UserPassRepository:IUserPassRepository
    {
        SQLiteConnection dbConn;
        
        private static readonly string PasswordHash = "<PASSWORD_HASH>";

        private static readonly string SaltKey = "<SALT_KEY>";
        
        /// <summary>
        /// Its ASCII bytes become the CBC IV, which must be 16 bytes long to match the 128-bit
        /// block.
        /// </summary>
        private static readonly string VIKey = "<IV_16_CHARS___>";

        public UserPassRepository(DatabaseSettings dbSettings)
        {
            dbConn = new SQLiteConnection(dbSettings.DatabasePath,true);
            dbConn.CreateTable<UserPass>(CreateFlags.None);
        }

        public void SaveUserPass(String email, String pass)
        {
            // The fixed Id 1 makes InsertOrReplace overwrite the previous login, so at most one is
            // kept.
            var up = new UserPass() {Id = 1, Date = DateTime.Now, UserName= email,Password = Encrypt(pass) };
            dbConn.InsertOrReplace(up);
        }

        public UserPass GetUserPass()
        {
            var up = dbConn.Table<UserPass>().FirstOrDefault();
            // Only local calendar days are compared, so a login saved late yesterday is no longer
            // returned.
            if (up == null || up.Date.Date != DateTime.Now.Date) 
                return null;

            up.Password = Decrypt(up.Password);
            return up;
        }

        public void DeleteAll()
        {
            dbConn.DeleteAll<UserPass>();
        }

        public static string Encrypt(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // Taking 32 derived bytes gives a 256-bit key.
            var keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // Zero padding fills the last 16-byte block with zeros. For example, a 5-byte password
            // becomes 16 cipher bytes and 24 Base64 characters.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes , Encoding.ASCII.GetBytes(VIKey));

            byte[] cipherTextBytes;

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // Read after FlushFinalBlock so that the padded last block is included.
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }
        public static string Decrypt(string encryptedText)
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            var keyBytes = new Rfc2898DeriveBytes(PasswordHash, Encoding.ASCII.GetBytes(SaltKey)).GetBytes(32);
            // No padding is removed at this step; the zero fill is stripped by the TrimEnd below.
            var symmetricKey = new RijndaelManaged() { Mode = CipherMode.CBC, Padding = PaddingMode.None };

            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];

            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);

            memoryStream.Close();
            cryptoStream.Close();
            // Trailing NUL characters are trimmed, which also drops any that the original text
            // ended with.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
    }
}
