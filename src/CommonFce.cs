/*
 * Stores the program's login details in a binary settings file and reads them back, keeping the
 * loaded values in the shared static token. GetPrihlasovciUdaje deserializes the file through
 * SettingsBinder, then decrypts the name, password and email fields. SaveSettigs encrypts those
 * fields, serializes the token and restores the plaintext in memory. CipherUtility does the
 * encryption with TripleDES, using a key and IV derived from EncryptionKey and EncryptionSalt.
 * Separate helpers return lowercase MD5 hex digests.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace PZP
{
    public class CommonFce
    {
        /// <summary>
        /// Folder holding settings.bin; SaveSettigs writes only if this folder already exists and
        /// never creates it.
        /// </summary>
        private static string AppSettings = @"c:\fensalor\pzp";

        /// <summary>
        /// Hashes the ASCII bytes of input, so each non-ASCII character becomes '?' before hashing
        /// and distinct strings can share a digest; returns 32 lowercase hex characters.
        /// </summary>
        static public string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                // "X2" gives two uppercase hex digits per byte, e.g. 10 becomes "0A"; the final
                // ToLower makes the whole digest lowercase.
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString().ToLower();
        }

        /// <summary>
        /// Same digest formatting as CalculateMD5Hash, but over raw bytes with no text encoding
        /// step.
        /// </summary>
        static public string CalculateMD5HashBytes(byte[] input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] hash = md5.ComputeHash(input);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString().ToLower();
        }
        /// <summary>
        /// Both values feed every encrypt and decrypt call, so changing either leaves existing
        /// settings files undecryptable and GetPrihlasovciUdaje then returns false.
        /// </summary>
        static internal string EncryptionKey { get { return "PLACEHOLDER_ENCRYPTION_KEY"; } }
        static internal string EncryptionSalt { get { return "PLACEHOLDER_SALT"; } }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is trimmed before encryption, so
        /// decrypting returns the trimmed text, e.g. " abc " comes back as "abc".
        /// </summary>
        static public string encrypt(string tocrypt)
        {
            return CommonFce.CipherUtility.Encrypt<TripleDESCryptoServiceProvider>(
                         (tocrypt ?? "").Trim(),
                         EncryptionKey,
                          EncryptionSalt);
        }
        /// <summary>
        /// Expects Base64 produced by encrypt; null or malformed input throws, which
        /// GetPrihlasovciUdaje turns into a false result.
        /// </summary>
        static public string decrypt(string todecrypt)
        {
            return CommonFce.CipherUtility.Decrypt<TripleDESCryptoServiceProvider>(
                       todecrypt,
                        EncryptionKey,
                         EncryptionSalt);
        }


        /// <summary>
        /// Replaces the shared token with the file contents and returns true only if the file
        /// exists, deserializes to token211 and all three fields decrypt. With openDialog true and
        /// no file, the settings dialog runs first and the file is checked again afterwards.
        /// </summary>
        static public bool GetPrihlasovciUdaje(bool openDialog = true)
        {
            if (!File.Exists(AppSettings + "\\settings.bin"))
            {
                if (openDialog)
                {
                    RunNastaveni211();
                }
            }

            if (!File.Exists(AppSettings + "\\settings.bin")) return false;

            // Cleared before loading so a failed read leaves token null rather than holding
            // earlier values.
            token = null;

            bool res = true;


            try
            {
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    // The binder throws for any type other than token211, and the catch below then
                    // yields false.
                    bf.Binder = new SettingsBinder();
                    using (FileStream fs = new FileStream(AppSettings + "\\settings.bin", FileMode.Open)) token = bf.Deserialize(fs) as token211;
                }

                if (token != null)
                {
                    token.login_name = CommonFce.decrypt(token.login_name) ?? "";
                    token.login_pwd = CommonFce.decrypt(token.login_pwd) ?? "";
                    token.login_email = CommonFce.decrypt(token.login_email) ?? "";
                }
                else
                {
                    res = false;
                }
            }
            catch
            {
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Needs token already set; a null token throws inside the try and returns false.
        /// </summary>
        static public bool SaveSettigs()
        {
            bool res = true;

            if (Directory.Exists(AppSettings))
            {

                try
                {

                    // Keeps the plaintext so the finally block can put it back, leaving token
                    // decrypted in memory whether or not the write succeeds.
                    CommonFce.token211 dekr = new CommonFce.token211();

                    dekr.login_name = token.login_name;
                    dekr.login_pwd = token.login_pwd;
                    dekr.login_email = token.login_email;

                    token.login_name = CommonFce.encrypt(token.login_name);
                    token.login_pwd = CommonFce.encrypt(token.login_pwd);
                    token.login_email = CommonFce.encrypt(token.login_email);



                    BinaryFormatter bf = new BinaryFormatter();
                    try
                    {
                        // FileMode.Create truncates any existing file before writing.
                        using (FileStream fs = new FileStream(AppSettings + "\\settings.bin", FileMode.Create)) bf.Serialize(fs, token);
                    }
                    finally
                    {
                        token.login_name = dekr.login_name;
                        token.login_pwd = dekr.login_pwd;
                        token.login_email = dekr.login_email;
                    }
                }
                catch
                {
                    res = false;
                }
            }
            else
            {
                res = false;
            }
            return res;
        }

        [Serializable]
        internal class token211
        {
            public string login_name = "";
            public string login_pin2 = "";
            public string login_pwd = "";
            public string login_email = "";
        }
        /// <summary>
        /// Shared between load, save and callers; it holds plaintext in memory, while the file
        /// holds the encrypted field values.
        /// </summary>
        internal static token211 token;

        private sealed class SettingsBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(token211).FullName)
                {
                    return typeof(token211);
                }
                throw new SerializationException("Unexpected type in settings file.");
            }
        }



        internal static void RunNastaveni211()
        {
            // Passes false so loading the existing values cannot reopen this dialog recursively;
            // any existing file is loaded into token before the dialog shows.
            GetPrihlasovciUdaje(false);
            Nastaveni n = new Nastaveni();
            n.ShowDialog();
        }


        public class CipherUtility
        {
            public static string Encrypt<T>(string value, string password, string salt)
                   where T : SymmetricAlgorithm, new()
            {
                // Key and IV come from the same derived byte stream in sequence, so Decrypt must
                // request them in the same order and sizes to get matching bytes.
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));
                SymmetricAlgorithm sa = Activator.CreateInstance<T>();
                // Sizes are in bits, and shifting by 3 divides by 8; for example, a 192-bit key
                // needs 24 bytes and a 64-bit block needs an 8-byte IV.
                byte[] key = rfc.GetBytes(sa.KeySize >> 3);
                byte[] iv = rfc.GetBytes(sa.BlockSize >> 3);

                ICryptoTransform transform = sa.CreateEncryptor(key, iv);

                using (MemoryStream buffer = new MemoryStream())
                {
                    // Disposing the writer and then the CryptoStream flushes the final padded
                    // block into buffer, so ToArray is read only after both are closed.
                    using (CryptoStream stream = new CryptoStream(buffer, transform, CryptoStreamMode.Write))
                    {
                        using (StreamWriter writer = new StreamWriter(stream, Encoding.Unicode))
                        {
                            writer.Write(value);
                        }
                    }

                    return Convert.ToBase64String(buffer.ToArray());
                }
            }

            public static string Decrypt<T>(string text, string password, string salt)
                    where T : SymmetricAlgorithm, new()
            {

                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, Encoding.Unicode.GetBytes(salt));
                SymmetricAlgorithm sa = Activator.CreateInstance<T>();
                byte[] key = rfc.GetBytes(sa.KeySize >> 3);
                byte[] iv = rfc.GetBytes(sa.BlockSize >> 3);

                ICryptoTransform transform = sa.CreateDecryptor(key, iv);

                using (MemoryStream buffer = new MemoryStream(Convert.FromBase64String(text)))
                {
                    using (CryptoStream stream = new CryptoStream(buffer, transform, CryptoStreamMode.Read))
                    {
                        // Must use the same UTF-16 encoding the encryptor wrote with, or the text
                        // decodes wrong.
                        using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
