using System.Text.Json.Serialization;

namespace BriroLia.Features.Announcements
{
    /// <summary>One message of the announcement feed, shown once until the user dismisses it.</summary>
    public sealed class Announcement
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("body")]
        public string Body { get; set; } = "";

        /// <summary>"markdown" or "text" (the default).</summary>
        [JsonPropertyName("format")]
        public string? Format { get; set; }
    }

    /// <summary>A free-print window the feed grants, applied once per id (ManagedLicense.ApplyGrant).</summary>
    public sealed class PrintGrant
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>End of the window, Unix seconds.</summary>
        [JsonPropertyName("until")]
        public double Until { get; set; }
    }
}
