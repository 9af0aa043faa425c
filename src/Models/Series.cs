using Newtonsoft.Json;

namespace ObtaZo.Models
{
    /// <summary>A Gamma series (league) an event belongs to.</summary>
    public class Series
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
