/*
 * Response shapes for market listing and search calls: the crypto listing reports paging with flat
 * HasMore and TotalCount fields, while search nests them in a Pagination object.
 */
using System;
using Newtonsoft.Json;

namespace ObtaZo.Models
{
    public class CryptoMarketsResponse
    {
        [JsonProperty("events")]
        public System.Collections.Generic.List<Event>? Events { get; set; }

        [JsonProperty("hasMore")]
        public bool HasMore { get; set; }

        [JsonProperty("totalCount")]
        public int TotalCount { get; set; }
    }

    public class SearchResponse
    {
        [JsonProperty("events")]
        public System.Collections.Generic.List<SearchResultEvent>? Events { get; set; }
        [JsonProperty("pagination")]
        public Pagination? Pagination { get; set; }
    }

    public class SearchResultEvent
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("slug")]
        public string? Slug { get; set; }

        [JsonProperty("icon")]
        public string? Icon { get; set; }

        [JsonProperty("image")]
        public string? Image { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("closedTime")]
        public DateTime? ClosedTime { get; set; }

        [JsonProperty("startTime")]
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// True only once a close time exists and has passed, checked against the current UTC clock
        /// on every read.
        /// </summary>
        [JsonIgnore]
        public bool IsClosed => ClosedTime.HasValue && ClosedTime.Value < DateTime.UtcNow;

        /// <summary>
        /// Any open event whose start is earlier than one day from now counts, so events that have
        /// already started also qualify. An event that started two hours ago and has no close time
        /// is therefore upcoming.
        /// </summary>
        [JsonIgnore]
        public bool IsUpcoming => !IsClosed && StartTime.HasValue && StartTime.Value < DateTime.UtcNow.AddDays(1);
    }

    public class Pagination
    {
        [JsonProperty("hasMore")]
        public bool HasMore { get; set; }

        [JsonProperty("totalResults")]
        public int TotalResults { get; set; }
    }
}
