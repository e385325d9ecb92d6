/*
 * Holds the key that encrypts stored server passwords for the current session. The key is either
 * derived from a master password or, when no master password is set, taken from ServerStorage as
 * the machine key. TryUnlock, SetMasterPassword and ClearMasterPassword each read settings through
 * SettingsService and set the shared static _sessionKey. Lock clears that key and raises Locked,
 * and StartIdleWatch calls Lock after inactivity measured from the last Touch. GetActiveKey
 * returns the session key, or the machine key while none is set. Changing or clearing the password
 * loads the entries under the old key before the key is replaced, then saves them under the new
 * one.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using ShortcutToolkit.Models;

namespace ShortcutToolkit.Services
{
    public static class MasterVault
    {
        /// <summary>
        /// Null means locked when a master password exists; otherwise it holds either the derived
        /// 32-byte key or the machine key.
        /// </summary>
        private static byte[] _sessionKey;
        /// <summary>
        /// Initialised when the class loads, so the idle countdown runs from startup until the
        /// first Touch.
        /// </summary>
        private static DateTime _lastActivity = DateTime.UtcNow;
        private static Timer _idleTimer;

        /// <summary>
        /// Reloads settings on every read, so the answer follows the stored settings rather than a
        /// cached value.
        /// </summary>
        public static bool HasMasterPassword => !string.IsNullOrEmpty(SettingsService.Load().MasterPasswordHash);

        /// <summary>
        /// Without a master password the vault is never reported as locked, even while the key is
        /// null.
        /// </summary>
        public static bool IsLocked => HasMasterPassword && _sessionKey == null;

        public static void Touch() => _lastActivity = DateTime.UtcNow;

        public static void StartIdleWatch(Form host)
        {
            // Stopping the previous timer before replacing it keeps repeated calls from leaving
            // two timers ticking.
            _idleTimer?.Stop();
            // The idle limit is checked every 30 seconds, so locking can happen up to that long
            // after the limit passes.
            _idleTimer = new Timer { Interval = 30000 };
            _idleTimer.Tick += (_, __) =>
            {
                // Nothing to lock when no password is set or the session is already locked.
                if (!HasMasterPassword || _sessionKey == null) return;
                var settings = SettingsService.Load();
                var limit = settings.LockIdleMinutes;
                if (limit <= 0) limit = 15;   // 未设置时按 15 分钟自动锁定
                // Example: with a limit of 15 and the last Touch 15.2 minutes ago, this tick
                // locks; at 14.9 minutes the next tick checks again.
                if ((DateTime.UtcNow - _lastActivity).TotalMinutes >= limit) Lock();
            };
            _idleTimer.Start();
        }

        public static bool TryUnlock(string password)
        {
            // With no master password, any input unlocks and the machine key becomes the session
            // key.
            var settings = SettingsService.Load();
            if (string.IsNullOrEmpty(settings.MasterPasswordHash))
            {
                _sessionKey = ServerStorage.GetMachineKey();
                return true;
            }
            if (!CheckPassword(password, settings))
                return false;
            // The same password and salt always derive the same key, so entries saved in an
            // earlier session can be decrypted again.
            _sessionKey = DeriveKey(password, settings.MasterPasswordSalt ?? "");
            // Resetting the activity time keeps the next idle tick from locking a session that has
            // just been unlocked.
            Touch();
            return true;
        }

        public static bool SetMasterPassword(string oldPwd, string newPwd)
        {
            // Bad input throws instead of returning false; false is kept for a wrong old password.
            if (Net35.IsWhite(newPwd) || newPwd.Length < 4) throw new ArgumentException("密码不能为空且至少 4 位。");
            var settings = SettingsService.Load();
            if (!string.IsNullOrEmpty(settings.MasterPasswordHash))
            {
                // The old password is needed only when one is already set; setting a password for
                // the first time needs none.
                if (string.IsNullOrEmpty(oldPwd) || !CheckPassword(oldPwd, settings))
                    return false;
            }

            // 必须先解密已有的服务器,再换密钥 —— 否则新密钥加密旧数据,
            // 下次再启动时再也解不开这些服务器。
            var entries = ServerStorage.Load();

            // A fresh 32-hex-digit salt on each change gives the same password a different hash
            // and key each time.
            settings.MasterPasswordSalt = Guid.NewGuid().ToString("N");
            settings.MasterPasswordHash = SettingsService.HashPassword(newPwd, settings.MasterPasswordSalt);
            SettingsService.Save(settings);
            // 主密码一经设置,会话就以它加密 —— 不能留机器密钥
            _sessionKey = DeriveKey(newPwd, settings.MasterPasswordSalt);
            ServerStorage.Save(entries);   // 用新密钥重新写回
            Touch();
            return true;
        }

        /// <summary>Clears master password only after current password verification.</summary>
        public static void ClearMasterPassword(string currentPwd)
        {
            var settings = SettingsService.Load();
            // When no password is set, the check is skipped and clearing succeeds for any input.
            if (!string.IsNullOrEmpty(settings.MasterPasswordHash) && !CheckPassword(currentPwd, settings))
                throw new InvalidOperationException("主密码不正确");
            // 同理:先解密,再换回机器密钥重新加密落盘
            var entries = ServerStorage.Load();
            settings.MasterPasswordHash = null;
            settings.MasterPasswordSalt = null;
            SettingsService.Save(settings);
            // Making the machine key the session key keeps IsLocked false and re-encrypts the
            // entries with that key on the next line.
            _sessionKey = ServerStorage.GetMachineKey();
            ServerStorage.Save(entries);
        }

        public static void Lock()
        {
            _sessionKey = null;
            // The sender is null because the class is static.
            Locked?.Invoke(null, EventArgs.Empty);
        }

        public static event EventHandler Locked;

        /// <summary>Key used to encrypt server passwords while session is unlocked.</summary>
        public static byte[] GetActiveKey() => _sessionKey ?? ServerStorage.GetMachineKey();

        /// <summary>
        /// Compares with the salted hash. A settings file from before the salted hash holds the
        /// unsalted one: a match there is accepted once and the salted hash saved in its place.
        /// </summary>
        private static bool CheckPassword(string password, AppSettings settings)
        {
            string salted = SettingsService.HashPassword(password, settings.MasterPasswordSalt);
            if (salted == settings.MasterPasswordHash) return true;
            if (SettingsService.HashPassword(password) != settings.MasterPasswordHash) return false;
            // The new hash uses the existing salt, so the next check matches on the first
            // comparison and this branch is not reached again.
            settings.MasterPasswordHash = salted;
            SettingsService.Save(settings);
            return true;
        }

        private static byte[] DeriveKey(string password, string salt)
        {
            // PBKDF2 (RFC 2898) runs 120,000 iterations over the salt's UTF-8 bytes and takes 32
            // bytes, a 256-bit key.
            using (var derive = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(salt), 120_000))
                return derive.GetBytes(32);
        }
    }
}
