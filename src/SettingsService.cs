using System;
using System.IO;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// Settings are read from disk once and then served from _cache.
    /// </summary>
    public static class SettingsService
    {
        private static AppSettings _cache;

        public static AppSettings Load()
        {
            if (_cache != null) return _cache;
            try
            {
                // A missing or malformed file, or one containing JSON null, yields default
                // settings.
                if (File.Exists(AppPaths.SettingsPath))
                    _cache = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(AppPaths.SettingsPath)) ?? new AppSettings();
                else
                    _cache = new AppSettings();
            }
            catch { _cache = new AppSettings(); }
            return _cache;
        }

        public static void Save(AppSettings s)
        {
            // The cache is updated before writing, so it holds the new settings even if the write
            // below throws.
            _cache = s;
            // 先写临时文件再替换，避免写入中途崩溃导致设置文件损坏
            string tmp = AppPaths.SettingsPath + ".tmp";
            File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(s, Newtonsoft.Json.Formatting.Indented));
            // File.Replace needs an existing target, so the first save moves the temporary file
            // instead. A .tmp left by an earlier failed save is overwritten.
            if (File.Exists(AppPaths.SettingsPath)) File.Replace(tmp, AppPaths.SettingsPath, null);
            else File.Move(tmp, AppPaths.SettingsPath);
        }

        /// <summary>
        /// Deterministic: the same input always gives the same 44-character Base64 string of 32
        /// bytes; null is hashed as an empty string. The unsalted form that older settings files
        /// hold; new hashes come from HashPassword(password, salt).
        /// </summary>
        public static string HashPassword(string password)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(password ?? ""));
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>
        /// Salted PBKDF2-SHA256, 120 000 rounds, as a 44-character Base64 string of 32 bytes. The
        /// salt is prefixed, so the hash never equals the key MasterVault derives from the same
        /// password and salt.
        /// </summary>
        public static string HashPassword(string password, string salt)
        {
            var saltBytes = System.Text.Encoding.UTF8.GetBytes("password-hash:" + salt);
            using (var derive = new System.Security.Cryptography.Rfc2898DeriveBytes(password ?? "", saltBytes, 120_000, System.Security.Cryptography.HashAlgorithmName.SHA256))
                return Convert.ToBase64String(derive.GetBytes(32));
        }
    }
}
