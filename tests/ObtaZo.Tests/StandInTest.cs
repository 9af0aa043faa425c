/*
 * Base for tests that need a local StandInServer. xUnit runs InitializeAsync before each test,
 * which starts a new server, sends every API host and the RPC path to it and installs a config
 * holding PrivateKey and the Proxy wallet; DisposeAsync stops that server afterwards.
 */
using System;
using System.Threading.Tasks;
using ObtaZo.Services;
using PolymarketStandIn;
using Xunit;

/// <summary>Starts a fresh stand-in per test and points the hosts setting at it.</summary>
public abstract class StandInTest : IAsyncLifetime
{
    protected const string PrivateKey = "1111111111111111111111111111111111111111111111111111111111111111";
    protected const string Eoa = "0x19E7E376E7C213B7E7e7e46cc70A5dD086DAff2A";
    protected const string Proxy = "0x6e0c9d1bb2d1c0b0a4a5c8d5e4f3a2b1c0d9e8f7";
    protected StandInServer Server;

    public async ValueTask InitializeAsync()
    {
        Server = await StandInServer.StartAsync();
        AppEndpoints.GammaApi = AppEndpoints.SiteApi = AppEndpoints.DataApi = AppEndpoints.ClobApi = AppEndpoints.Relayer = Server.Url;
        AppEndpoints.PolygonRpc = Server.Url + "/rpc";
        ConfigurationService.SetCurrent(new AppConfig { PrivateKey = PrivateKey, WalletAddress = Proxy });
    }

    public async ValueTask DisposeAsync() => await Server.DisposeAsync();

    /// <summary>The start-up key derivation MainViewModel runs.</summary>
    protected async Task<AppConfig> DeriveKeysAsync()
    {
        Assert.True(await new PolymarketApiService().DeriveApiKeyAsync(force: true));
        // Returns Current because derivation stores the API key, secret and passphrase there, and
        // the trading tests pass them back when signing.
        return ConfigurationService.Current;
    }
}
