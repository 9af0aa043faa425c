/*
 * Data models for markets read from JSON with Newtonsoft, where a market also carries display
 * helpers for the UI. Question and Slug raise change notifications so bound views refresh, while
 * the other JSON fields are plain properties. FriendlyName shortens a question into a localized
 * draw label or a winner label that names the team. IconType classifies that label into the letter
 * code that IconColorConverter turns into a colour. The parent links and the command are marked
 * JsonIgnore, so only code can set them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using System.Windows.Input;
using ObtaZo.Services;

namespace ObtaZo.Models
{
    /// <summary>
    /// Minimal id and label pair; both stay null when the JSON omits them.
    /// </summary>
    public class Tag
    {
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("label")] public string? Label { get; set; }
    }

    public class Market : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        [JsonProperty("id")] 
        public string? Id { get; set; }
        
        private string? _question;
        [JsonProperty("question")] 
        public string? Question
        {
            get => _question;
            set { _question = value; OnPropertyChanged(nameof(Question)); }
        }
        
        [JsonProperty("conditionId")]
        public string? ConditionId { get; set; }

        /// <summary>
        /// Both lists start empty, so a market whose JSON lacks the key still has a non-null list
        /// to read.
        /// </summary>
        [JsonProperty("clobTokenIds")]
        [JsonConverter(typeof(SafeStringListConverter))]
        public List<string> ClobTokenIds { get; set; } = new List<string>();

        [JsonProperty("outcomes")]
        [JsonConverter(typeof(SafeStringListConverter))]
        public List<string> Outcomes { get; set; } = new List<string>();

        private string? _slug;
        [JsonProperty("slug")] 
        public string? Slug
        {
            get => _slug;
            set { _slug = value; OnPropertyChanged(nameof(Slug)); }
        }
        
        [JsonProperty("icon")] 
        public string? Icon { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("closed")]
        public bool Closed { get; set; }

        [JsonProperty("liquidity")]
        public double? Liquidity { get; set; }

        public string? IconPath { get; set; }

        /// <summary>
        /// Returns "Unknown" for a missing question and the localized draw label for any question
        /// that mentions a draw. Otherwise it returns the winner prefix plus the text between the
        /// first "Will " or "Can " and the last occurrence of a suffix, so "Will Team A win?"
        /// yields the prefix plus "Team A". A suffix found before the end of the pattern is
        /// rejected and the next suffix is tried; if nothing matches, the full question is
        /// returned.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (string.IsNullOrEmpty(Question)) return "Unknown";
                
                string drawStr = LanguageService.GetString("Str_Draw");
                string winStrPrefix = LanguageService.GetString("Str_WinnerPrefix");

                // The draw check runs first, so a draw question never reaches the team extraction.
                if (Question.Contains("end in a draw", StringComparison.OrdinalIgnoreCase))
                {
                    return drawStr; // Always simple: Draw, regardless of whoever is doing the draw
                }
                
                string[] patterns = { "Will ", "Can " };
                string[] suffixes = { " win", " beat", " defeat" };

                foreach (var pattern in patterns)
                {
                    int startIndex = Question.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
                    if (startIndex != -1)
                    {
                        foreach (var suffix in suffixes)
                        {
                            int endIndex = Question.LastIndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                            if (endIndex != -1 && endIndex >= startIndex + pattern.Length)
                            {
                                string team = Question.Substring(startIndex + pattern.Length, endIndex - (startIndex + pattern.Length)).Trim();
                                return winStrPrefix + team;
                            }
                        }
                    }
                }
                
                return Question;
            }
        }

        /// <summary>
        /// Compares FriendlyName against the same localized strings, giving "D" for the draw label,
        /// "W" for labels that start with the winner prefix and "?" otherwise, which the icon
        /// converter paints gray.
        /// </summary>
        public string IconType
        {
            get
            {
                string drawStr = LanguageService.GetString("Str_Draw");
                string winStrPrefix = LanguageService.GetString("Str_WinnerPrefix");

                if (FriendlyName == drawStr) return "D";
                if (FriendlyName.StartsWith(winStrPrefix)) return "W";
                return "?"; // fallback
            }
        }

        [JsonIgnore] public string? ParentMatchTitle { get; set; }
        [JsonIgnore] public string? ParentSeriesTitle { get; set; }
        [JsonIgnore] public Event? ParentEvent { get; set; }
        public ObservableCollection<object> Children { get; set; } = new ObservableCollection<object>();
        
        [JsonIgnore]
        public ICommand? OpenLadderCommand { get; set; }
    }
}
