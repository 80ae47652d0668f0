/*
 * Maps the announcement feed JSON onto a class: an optional schema number, an optional grant list
 * and a message list that starts out empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BriroLia.Features.Announcements
{
    /// <summary>The signed Announcement Feed.</summary>
    public sealed class AnnouncementFeed
    {
        [JsonPropertyName("schema")]
        public int? Schema { get; set; }

        /// <summary>
        /// The grant list is read from the "ext" key and stays null when that key is absent.
        /// </summary>
        [JsonPropertyName("ext")]
        public List<PrintGrant>? Grants { get; set; }

        [JsonPropertyName("messages")]
        public List<Announcement> Messages { get; set; } = new();
    }
}
