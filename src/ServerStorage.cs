using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// The saved server list in data\servers.json. Passwords are plaintext in memory and
    /// AES-encrypted on disk under MasterVault.GetActiveKey().
    /// </summary>
    public static class ServerStorage
    {
        private const string EncPrefix = "enc:";
        // Decrypted passwords start with this marker, so a wrong key that happens to give valid
        // padding is still seen as a failure.
        private const string PlainMarker = "pw:";

        /// <summary>
        /// id -> stored ciphertext of entries whose password did not decrypt on the last Load.
        /// Save writes that ciphertext back unchanged while the password is still empty, so a
        /// wrong key never overwrites a saved password.
        /// </summary>
        private static readonly Dictionary<string, string> _undecrypted = new Dictionary<string, string>();

        private static string FilePath { get { return Net35.Combine(AppPaths.DataDir, "servers.json"); } }

        public static List<ServerEntry> Load()
        {
            _undecrypted.Clear();
            if (!File.Exists(FilePath)) return new List<ServerEntry>();
            var list = JsonConvert.DeserializeObject<List<ServerEntry>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new List<ServerEntry>();
            var key = MasterVault.GetActiveKey();
            foreach (var s in list)
            {
                // Passwords without the prefix (hand-edited files) are taken as plain text.
                if (s.Password == null || !s.Password.StartsWith(EncPrefix, StringComparison.Ordinal)) continue;
                string plain = Decrypt(s.Password.Substring(EncPrefix.Length), key);
                if (plain != null) { s.Password = plain; continue; }
                _undecrypted[s.Id ?? ""] = s.Password;
                s.Password = null;
            }
            return list;
        }

        public static void Save(List<ServerEntry> entries)
        {
            var key = MasterVault.GetActiveKey();
            // A deep copy is written, so the caller's entries keep their plaintext passwords.
            var copy = JsonConvert.DeserializeObject<List<ServerEntry>>(JsonConvert.SerializeObject(entries)) ?? new List<ServerEntry>();
            foreach (var s in copy)
            {
                if (string.IsNullOrEmpty(s.Password)) { if (_undecrypted.TryGetValue(s.Id ?? "", out var kept)) s.Password = kept; continue; }
                s.Password = EncPrefix + Encrypt(s.Password, key);
            }
            // 先写临时文件再替换，避免写入中途崩溃导致服务器清单损坏
            OnlinePlatformService.AtomicWrite(FilePath, JsonConvert.SerializeObject(copy, Formatting.Indented));
        }

        /// <summary>
        /// The key used while no master password is set: bound to this machine and Windows user,
        /// so a copied servers.json does not open elsewhere.
        /// </summary>
        public static byte[] GetMachineKey()
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName + "|ShortcutToolkit.ServerStorage"));
        }

        /// <summary>Base64 of the random 16-byte IV followed by the AES-CBC cipher text.</summary>
        private static string Encrypt(string plain, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key; aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    var data = Encoding.UTF8.GetBytes(PlainMarker + plain);
                    var cipher = enc.TransformFinalBlock(data, 0, data.Length);
                    var all = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, all, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, all, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(all);
                }
            }
        }

        /// <summary>Null when the text is damaged or the key is not the one it was written with.</summary>
        private static string Decrypt(string text, byte[] key)
        {
            try
            {
                var all = Convert.FromBase64String(text);
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    var iv = new byte[16];
                    Buffer.BlockCopy(all, 0, iv, 0, 16);
                    aes.IV = iv;
                    using (var dec = aes.CreateDecryptor())
                    {
                        string plain = Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
                        return plain.StartsWith(PlainMarker, StringComparison.Ordinal) ? plain.Substring(PlainMarker.Length) : null;
                    }
                }
            }
            catch (Exception) { return null; }
        }
    }
}
