using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Models
{
    /// <summary>Represents a single level in the order book.</summary>
    public class OrderBookLevel
    {
        /// <summary>
        /// Price and Size are decimal, so they keep exact decimal digits, unlike double.
        /// </summary>
        public decimal Price { get; set; }
        public decimal Size  { get; set; }
    }
}
