using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BriroLia.NativeCore;
using Microsoft.UI.Xaml;

namespace BriroLia.Features.Announcements
{
    /// <summary>
    /// Checks the signed Announcement Feed once at launch: shows each message the user hasn't
    /// dismissed and applies each print grant. The feed's address comes from the environment
    /// variable <see cref="FeedUrlVariable"/>; with none set there is nothing to check.
    /// </summary>
    public static class AnnouncementService
    {
        public const string FeedUrlVariable = "BRIROLIA_ANNOUNCEMENT_FEED_URL";

        public static async Task CheckOnLaunchAsync(Window owner)
        {
            var feed = await FetchVerifiedFeedAsync();
            if (feed is null) return;
            foreach (var grant in feed.Grants ?? new List<PrintGrant>())
                Core.TryApplyLicenseGrant(grant.Id, grant.Until);
            foreach (var message in Undismissed(feed, AppPreferences.AnnouncementDismissedIds))
            {
                if (string.Equals(message.Format, "markdown", StringComparison.OrdinalIgnoreCase))
                    await BriroLia.Views.AnnouncementDialog.ShowMarkdownAsync(owner, message.Title, message.Body);
                else
                    await BriroLia.Views.AnnouncementDialog.ShowTextAsync(owner, message.Title, message.Body);
                AppPreferences.AnnouncementDismissedIds = AppPreferences.AnnouncementDismissedIds.Append(message.Id).ToArray();
            }
        }

        /// <summary>
        /// The feed at the configured address when it verifies as signed; null when no address is
        /// set, the network fails, or the feed doesn't verify.
        /// </summary>
        internal static async Task<AnnouncementFeed?> FetchVerifiedFeedAsync()
        {
            string? url = Environment.GetEnvironmentVariable(FeedUrlVariable);
            if (string.IsNullOrWhiteSpace(url)) return null;
            string token;
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                token = (await client.GetStringAsync(url)).Trim();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
            {
                return null;
            }
            return ReadVerifiedFeed(token);
        }

        /// <summary>The feed carried by a signed token; null when the signature or the JSON is bad.</summary>
        internal static AnnouncementFeed? ReadVerifiedFeed(string token)
        {
            try
            {
                return ManagedLicense.VerifiedPayload(token) is { } payload
                    ? JsonSerializer.Deserialize<AnnouncementFeed>(payload)
                    : null;
            }
            catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>The feed's messages whose ids aren't among the dismissed ones, in feed order.</summary>
        internal static IEnumerable<Announcement> Undismissed(AnnouncementFeed feed, IEnumerable<string> dismissedIds)
        {
            var dismissed = dismissedIds.ToHashSet(StringComparer.Ordinal);
            return feed.Messages.Where(message => !string.IsNullOrEmpty(message.Id) && !dismissed.Contains(message.Id));
        }
    }
}
