/*
 * Tests of the static services; since these keep process-wide state, each class clears the wallet
 * file, the config file or the current config around its tests. They check PIN-locked wallets and
 * older file layouts, that the private key stays out of the saved JSON, language texts and
 * persistence with every quoted key translated, and the key, address, version and subscription
 * gates.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObtaZo.Services;
using Xunit;

public class WalletEncryptionServiceTests : IDisposable
{
    /// <summary>
    /// Deleting in both places means each test, on its fresh instance, starts without a wallet file
    /// and leaves none behind.
    /// </summary>
    public WalletEncryptionServiceTests() => WalletEncryptionService.Delete();
    public void Dispose() => WalletEncryptionService.Delete();

    [Fact]
    public void SavedWalletUnlocksOnlyWithItsPin()
    {
        WalletEncryptionService.Save(new AppConfig { Email = "ana@example.com", PrivateKey = "ab12", ApiKey = "k" }, "1234");

        Assert.True(WalletEncryptionService.WalletFileExists);
        Assert.Equal("ana@example.com", WalletEncryptionService.TryReadEmail());
        Assert.False(WalletEncryptionService.IsLegacyWallet());
        Assert.False(WalletEncryptionService.NeedsEmailHeaderUpgrade());

        var config = WalletEncryptionService.TryLoad("1234", out var ok);
        Assert.Equal(WalletEncryptionService.LoadResult.Ok, ok);
        Assert.Equal("ab12", config.PrivateKey);

        // A wrong PIN gives null with WrongPassword, not a format or missing-file result.
        Assert.Null(WalletEncryptionService.TryLoad("9999", out var wrong));
        Assert.Equal(WalletEncryptionService.LoadResult.WrongPassword, wrong);
    }

    [Fact]
    public void LegacyAndV2FilesAreRecognised()
    {
        Assert.Null(WalletEncryptionService.TryLoad("1234", out var missing));
        Assert.Equal(WalletEncryptionService.LoadResult.NotFound, missing);

        // Plain JSON with no binary header counts as a legacy wallet, reported as LegacyFormat
        // rather than as a wrong PIN.
        File.WriteAllText(WalletEncryptionService.WalletPath, "{\"old\":true}");
        Assert.True(WalletEncryptionService.IsLegacyWallet());
        WalletEncryptionService.TryLoad("1234", out var legacy);
        Assert.Equal(WalletEncryptionService.LoadResult.LegacyFormat, legacy);

        // V2: the magic header without the e-mail field
        File.WriteAllBytes(WalletEncryptionService.WalletPath, new byte[] { 0x50, 0x4F, 0x4C, 0x59, 0x02, 1, 2, 3 });
        // A header-only file asks for the e-mail upgrade but is not legacy, and reading its
        // missing e-mail gives null instead of failing.
        Assert.True(WalletEncryptionService.NeedsEmailHeaderUpgrade());
        Assert.False(WalletEncryptionService.IsLegacyWallet());
        Assert.Null(WalletEncryptionService.TryReadEmail());
    }
}

public class ConfigurationServiceTests : IDisposable
{
    /// <summary>
    /// Resets both the file and the in-memory config so values saved here do not leak into other
    /// classes using the static service.
    /// </summary>
    public void Dispose()
    {
        File.Delete(ConfigurationService.ConfigPath);
        ConfigurationService.SetCurrent(new AppConfig());
    }

    [Fact]
    public void SaveWritesEverythingButThePrivateKeyAndLoadReadsItBack()
    {
        // These two fields are set on Current, not passed to Save, so the reload below checks that
        // Save also writes fields it was not given.
        ConfigurationService.SetCurrent(new AppConfig { BuilderApiKey = "b" });
        ConfigurationService.Current.Language = "EN_US";
        ConfigurationService.Save("a@b.c", "deadbeef", "key", "secret", "pass", "0xWallet", false, null, true);
        Assert.Equal("deadbeef", ConfigurationService.Current.PrivateKey);
        Assert.True(ConfigurationService.Current.IsConfigured);

        // The file must lack both the key and IsConfigured, checked by property and by searching
        // the whole text for the key.
        var onDisk = JObject.Parse(File.ReadAllText(ConfigurationService.ConfigPath));
        Assert.Null(onDisk["PrivateKey"]);
        Assert.Null(onDisk["IsConfigured"]);
        Assert.DoesNotContain("deadbeef", onDisk.ToString());

        // Reloading therefore yields no private key, while the other fields come back.
        ConfigurationService.Load();
        Assert.Null(ConfigurationService.Current.PrivateKey);
        Assert.Equal("0xWallet", ConfigurationService.Current.WalletAddress);
        Assert.Equal("b", ConfigurationService.Current.BuilderApiKey);
        Assert.Equal("EN_US", ConfigurationService.Current.Language);
    }

    [Fact]
    public void MissingOrUnreadableFileGivesAnEmptyConfig()
    {
        File.Delete(ConfigurationService.ConfigPath);
        ConfigurationService.Load();
        Assert.False(ConfigurationService.Current.IsConfigured);

        // Malformed JSON falls back to an empty, non-null config instead of throwing.
        File.WriteAllText(ConfigurationService.ConfigPath, "{ not json");
        ConfigurationService.Load();
        Assert.NotNull(ConfigurationService.Current);
        Assert.Null(ConfigurationService.Current.WalletAddress);
    }
}

public class LanguageServiceTests
{
    [Fact]
    public void SwitchingChangesTextsAndIsKeptInTheConfig()
    {
        ConfigurationService.SetCurrent(new AppConfig());
        LanguageService.SetLanguage(LanguageService.Languages.EN_US);
        Assert.Equal("Draw", LanguageService.GetString("Str_Draw"));
        Assert.Equal("https://polymarket.com/settings?tab=account", PrivateKeyValidator.KeyExportUrl);

        // Kept in config.json across a restart, and across the wallet's config put in at unlock
        ConfigurationService.Load();
        // SetCurrent keeps the language already in effect over the one on the new config, so a
        // wallet config carrying PT_BR does not switch the texts.
        ConfigurationService.SetCurrent(new AppConfig { Language = "PT_BR" });
        Assert.Equal("EN_US", ConfigurationService.Current.Language);

        LanguageService.SetLanguage(LanguageService.Languages.PT_BR);
        Assert.Equal("Empate", LanguageService.GetString("Str_Draw"));
        Assert.Equal("PT_BR", ConfigurationService.Current.Language);
        Assert.Contains("/pt/", PrivateKeyValidator.KeyExportUrl);

        // A missing key comes back unchanged, which the next test relies on to spot untranslated
        // keys.
        Assert.Equal("Str_NoSuchKey", LanguageService.GetString("Str_NoSuchKey"));
        File.Delete(ConfigurationService.ConfigPath);
    }

    [Fact]
    public void EveryKeyTheCodeAsksForHasBothTexts()
    {
        // Going five levels up from the test output folder reaches the repository root, so this
        // depends on the build output layout.
        var src = Path.Combine(AppContext.BaseDirectory, "../../../../../src");
        var keys = new System.Collections.Generic.HashSet<string>();
        foreach (var file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(file), "\"((Str|League|Crypto)_[A-Za-z0-9_]+)\""))
                keys.Add(m.Groups[1].Value);
        // Requiring more than 80 matches guards against a wrong path or pattern, which would leave
        // the loop below with nothing to check.
        Assert.True(keys.Count > 80);

        // EN_US runs last, so the format check after the loop reads the English text, with 3
        // filling the placeholder.
        foreach (var lang in new[] { LanguageService.Languages.PT_BR, LanguageService.Languages.EN_US })
        {
            LanguageService.SetLanguage(lang);
            foreach (var key in keys)
                Assert.True(LanguageService.GetString(key) != key, $"{lang} lacks {key}");
        }
        Assert.Equal("Licence: 3 days left", string.Format(LanguageService.GetString("Str_LicenseExpiring"), 3));
    }
}

public class GateTests
{
    [Fact]
    public void PrivateKeyValidatorNormalisesKeysAndAddresses()
    {
        string key = "0x" + new string('1', 64);
        // Surrounding whitespace and the 0x prefix are dropped, leaving the 64 hex digits, and the
        // derived EOA comes back in mixed case; a 4-digit key fails.
        Assert.True(PrivateKeyValidator.TryNormalizePrivateKey(" " + key.ToUpperInvariant().Replace("0X", "0x") + "\n", out var norm, out var eoa));
        Assert.Equal(new string('1', 64), norm);
        Assert.Equal("0x11H5L859C1X601I8G0e1e14jh12M8aI358UMsu4K", eoa);
        Assert.False(PrivateKeyValidator.TryNormalizePrivateKey("0x1234", out _, out _));

        // Addresses pass with or without a prefix, even an upper-case 0X; NormalizeAddress adds 0x
        // and the same mixed casing.
        Assert.True(PrivateKeyValidator.IsValidAddressFormat("19f201cfda573484b986376a5c39760cd94d830a"));
        Assert.True(PrivateKeyValidator.IsValidAddressFormat("0Xe740812badc4afca9c29c5c3164a93464ab20819"));
        Assert.False(PrivateKeyValidator.IsValidAddressFormat("0x123"));
        Assert.Equal("0x11H5L859C1X601I8G0e1e14jh12M8aI358UMsu4K", PrivateKeyValidator.NormalizeAddress("19f201cfda573484b986376a5c39760cd94d830a"));
        // Only the inner exception is a FormatException here, so the check has to look past the
        // wrapper.
        Assert.True(PrivateKeyValidator.IsInvalidKeyException(new Exception("x", new FormatException("not hex"))));
    }

    [Fact]
    public void VersionIsOutdatedOnlyWhenTheServerIsNewer()
    {
        Assert.True(VersionCheckService.IsOutdated(new VersionInfo { LastVersion = "2.2.0" }));
        Assert.False(VersionCheckService.IsOutdated(new VersionInfo { LastVersion = VersionCheckService.CurrentVersion }));
        Assert.False(VersionCheckService.IsOutdated(new VersionInfo { LastVersion = "banana" }));
        Assert.False(VersionCheckService.IsOutdated(null));
    }

    [Fact]
    public async Task SubscriptionRefusesAnEmptyEmailAndAnUnreachableServer()
    {
        var empty = await SubscriptionService.CheckAsync("  ");
        Assert.False(empty.Allowed);

        // A failed check is refused but marked not definitive, so callers can tell it apart from a
        // real refusal.
        var unreachable = await SubscriptionService.CheckAsync("someone@example.com");
        Assert.False(unreachable.Allowed);
        Assert.False(unreachable.IsDefinitive);
    }
}
