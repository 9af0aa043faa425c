/*
 * Order record as returned by the order-book API, with price and size kept as the raw strings
 * received and passed straight through to the display properties.
 */
using System.Windows.Input;
using Newtonsoft.Json;

namespace ObtaZo.Models
{
    public class OrderModel
    {
        /// <summary>
        /// Alias of OrderId kept out of JSON so the "id" key binds only to OrderId; reading or
        /// writing either one changes the same value.
        /// </summary>
        [JsonIgnore]
        public string? Id { get => OrderId; set => OrderId = value; }
        [JsonProperty("id")]
        public string? OrderId { get; set; } // "id" in Polymarket API


        [JsonProperty("market")]
        public string? Market { get; set; } // token_id

        [JsonProperty("asset_id")]
        public string? AssetId { get; set; } // Can be ConditionId or AssetId depending on structure

        [JsonProperty("side")]
        public string? Side { get; set; }

        [JsonProperty("size")]
        public string? Size { get; set; }

        [JsonProperty("price")]
        public string? Price { get; set; }

        [JsonProperty("type")]
        public string? Type { get; set; }

        [JsonProperty("status")]
        public string? Status { get; set; }

        // Helper for UI
        [JsonIgnore]
        public string DisplaySide => Side.ToUpper();
        
        [JsonIgnore]
        public string DisplaySize => Size; 
        
        [JsonIgnore]
        public string DisplayPrice => Price;

        /// <summary>
        /// Command the UI binds to for cancelling this order; JSON ignores it.
        /// </summary>
        [JsonIgnore]
        public ICommand? CancelCommand { get; set; }
    }
}
