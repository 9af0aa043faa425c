using System;
using System.Text.RegularExpressions;
using Nethereum.Signer;
using Nethereum.Util;

namespace ObtaZo.Services
{
    /// <summary>
    /// Central validation service for:
    ///   - Private keys (EVM wallet connection): 64 hex chars, with or without '0x'
    ///   - Wallet addresses (Polymarket proxy): '0x' + 40 hex chars
    /// </summary>
    public static class PrivateKeyValidator
    {
        /// <summary>
        /// Matches the bare key body of exactly 64 hex digits, checked after whitespace and the 0x
        /// prefix are removed.
        /// </summary>
        private static readonly Regex HexKey64  = new(@"^[0-9a-fA-F]{64}$",   RegexOptions.Compiled);
        /// <summary>
        /// Requires the prefix. IsValidAddressFormat adds one before matching.
        /// </summary>
        private static readonly Regex HexAddr40 = new(@"^0[xX][0-9a-fA-F]{40}$", RegexOptions.Compiled);

        /// <summary>
        /// Validates and normalizes a private key.
        /// - Accepts keys with or without the '0x' prefix (case-insensitive)
        /// - Removes invisible whitespace and tab characters pasted by mistake
        /// - Returns the clean key without 0x in lowercase, ready to pass to signers
        /// </summary>
        public static bool TryNormalizePrivateKey(string input, out string normalized, out string eoaAddress)
        {
            // Both outputs stay null on every false return. Whitespace is removed anywhere in the
            // input, not only at the ends.
            normalized  = null;
            eoaAddress  = null;

            if (string.IsNullOrWhiteSpace(input)) return false;

            // Remove accidental spaces, line breaks, and tabs
            string cleaned = Regex.Replace(input, @"\s+", "");

            // Strip '0x' or '0X' prefixes
            if (cleaned.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                cleaned = cleaned.Substring(2);

            if (!HexKey64.IsMatch(cleaned))
                return false;

            try
            {
                // A key that is well-formed hex but rejected by the key constructor lands in the
                // catch and returns false.
                var key = new EthECKey(cleaned);
                // EIP-55 checksum form of the signer address derived from the key.
                eoaAddress = new AddressUtil().ConvertToChecksumAddress(key.GetPublicAddress());
                normalized = cleaned.ToLowerInvariant();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether a string looks like a Polymarket wallet address.
        /// Accepts addresses with or without the '0x' prefix.
        /// </summary>
        public static bool IsValidAddressFormat(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;

            // Only the ends are trimmed, so inner spaces make the match fail.
            string addr = input.Trim();
            if (!addr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                addr = "0x" + addr;

            return HexAddr40.IsMatch(addr);
        }

        /// <summary>
        /// Normalizes a wallet address: ensures '0x' prefix and returns the EIP-55 checksum form.
        /// </summary>
        public static string NormalizeAddress(string input)
        {
            // There is no null or format check here; callers run IsValidAddressFormat first.
            string addr = input.Trim();
            if (!addr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                addr = "0x" + addr;

            return new AddressUtil().ConvertToChecksumAddress(addr);
        }

        /// <summary>
        /// Checks whether an exception thrown by the Nethereum SDK is caused by a malformed key.
        /// </summary>
        public static bool IsInvalidKeyException(Exception ex)
        {
            // Walks the whole InnerException chain, so a wrapped FormatException still counts.
            // Matching is on message text, so changed library wording stops the match.
            for (Exception? e = ex; e != null; e = e.InnerException)
            {
                if (e is FormatException &&
                    (e.Message.Contains("byte array") ||
                     e.Message.Contains("not hex")   ||
                     e.Message.Contains("alphanumeric")))
                    return true;
            }
            return false;
        }

        /// <summary>URL to export the private key from Polymarket's official website (language-aware).</summary>
        public static string KeyExportUrl =>
            LanguageService.CurrentLanguage == LanguageService.Languages.PT_BR
                ? "https://polymarket.com/pt/settings?tab=account"
                : "https://polymarket.com/settings?tab=account";
    }
}
