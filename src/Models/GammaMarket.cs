/*
 * Data shapes for market and event JSON. GammaMarket keeps clobTokenIds and outcomes as raw JSON
 * strings and decodes them into lists each time ClobTokenIds or Outcomes is read. OutcomeNode and
 * the Children collection hold tree-view nodes, and RootOrderResponse wraps a list of OpenOrder
 * under a "data" key.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ObtaZo.Models
{
    public class GammaMarket
    {
        [JsonProperty("conditionId")]
        public string ConditionId { get; set; }

        [JsonProperty("question")]
        public string Question { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("events")]
        public List<GammaEvent> Events { get; set; }

        // CLOB Token IDs vem como string JSON: "[\"ID_YES\", \"ID_NO\"]"
        [JsonProperty("clobTokenIds")]
        public string ClobTokenIdsJson { get; set; }

        /// <summary>
        /// Parsed again on every access, so each read returns a new list and changes made to it are
        /// not kept. For [\"a\",\"b\"] the result has two items in that order, while an empty or
        /// malformed string gives an empty list.
        /// </summary>
        public List<string> ClobTokenIds
        {
            get
            {
                if (string.IsNullOrEmpty(ClobTokenIdsJson)) return new List<string>();
                try { return JsonConvert.DeserializeObject<List<string>>(ClobTokenIdsJson) ?? new List<string>(); }
                catch { return new List<string>(); }
            }
        }

        // outcomes: "["Yes", "No"]"
        [JsonProperty("outcomes")]
        public string OutcomesJson { get; set; }

        /// <summary>
        /// Decoded the same way as ClobTokenIds, with the same empty-list fallback for empty or
        /// malformed text.
        /// </summary>
        public List<string> Outcomes
        {
            get
            {
                if (string.IsNullOrEmpty(OutcomesJson)) return new List<string>();
                try { return JsonConvert.DeserializeObject<List<string>>(OutcomesJson) ?? new List<string>(); }
                catch { return new List<string>(); }
            }
        }

        /// <summary>
        /// Starts empty on each instance so child nodes can be added directly.
        /// </summary>
        public ObservableCollection<object> Children { get; set; } = new();
    }

    /// <summary>
    /// A tree leaf for one outcome: its title, its parent Market, its token and outcome ids, and a
    /// command a view can bind to.
    /// </summary>
    public class OutcomeNode
    {
        public string Title { get; set; }
        public Market ParentMarket { get; set; }
        public string TokenId { get; set; }
        public string OutcomeId { get; set; }
        public System.Windows.Input.ICommand OpenLadderCommand { get; set; }
    }

    public class GammaEvent
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("ticker")]
        public string Ticker { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("slug")]
        public string Slug { get; set; }
    }

    /// <summary>
    /// The envelope whose "data" array deserializes into OpenOrder items.
    /// </summary>
    public class RootOrderResponse
    {
        [JsonProperty("data")]
        public List<OpenOrder> Data { get; set; }
    }
}
