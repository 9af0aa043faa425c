using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Services
{
    /// <summary>
    /// The session's configuration. config.json (beside the executable) holds the wallet address,
    /// API keys, builder keys and language, never the private key: that one lives in memory and,
    /// encrypted, in wallet.dat.
    /// </summary>
    public static class ConfigurationService
    {
        public static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(WalletEncryptionService.WalletPath)!, "config.json");

        public static AppConfig Current { get; private set; } = new AppConfig();

        public static void Load()
        {
            try
            {
                Current = File.Exists(ConfigPath)
                    ? JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig()
                    : new AppConfig();
            }
            catch (Exception ex)
            {
                Logger.Log($"[Config] config.json unreadable ({ex.Message}) — starting empty.");
                Current = new AppConfig();
            }
        }

        /// <summary>Makes config the session's configuration; the language chosen in this session is kept.</summary>
        public static void SetCurrent(AppConfig config)
        {
            string? language = Current.Language;
            Current = config ?? new AppConfig();
            if (language != null) Current.Language = language;
        }

        public static void Save(string email, string privateKey, string apiKey, string apiSecret, string passphrase,
            string walletAddress, bool silent, int? walletSignatureType, bool persist)
        {
            Current.Email = email;
            Current.PrivateKey = privateKey;
            Current.ApiKey = apiKey;
            Current.ApiSecret = apiSecret;
            Current.Passphrase = passphrase;
            Current.WalletAddress = walletAddress;
            Current.WalletSignatureType = walletSignatureType;
            if (!persist) return;

            Persist();
            if (!silent) Logger.Log($"[Config] Saved {ConfigPath} (wallet={walletAddress}).");
        }

        /// <summary>Writes the configuration to config.json, never the private key.</summary>
        public static void Persist()
        {
            var json = JObject.FromObject(Current);
            json.Remove(nameof(AppConfig.PrivateKey));
            File.WriteAllText(ConfigPath, json.ToString(Formatting.Indented));
        }
    }
}
