/*
 * Models an event read from JSON by Newtonsoft.Json, and raises PropertyChanged when the title,
 * icon path or liquidity text is set so that bound views refresh. SeriesId is worked out on each
 * read from the explicit field, then the first Series entry, then a tag, so it gives a useful
 * answer only once Tags and Series are filled. DisplayTime turns the first set timestamp of three
 * into a short countdown, a LIVE marker or a day/month label, and compares against the UTC clock
 * each time it is read. Children starts as an empty collection on every instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Linq;

namespace ObtaZo.Models
{
    public class Event : INotifyPropertyChanged
    {
        private string _title;
        private string _seriesId;
        private string _iconPath;
        private string _liquidityText;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        [JsonProperty("series_id")]
        public string SeriesId 
        { 
            get
            {
                // An explicit series_id wins even when Series or Tags are present, and an empty
                // string counts as absent. In the tag fallback, tags labelled "1", "Sports" or
                // "Soccer" are skipped, and if every tag has one of those labels the result is
                // null.
                if (!string.IsNullOrEmpty(_seriesId)) return _seriesId;
                
                // Fallback to Series array if it exists
                if (Series != null && Series.Count > 0)
                    return Series[0].Id;

                // Extreme fallback: first tag that is not a generic label
                if (Tags != null && Tags.Count > 0)
                    return Tags.FirstOrDefault(t => t.Label != "1" && t.Label != "Sports" && t.Label != "Soccer")?.Id;

                // Reached only when there is no series id, the Series list is null or empty, and
                // the Tags list is null or empty.
                return null;
            }
            set => _seriesId = value; 
        }

        [JsonProperty("slug")]
        public string Slug { get; set; }

        [JsonProperty("tags")]
        public List<Tag> Tags { get; set; }

        [JsonProperty("startDate")]
        public DateTime StartDate { get; set; }

        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        [JsonProperty("gameStartTime")]
        public DateTime GameStartTime { get; set; }

        [JsonProperty("markets")]
        public List<Market> Markets { get; set; }

        [JsonProperty("series")]
        public List<Series> Series { get; set; }

        [JsonProperty("endDate")]
        public DateTime EndDate { get; set; }

        public double LiquidityValue { get; set; }

        public string DisplayTime {
            get {
                // Priority: GameStartTime > StartTime > EndDate
                DateTime target = GameStartTime != DateTime.MinValue ? GameStartTime : 
                                 (StartTime != DateTime.MinValue ? StartTime : EndDate);
                
                // All three timestamps unset means each equals DateTime.MinValue, which is the
                // default when the JSON lacks them, and the result is an empty string.
                if (target == DateTime.MinValue) return "";

                DateTime now = DateTime.UtcNow;
                // ToUniversalTime treats a value whose Kind is Unspecified as local time, so the
                // Kind produced by parsing changes the offset used.
                TimeSpan diff = target.ToUniversalTime() - now;

                if (diff.TotalSeconds > 0)
                {
                    // Future times over 24 hours show whole days, so 30 hours ahead gives "~1d".
                    // From 1 to 24 hours it shows hours, and below that minutes, so 59 seconds
                    // ahead gives "~0m".
                    if (diff.TotalHours > 24) return $"~{diff.Days}d";
                    if (diff.TotalHours > 1) return $"~{diff.Hours}h";
                    return $"~{diff.Minutes}m";
                }
                
                // If already started (by less than 4h)
                if (diff.TotalHours > -4) return "LIVE";
                
                // A start four or more hours in the past shows the local date as a two-digit day,
                // a slash, then a two-digit month.
                return target.ToLocalTime().ToString("dd/MM");
            }
        }

        public string IconPath
        {
            get => _iconPath;
            set { _iconPath = value; OnPropertyChanged(); }
        }

        public string LiquidityText
        {
            get => _liquidityText;
            set { _liquidityText = value; OnPropertyChanged(); }
        }

        public bool IsExpanded { get; set; }

        /// <summary>
        /// Initialized inline so items can be added without a null check.
        /// </summary>
        public ObservableCollection<object> Children { get; set; } = new();
    }
}
