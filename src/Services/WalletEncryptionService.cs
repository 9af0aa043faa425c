using Newtonsoft.Json;
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObtaZo.Services
{
    /// <summary>
    /// Keeps AppConfig encrypted in wallet.dat beside the executable. Only the email header is
    /// plaintext.
    /// </summary>
    public static class WalletEncryptionService
    {
        // Resolve the REAL folder of the executable (NOT BaseDirectory, which in
        // single-file apps points to the temporary extraction folder of the bootstrapper).
        private static string GetRealAppDirectory()
        {
            // MainModule can be null, so this falls back to BaseDirectory.
            string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exePath))
                return System.IO.Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Resolved once at type initialization, so WalletPath stays fixed for the whole process.
        /// </summary>
        private static readonly string WalletDir    = GetRealAppDirectory();
        public  static readonly string WalletPath   = System.IO.Path.Combine(WalletDir, "wallet.dat");

        // Magic header V3 — adds an EMAIL PLAINTEXT header before the encrypted payload,
        // so the user can be identified WITHOUT prompting for a password.
        // Layout: [MAGIC][EMAIL_LEN: 2 bytes LE][EMAIL UTF-8][SALT 32][IV 16][CIPHERTEXT].
        private static readonly byte[] MagicV3 = { 0x50, 0x4F, 0x4C, 0x59, 0x03 }; // "POLY\x03"

        /// <summary>Result of TryLoad: distinguishes file absent, legacy corrupted file, password failure.</summary>
        public enum LoadResult { Ok, NotFound, LegacyFormat, WrongPassword, Corrupted }

        public static bool WalletFileExists => System.IO.File.Exists(WalletPath);

        /// <summary>True if the file exists but uses the old format (pre-PIN), which requires a full reset.</summary>
        public static bool IsLegacyWallet()
        {
            // Any I/O failure yields false rather than an exception.
            try
            {
                if (!System.IO.File.Exists(WalletPath)) return false;
                using var fs = new System.IO.FileStream(WalletPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                var header = new byte[5];
                // Files shorter than five bytes do not count as legacy here. TryLoad reports them
                // as Corrupted instead.
                if (fs.Read(header, 0, 5) < 5) return false;

                bool isPoly = header[0] == 0x50 && header[1] == 0x4F && header[2] == 0x4C && header[3] == 0x59;
                bool isV2OrV3 = header[4] == 0x02 || header[4] == 0x03;
                // Legacy = no POLY magic, or version is neither 2 nor 3
                return !(isPoly && isV2OrV3);
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the email stored in plaintext in the wallet.dat header (V3 only).
        /// Returns null if the file doesn't exist, is V1/V2 format (no header),
        /// or reading fails — caller should treat as "not available" and NOT crash.
        /// Returns empty string if the file is V3 but has no email field (valid but empty).
        /// </summary>
        public static string? TryReadEmail()
        {
            try
            {
                if (!System.IO.File.Exists(WalletPath)) return null;
                using var fs = new System.IO.FileStream(WalletPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                var hdr = new byte[7];
                // Magic, version and both length bytes must all be present.
                if (fs.Read(hdr, 0, 7) < 7) return null;

                bool isPoly = hdr[0] == 0x50 && hdr[1] == 0x4F && hdr[2] == 0x4C && hdr[3] == 0x59;
                if (!isPoly || hdr[4] != 0x03) return null; // not V3 → no email available

                // Two-byte little-endian length. For example, bytes 0x0F 0x00 give 15. Save caps
                // the value at 65535.
                int emailLen = hdr[5] | (hdr[6] << 8);
                // Two bytes cannot give a negative value, so zero means an empty field.
                if (emailLen <= 0) return ""; // V3 valid, empty email field
                byte[] emailBytes = new byte[emailLen];
                // A short read is treated as truncation.
                if (fs.Read(emailBytes, 0, emailLen) < emailLen) return null; // truncated file

                return Encoding.UTF8.GetString(emailBytes);
            }
            catch (Exception ex)
            {
                // Never crash the app over this — caller falls back to prompting the user
                Logger.Log("[Wallet] TryReadEmail failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True when the file exists but is in V2 format (no embedded email header).
        /// </summary>
        public static bool NeedsEmailHeaderUpgrade()
        {
            try
            {
                if (!System.IO.File.Exists(WalletPath)) return false;
                using var fs = new System.IO.FileStream(WalletPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                var hdr = new byte[5];
                if (fs.Read(hdr, 0, 5) < 5) return false;
                bool isPoly = hdr[0] == 0x50 && hdr[1] == 0x4F && hdr[2] == 0x4C && hdr[3] == 0x59;
                // Only V2 qualifies. V3 already has the header, and legacy files need a reset
                // instead.
                return isPoly && hdr[4] == 0x02;
            }
            catch { return false; }
        }

        private static byte[] DeriveKey(string pin, byte[] salt)
        {
            // The iteration count and hash are not stored in the file. Changing either makes
            // existing wallets undecryptable.
            using var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(pin), salt, 150_000, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(32); // AES-256 needs a 256-bit key
        }

        /// <summary>Encrypts and saves the config (V3 format: POLY+ver+email header+salt+iv+ciphertext).</summary>
        /// <param name="config">Config to save (its email goes into the plaintext header)</param>
        /// <param name="password">Master password</param>
        public static void Save(AppConfig config, string password)
        {
            string json        = JsonConvert.SerializeObject(config, Formatting.Indented);
            byte[] plainBytes  = Encoding.UTF8.GetBytes(json);

            byte[] salt = new byte[32];
            // A fresh salt is generated on every save and stored in the file, so each save derives
            // a new key.
            RandomNumberGenerator.Fill(salt);

            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.GenerateIV();
            aes.Key = DeriveKey(password, salt);

            using var encryptor  = aes.CreateEncryptor();
            byte[] cipherBytes   = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            // V3 Layout: [MAGIC(5)][EMAIL_LEN(2, LE)][EMAIL_UTF8(N)][SALT(32)][IV(16)][CIPHERTEXT(var)]
            byte[] emailBytes = Encoding.UTF8.GetBytes(config?.Email ?? "");
            // The cap keeps the length within the two-byte header field.
            if (emailBytes.Length > 0xFFFF) emailBytes = emailBytes[..0xFFFF]; // guard absurd lengths
            // The low byte is written first, matching the little-endian reads in TryReadEmail and
            // TryLoad.
            byte[] lenHeader  = new byte[] { (byte)(emailBytes.Length & 0xFF), (byte)((emailBytes.Length >> 8) & 0xFF) };

            // FileMode.Create truncates any existing wallet. The write order below must match the
            // offsets TryLoad reads.
            using var fs = new System.IO.FileStream(WalletPath, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            fs.Write(MagicV3, 0, MagicV3.Length);
            fs.Write(lenHeader, 0, 2);
            fs.Write(emailBytes, 0, emailBytes.Length);
            fs.Write(salt, 0, 32);
            fs.Write(aes.IV, 0, 16);
            fs.Write(cipherBytes, 0, cipherBytes.Length);

            Logger.Log("[Wallet] Saved V3 encrypted wallet (email header " + emailBytes.Length + "B + " + cipherBytes.Length + "B ciphertext).");
        }

        /// <summary>Attempts to read and decrypt wallet.dat with the given password.</summary>
        public static AppConfig? TryLoad(string password, out LoadResult result)
        {
            // Corrupted is the default until a specific outcome is known.
            result = LoadResult.Corrupted;

            if (!System.IO.File.Exists(WalletPath))
            {
                Logger.Log("[Wallet] wallet.dat not found.");
                result = LoadResult.NotFound;
                return null;
            }

            try
            {
                byte[] fileData = System.IO.File.ReadAllBytes(WalletPath);

                if (fileData.Length < 5)
                {
                    Logger.Log("[Wallet] wallet.dat too small — corrupted.");
                    result = LoadResult.Corrupted;
                    return null;
                }

                bool isPoly = fileData[0] == 0x50 && fileData[1] == 0x4F &&
                              fileData[2] == 0x4C && fileData[3] == 0x59;

                // Only version bytes 2 and 3 are accepted. In V2 the salt begins right at offset
                // 5.
                if (!isPoly || (fileData[4] != 0x02 && fileData[4] != 0x03))
                {
                    // Legacy file (pre-PIN): cannot be read with the new format —
                    // forced reset needed (caller will show the reset screen).
                    Logger.Log("[Wallet] wallet.dat sem magic V2/V3 — formato legado. Reset necessário.");
                    result = LoadResult.LegacyFormat;
                    return null;
                }

                // V3 has [EMAIL_LEN:2 bytes][EMAIL]UTF-8 before salt; skip those to locate
                // the start of salt+iv+ciphertext consistently across V2 and V3.
                int cursor = 5;
                if (fileData[4] == 0x03)
                {
                    // Both length bytes must be present before they are read.
                    if (fileData.Length < 7) { result = LoadResult.Corrupted; return null; }
                    int emailLen = fileData[5] | (fileData[6] << 8);
                    // V3 salt starts after the email. For example, a 15-byte email puts the salt
                    // at offset 22. The length is at most 65535, so this cannot overflow.
                    cursor = 7 + emailLen;
                }

                // The salt and IV need 48 bytes after the cursor. The ciphertext is whatever
                // follows.
                if (fileData.Length < cursor + 32 + 16)
                {
                    Logger.Log("[Wallet] wallet.dat too small for salt/iv — corrupted.");
                    result = LoadResult.Corrupted;
                    return null;
                }

                // Salt is 32 bytes and IV is 16. The remainder is ciphertext.
                byte[] salt      = fileData[cursor..(cursor + 32)];
                byte[] iv        = fileData[(cursor + 32)..(cursor + 48)];
                byte[] cipherBytes = fileData[(cursor + 48)..];

                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = DeriveKey(password, salt);
                aes.IV  = iv;

                using var decryptor = aes.CreateDecryptor();
                // With a wrong key, padding removal usually throws, and the catch reports
                // WrongPassword.
                byte[] plainBytes   = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
                string json         = Encoding.UTF8.GetString(plainBytes);

                AppConfig? config = JsonConvert.DeserializeObject<AppConfig>(json);
                Logger.Log("[Wallet] wallet.dat V2 decrypted successfully.");
                result = LoadResult.Ok;
                return config;
            }
            catch (Exception ex)
            {
                // Any exception reaching here, including I/O or JSON errors, is reported as
                // WrongPassword.
                Logger.Log($"[Wallet] Decryption failed (wrong password or corrupted file): {ex.Message}");
                result = LoadResult.WrongPassword;
                return null;
            }
        }

        /// <summary>Overload without an exit code (compatibility with older callers).</summary>
        public static AppConfig? TryLoad(string password) =>
            TryLoad(password, out _);

        /// <summary>Deletes the local wallet.dat file.</summary>
        public static void Delete()
        {
            try 
            { 
                if (System.IO.File.Exists(WalletPath)) 
                { 
                    // A delete failure is logged, not rethrown, so callers cannot tell it
                    // happened.
                    System.IO.File.Delete(WalletPath); 
                    Logger.Log("[Wallet] wallet.dat deleted."); 
                } 
            }
            catch (Exception ex) 
            { 
                Logger.Log($"[Wallet] Failed to delete wallet.dat: {ex.Message}"); 
            }
        }
    }
}
