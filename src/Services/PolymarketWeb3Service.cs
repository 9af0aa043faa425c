using System;
using System.Numerics;
using System.Threading.Tasks;
using Nethereum.Web3;
using Nethereum.Web3.Accounts;
using Nethereum.Contracts;
using Nethereum.ABI.FunctionEncoding;
using Nethereum.Hex.HexTypes;

namespace ObtaZo.Services
{
    /// <summary>
    /// Reads ERC-20 balances and allowances and sends approve transactions on Polygon through
    /// AppEndpoints.PolygonRpc. Read methods return 0 when no wallet is set and -1 when the RPC
    /// call fails, so callers can tell "nothing to query" from an error.
    /// </summary>
    public class PolymarketWeb3Service
    {
        private static string RPC_URL => AppEndpoints.PolygonRpc; // Public Polygon node
        public const string PUSD_ADDRESS = "0xC011a7E12a19f7B1f670d46F03B03f3342E82DFB";
        
        // Polymarket V2 exchange contracts.
        public const string CTF_EXCHANGE      = "0xE111180000d2663C0091e4f400237545B87B996B";
        public const string NEG_RISK_EXCHANGE = "0xe2222d279d744050d28e00520010520000310F59";
        public const string NEG_RISK_ADAPTER  = "0xd91E80cF2E7be2e162c6513ceD06f1dD0dA35296";

        private readonly Web3 _web3;
        private string? _walletAddress;

        public PolymarketWeb3Service()
        {
            _web3 = new Web3(RPC_URL);
        }

        public void SetWalletAddress(string? address)
        {
            _walletAddress = address;
        }

        /// <summary>
        /// Seta carteira e opcionalmente deriva o endereço da private key.
        /// </summary>
        public void InitializeWithPrivateKey(string privateKey, string? walletAddress)
        {
            _walletAddress = walletAddress;
            // An explicit wallet address always wins; the key is only used to derive one when no
            // address was given. An invalid key is swallowed and leaves the address empty.
            if (string.IsNullOrEmpty(_walletAddress) && !string.IsNullOrEmpty(privateKey))
            {
                try
                {
                    // The key is normalized to a 0x prefix, so keys with or without it are both
                    // accepted.
                    if (!privateKey.StartsWith("0x")) privateKey = "0x" + privateKey;
                    var account = new Account(privateKey);
                    _walletAddress = account.Address;
                }
                catch { /* invalid key — balance service will short-circuit */ }
            }
        }

        /// <summary>
        /// In V2, the exchange contract pulls collateral (pUSD) in all cases.
        /// This method is kept to avoid breaking call-sites; since V1 is dead,
        /// every exchange maps directly to the PUSD_ADDRESS.
        /// </summary>
        public static string GetCollateralForExchange(string exchangeAddress)
        {
            // The argument is ignored. Every exchange, including both neg-risk addresses, resolves
            // to pUSD.
            return PUSD_ADDRESS;
        }
        
        /// <summary>
        /// Gets the ERC-20 token (USDC.e / pUSD) balance for a given wallet address
        /// </summary>
        public async Task<decimal> GetTokenBalanceAsync(string tokenAddress)
        {
            // No wallet returns 0 rather than -1, so an unconfigured wallet shows as an empty
            // balance instead of an error.
            if (string.IsNullOrEmpty(_walletAddress)) return 0;

            try
            {
                var contract = _web3.Eth.GetContract(GetErc20Abi(), tokenAddress);
                var balanceFunc = contract.GetFunction("balanceOf");
                var balanceWei = await balanceFunc.CallAsync<BigInteger>(_walletAddress);
                // Both tokens use 6 decimals, so a raw 1_500_000 reads as 1.5. The
                // BigInteger-to-decimal cast throws outside decimal range, and that throw ends up
                // in the -1 path.
                return (decimal)balanceWei / 1_000_000m;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Web3 TokenBalance Error] {tokenAddress}: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Gets the ERC-20 token allowance for a given spender contract using the user's wallet
        /// </summary>
        public async Task<decimal> GetTokenAllowanceAsync(string tokenAddress, string spender)
        {
            // Unlike the balance read, a missing wallet or spender returns -1 here.
            if (string.IsNullOrEmpty(_walletAddress) || string.IsNullOrEmpty(spender)) return -1;

            try
            {
                var contract = _web3.Eth.GetContract(GetErc20Abi(), tokenAddress);
                var allowanceFunc = contract.GetFunction("allowance");
                // Any raw value above 999,999,999,999,999 (999,999,999.999999 tokens) comes back
                // as decimal.MaxValue, so callers can treat that value as unlimited.
                var allowanceWei = await allowanceFunc.CallAsync<BigInteger>(_walletAddress, spender);
                
                // In USDC, uint256 max is usually interpreted as infinite.
                if (allowanceWei > 999_999_999_999_999) return decimal.MaxValue;

                // USDC (USDC.E PoS) and pUSD have 6 decimals
                return (decimal)allowanceWei / 1_000_000m;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Web3 TokenAllowance Error] {tokenAddress}: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Generic ERC-20 Approve transaction
        /// </summary>
        public async Task<string> ApproveTokenAsync(string privateKey, string tokenAddress, string spender)
        {
            try
            {
                if (!privateKey.StartsWith("0x")) privateKey = "0x" + privateKey;
                // The account is built with ClobAuthSigner.ChainId, so the signed transaction is
                // bound to that chain.
                var account = new Account(privateKey, ClobAuthSigner.ChainId);
                var web3Signer = new Web3(account, RPC_URL);

                // This is the largest uint256 value, which lands above the unlimited threshold
                // used by GetTokenAllowanceAsync.
                BigInteger maxApproval = BigInteger.Parse("115792089237316195423570985008687907853269984665640564039457584007913129639935");
                
                var contract = web3Signer.Eth.GetContract(GetErc20Abi(), tokenAddress);
                var approveFunc = contract.GetFunction("approve");

                // Estimate gas: tentamos o EstimateGasAsync (que simula eth_call e
                // falha em vários RPCs), mas caímos no fallback fixo sem medo.
                Nethereum.Hex.HexTypes.HexBigInteger gasLimit;
                try
                {
                    // The estimate gets 20% headroom in integer math: 50,000 becomes 60,000.
                    var est = await approveFunc.EstimateGasAsync(account.Address, null, null, spender, maxApproval);
                    gasLimit = new Nethereum.Hex.HexTypes.HexBigInteger(est.Value * 120 / 100);
                }
                catch
                {
                    // A fixed limit of 100,000 is used whenever estimation throws, for any reason.
                    gasLimit = new Nethereum.Hex.HexTypes.HexBigInteger(100_000);
                }

                // Gas price: usa o gas price atual da rede com 50% de margem
                var gasPrice = await web3Signer.Eth.GasPrice.SendRequestAsync();
                // The network price gets a 50% premium so the transaction is picked up promptly:
                // 30 gwei becomes 45 gwei.
                var adjustedGasPrice = new Nethereum.Hex.HexTypes.HexBigInteger(gasPrice.Value * 150 / 100);

                Logger.Log($"[Web3 Approve] token={tokenAddress} spender={spender} gas={gasLimit.Value} gwei={Nethereum.Web3.Web3.Convert.FromWei(adjustedGasPrice.Value, Nethereum.Util.UnitConversion.EthUnit.Gwei):F1}");

                // A value of 0 means no native token is sent, only the approve call.
                var txHash = await approveFunc.SendTransactionAsync(account.Address, gasLimit, adjustedGasPrice, new Nethereum.Hex.HexTypes.HexBigInteger(0), spender, maxApproval);

                Logger.Log($"[Web3 Approve] Tx sent: {txHash}. Polling...");

                // Polling the receipt for up to 60s (20 * 3s)
                Nethereum.RPC.Eth.DTOs.TransactionReceipt? receipt = null;
                // Each poll waits first, so the first check happens after 3 s and the last after
                // about 60 s. A timeout does not mean the transaction failed; it may still be
                // mined later.
                for (int i = 0; i < 20 && receipt == null; i++)
                {
                    await Task.Delay(3000);
                    receipt = await web3Signer.Eth.Transactions.GetTransactionReceipt.SendRequestAsync(txHash);
                }

                // Failures come back as strings starting with "Error:" instead of exceptions.
                // Callers must check that prefix before treating the result as a hash.
                if (receipt == null)
                    return $"Error: Timeout aguardando confirmação (tx: {txHash})";

                // Only an explicit status of 0 counts as reverted. A receipt with no status is
                // treated as success.
                if (receipt.Status?.Value == BigInteger.Zero)
                    return $"Error: Transação revertida (tx: {txHash})";

                Logger.Log($"[Web3 Approve] Confirmed in block {receipt.BlockNumber.Value}.");
                return txHash;
            }
            catch (Exception ex)
            {
                Logger.Log($"[Web3 Approve Exception] {ex.Message}");
                return $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Gets the pUSD balance
        /// </summary>
        public Task<decimal> GetPUSDBalanceAsync()
        {
            return GetTokenBalanceAsync(PUSD_ADDRESS);
        }

        /// <summary>
        /// Gets the pUSD allowance
        /// </summary>
        public Task<decimal> GetPUSDAllowanceAsync(string spender)
        {
            return GetTokenAllowanceAsync(PUSD_ADDRESS, spender);
        }

        /// <summary>
        /// Sends a pUSD Approve transaction
        /// </summary>
        public Task<string> ApprovePUSDAsync(string privateKey, string spender)
        {
            return ApproveTokenAsync(privateKey, PUSD_ADDRESS, spender);
        }

        /// <summary>
        /// Returns MATIC (native gas token) balance for the current wallet. Useful to
        /// warn the user if they don't have gas to submit approve transactions.
        /// </summary>
        public async Task<decimal> GetMaticBalanceAsync()
        {
            if (string.IsNullOrEmpty(_walletAddress)) return 0m;
            try
            {
                var balanceWei = await _web3.Eth.GetBalance.SendRequestAsync(_walletAddress);
                // The native balance uses 18 decimals via the Ether unit, so 10^18 wei reads as 1.
                return Nethereum.Web3.Web3.Convert.FromWei(balanceWei.Value, Nethereum.Util.UnitConversion.EthUnit.Ether);
            }
            catch (Exception ex)
            {
                Logger.Log($"[Web3 MaticBalance Error] {ex.Message}");
                return -1;
            }
        }

        /// <summary>Current network gas price in Ether units, for diagnostics.</summary>
        public async Task<decimal> GetGasPriceAsync()
        {
            try
            {
                var gp = await _web3.Eth.GasPrice.SendRequestAsync();
                // The result is in Ether, not gwei: 30 gwei reads as 0.00000003. Failure returns
                // 0, not -1.
                return Nethereum.Web3.Web3.Convert.FromWei(gp.Value, Nethereum.Util.UnitConversion.EthUnit.Ether);
            }
            catch { return 0m; }
        }

        /// <summary>
        /// Minimal ABI holding only the three functions this class calls.
        /// </summary>
        private string GetErc20Abi()
        {
            return @"[
                {""constant"":true,""inputs"":[{""name"":""_owner"",""type"":""address""}],""name"":""balanceOf"",""outputs"":[{""name"":""balance"",""type"":""uint256""}],""payable"":false,""stateMutability"":""view"",""type"":""function""},
                {""constant"":true,""inputs"":[{""name"":""_owner"",""type"":""address""},{""name"":""_spender"",""type"":""address""}],""name"":""allowance"",""outputs"":[{""name"":"""",""type"":""uint256""}],""payable"":false,""stateMutability"":""view"",""type"":""function""},
                {""constant"":false,""inputs"":[{""name"":""_spender"",""type"":""address""},{""name"":""_value"",""type"":""uint256""}],""name"":""approve"",""outputs"":[{""name"":"""",""type"":""bool""}],""payable"":false,""stateMutability"":""nonpayable"",""type"":""function""}
            ]";
        }
    }
}
